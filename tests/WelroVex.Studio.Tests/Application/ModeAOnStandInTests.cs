/*
 * Runs Mode A end to end on the media runtime reached through
 * WebsocketBroadcastEngineTests.ConnectAsync. ModeABroadcastOrchestrator.ApplyAsync first builds
 * the scene: the avatar source, the decor text layer and the avatar volume. ModeAPlaylistRunner
 * then plays the non-looping playlist clip after clip. The test polls the avatar's media state
 * every 50 ms, noting which clip is on air and how far each clip got. It then checks the
 * ClipChanged events and the IsSwapInProgress value seen inside each one.
 */
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Tests.Infrastructure;
using Xunit;

namespace WelroVex.Studio.Tests.Application;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so this test does not share the runtime
/// with another test in MediaRuntimeCollection while it runs.
/// </summary>
[Collection(MediaRuntimeCollection.Name)]
public sealed class ModeAOnStandInTests
{
    [Fact]
    public async Task Mode_A_builds_the_scene_and_plays_the_playlist_clip_after_clip()
    {
        using var bundle = new StandInBundle();
        await using var engine = await WebsocketBroadcastEngineTests.ConnectAsync(bundle);

        // Two clips; the test later expects each one to reach a position of 1200 ms.
        string[] clips = [bundle.Clip("intro.mp4", 1200), bundle.Clip("offer.mp4", 1200)];
        // With Loop false the runner stops after the last clip, which ends the poll loop below.
        var session = new ModeASession
        {
            Playlist = [.. clips],
            Loop = false,
            KeepVideoAudio = false,
            AvatarX = 0.1, AvatarY = 0.2, AvatarW = 0.8, AvatarH = 0.7,
            DecorText = "Sale 50%",
        };
        var orchestrator = new ModeABroadcastOrchestrator();
        await orchestrator.ApplyAsync(session, engine);

        // The avatar source reports 720×1280, whatever the fractional avatar box set above.
        Assert.Equal((720, 1280), await engine.GetSourceSizeAsync("avatar"));
        // The decor text produces a text layer under the legacy text-layer id with a non-zero
        // width.
        Assert.True((await engine.GetSourceSizeAsync(TextLayerDocument.SourceIdFor(TextLayerDocument.LegacyId))).Width > 0);
        Assert.Equal(new AudioVolumeState("avatar", 1, true), await engine.GetVolumeAsync("avatar"));

        var runner = new ModeAPlaylistRunner();
        var changed = new List<(int, string)>();
        var swapping = new List<bool>();
        // The lock guards the lists in case ClipChanged is raised on the runner's own thread.
        // IsSwapInProgress is read inside the handler so that its value at each announcement is
        // captured.
        runner.ClipChanged += (i, path) => { lock (changed) { changed.Add((i, path)); swapping.Add(runner.IsSwapInProgress); } };
        try
        {
            runner.Start(session, engine, orchestrator);

            // Watch the runtime's avatar: which clip is on it, and how far each one got.
            var seen = new List<string>();
            var reached = new Dictionary<string, long>();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Polling ends when the runner stops by itself or after a 15-second cap, so a stuck
            // runner fails the assertions instead of hanging the test.
            while (runner.IsRunning && clock.ElapsedMilliseconds < 15000)
            {
                var state = (await engine.GetMediaStateAsync("avatar"))!;
                // Records each path only when it differs from the last one seen, giving the order
                // in which clips went on air.
                if (seen.Count == 0 || seen[^1] != state.Path) seen.Add(state.Path);
                // An ended clip counts as its full DurationMs, because the last poll may not land
                // exactly on the end. For example, a poll that sees the clip Ended records 1200
                // even if the earlier TimeMs readings stopped short of it.
                reached[state.Path] = Math.Max(reached.GetValueOrDefault(state.Path), state.Ended ? state.DurationMs : state.TimeMs);
                await Task.Delay(50);
            }

            Assert.False(runner.IsRunning);
            Assert.Equal(clips, seen);
            Assert.All(clips, c => Assert.Equal(1200, reached[c]));
            Assert.Equal([(0, clips[0]), (1, clips[1])], changed);
            // Clip 0 is only announced by Start; clip 1 is announced while the runner loads it.
            Assert.Equal([false, true], swapping);
            Assert.False(runner.IsSwapInProgress);
            Assert.True((await engine.GetMediaStateAsync("avatar"))!.Ended);
        }
        finally
        {
            // Stopping in finally keeps a failed assertion from leaving the runner playing on the
            // shared runtime.
            runner.Stop();
        }
    }
}
