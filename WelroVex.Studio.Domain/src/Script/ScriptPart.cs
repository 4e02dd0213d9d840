using WelroVex.Studio.Domain.Script;

namespace WelroVex.Studio.Domain.Script;

/// <summary>Một phần wav-only của kịch bản live (Mở đầu / Nội dung / Kết thúc).</summary>
public sealed class ScriptPart
{
    /// <summary>
    /// Each new part gets a fresh 32-character hex GUID with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public ScriptPartKind Kind { get; set; }

    public string Title { get; set; } = "";

    public string Text { get; set; } = "";

    public bool VoiceEnabled { get; set; } = true;

    public int SortOrder { get; set; }
}
