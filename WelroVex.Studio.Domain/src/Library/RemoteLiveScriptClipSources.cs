namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Source labels for Live Script <c>clips[]</c> rows.
/// </summary>
public static class RemoteLiveScriptClipSources
{
    /// <summary> The hosted avatar. </summary>
    public const string Avatar = "avatar";

    /// <summary> An uploaded still image. </summary>
    public const string Upload = "upload";
}
