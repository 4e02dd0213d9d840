/*
 * Runs FacebookLiveCommentPoller against FakeBackend's loopback server and checks both the
 * requests it sends and the events it raises. The first test serves a three-comment page ending in
 * cursor c2, then an empty page once the query carries after=c2. The second answers every read
 * with a 502. The poller works on its own schedule between Start and Stop, so each test waits with
 * WaitUntilAsync on recorded requests or raised events before asserting.
 */
using System.Collections.Concurrent;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Services;
using Xunit;

namespace WelroVex.Studio.Tests.App;

public sealed class FacebookLiveCommentPollerTests
{
    /// <summary>
    /// A fixed id, so CommentsPath can be matched exactly against recorded request paths.
    /// </summary>
    private static readonly Guid LiveId = Guid.Parse("33333333-3333-3333-3333-333333333333");
    private static string CommentsPath => $"/api/v1/integrations/facebook/live/{LiveId}/comments";

    /// <summary>
    /// Checks every 50 ms and returns quietly on timeout instead of throwing. The assertions that
    /// follow then report what actually went wrong.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> done, int timeoutMs = 10_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!done() && DateTime.UtcNow < deadline)
            await Task.Delay(50);
    }

    [Fact]
    public async Task Poll_HandsOnEachCommentOnceAndKeepsTheCursor()
    {
        using var backend = new FakeBackend();
        // Answers by query: a request carrying after=c2 gets an empty page with a blank cursor,
        // and every other request gets the three-comment page.
        backend.Server.On("GET", CommentsPath, req => req.Query.Contains("after=c2")
            ? FakeResponse.Json(new { items = Array.Empty<object>(), after = "" })
            : FakeResponse.Json(new
            {
                items = new object[]
                {
                    new { id = "c1", message = "giá bao nhiêu vậy shop", createdTime = DateTimeOffset.UtcNow, authorId = "u1", authorName = "Lan" },
                    new { id = "c-blank", message = "  ", createdTime = (DateTimeOffset?)null, authorId = "u2", authorName = "" },
                    new { id = "c2", message = "còn hàng không", createdTime = (DateTimeOffset?)null, authorId = "u3", authorName = "" },
                },
                after = "c2",
            }));
        // A ConcurrentQueue because CommentReceived may fire on the poller's thread while the test
        // thread reads.
        var received = new ConcurrentQueue<LiveComment>();
        var poller = new FacebookLiveCommentPoller(new WelroVexApiClient(), backend.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId, LiveId);
        poller.CommentReceived += received.Enqueue;

        poller.Start();
        // Two reads are enough to show that the cursor from the first page is sent with the
        // second.
        await WaitUntilAsync(() => backend.Server.Requests.Count(r => r.Path == CommentsPath) >= 2);
        poller.Stop();

        var calls = backend.Server.Requests.Where(r => r.Path == CommentsPath).ToList();
        Assert.True(calls.Count >= 2);
        Assert.DoesNotContain("after=", calls[0].Query);
        Assert.Contains("after=c2", calls[1].Query);
        Assert.Contains($"workspaceId={FakeBackend.WorkspaceId}", calls[0].Query);
        Assert.Equal("Bearer " + FakeBackend.Token, calls[0].Authorization);
        // The blank comment is skipped; a nameless author shows as "Facebook".
        Assert.Equal(new[] { ("c1", "Lan"), ("c2", "Facebook") }, received.Select(c => (c.CommentId, c.Author)).ToArray());
        Assert.All(received, c => Assert.Equal("facebook", c.Source));
    }

    [Fact]
    public async Task Poll_ReportsAFailedReadOnceAndHandsOnNothing()
    {
        using var backend = new FakeBackend();
        // Every read fails with the same 502 body, so each repeated poll would have its own chance
        // to raise a status.
        backend.Server.On("GET", CommentsPath, FakeResponse.Json(new { error = "FACEBOOK_TOKEN_EXPIRED" }, 502));
        var statuses = new ConcurrentQueue<string>();
        var received = 0;
        var poller = new FacebookLiveCommentPoller(new WelroVexApiClient(), backend.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId, LiveId);
        poller.StatusChanged += statuses.Enqueue;
        // Interlocked because the handler runs off the test thread.
        poller.CommentReceived += _ => Interlocked.Increment(ref received);

        poller.Start();
        // Waits only for the first status. Assert.Single below then shows that no repeat was
        // raised before Stop.
        await WaitUntilAsync(() => !statuses.IsEmpty);
        poller.Stop();

        var status = Assert.Single(statuses);
        Assert.StartsWith("Chưa đọc được bình luận Facebook", status);
        Assert.Equal(0, received);
    }
}
