/*
 * Drives YoutubeLiveChatController with fakes. A FakeHttpServer plays Google's token endpoint and
 * a MemoryAuthStore holds tokens. One FakeHandler answers both the broadcast lookup and the
 * chat-message poll, chosen by request path. Each test starts an attach and waits for State or
 * StatusText to reach a point. It then uses IsAttachActive to tell whether the attach loop is
 * still running.
 */
using Xunit;
using WelroVex.Studio.Tests.App;
using System.Net;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Comments.Youtube;
using WelroVex.Studio.Infrastructure.Comments.Youtube;

namespace WelroVex.Studio.Tests.Infrastructure;

[Collection("Environment")]
public sealed class YoutubeLiveChatControllerTests
{
    /// <summary>
    /// With live false the broadcast listing is empty; any path other than the two YouTube
    /// endpoints gets a 404.
    /// </summary>
    private static (YoutubeLiveChatController Controller, FakeHandler Youtube) Build(MemoryAuthStore store, FakeHttpServer google, bool live = true)
    {
        var youtube = new FakeHandler(r => r.RequestUri!.AbsolutePath switch
        {
            "/youtube/v3/liveBroadcasts" => (HttpStatusCode.OK, !live ? "{\"items\":[]}" :
                "{\"items\":[{\"id\":\"b1\",\"snippet\":{\"title\":\"Sale\",\"liveChatId\":\"chat1\"},\"status\":{\"lifeCycleStatus\":\"live\"}}]}"),
            "/youtube/v3/liveChat/messages" => (HttpStatusCode.OK, FakeGoogle.ChatPage(("m1", "An", "giá bao nhiêu"))),
            _ => (HttpStatusCode.NotFound, "{}"),
        });
        // The resolver and the ingest source share this client, so youtube.Urls records requests
        // from both.
        var http = new HttpClient(youtube);
        var controller = new YoutubeLiveChatController(store, FakeGoogle.OAuth(store, google),
            new YoutubeBroadcastResolver(http), new YoutubeLiveChatIngestSource(http));
        return (controller, youtube);
    }

    [Fact]
    public async Task SignsIn_FindsTheLiveChat_AndPollsIt()
    {
        using var google = new FakeHttpServer(_ => new FakeResponse(200,
            $"{{\"access_token\":\"at1\",\"expires_in\":3599,\"refresh_token\":\"rt1\",\"scope\":\"{FakeGoogle.ChatScope}\"}}"));
        var (controller, youtube) = Build(new MemoryAuthStore(), google);
        var comments = new List<LiveComment>();
        controller.IngestSource.CommentReceived += c => { lock (comments) comments.Add(c); };

        // The store starts empty, so the controller stays unauthorized until EnsureAuthorizedAsync
        // gets tokens from the fake server.
        Assert.False(controller.IsAuthorized);
        Assert.True(await controller.EnsureAuthorizedAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(controller.IsAuthorized);

        await controller.StartAttachAsync();
        await Wait.Until(() => { lock (comments) return comments.Count == 1; });

        Assert.Equal(YoutubeChatAttachState.PollingIngest, controller.State);
        // A retry finds the loop still reading and leaves it alone.
        Assert.True(controller.IsAttachActive);
        Assert.Equal(("An", "giá bao nhiêu"), (comments[0].Author, comments[0].Message));
        // The chat id of the resolved broadcast b1 is the one being polled.
        Assert.Contains(youtube.Urls, u => u.Contains("liveChatId=chat1"));

        // Stopping must finish within five seconds and leave the controller Detached with no loop
        // running.
        await controller.StopAttachAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(YoutubeChatAttachState.Detached, controller.State);
        Assert.False(controller.IsAttachActive);
    }

    [Fact]
    public async Task Attach_AsksToRelink_WhenGoogleRefusesTheRefresh()
    {
        using var google = new FakeHttpServer(_ => new FakeResponse(400, "{\"error\":\"invalid_grant\"}"));
        // The stored token expired a minute ago, so attaching has to refresh it, and the token
        // server refuses with invalid_grant.
        var store = new MemoryAuthStore { Tokens = new YoutubeOAuthTokens("at0", "rt0", DateTimeOffset.UtcNow.AddMinutes(-1)) };
        var (controller, youtube) = Build(store, google);

        await controller.StartAttachAsync();
        await Wait.Until(() => controller.State == YoutubeChatAttachState.AuthRequired);

        Assert.Contains("liên kết lại", controller.StatusText);
        // The loop has ended, so a retry may start a new one.
        Assert.False(controller.IsAttachActive);
        // Auth fails before any YouTube call, so the fake YouTube handler saw no request.
        Assert.Empty(youtube.Urls);
    }

    [Fact]
    public async Task Attach_KeepsWaiting_WhileTheChannelIsNotLive()
    {
        using var google = new FakeHttpServer(_ => new FakeResponse(404, "{}"));
        // The token stays valid for an hour, so reaching the broadcast lookup does not depend on
        // the token server, which only answers 404.
        var store = new MemoryAuthStore { Tokens = new YoutubeOAuthTokens("at0", "rt0", DateTimeOffset.UtcNow.AddHours(1)) };
        var (controller, _) = Build(store, google, live: false);

        await controller.StartAttachAsync();
        await Wait.Until(() => controller.StatusText.Contains("chưa Live"));

        // The studio keeps the chat surface in this state and its retry leaves the running loop alone.
        Assert.Equal(YoutubeChatAttachState.WaitingForBroadcast, controller.State);
        Assert.True(controller.IsAttachActive);
        // Stops the still-running loop so it does not outlive the test.
        await controller.StopAttachAsync().WaitAsync(TimeSpan.FromSeconds(5));
    }
}
