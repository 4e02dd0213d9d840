/*
 * Holds a complete live script as an immutable record (avatar, voice, clips, products, script
 * lines, session count and timestamps), with the later parameters defaulted so callers may omit
 * them.
 */
namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Uploads, Ai, HiddenProductIds and ProductPrices default to null rather than to empty lists, so
/// code that reads them must check for null.
/// </summary>
public sealed record RemoteLiveScript(
    Guid Id,
    string Name,
    string Mode,
    string? AvatarId,
    string? AvatarName,
    string? AvatarPosterPath,
    string Voice,
    IReadOnlyList<RemoteLiveScriptClip> Clips,
    IReadOnlyList<RemoteAvatarScriptProduct> Products,
    IReadOnlyList<RemoteAvatarScriptLine> Lines,
    int SessionCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<RemoteLiveScriptClip>? Uploads = null,
    string ReplyMode = "manual",
    string PlayOrder = "sequential",
    string Language = "vi",
    bool VoiceReply = true,
    RemoteLiveScriptAiSettings? Ai = null,
    IReadOnlyList<Guid>? HiddenProductIds = null,
    IReadOnlyList<RemoteLiveScriptProductPrice>? ProductPrices = null,
    string ProductLanguage = "")
{
    // Falls back to Language when no product locale is set.
    public string EffectiveProductLanguage =>
        string.IsNullOrWhiteSpace(ProductLanguage) ? Language : ProductLanguage;
}
