using System.Diagnostics;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Script;
using WelroVex.Studio.Domain.Voice;

namespace WelroVex.Studio.Application.Tts;

/// <summary>
/// Mode B: reads the live script aloud on the program, part by part and line by line, through
/// <see cref="TtsBroadcastService"/>; each line waits for the one before it to finish playing.
/// </summary>
public sealed class ModeBScriptRunner
{
    private const int PollMs = 150;

    /// <summary>A line that has not started playing by then is taken as done.</summary>
    private const int StartTimeoutMs = 5000;

    /// <summary>Upper bound for one line when the engine reports no duration.</summary>
    private const int LineTimeoutMs = 120_000;

    private readonly TtsBroadcastService _tts;
    private readonly IBroadcastEngine _engine;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public ModeBScriptRunner(TtsBroadcastService tts, IBroadcastEngine engine)
    {
        _tts = tts;
        _engine = engine;
    }

    public bool IsRunning
    {
        get
        {
            var t = _loop;
            // _loop is cleared by Stop, so IsRunning turns false at once.
            return t is not null && !t.IsCompleted;
        }
    }

    /// <summary>
    /// Raised on the runner's thread when a part starts: its zero-based position among the
    /// script's content parts, and its title.
    /// </summary>
    public event Action<int, string>? PartChanged;

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        try { _cts?.Dispose(); } catch { }
        _cts = null;
        _loop = null;
    }

    /// <summary>
    /// Reads the content parts that have voice on and some text, in script order. With
    /// <see cref="ScriptEndBehavior.Loop"/> the script starts over after the last part; with
    /// <see cref="ScriptEndBehavior.Stop"/> the run ends there. A script with nothing to read
    /// starts no run. The run also ends when the broadcast disconnects or a line fails.
    /// </summary>
    public void Start(ScriptDocument script)
    {
        ArgumentNullException.ThrowIfNull(script);
        Stop();

        // The texts are copied now, so edits made while the script runs wait for the next Start.
        var parts = script.ContentPartsInOrder()
            .Select((p, i) => (Index: i, p.Title, p.Text, p.VoiceEnabled))
            .Where(p => p.VoiceEnabled && !string.IsNullOrWhiteSpace(p.Text))
            .Select(p => (p.Index, p.Title, Lines: VoiceLineSplitter.Split(p.Text)))
            .ToList();
        if (parts.Count == 0)
            return;

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var voice = script.VoiceName;
        var loop = script.EndBehavior == ScriptEndBehavior.Loop;
        _loop = Task.Run(() => RunAsync(parts, voice, loop, token), token);
    }

    private async Task RunAsync(
        List<(int Index, string Title, IReadOnlyList<string> Lines)> parts,
        string? voice,
        bool loop,
        CancellationToken cancellationToken)
    {
        try
        {
            do
            {
                foreach (var part in parts)
                {
                    if (cancellationToken.IsCancellationRequested || !_engine.IsConnected)
                        return;
                    try { PartChanged?.Invoke(part.Index, part.Title); } catch { }

                    foreach (var line in part.Lines)
                    {
                        if (!_engine.IsConnected)
                            return;
                        await _tts.SpeakAsync(line, voice, cancellationToken).ConfigureAwait(false);
                        await WaitForLineEndAsync(_engine, TtsBroadcastService.SourceId, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            while (loop && !cancellationToken.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Stopped.
        }
        catch
        {
            // A line that cannot be spoken ends the run; IsRunning then reads false.
        }
    }

    /// <summary>
    /// Waits until the audio source <paramref name="sourceId"/> has played its line to the end (or is
    /// gone, never started, or ran past its duration), polling the engine. Also used by the voice host.
    /// </summary>
    public static async Task WaitForLineEndAsync(IBroadcastEngine engine, string sourceId, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var started = false;
        while (true)
        {
            await Task.Delay(PollMs, cancellationToken).ConfigureAwait(false);
            if (!engine.IsConnected)
                return;

            var state = await engine.GetMediaStateAsync(sourceId, cancellationToken).ConfigureAwait(false);
            // No state means the source is gone, so nothing is playing any more.
            if (state is null || state.Ended)
                return;
            if (state.Playing)
                started = true;
            else if (started || clock.ElapsedMilliseconds >= StartTimeoutMs)
                return;

            var limit = state.DurationMs > 0 ? state.DurationMs + StartTimeoutMs : LineTimeoutMs;
            if (clock.ElapsedMilliseconds >= limit)
                return;
        }
    }
}
