namespace WelroVex.Studio.Infrastructure.Comments.Youtube;

/// <summary>
/// Sentinel пометка: live chat завершён навсегда.
/// </summary>
public sealed class YoutubeLiveChatEndedException : Exception
{
    /// <summary>
    /// Carries only a message; the exception type itself is the signal.
    /// </summary>
    public YoutubeLiveChatEndedException(string message) : base(message) { }
}
