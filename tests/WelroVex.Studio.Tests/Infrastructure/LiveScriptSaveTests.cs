using Xunit;
using WelroVex.Studio.Tests.App;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Infrastructure.Library;

namespace WelroVex.Studio.Tests.Infrastructure;

/// <summary>
/// The live-script editor and the session's play-order switch save through
/// PUT …/live-scripts/{id}; a partial save names only the fields it changes.
/// </summary>
public sealed class LiveScriptSaveTests
{
    private static readonly Guid ScriptId = Guid.Parse("6f1c0e7a-2b1d-4b7e-9a51-3c2d1e0f9a11");

    private static HttpRemoteLibraryClient ClientFor(FakeHttpServer server)
    {
        var client = new HttpRemoteLibraryClient();
        client.Configure(new Uri(server.BaseUrl), "ws1", "dev-1");
        client.SetAccessToken("tok");
        return client;
    }

    [Fact]
    public async Task PlayOrderOnlySave_PutsTheOrderAndLeavesTheRestUnnamed()
    {
        using var server = new FakeHttpServer(_ => new FakeResponse(200,
            $"{{\"id\":\"{ScriptId}\",\"name\":\"Tối thứ 6\",\"mode\":\"video\",\"playOrder\":\"shuffle\"}}"));

        var saved = await ClientFor(server).SaveLiveScriptAsync(ScriptId, new RemoteSaveLiveScript(PlayOrder: "shuffle"));

        Assert.Equal((ScriptId, "shuffle"), (saved.Id, saved.PlayOrder));
        var put = Assert.Single(server.Requests);
        Assert.Equal(("PUT", $"/api/v1/workspaces/ws1/live-scripts/{ScriptId:D}", ""), (put.Method, put.Path, put.Query));
        Assert.Contains("\"playOrder\":\"shuffle\"", put.Body);
        Assert.Contains("\"name\":null", put.Body);
        Assert.Contains("\"clips\":null", put.Body);
    }

    [Theory]
    [InlineData("{\"error\":\"FORBIDDEN\"}", "Bạn không có quyền với kịch bản này.")]
    [InlineData("{\"error\":\"RATE_LIMITED\"}", "Không lưu được kịch bản live.")]
    public async Task RefusedSave_ThrowsTheUserFacingReason(string body, string message)
    {
        using var server = new FakeHttpServer(_ => new FakeResponse(403, body));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ClientFor(server).SaveLiveScriptAsync(ScriptId, new RemoteSaveLiveScript(Name: "X")));

        Assert.Equal(message, ex.Message);
    }
}
