/*
 * Tests the studio's local text-to-speech path. Each test points LocalTts at an in-process
 * FakeHttpServer through StudioPrefs, then calls LocalTts directly or goes through
 * WelroVexApiClient and checks which server got the request. LocalTts keeps static state: the
 * applied prefs, ProbeInterval and the down flag. So the constructor shortens the interval, and
 * Dispose reapplies default prefs and restores the saved interval. The AppStateCollection
 * attribute stops these tests from running in parallel with others that share that state. Tests
 * rely on a later On for the same method and path replacing the answer registered in the
 * constructor.
 */
using System.Text;
using WelroVex.Studio.Services;
using Xunit;

namespace WelroVex.Studio.Tests.App;

/// <summary>The studio's local TTS client against a loopback stand-in of the TTS server (its URL setting points there).</summary>
[Collection(AppStateCollection.Name)]
public sealed class LocalTtsTests : IDisposable
{
    /// <summary>
    /// Only needs to round-trip unchanged, since the assertions compare it byte for byte with the
    /// returned audio.
    /// </summary>
    private static readonly byte[] Wav = Encoding.ASCII.GetBytes("RIFF....WAVEfmt fake-audio");
    private readonly FakeHttpServer _tts = new();
    /// <summary>
    /// Captured before the constructor changes the static value, so Dispose can put it back for
    /// whatever runs next.
    /// </summary>
    private readonly TimeSpan _probe = LocalTts.ProbeInterval;

    public LocalTtsTests()
    {
        // Set to 200 ms for this class only; because the property is static, Dispose restores it.
        LocalTts.ProbeInterval = TimeSpan.FromMilliseconds(200);
        // CheckHealthAsync reads this body into Health(true, null, 2, true): ready, queue and busy
        // fill the first, third and fourth values, and the second stays null.
        _tts.On("GET", "/health", FakeResponse.Json(new { ready = true, queue = 2, busy = true }));
        // The single-line route returns raw bytes, with duration and check sent as headers; they
        // come back as DurationMs 1500 and Check "ok".
        _tts.On("POST", "/api/v1/ai/tts", new FakeResponse(200, Headers: new Dictionary<string, string>
        {
            ["X-Tts-Duration-Ms"] = "1500", ["X-Tts-Check"] = "ok",
        }, Bytes: Wav));
        // Echoes each posted text in order, so the result items can be matched against the input,
        // for example "Một" then "Hai".
        _tts.On("POST", "/api/v1/ai/tts/batch", req => FakeResponse.Json(new
        {
            items = req.Json.GetProperty("texts").EnumerateArray().Select(t => new
            {
                text = t.GetString(), audioBase64 = Convert.ToBase64String(Wav), durationMs = 700, fromCache = false, check = "ok",
            }),
            characters = 9, voice = "vi-1",
        }));
    }

    /// <summary>
    /// Turns on the local engine at this server's URL; the fallback is the cloud unless a test
    /// passes another one.
    /// </summary>
    private void UseLocal(string fallback = LocalTts.FallbackCloud) =>
        LocalTts.Apply(new StudioPrefs(TtsEngine: LocalTts.EngineLocal, LocalTtsUrl: _tts.BaseUrl, LocalTtsFallback: fallback));

    public void Dispose()
    {
        // Default prefs switch the local engine off again, so no later test inherits it.
        LocalTts.Apply(new StudioPrefs());
        LocalTts.ProbeInterval = _probe;
        _tts.Dispose();
    }

    [Fact]
    public async Task LocalServer_ReportsHealthAndSpeaks()
    {
        UseLocal();

        var health = await LocalTts.CheckHealthAsync();
        var speech = await LocalTts.SynthesizeAsync("Xin chào", "vi-1", 1.1, "live", "vi-VN");
        var batch = await LocalTts.SynthesizeBatchAsync(new[] { "Một", "Hai" }, "vi-1", 1, "script", "vi");

        Assert.True(LocalTts.Enabled);
        Assert.Equal(new LocalTts.Health(true, null, 2, true), health);
        Assert.Equal(Wav, speech.Wav);
        Assert.Equal(1500, speech.DurationMs);
        Assert.True(speech.IsLocal);
        Assert.Equal("ok", speech.Check);
        Assert.Equal(new[] { "Một", "Hai" }, batch.Items.Select(i => i.Text));
        Assert.True(batch.IsLocal);
        // The call passed "vi-VN", yet the body sent "vi", so the client cuts the tag down to its
        // primary language before posting.
        var sent = _tts.Requests.Single(r => r.Path == "/api/v1/ai/tts").Json;
        Assert.Equal("vi", sent.GetProperty("language").GetString());
    }

    [Fact]
    public async Task ApiClient_RoutesSpeechToTheLocalServerWhileItIsChosen()
    {
        // FakeBackend is the cloud API here; while the local engine is chosen, the speech call
        // must not reach it.
        using var backend = new FakeBackend();
        UseLocal();

        var speech = await new WelroVexApiClient().AiSynthesizeSpeechAsync(backend.BaseUrl, FakeBackend.Token,
            FakeBackend.WorkspaceId, "Chào cả nhà", "vi-1", 1, purpose: "live");

        Assert.True(speech.IsLocal);
        // No request at all reached the backend, so neither synthesis nor any side call went to
        // the cloud.
        Assert.Empty(backend.Server.Requests);
    }

    [Theory]
    [InlineData("live", LocalTts.FallbackCloud, true)]
    [InlineData("script", LocalTts.FallbackCloud, false)] // script lines never go to the cloud
    [InlineData("live", LocalTts.FallbackSkip, false)]
    public async Task LocalFault_MarksItDown_AndFallsBackOnlyWhereAllowed(string purpose, string fallback, bool toCloud)
    {
        using var backend = new FakeBackend();
        // The cloud answer carries credit headers, which the client turns into CreditsCharged 1.
        backend.Server.On("POST", "/api/v1/ai/tts", new FakeResponse(200, Headers: new Dictionary<string, string>
        {
            ["X-Credits-Charged"] = "1", ["X-Credit-Balance"] = "99",
        }, Bytes: Wav));
        // A 500 is treated as a server fault: unlike the 400 in the last test, it marks the local
        // server down.
        _tts.On("POST", "/api/v1/ai/tts", FakeResponse.Json(new { code = "ENGINE_CRASHED", message = "GPU hết bộ nhớ" }, 500));
        UseLocal(fallback);
        var api = new WelroVexApiClient();

        Task<ApiAiSpeech> Speak() => api.AiSynthesizeSpeechAsync(backend.BaseUrl, FakeBackend.Token,
            FakeBackend.WorkspaceId, "Chào", "vi-1", 1, purpose: purpose);

        if (toCloud)
        {
            var speech = await Speak();
            Assert.False(speech.IsLocal);
            Assert.Equal(1, speech.CreditsCharged);
            Assert.Equal("POST /api/v1/ai/tts", Assert.Single(backend.Server.Calls));
        }
        else
        {
            // With no permitted fallback, the local server's code reaches the caller through
            // LocalTtsException.
            var ex = await Assert.ThrowsAsync<LocalTtsException>(Speak);
            Assert.Equal("ENGINE_CRASHED", ex.Code);
            Assert.Empty(backend.Server.Requests);
        }
        Assert.True(LocalTts.IsDown);
        // While down the next line does not try the local server again.
        var localCalls = _tts.Requests.Count;
        // In the cases without a fallback this call still throws while the server is down, so the
        // exception is swallowed; only the request count matters.
        try { await Speak(); } catch (LocalTtsException) { }
        Assert.Equal(localCalls, _tts.Requests.Count);
    }

    [Fact]
    public async Task ContentError_IsRaisedWithItsCode_AndDoesNotMarkTheServerDown()
    {
        using var backend = new FakeBackend();
        // A 400 means the text was refused, not that the engine failed.
        _tts.On("POST", "/api/v1/ai/tts", FakeResponse.Json(new { code = "TEXT_TOO_LONG", message = "Câu quá dài" }, 400));
        UseLocal();

        var ex = await Assert.ThrowsAsync<LocalTtsException>(() => new WelroVexApiClient().AiSynthesizeSpeechAsync(
            backend.BaseUrl, FakeBackend.Token, FakeBackend.WorkspaceId, new string('a', 5000), "vi-1", 1, purpose: "script"));

        Assert.Equal("TEXT_TOO_LONG", ex.Code);
        Assert.Contains("Câu quá dài", ex.Message);
        // A content error leaves the server usable, so later lines still try it.
        Assert.False(LocalTts.IsDown);
    }
}
