using System.Net.WebSockets;
using System.Text;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Infrastructure.Broadcast;
using Xunit;

namespace WelroVex.Studio.Tests.Infrastructure;

[Collection(MediaRuntimeCollection.Name)]
public sealed class WebsocketBroadcastEngineTests
{
    /// <summary>
    /// Shared setup for other broadcast tests. It connects, then sets a 720x1280 canvas at 30 fps,
    /// then creates the "main" scene, in that order.
    /// </summary>
    internal static async Task<WebsocketBroadcastEngine> ConnectAsync(StandInBundle bundle)
    {
        var (ok, log) = await bundle.Launcher.EnsureRunningAsync();
        Assert.True(ok, log);
        // The engine finds the control port in the launcher's runtime.json.
        var engine = new WebsocketBroadcastEngine(bundle.Launcher);
        await engine.ConnectAsync();
        await engine.InitializeAsync(new InitializeCanvasRequest(720, 1280, 30));
        await engine.CreateSceneAsync("main");
        return engine;
    }

    [Fact]
    public async Task A_source_is_added_laid_out_played_to_its_end_swapped_muted_and_removed()
    {
        using var bundle = new StandInBundle();
        await using var engine = await ConnectAsync(bundle);
        var clip = bundle.Clip("clip.mp4", 900);

        await engine.AddVideoAsync(new AddVideoRequest("avatar", clip, Loop: false));
        await engine.LayoutSourceAsync(new LayoutSourceRequest("avatar", "cover"));
        await engine.SetTransformAsync(new SetTransformRequest("avatar", 10, 20, 360, 640));
        await engine.PlayAsync("avatar");

        var playing = await engine.GetMediaStateAsync("avatar");
        Assert.True(playing!.Playing);
        Assert.Equal((clip, 900L), (playing.Path, playing.DurationMs));
        // The source size stays 720x1280 even after the 360x640 transform.
        Assert.Equal((720, 1280), await engine.GetSourceSizeAsync("avatar"));

        MediaState? state = null;
        // Wait.Until takes a synchronous predicate, so the call blocks here. The assignment keeps
        // the last polled state for the asserts below.
        await Wait.Until(() =>
            (state = engine.GetMediaStateAsync("avatar").GetAwaiter().GetResult())!.Ended);
        // An ended clip stops at its duration: 900 ms of 900 ms.
        Assert.Equal((false, 900L, "ended"), (state!.Playing, state.TimeMs, state.State));

        // The media is swapped in place; without auto-play it waits for Play.
        var next = bundle.Clip("next.mp4", 5000);
        await engine.ReplaceMediaAsync(new ReplaceMediaRequest("avatar", next, AutoPlay: false));
        state = await engine.GetMediaStateAsync("avatar");
        Assert.Equal((next, 5000L, "stopped"), (state!.Path, state.DurationMs, state.State));
        await engine.PlayAsync("avatar");
        Assert.True((await engine.GetMediaStateAsync("avatar"))!.Playing);

        await engine.SetMutedAsync("avatar", true);
        await engine.SetVolumeAsync("avatar", 0.25);
        Assert.Equal(new AudioVolumeState("avatar", 0.25, true), await engine.GetVolumeAsync("avatar"));

        // A MaxWidth of 360 scales the 720x1280 canvas to 360x640 and keeps the 9:16 ratio.
        var frame = await engine.GetPreviewFrameAsync(new PreviewFrameRequest(MaxWidth: 360));
        Assert.Equal((true, 360, 640), (frame!.Available, frame.Width, frame.Height));
        Assert.StartsWith("data:image/png;base64,", frame.ImageDataUrl);

        await engine.RemoveSourceAsync("avatar");
        // After removal, a state lookup throws a missing-source error, but a volume lookup returns
        // null instead of throwing.
        var gone = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.GetMediaStateAsync("avatar"));
        Assert.True(ModeABroadcastOrchestrator.IsMissingSourceError(gone));
        Assert.Null(await engine.GetVolumeAsync("avatar"));
    }

    [Fact]
    public async Task Runtime_errors_carry_the_texts_the_scene_code_reads()
    {
        using var bundle = new StandInBundle();
        await using var engine = await ConnectAsync(bundle);

        // A source whose media is not there yet has no size: the transform is skipped, not failed.
        await engine.AddVideoAsync(new AddVideoRequest("decor_0", Path.Combine(bundle.Root, "not-yet.mp4")));
        await ModeABroadcastOrchestrator.EnsureTransformAsync(engine, "decor_0", 0, 0, 100, 100);

        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ModeABroadcastOrchestrator.EnsureTransformAsync(engine, "nobody", 0, 0, 100, 100));
        // For an unknown source the runtime error is wrapped, and the inner exception is the one
        // IsMissingSourceError recognises.
        Assert.StartsWith("source.setTransform failed for 'nobody'", missing.Message);
        Assert.True(ModeABroadcastOrchestrator.IsMissingSourceError(missing.InnerException!));

        // A method the runtime lacks is answered with the code the studio's z-order fallback looks for.
        using var socket = new ClientWebSocket();
        // A raw socket bypasses the engine so that a method with no engine wrapper can be sent.
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{bundle.Port}/"), default);
        await socket.SendAsync("""{"id":1,"method":"source.nothing"}"""u8.ToArray(), WebSocketMessageType.Text, true, default);
        var reply = new byte[512];
        // The reply is expected to fit in one 512-byte read; only read.Count bytes are decoded.
        var read = await socket.ReceiveAsync(reply, default);
        Assert.Contains("unknown_method", Encoding.UTF8.GetString(reply, 0, read.Count));
    }

    [Fact]
    public async Task The_stream_is_configured_started_read_and_stopped()
    {
        using var bundle = new StandInBundle();
        await using var engine = await ConnectAsync(bundle);

        // Starting the stream before ConfigureStreamAsync fails.
        var early = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartStreamAsync());
        Assert.Contains("not configured", early.Message);

        await engine.ConfigureStreamAsync(new StreamOutputRequest("rtmp://127.0.0.1/live", "key-1", 3000));
        await engine.StartStreamAsync();
        var live = await engine.GetStreamHealthAsync();
        // Stream health reports the configured 3000 kbps and the canvas's 30 fps.
        Assert.Equal((true, "live", 3000, 30d), (live!.Streaming, live.State, live.BitrateKbps, live.Fps));
        Assert.True((await engine.GetStatusAsync()).Streaming);

        await engine.StopStreamAsync();
        var stopped = await engine.GetStreamHealthAsync();
        Assert.Equal((false, "stopped"), (stopped!.Streaming, stopped.State));
    }

    [Fact]
    public async Task Losing_the_runtime_drops_the_connection_and_says_so()
    {
        using var bundle = new StandInBundle();
        await using var engine = await ConnectAsync(bundle);
        var changes = new List<bool>();
        // The list is locked in both the handler and the wait, because the event and the poll may
        // run on different threads.
        engine.ConnectionChanged += c => { lock (changes) changes.Add(c); };
        Assert.True(engine.IsConnected);

        // The runtime process is killed without a call to the engine, so the engine has to notice
        // the closed socket by itself.
        bundle.Launcher.StopOwnedProcess();

        await Wait.Until(() => { lock (changes) return changes.Count > 0; });
        // Exactly one change, to disconnected, with no reconnect.
        Assert.Equal([false], changes);
        Assert.False(engine.IsConnected);
        var call = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.GetStatusAsync());
        Assert.Equal("Broadcast not connected", call.Message);
    }
}
