using Xunit;
using WelroVex.Studio.Tests.App;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Infrastructure.Library;

namespace WelroVex.Studio.Tests.Infrastructure;

public sealed class HttpRemoteLibraryClientTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("wvx-up-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private const string Asset =
        "{\"id\":\"a1\",\"workspaceId\":\"ws1\",\"kind\":\"avatar\",\"displayName\":\"Host\",\"contentType\":\"video/mp4\"," +
        "\"byteSize\":3,\"sha256\":\"abc\",\"storageKey\":\"k/a1\",\"pixelWidth\":1080,\"pixelHeight\":1920,\"durationMs\":5000," +
        "\"createdUtc\":\"2025-01-01T00:00:00Z\"}";

    private static HttpRemoteLibraryClient ClientFor(FakeHttpServer server)
    {
        var client = new HttpRemoteLibraryClient();
        client.Configure(new Uri(server.BaseUrl), " ws1 ", "dev-9");
        client.SetAccessToken("tok");
        return client;
    }

    [Fact]
    public async Task ListsAndUploads_WithWorkspaceDeviceAndBearerHeaders()
    {
        using var server = new FakeHttpServer(r => new FakeResponse(r.Method == "GET" ? 200 : 201, r.Method == "GET" ? $"[{Asset}]" : Asset));
        var client = ClientFor(server);
        var file = Path.Combine(_dir, "host.mp4");
        File.WriteAllBytes(file, [1, 2, 3]);

        var listed = Assert.Single(await client.ListAsync("avatar"));
        var uploaded = await client.UploadAsync("avatar", "Host", file);

        Assert.Equal(("a1", "avatar", 1080, 5000), (listed.Id, listed.Kind, listed.PixelWidth, listed.DurationMs));
        Assert.Equal("a1", uploaded.Id);
        var requests = server.Requests.ToArray();
        Assert.Equal(("/api/v1/library/assets", "kind=avatar"), (requests[0].Path, requests[0].Query));
        Assert.All(server.Requests, r =>
            Assert.Equal(("ws1", "dev-9", "Bearer tok"), (r.Headers["X-Workspace-Id"], r.Headers["X-Device-Id"], r.Headers["Authorization"])));
        var upload = requests[1];
        Assert.Equal(("POST", "/api/v1/library/assets", ""), (upload.Method, upload.Path, upload.Query));
        Assert.Contains("name=displayName", upload.Body);
        Assert.Contains("filename=host.mp4", upload.Body);
    }

    [Theory]
    [InlineData("{\"error\":\"SESSION_LIMIT_REACHED\",\"maxSessions\":3}", 3, false)]
    [InlineData("{\"error\":\"TRIAL_ENDED\",\"message\":\"Hết thời gian dùng thử\"}", null, true)]
    public async Task CreateSession_MapsThePlanRefusalToSessionLimitReached(string body, int? max, bool trialEnded)
    {
        using var server = new FakeHttpServer(_ => new FakeResponse(409, body));

        var ex = await Assert.ThrowsAsync<SessionLimitReachedException>(() => ClientFor(server).CreateStudioSessionAsync("Live 1"));

        Assert.Equal((max, trialEnded), (ex.MaxSessions, ex.TrialEnded));
    }

    [Fact]
    public async Task Upload_MapsTooLargeToInsufficientStorage()
    {
        using var server = new FakeHttpServer(_ => new FakeResponse(413, "{\"error\":\"STORAGE_FULL\"}"));
        var file = Path.Combine(_dir, "big.png");
        File.WriteAllBytes(file, [1]);

        var ex = await Assert.ThrowsAsync<InsufficientRemoteStorageException>(() => ClientFor(server).UploadAsync("decor", "Big", file));

        Assert.Equal("{\"error\":\"STORAGE_FULL\"}", ex.ResponseBody);
    }
}
