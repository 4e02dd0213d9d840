namespace WelroVex.Studio.Domain.Comments.Youtube;

/// <summary>Where the YouTube live chat attachment stands.</summary>
public enum YoutubeChatAttachState
{
    Detached,
    Authorizing,
    AuthRequired,
    WaitingForBroadcast,
    PollingIngest,
    BroadcastEnded,
}
