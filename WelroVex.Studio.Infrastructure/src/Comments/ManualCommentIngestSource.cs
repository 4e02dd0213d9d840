/*
 * A comment source with no connection of its own: Start and Stop do nothing, and Push raises
 * CommentReceived synchronously on the caller's thread, or does nothing when there are no
 * subscribers.
 */
using WelroVex.Studio.Domain.Comments;

namespace WelroVex.Studio.Infrastructure.Comments;

public sealed class ManualCommentIngestSource : ICommentIngestSource
{
    public string Name => "manual";

    public event Action<LiveComment>? CommentReceived;

    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public void Push(LiveComment comment) => CommentReceived?.Invoke(comment);
}
