namespace WelroVex.Studio.Domain.Comments;

/// <summary>A source of live comments (manual entry, a platform's chat) that the ingest hub fans in.</summary>
public interface ICommentIngestSource
{
    string Name { get; }

    event Action<LiveComment>? CommentReceived;

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
