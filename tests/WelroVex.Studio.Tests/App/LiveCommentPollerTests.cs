/*
 * Covers the Shopee side against a FakeHttpServer. A room answering 410 with LIVE_SESSION_ENDED
 * must raise SessionLost with that code and send no further poll. ShopeePollMetricsAsync must POST
 * to the metric-poll route with only the workspace in the query and the bearer token.
 */
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Services;
using Xunit;

namespace WelroVex.Studio.Tests.App;

/// <summary>Comment ingest of Shopee live rooms through the backend; Facebook: FacebookLiveCommentPollerTests.</summary>
public sealed class LiveCommentPollerTests
{
    private static readonly Guid Ws = FakeBackend.WorkspaceId;
    /// <summary>
    /// Upper bound on the wait for SessionLost, so a poller that never raises it fails the test
    /// instead of hanging.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Shopee_RoomGone_StopsPollingWithTheBackendCode()
    {
        using var server = new FakeHttpServer();
        var liveId = Guid.NewGuid();
        server.On("GET", $"/api/v1/integrations/shopee/live/{liveId}/comments",
            FakeResponse.Json(new { error = "LIVE_SESSION_ENDED" }, 410));
        var poller = new ShopeeLiveCommentPoller(new WelroVexApiClient(), server.BaseUrl, FakeBackend.Token, Ws, liveId);
        // TrySetResult, so a second raise cannot throw.
        var lost = new TaskCompletionSource<string>();
        poller.SessionLost += code => lost.TrySetResult(code);

        poller.Start();
        try { Assert.Equal("LIVE_SESSION_ENDED", await lost.Task.WaitAsync(Bound)); }
        finally { poller.Stop(); }
        // No poll follows the lost session.
        await Task.Delay(300);
        // Exactly one recorded request, counted after a 300 ms pause, means the 410 answer was the
        // only poll.
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task ShopeeMetricPoll_AsksTheServerToReadShopeeNow()
    {
        using var server = new FakeHttpServer();
        var liveId = Guid.NewGuid();
        server.On("POST", $"/api/v1/integrations/shopee/live/{liveId}/metric/poll",
            FakeResponse.Json(new { record = new { gmv = 1250000, viewers = 42 } }));

        // The returned JsonDocument is disposed by the using declaration when the test ends.
        using var doc = await new WelroVexApiClient().ShopeePollMetricsAsync(server.BaseUrl, FakeBackend.Token, Ws, liveId);

        Assert.Equal(1250000, doc.RootElement.GetProperty("record").GetProperty("gmv").GetInt32());
        var req = Assert.Single(server.Requests);
        // The whole query must equal the workspace parameter, so no other parameter is sent.
        Assert.Equal("workspaceId=" + Ws, req.Query);
        Assert.Equal("Bearer " + FakeBackend.Token, req.Authorization);
    }
}
