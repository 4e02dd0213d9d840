/*
 * Exercises LiveRunApiClient and LiveRunRecorder against a FakeHttpServer that serves the
 * workspace's live-analytics routes. The recorder keeps a run on disk in a per-test folder and
 * hands out numbered batches of not-yet-sent events and metrics. It learns through the Mark calls
 * which of start, batches and end were acknowledged, and LoadPending reads back runs that still
 * owe part of their upload. The client tests check request paths, queries and JSON bodies, how
 * error answers become LiveRunApiException, and how manual and file order imports are sent. The
 * class joins AppStateCollection, so it runs apart from other tests sharing process state.
 */
using System.Net;
using WelroVex.Studio.Domain.Analytics;
using WelroVex.Studio.Services;
using Xunit;

namespace WelroVex.Studio.Tests.App;

[Collection(AppStateCollection.Name)]
public sealed class LiveRunApiClientTests
{
    private static readonly Guid Ws = FakeBackend.WorkspaceId;
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own client.
    /// </summary>
    private readonly LiveRunApiClient _api = new();

    /// <summary>
    /// Format D gives the hyphenated Guid form used in the route.
    /// </summary>
    private static string Root => "/api/v1/workspaces/" + Ws.ToString("D") + "/live-analytics";

    /// <summary>
    /// A fresh folder under the temporary root on each call, so runs left by one test are never
    /// loaded by another.
    /// </summary>
    private static string RunsDir() => Path.Combine(AppTestEnvironment.Root, "runs-" + Guid.NewGuid().ToString("N")[..6]);

    [Fact]
    public async Task RecordedRun_StartsSendsABatchAndEnds()
    {
        using var server = new FakeHttpServer();
        var runId = Guid.NewGuid();
        // Answers 201 with an empty JSON object. The test checks only what the client sent.
        server.On("POST", Root + "/runs", new FakeResponse(201, "{}"));
        server.On("POST", Root + $"/runs/{runId}/batches", new FakeResponse(200, "{}"));
        server.On("POST", Root + $"/runs/{runId}/end", new FakeResponse(200, "{}"));
        var dir = RunsDir();
        var run = LiveRunRecorder.Start(dir, runId, Ws.ToString(), "s-1", "Phiên sáng", "youtube",
            DateTimeOffset.UtcNow.AddMinutes(-5), "{\"platform\":\"youtube\"}");
        run.Log(new LiveRunEvent { Type = "comment", Author = "An", Text = "Giá bao nhiêu?", Question = true, T = 10 });
        run.Log(new LiveRunEvent { Type = "reply", Author = "An", Reply = "199k ạ", Mode = "voice", LatencyMs = 1200, Credits = 2, T = 12 });
        run.Log(new LiveRunEvent { Type = "clip", Clip = "Mở đầu", Role = "hook", T = 20 });
        run.AddMetric(new LiveRunMetric { T = 30, Viewers = 40, Likes = 5 });
        // Viewers of 40 and 60 give the peak of 60 checked in the summary.
        run.AddMetric(new LiveRunMetric { T = 60, Viewers = 60, Likes = 9 });

        // The same order the studio uploads in: start once, every batch, then the end.
        await _api.StartRunAsync(server.BaseUrl, FakeBackend.Token, Ws, run);
        // Marked only after the start call has returned, which is how the recorder tells a sent
        // start from an unsent one.
        run.MarkStartSent();
        // NextBatch yields null once nothing is left unsent. Here all three events and both
        // metrics go out in a single batch with seq 1.
        while (run.NextBatch() is { } batch)
        {
            await _api.SendBatchAsync(server.BaseUrl, FakeBackend.Token, Ws, run.RunId, batch);
            run.MarkBatchSent(batch.Seq);
        }
        // End fixes EndedUtc, which the next line reads with the null-forgiving operator, and
        // Summary is then sent with the end call.
        run.End(DateTimeOffset.UtcNow);
        await _api.EndRunAsync(server.BaseUrl, FakeBackend.Token, Ws, run.RunId, run.EndedUtc!.Value, run.Summary);
        run.MarkEndSent();

        var reqs = server.Requests.ToList();
        // Calls lists method plus path in arrival order, so this also checks that start, batch and
        // end came in that order.
        Assert.Equal(new[] { "POST " + Root + "/runs", "POST " + Root + $"/runs/{runId}/batches", "POST " + Root + $"/runs/{runId}/end" },
            server.Calls);
        var start = reqs[0].Json;
        Assert.Equal(runId, start.GetProperty("id").GetGuid());
        Assert.Equal("s-1", start.GetProperty("sessionId").GetString());
        Assert.Equal("youtube", start.GetProperty("config").GetProperty("platform").GetString());
        var batchBody = reqs[1].Json;
        Assert.Equal(1, batchBody.GetProperty("seq").GetInt32());
        Assert.Equal(3, batchBody.GetProperty("events").GetArrayLength());
        Assert.Equal(2, batchBody.GetProperty("metrics").GetArrayLength());
        var summary = reqs[2].Json.GetProperty("summary");
        // Traced from the logged events: the comment with Question true gives comments 1 and
        // questions 1. The voice reply with Credits 2 gives voiceReplies 1 and credits 2. The clip
        // with Role hook gives clipsByRole.hook 1.
        Assert.Equal(1, summary.GetProperty("comments").GetInt32());
        Assert.Equal(1, summary.GetProperty("questions").GetInt32());
        Assert.Equal(1, summary.GetProperty("voiceReplies").GetInt32());
        Assert.Equal(2, summary.GetProperty("credits").GetInt32());
        Assert.Equal(60, summary.GetProperty("peakViewers").GetInt32());
        Assert.Equal(1, summary.GetProperty("clipsByRole").GetProperty("hook").GetInt32());
        Assert.All(reqs, r => Assert.Equal("Bearer " + FakeBackend.Token, r.Authorization));
        // With the end marked, the run is done and LoadPending finds nothing left to send in its
        // folder.
        Assert.True(run.IsDone);
        Assert.Empty(LiveRunRecorder.LoadPending(dir, 7));
    }

    [Fact]
    public void UnsentRun_IsPickedUpAgain_WithOnlyTheUnsentPart()
    {
        var dir = RunsDir();
        var run = LiveRunRecorder.Start(dir, Guid.NewGuid(), Ws.ToString(), "s-1", "Phiên", "tiktok", DateTimeOffset.UtcNow, null);
        run.Log(new LiveRunEvent { Type = "comment", Text = "a", T = 1 });
        // Start and the first batch, seq 1 holding event a, are acknowledged. Event b and the end
        // are not.
        run.MarkStartSent();
        run.MarkBatchSent(run.NextBatch()!.Seq);
        run.Log(new LiveRunEvent { Type = "comment", Text = "b", T = 2 });
        run.End(DateTimeOffset.UtcNow);

        // Reloading from disk finds the run because its second event and its end were never marked
        // sent.
        var again = Assert.Single(LiveRunRecorder.LoadPending(dir, 7));

        Assert.Equal(run.RunId, again.RunId);
        Assert.True(again.StartSent);
        Assert.True(again.IsEnded);
        // The next batch continues at seq 2 and holds only the unsent event. So sequence numbers
        // and sent state survive the reload.
        var batch = again.NextBatch()!;
        Assert.Equal(2, batch.Seq);
        Assert.Equal("b", Assert.Single(batch.Events).Text);
    }

    /// <summary>
    /// Three error shapes: a code without a message gets the client's own text for that code, a
    /// message in the body is used as is, and an empty 503 body gives no code and a generic message
    /// with the status.
    /// </summary>
    [Theory]
    [InlineData(404, "{\"error\":\"RUN_NOT_FOUND\"}", "RUN_NOT_FOUND", "Không tìm thấy buổi live.")]
    [InlineData(403, "{\"error\":\"FORBIDDEN\",\"message\":\"Chỉ chủ shop.\"}", "FORBIDDEN", "Chỉ chủ shop.")]
    [InlineData(503, "", null, "Lỗi máy chủ (503).")]
    public async Task ErrorAnswer_RaisesLiveRunApiException(int status, string body, string? code, string message)
    {
        using var server = new FakeHttpServer();
        var runId = Guid.NewGuid();
        server.On("GET", Root + $"/runs/{runId}", new FakeResponse(status, body));

        var ex = await Assert.ThrowsAsync<LiveRunApiException>(
            () => _api.GetRunAsync(server.BaseUrl, FakeBackend.Token, Ws, runId));

        // A null code is expected when the body carried no error field.
        Assert.Equal(code, ex.Code);
        Assert.Equal(message, ex.Message);
        Assert.Equal((HttpStatusCode)status, ex.StatusCode);
    }
    /// <summary>
    /// The run as the backend returns it. orders and gmv are parameters, so each test sets what the
    /// client should read back.
    /// </summary>
    private static object RunInfo(Guid id, long? orders, decimal? gmv) => new
    {
        id, sessionId = "s-1", sessionTitle = "Phiên", campaignId = (Guid?)null, campaignName = (string?)null,
        platform = "shopee", startedUtc = DateTimeOffset.UtcNow.AddHours(-1), endedUtc = DateTimeOffset.UtcNow,
        durationSeconds = 3600L, summary = new { comments = 3 }, orderSource = "manual", orders, gmv,
        currency = "VND", rating = (int?)null, note = (string?)null, eventsPurged = false, updatedUtc = DateTimeOffset.UtcNow,
    };

    [Fact]
    public async Task ManualOrders_BlankCountIsSentAsNull()
    {
        using var server = new FakeHttpServer();
        var runId = Guid.NewGuid();
        server.On("POST", Root + $"/runs/{runId}/orders/manual", req => FakeResponse.Json(RunInfo(runId, null, 18500000m)));

        // The form's order field was left blank; only the revenue was typed.
        var run = await _api.SetManualOrdersAsync(server.BaseUrl, FakeBackend.Token, Ws, runId, null, 18500000m);

        // The blank count must go out as an explicit JSON null rather than being omitted, since
        // GetProperty would throw if the field were missing.
        var body = Assert.Single(server.Requests).Json;
        Assert.Equal(System.Text.Json.JsonValueKind.Null, body.GetProperty("orders").ValueKind);
        Assert.Equal(18500000m, body.GetProperty("gmv").GetDecimal());
        // Read from the response, the order count stays null rather than becoming zero.
        Assert.Null(run.Orders);
        Assert.Equal(18500000m, run.Gmv);
    }

    [Theory]
    [InlineData(false, "commit=false")]
    [InlineData(true, "commit=true")]
    public async Task OrderFile_PreviewsUnlessApplied(bool apply, string query)
    {
        using var server = new FakeHttpServer();
        var runId = Guid.NewGuid();
        server.On("POST", Root + $"/runs/{runId}/orders/file", FakeResponse.Json(new
        {
            orders = 12, quantity = 15, gmv = 2400000m, rows = 20, inWindow = 12, outOfWindow = 8, unmatched = 1,
            hasTimeColumn = true, products = Array.Empty<object>(), unmatchedNames = new[] { "Áo lạ" }, warnings = Array.Empty<string>(),
        }));
        // A uniquely named file under the test root. Its text only has to reach the server inside
        // the request.
        var file = Path.Combine(AppTestEnvironment.Root, "orders-" + Guid.NewGuid().ToString("N")[..6] + ".csv");
        await File.WriteAllTextAsync(file, "order_id,created_at\n1,2026-05-12 13:50\n");

        // The false case leaves apply at its default, which the expected commit=false shows to be
        // false.
        var preview = apply
            ? await _api.ImportOrdersAsync(server.BaseUrl, FakeBackend.Token, Ws, runId, file, apply: true)
            : await _api.ImportOrdersAsync(server.BaseUrl, FakeBackend.Token, Ws, runId, file);

        // The whole query is just the commit flag, so this route carries no other parameter.
        Assert.Equal(query, Assert.Single(server.Requests).Query);
        Assert.Contains("order_id,created_at", server.Requests.Single().Body);
        // The preview's values come from the JSON answer above: 12 orders, 12 of them in the time
        // window, and one unmatched name.
        Assert.Equal((12L, 12), (preview.Orders, preview.InWindow));
        Assert.Equal(new[] { "Áo lạ" }, preview.UnmatchedNames);
    }
}
