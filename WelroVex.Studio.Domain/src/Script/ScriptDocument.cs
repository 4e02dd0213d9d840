/*
 * Holds one live script: a name, an optional voice name, an end behavior and a list of parts.
 * ContentPartsInOrder keeps only Content parts, ordered by SortOrder and then by Title ignoring
 * case, and CreateDefault builds a starter script.
 */
namespace WelroVex.Studio.Domain.Script;

/// <summary>Tài liệu kịch bản live 3-section, lưu local.</summary>
public sealed class ScriptDocument
{
    /// <summary>
    /// Defaults to a new GUID in 32-hex-digit "N" form, so each new document gets its own id unless
    /// one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "Script";

    public string? VoiceName { get; set; }

    public ScriptEndBehavior EndBehavior { get; set; }

    public List<ScriptPart> Parts { get; set; } = new();

    /// <summary>Chỉ phần Nội dung, sắp theo SortOrder rồi Title.</summary>
    public IReadOnlyList<ScriptPart> ContentPartsInOrder() =>
        Parts.Where(p => p.Kind == ScriptPartKind.Content)
            .OrderBy(p => p.SortOrder)
            .ThenBy(p => p.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The Cho part has SortOrder 99 and voice turned off, and ContentPartsInOrder leaves it out
    /// because its Kind is not Content.
    /// </summary>
    public static ScriptDocument CreateDefault() => new()
    {
        Name = "Live script",
        Parts =
        {
            new ScriptPart { Kind = ScriptPartKind.Content, Title = "Chào", Text = "Xin chào mọi người, cảm ơn đã vào live.", VoiceEnabled = true, SortOrder = 0 },
            new ScriptPart { Kind = ScriptPartKind.Content, Title = "Sản phẩm", Text = "Hôm nay mình giới thiệu sản phẩm đang sale, chốt đơn nhanh nhé.", VoiceEnabled = true, SortOrder = 1 },
            new ScriptPart { Kind = ScriptPartKind.Cho, Title = "Chờ", Text = "", VoiceEnabled = false, SortOrder = 99 },
        },
    };
}
