using System.Globalization;
using WelroVex.Studio.Domain.Comments;

namespace WelroVex.Studio.Services;

/// <summary>
/// Reads the comments of a running Shopee live room through the backend. Comments are paged by
/// offset, which the poller keeps between polls.
/// </summary>
public sealed class ShopeeLiveCommentPoller : BackendCommentPoller
{
    /// <summary>Backend error codes meaning the live room is gone, so polling cannot continue.</summary>
    private static readonly HashSet<string> SessionGoneCodes = new(StringComparer.Ordinal)
    {
        "LIVE_SESSION_NOT_FOUND", "SHOPEE_LIVE_SESSION_NOT_FOUND", "LIVE_SESSION_ENDED",
        "SHOP_NOT_FOUND", "SHOPEE_LIVESTREAM_UNAVAILABLE",
    };

    private int _offset;

    public ShopeeLiveCommentPoller(IWelroVexApiClient api, string baseUrl, string accessToken, Guid workspaceId, Guid liveId)
        : base(api, baseUrl, accessToken, workspaceId, liveId, "Shopee")
    {
    }

    /// <summary>The live room is gone on Shopee's side; carries the backend's error code. Polling has stopped.</summary>
    public event Action<string>? SessionLost;

    protected override async Task<IReadOnlyList<LiveComment>> ReadNextAsync(CancellationToken ct)
    {
        var page = await Api.ShopeeGetCommentsAsync(BaseUrl, AccessToken, WorkspaceId, LiveId, _offset, ct)
            .ConfigureAwait(false);
        // The server's offset never moves backwards, so a page is never read twice.
        _offset = Math.Max(_offset, page.NextOffset);
        return page.Items
            .Where(c => !string.IsNullOrWhiteSpace(c.Content))
            .Select(c => new LiveComment(
                c.CommentId.ToString(CultureInfo.InvariantCulture),
                string.IsNullOrWhiteSpace(c.Username) ? "Shopee" : c.Username,
                c.Content,
                Source: "shopee",
                ReceivedAt: DateTimeOffset.UtcNow,
                AuthorId: c.UserId.ToString(CultureInfo.InvariantCulture),
                PublishedAt: c.Timestamp))
            .ToList();
    }

    protected override bool EndsSession(Exception ex) => SessionGoneCodes.Contains(ex.Message);

    protected override void OnSessionGone(Exception ex)
    {
        try { SessionLost?.Invoke(ex.Message); } catch { }
    }
}
