/*
 * Defines the voice line record and the string tags for where a line came from.
 */
namespace WelroVex.Studio.Domain.Voice;

public static class VoiceLineSources
{
    public const string Script = "script";
    public const string Seller = "seller";
    public const string Reply = "reply";
    public const string Assistant = "assistant";

    /// <summary>
    /// Exact, case-sensitive match; both reply and assistant count as replies.
    /// </summary>
    public static bool IsReply(string source) => source == Reply || source == Assistant;
}

public sealed record VoiceLine(
    string Id,
    string Text,
    string ProductName,
    string Source,
    string? AudioPath = null,
    Guid? ProductId = null)
{
    /// <summary>
    /// The id is 32 hex digits with no hyphens; only text is trimmed, and AudioPath and ProductId
    /// stay null.
    /// </summary>
    public static VoiceLine Create(string text, string productName, string source)
        => new(Guid.NewGuid().ToString("N"), text.Trim(), productName, source);
}
