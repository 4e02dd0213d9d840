using WelroVex.Studio.Domain.Comments;

namespace WelroVex.Studio.Services;

/// <summary>
/// Reads the comments of a running Facebook live video through the backend. Comments are paged by
/// the backend's "after" cursor, which the poller keeps between polls.
/// </summary>
public sealed class FacebookLiveCommentPoller : BackendCommentPoller
{
    private string? _after;

    public FacebookLiveCommentPoller(IWelroVexApiClient api, string baseUrl, string accessToken, Guid workspaceId, Guid liveId)
        : base(api, baseUrl, accessToken, workspaceId, liveId, "Facebook")
    {
    }

    protected override async Task<IReadOnlyList<LiveComment>> ReadNextAsync(CancellationToken ct)
    {
        var page = await Api.FacebookGetCommentsAsync(BaseUrl, AccessToken, WorkspaceId, LiveId, _after, ct)
            .ConfigureAwait(false);
        // A blank cursor means no newer page yet; the last one is kept.
        if (!string.IsNullOrWhiteSpace(page.After))
            _after = page.After;
        return page.Items
            .Where(c => !string.IsNullOrWhiteSpace(c.Message))
            .Select(c => new LiveComment(
                c.Id,
                string.IsNullOrWhiteSpace(c.AuthorName) ? "Facebook" : c.AuthorName,
                c.Message,
                Source: "facebook",
                ReceivedAt: DateTimeOffset.UtcNow,
                AuthorId: c.AuthorId,
                PublishedAt: c.CreatedTime))
            .ToList();
    }
}
