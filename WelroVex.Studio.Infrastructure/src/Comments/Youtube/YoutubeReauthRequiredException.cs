namespace WelroVex.Studio.Infrastructure.Comments.Youtube;

/// <summary>Phiên YouTube hết hạn; cần re-link.</summary>
public sealed class YoutubeReauthRequiredException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so catch blocks for that type also catch this one.
    /// </summary>
    public YoutubeReauthRequiredException(string message)
        : base(message)
    {
    }
}
