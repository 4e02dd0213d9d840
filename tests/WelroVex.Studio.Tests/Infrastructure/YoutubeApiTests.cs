/*
 * Tests the YouTube live-chat ingest source and broadcast resolver against a FakeHandler. The
 * handler returns canned JSON for each HttpClient request and records the URLs it saw. Ingest
 * tests start a polling loop and collect comments raised through CommentReceived. Then either
 * cancellation or an error response ends the loop, and the tests inspect its exit flags.
 */
using Xunit;
using System.Net;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Infrastructure.Comments.Youtube;

namespace WelroVex.Studio.Tests.Infrastructure;

/// <summary>
/// xUnit runs tests in the same collection one at a time, so these never overlap with other
/// Environment tests.
/// </summary>
[Collection("Environment")]
public sealed class YoutubeApiTests
{
    [Fact]
    public async Task Ingest_RaisesTheFirstPageAsCatchupComments()
    {
        const string page =
            "{\"pollingIntervalMillis\":2000,\"items\":[" +
            "{\"id\":\"m1\",\"snippet\":{\"type\":\"textMessageEvent\",\"displayMessage\":\" giá bao nhiêu \",\"publishedAt\":\"2025-01-01T10:00:00Z\"}," +
            "\"authorDetails\":{\"displayName\":\"An\",\"channelId\":\"UC1\",\"profileImageUrl\":\"https://img/a\",\"isChatOwner\":true}}," +
            "{\"id\":\"m2\",\"snippet\":{\"type\":\"superChatEvent\",\"displayMessage\":\"ủng hộ shop\",\"publishedAt\":\"2025-01-01T10:00:05Z\"," +
            "\"superChatDetails\":{\"amountMicros\":\"50000000000\",\"currency\":\"VND\"}},\"authorDetails\":{\"displayName\":\"Bình\"}}]}";
        string? auth = null;
        var handler = new FakeHandler(r => { auth = r.Headers.Authorization?.ToString(); return (HttpStatusCode.OK, page); });
        var ingest = new YoutubeLiveChatIngestSource(new HttpClient(handler));
        var got = new List<LiveComment>();
        // The event fires from the polling loop, so the list is locked while the test waits; the
        // later assertions run after the loop has finished.
        ingest.CommentReceived += c => { lock (got) got.Add(c); };
        using var cts = new CancellationTokenSource();

        var poll = ingest.StartPollingAsync("chat1", "at1", cts.Token);
        await Wait.Until(() => { lock (got) return got.Count == 2; });
        cts.Cancel();
        // Bounds the wait so a loop that ignores cancellation fails the test instead of hanging
        // it.
        await poll.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("Bearer at1", auth);
        Assert.Contains("liveChatId=chat1", Assert.Single(handler.Urls));
        // The expected message has lost its surrounding spaces, and first-page comments are tagged
        // catchup.
        Assert.Equal(("m1", "An", "giá bao nhiêu", "UC1", "https://img/a", true, "catchup"),
            (got[0].CommentId, got[0].Author, got[0].Message, got[0].AuthorId, got[0].AuthorAvatarUrl, got[0].IsOwner, got[0].SourceMetadata));
        // 50,000 is amountMicros 50,000,000,000 divided by one million; this item has no
        // channelId, avatar or owner flag and must still be raised.
        Assert.Equal(("Bình", "superChatEvent", 50_000m, "VND"), (got[1].Author, got[1].MessageType, got[1].Amount, got[1].Currency));
    }

    [Theory]
    [InlineData("liveChatEnded", true, "live-ended:")]
    [InlineData("quotaExceeded", false, "quota")]
    public async Task Ingest_StopsPolling_WhenTheChatEndsOrTheQuotaRunsOut(string reason, bool liveOver, string exitReason)
    {
        var ingest = new YoutubeLiveChatIngestSource(new HttpClient(new FakeHandler(_ => (HttpStatusCode.Forbidden, FakeGoogle.Error(reason)))));

        // No token is passed, so the loop has to end by itself after the 403.
        await ingest.StartPollingAsync("chat1", "at1").WaitAsync(TimeSpan.FromSeconds(5));

        // Only liveChatEnded marks the broadcast as over; quotaExceeded stops the loop with a
        // quota exit reason instead.
        Assert.Equal(liveOver, ingest.LastPollEndedBecauseLiveOver);
        Assert.StartsWith(exitReason, ingest.LastExitReason);
        Assert.False(ingest.IsPolling);
    }

    [Fact]
    public async Task Resolver_FallsBackToMyLiveBroadcast_WhenNoneIsListedActive()
    {
        // The active-broadcast query comes back empty, forcing a second listing where a completed
        // broadcast comes before the live one that must be chosen.
        var handler = new FakeHandler(r => (HttpStatusCode.OK, r.RequestUri!.Query.Contains("broadcastStatus=active")
            ? "{\"items\":[]}"
            : "{\"items\":[{\"id\":\"b0\",\"snippet\":{\"liveChatId\":\"old\"},\"status\":{\"lifeCycleStatus\":\"complete\"}}," +
              "{\"id\":\"b1\",\"snippet\":{\"title\":\"Sale\",\"liveChatId\":\"chat1\"},\"status\":{\"lifeCycleStatus\":\"live\"}}]}"));

        var info = await new YoutubeBroadcastResolver(new HttpClient(handler)).ResolveActiveBroadcastAsync("at1");

        Assert.Equal(("b1", "Sale", "chat1", "live"), (info!.BroadcastId, info.Title, info.LiveChatId, info.LifeCycleStatus));
        Assert.Equal(2, handler.Urls.Count);
    }

    [Fact]
    public async Task Resolver_ReportsAnExhaustedQuotaAsUnauthorized()
    {
        var resolver = new YoutubeBroadcastResolver(new HttpClient(new FakeHandler(_ => (HttpStatusCode.Forbidden, FakeGoogle.Error("quotaExceeded")))));

        // A 403 quotaExceeded surfaces as UnauthorizedAccessException whose message mentions the
        // quota.
        var ex = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => resolver.ResolveActiveBroadcastAsync("at1"));

        Assert.Contains("quota", ex.Message);
    }
}
