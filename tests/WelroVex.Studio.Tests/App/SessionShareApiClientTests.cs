/*
 * Tests SessionShareApiClient from both ends of a share. The sender uploads a pack file to a
 * recipient, and the receiver lists shares, downloads one to disk with progress, then accepts or
 * declines. Calls go to an in-process FakeHttpServer, and each test gets its own temp folder,
 * which Dispose deletes with its contents. The error tests show how refusals become exceptions. An
 * "error" or "message" field becomes the message, and a body with neither gives "API error" plus
 * the status. A SESSION_REVOKED auth header gives ApiSessionRevokedException.
 */
using WelroVex.Studio.Services;
using Xunit;

namespace WelroVex.Studio.Tests.App;

/// <summary>A session pack sent to another account, and the receiver's list, download, accept and decline.</summary>
public sealed class SessionShareApiClientTests : IDisposable
{
    private readonly SessionShareApiClient _api = new();
    /// <summary>
    /// An eight-character random suffix keeps separate test instances from sharing a folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "welrovex-share-" + Guid.NewGuid().ToString("N")[..8]);

    public SessionShareApiClientTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Collects reports synchronously (Progress&lt;T&gt; would post them later).</summary>
    private sealed class Reports : IProgress<double>
    {
        public List<double> Values { get; } = [];
        /// <summary>
        /// Locks the list, so reports that arrive on different threads cannot corrupt it.
        /// </summary>
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task Send_ThenReceiverListsDownloadsAndAccepts()
    {
        using var server = new FakeHttpServer();
        var shareId = Guid.NewGuid();
        // 200,000 bytes in a repeating 0 to 250 pattern, so any dropped, repeated or shifted data
        // shows in the byte comparison.
        var packBytes = Enumerable.Range(0, 200_000).Select(i => (byte)(i % 251)).ToArray();
        server.On("POST", $"/api/v1/workspaces/{FakeBackend.WorkspaceId}/session-shares", FakeResponse.Json(new { id = shareId }, 201));
        server.On("GET", "/api/v1/session-shares/received", FakeResponse.Json(new[]
        {
            new { id = shareId, title = "Phiên A", fromName = "Owner", sizeBytes = packBytes.Length,
                  createdUtc = DateTimeOffset.Parse("2026-01-02T03:04:05Z"), expiresUtc = DateTimeOffset.Parse("2026-01-16T03:04:05Z"), note = (string?)null },
        }));
        server.On("GET", $"/api/v1/session-shares/{shareId}/content", new FakeResponse(200, Bytes: packBytes));
        server.On("POST", $"/api/v1/session-shares/{shareId}/accept", FakeResponse.Json(new { ok = true }));

        // The file's text later turns up in the upload body, which proves the pack itself is sent.
        var pack = Path.Combine(_dir, "phien.caldaza");
        await File.WriteAllTextAsync(pack, "PACK-CONTENT");
        var sent = new Reports();
        await _api.SendAsync(server.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId, "buyer@shop.test", "Phiên A", pack, sent);

        var list = await _api.ListReceivedAsync(server.BaseUrl, FakeBackend.Token);
        var info = Assert.Single(list);
        var dest = Path.Combine(_dir, "received.caldaza");
        var got = new Reports();
        // The size from the list is passed as the expected total that download progress is
        // measured against.
        await _api.DownloadAsync(server.BaseUrl, FakeBackend.Token, info.Id, dest, info.SizeBytes, got);
        await _api.AcceptAsync(server.BaseUrl, FakeBackend.Token, info.Id);

        // SendAsync ran first, so the first recorded request is the upload.
        var upload = server.Requests.First();
        Assert.Contains("buyer@shop.test", upload.Body);
        Assert.Contains("PACK-CONTENT", upload.Body);
        Assert.Equal(1.0, sent.Values.Last());
        Assert.Equal(("Phiên A", "Owner"), (info.Title, info.FromName));
        Assert.Equal(packBytes, await File.ReadAllBytesAsync(dest));
        // No leftover dest + ".part" file remains after a finished download.
        Assert.False(File.Exists(dest + ".part"));
        Assert.Equal(1.0, got.Values.Last());
        // Progress never goes backwards: the reported values equal their sorted copy.
        Assert.True(got.Values.SequenceEqual(got.Values.Order()));
        // Every call in the flow, upload included, sends the bearer token.
        Assert.All(server.Requests, r => Assert.Equal("Bearer " + FakeBackend.Token, r.Authorization));
        Assert.Equal($"POST /api/v1/session-shares/{shareId}/accept", server.Calls.Last());
    }

    [Fact]
    public async Task Decline_PostsToTheShare()
    {
        using var server = new FakeHttpServer();
        var shareId = Guid.NewGuid();
        server.On("POST", $"/api/v1/session-shares/{shareId}/decline", FakeResponse.Json(new { ok = true }));

        await _api.DeclineAsync(server.BaseUrl, FakeBackend.Token, shareId);

        Assert.Equal([$"POST /api/v1/session-shares/{shareId}/decline"], server.Calls);
    }

    [Fact]
    public async Task Decline_SessionRevoked_ThrowsTheRevokedErrorAsOtherCalls()
    {
        using var server = new FakeHttpServer();
        var shareId = Guid.NewGuid();
        // 401 with auth headers; the body is empty JSON, so the headers alone decide the
        // exception.
        server.On("POST", $"/api/v1/session-shares/{shareId}/decline", new FakeResponse(401, "{}",
            new Dictionary<string, string> { ["X-Auth-Error"] = "SESSION_REVOKED", ["X-Auth-Revoke-Reason"] = "device_limit" }));

        var ex = await Assert.ThrowsAsync<ApiSessionRevokedException>(() => _api.DeclineAsync(server.BaseUrl, FakeBackend.Token, shareId));

        // The reason comes from the X-Auth-Revoke-Reason header.
        Assert.Equal("device_limit", ex.Reason);
    }

    [Theory]
    [InlineData("{\"error\":\"SHARE_EXPIRED\"}", 410, "SHARE_EXPIRED")]
    [InlineData("{\"message\":\"Không tìm thấy\"}", 404, "Không tìm thấy")]
    [InlineData("<html>oops</html>", 502, "API error 502")]
    public async Task Download_ServerRefuses_ThrowsItsErrorAndWritesNothing(string body, int status, string expected)
    {
        using var server = new FakeHttpServer();
        var shareId = Guid.NewGuid();
        server.On("GET", $"/api/v1/session-shares/{shareId}/content", new FakeResponse(status, body));
        var dest = Path.Combine(_dir, "x.caldaza");

        // Progress may be null, and the expected size of 10 never matters because the status is
        // refused first.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _api.DownloadAsync(server.BaseUrl, FakeBackend.Token, shareId, dest, 10, null));

        Assert.Equal(expected, ex.Message);
        // A refused download leaves neither the target file nor a partial file behind.
        Assert.False(File.Exists(dest));
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public async Task Send_RecipientUnknown_Throws()
    {
        using var server = new FakeHttpServer();
        server.On("POST", $"/api/v1/workspaces/{FakeBackend.WorkspaceId}/session-shares",
            FakeResponse.Json(new { error = "RECIPIENT_NOT_FOUND" }, 404));
        var pack = Path.Combine(_dir, "p.caldaza");
        await File.WriteAllTextAsync(pack, "x");

        // A null progress is accepted for uploads too.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _api.SendAsync(server.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId, "nobody@x.test", "T", pack, null));

        Assert.Equal("RECIPIENT_NOT_FOUND", ex.Message);
    }

    [Fact]
    public async Task BadBackendUrl_Throws()
    {
        // A backend address that does not parse fails as InvalidOperationException without any
        // server involved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.ListReceivedAsync("not a url", FakeBackend.Token));
    }
}
