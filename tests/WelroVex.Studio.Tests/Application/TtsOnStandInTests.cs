/*
 * Tests text-to-speech output on the media runtime. TtsBroadcastService.SpeakAsync synthesises a
 * line with LocalStubTtsSynthesizer and returns the WAV path. When the broadcast is connected it
 * also plays the file on the TtsBroadcastService.SourceId source; when it is not, only the file is
 * made. ModeBScriptRunner reads script parts in SortOrder through the same service, raising
 * PartChanged for each, and with ScriptEndBehavior.Stop it stops after the last part.
 */
using WelroVex.Studio.Application.Tts;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Script;
using WelroVex.Studio.Infrastructure.Broadcast;
using WelroVex.Studio.Infrastructure.Tts;
using WelroVex.Studio.Tests.Infrastructure;
using Xunit;

namespace WelroVex.Studio.Tests.Application;

/// <summary>Spoken lines on the runtime stand-in; the stub synthesizer writes its WAVs under the collection's temp data folder.</summary>
[Collection(MediaRuntimeCollection.Name)]
public sealed class TtsOnStandInTests
{
    [Fact]
    public async Task A_spoken_line_plays_on_the_broadcast_as_the_tts_audio_source()
    {
        using var bundle = new StandInBundle();
        await using var engine = await WebsocketBroadcastEngineTests.ConnectAsync(bundle);
        var tts = new TtsBroadcastService(new LocalStubTtsSynthesizer(), engine);

        var path = await tts.SpeakAsync("Xin chào cả nhà");

        Assert.True(File.Exists(path));
        var state = await engine.GetMediaStateAsync(TtsBroadcastService.SourceId);
        // The tts source carries exactly the path SpeakAsync returned, and it is playing.
        Assert.Equal((path, true), (state!.Path, state.Playing));
    }

    [Fact]
    public async Task While_the_broadcast_is_disconnected_a_line_is_only_synthesised()
    {
        using var bundle = new StandInBundle();
        await using var engine = await WebsocketBroadcastEngineTests.ConnectAsync(bundle);
        // Disconnected before speaking, so SpeakAsync can only synthesise.
        await engine.DisconnectAsync();

        var path = await new TtsBroadcastService(new LocalStubTtsSynthesizer(), engine).SpeakAsync("Xin chào cả nhà");

        Assert.True(File.Exists(path));
        // Reconnecting is needed to query the runtime; the query then fails because no tts source
        // was ever added.
        await engine.ConnectAsync();
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.GetMediaStateAsync(TtsBroadcastService.SourceId));
        Assert.Contains("not found", missing.Message);
    }

    [Fact]
    public async Task Mode_B_reads_the_script_parts_in_order_and_stops_after_the_last()
    {
        using var bundle = new StandInBundle();
        await using var engine = await WebsocketBroadcastEngineTests.ConnectAsync(bundle);
        var synthesizer = new LocalStubTtsSynthesizer();
        // The parts are listed out of order; SortOrder 0 must be read first.
        var script = new ScriptDocument
        {
            EndBehavior = ScriptEndBehavior.Stop,
            Parts =
            {
                new ScriptPart { Title = "Chốt đơn", Text = "Chốt đơn nhé.", SortOrder = 1 },
                new ScriptPart { Title = "Chào", Text = "Chào cả nhà.", SortOrder = 0 },
            },
        };
        // The expected paths are produced by synthesising the same texts beforehand, so the
        // assertion relies on the same text giving the same path.
        string[] lines = [await synthesizer.SynthesizeAsync("Chào cả nhà."), await synthesizer.SynthesizeAsync("Chốt đơn nhé.")];

        var runner = new ModeBScriptRunner(new TtsBroadcastService(synthesizer, engine), engine);
        var parts = new List<(int, string)>();
        // The lock guards the list in case PartChanged is raised on the runner's thread.
        runner.PartChanged += (i, title) => { lock (parts) parts.Add((i, title)); };
        try
        {
            runner.Start(script);

            // Which line the runtime's "tts" source carries; between lines it is briefly removed.
            var seen = new List<string>();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (runner.IsRunning && clock.ElapsedMilliseconds < 10000)
            {
                // A query that lands in the gap between lines throws InvalidOperationException and
                // is skipped, so the gap does not end the loop.
                try
                {
                    var state = await engine.GetMediaStateAsync(TtsBroadcastService.SourceId);
                    if (seen.Count == 0 || seen[^1] != state!.Path) seen.Add(state!.Path);
                }
                catch (InvalidOperationException)
                {
                }
                await Task.Delay(25);
            }

            Assert.False(runner.IsRunning);
            Assert.Equal(lines, seen);
            Assert.Equal([(0, "Chào"), (1, "Chốt đơn")], parts);
            // After the last line the source is left in place in its ended state.
            Assert.True((await engine.GetMediaStateAsync(TtsBroadcastService.SourceId))!.Ended);
        }
        finally
        {
            // Stopping in finally keeps a failed assertion from leaving the runner speaking on the
            // shared runtime.
            runner.Stop();
        }
    }
}
