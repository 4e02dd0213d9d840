using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Services;
using Xunit;

namespace WelroVex.Studio.Tests.App;

/// <summary>Comment ingest of Facebook and Shopee live rooms through the backend (J26, J27, J34).</summary>
public sealed class LiveCommentPollerTests
{
    private static readonly Guid Ws = FakeBackend.WorkspaceId;
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    private static object FbComment(string id, string text, string author) =>
        new { id, message = text, createdTime = DateTimeOffset.UtcNow, authorId = "u-" + id, authorName = author };

    [Fact]
    public async Task Facebook_FollowsTheCursor_AndHandsOnEachCommentOnce()
    {
        using var server = new FakeHttpServer();
        var liveId = Guid.NewGuid();
        var path = $"/api/v1/integrations/facebook/live/{liveId}/comments";
        // The second page repeats the last comment of the first, as a cursor page can.
        server.On("GET", path, req => req.Query.Contains("after=c2")
            ? FakeResponse.Json(new { items = new[] { FbComment("c2", "còn size M không", "Bình"), FbComment("c3", "ship HN mấy ngày", "Chi") }, after = "c3" })
            : FakeResponse.Json(new { items = new[] { FbComment("c1", "giá bao nhiêu", "An"), FbComment("c2", "còn size M không", "Bình") }, after = "c2" }));
        var poller = new FacebookLiveCommentPoller(new WelroVexApiClient(), server.BaseUrl, FakeBackend.Token, Ws, liveId);
        var got = new List<LiveComment>();
        var three = new TaskCompletionSource();
        poller.CommentReceived += c => { lock (got) { got.Add(c); if (got.Count == 3) three.TrySetResult(); } };

        poller.Start();
        try { await three.Task.WaitAsync(Bound); }
        finally { poller.Stop(); }

        Assert.Equal(new[] { "c1", "c2", "c3" }, got.Select(c => c.CommentId));
        Assert.Equal(("An", "giá bao nhiêu", "facebook", "u-c1"), (got[0].Author, got[0].Message, got[0].Source, got[0].AuthorId));
        var first = server.Requests.First();
        Assert.Equal("Bearer " + FakeBackend.Token, first.Authorization);
        Assert.DoesNotContain("after=", first.Query);
        Assert.Contains(server.Requests, r => r.Query.Contains("after=c2"));
    }

    [Fact]
    public async Task Facebook_ReadFailure_IsReportedAsStatus()
    {
        using var server = new FakeHttpServer();
        var liveId = Guid.NewGuid();
        server.On("GET", $"/api/v1/integrations/facebook/live/{liveId}/comments",
            FakeResponse.Json(new { error = "FACEBOOK_RATE_LIMITED" }, 429));
        var poller = new FacebookLiveCommentPoller(new WelroVexApiClient(), server.BaseUrl, FakeBackend.Token, Ws, liveId);
        var status = new TaskCompletionSource<string>();
        poller.StatusChanged += s => status.TrySetResult(s);

        poller.Start();
        try { Assert.Contains("FACEBOOK_RATE_LIMITED", await status.Task.WaitAsync(Bound)); }
        finally { poller.Stop(); }
    }

    [Fact]
    public async Task Shopee_RoomGone_StopsPollingWithTheBackendCode()
    {
        using var server = new FakeHttpServer();
        var liveId = Guid.NewGuid();
        server.On("GET", $"/api/v1/integrations/shopee/live/{liveId}/comments",
            FakeResponse.Json(new { error = "LIVE_SESSION_ENDED" }, 410));
        var poller = new ShopeeLiveCommentPoller(new WelroVexApiClient(), server.BaseUrl, FakeBackend.Token, Ws, liveId);
        var lost = new TaskCompletionSource<string>();
        poller.SessionLost += code => lost.TrySetResult(code);

        poller.Start();
        try { Assert.Equal("LIVE_SESSION_ENDED", await lost.Task.WaitAsync(Bound)); }
        finally { poller.Stop(); }
        // No poll follows the lost session.
        await Task.Delay(300);
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task ShopeeMetricPoll_AsksTheServerToReadShopeeNow()
    {
        using var server = new FakeHttpServer();
        var liveId = Guid.NewGuid();
        server.On("POST", $"/api/v1/integrations/shopee/live/{liveId}/metric/poll",
            FakeResponse.Json(new { record = new { gmv = 1250000, viewers = 42 } }));

        using var doc = await new WelroVexApiClient().ShopeePollMetricsAsync(server.BaseUrl, FakeBackend.Token, Ws, liveId);

        Assert.Equal(1250000, doc.RootElement.GetProperty("record").GetProperty("gmv").GetInt32());
        var req = Assert.Single(server.Requests);
        Assert.Equal("workspaceId=" + Ws, req.Query);
        Assert.Equal("Bearer " + FakeBackend.Token, req.Authorization);
    }
}
