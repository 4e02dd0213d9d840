namespace WelroVex.Studio.Infrastructure.Comments.Youtube;

/// <summary>
/// Sentinel пометка: YouTube API quota исчерпана.
/// </summary>
public sealed class YoutubeQuotaExceededException : Exception
{
    /// <summary>
    /// Message only, no inner exception; callers can tell it apart by type.
    /// </summary>
    public YoutubeQuotaExceededException(string message) : base(message) { }
}
