using WelroVex.Studio.Application.Tts;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Voice;

namespace WelroVex.Studio.Services;

/// <summary>
/// The AI voice host: reads the session's script lines one after another on the program (audio
/// source <c>voice_host</c>), and fits the lines queued in <see cref="Inserts"/> (seller's
/// "say now", replies to comments) in between. Events are raised on the runner's thread.
/// </summary>
public sealed class VoiceHostRunner
{
    private const string SourceId = "voice_host";
    private const int IdlePollMs = 200;

    private readonly IBroadcastEngine _engine;
    private readonly Func<VoiceLine, CancellationToken, Task<string>> _synthesize;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private Guid? _jumpTo;
    private volatile VoiceLine? _current;
    private volatile bool _holdReplies;

    /// <param name="engine">The broadcast the voice plays into.</param>
    /// <param name="synthesize">Gives the WAV path of a line (its own audio, a cached or a new synthesis).</param>
    public VoiceHostRunner(IBroadcastEngine engine, Func<VoiceLine, CancellationToken, Task<string>> synthesize)
    {
        _engine = engine;
        _synthesize = synthesize;
    }

    /// <summary>Lines waiting to be read between script lines.</summary>
    public VoiceInsertQueue Inserts { get; } = new();

    /// <summary>The line being read now, null between lines.</summary>
    public VoiceLine? Current => _current;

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
    /// When set, reply lines (<see cref="VoiceLineSources.IsReply"/>) wait until the script
    /// finishes the current product's section instead of cutting into it.
    /// </summary>
    public bool HoldRepliesToSectionEnd
    {
        get => _holdReplies;
        set => _holdReplies = value;
    }

    public event Action<VoiceLine>? LineStarted;

    /// <summary>True while a line's audio plays, false once it ends.</summary>
    public event Action<bool>? SpeakingChanged;

    /// <summary>A line could not be read; carries the error text. The runner goes on with the next line.</summary>
    public event Action<string>? Failed;

    /// <summary>The run has ended: stopped, script read through, or the broadcast disconnected.</summary>
    public event Action? Stopped;

    /// <summary>
    /// Starts reading <paramref name="lines"/> from the top, replacing any earlier run.
    /// </summary>
    /// <param name="loop">
    /// Start the script over after its last line and keep waiting for inserts; without it the run
    /// ends once the script is read and no insert is waiting. With no lines and
    /// <paramref name="loop"/> set, the runner only reads inserts, as they come.
    /// </param>
    /// <param name="enableSellerChat">
    /// Let queued inserts in between script lines. Without it they wait until the script has been
    /// read through.
    /// </param>
    public void Start(IReadOnlyList<VoiceLine> lines, bool loop = false, bool enableSellerChat = false)
    {
        ArgumentNullException.ThrowIfNull(lines);
        Stop();
        lock (_gate) _jumpTo = null;
        var script = lines.ToList();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _loop = Task.Run(() => RunAsync(script, loop, enableSellerChat, token), token);
    }

    public void Stop()
    {
        var wasRunning = IsRunning;
        try { _cts?.Cancel(); } catch { }
        try { _cts?.Dispose(); } catch { }
        _cts = null;
        _loop = null;
        _current = null;
        // The line on air is cut off too.
        if (wasRunning && _engine.IsConnected)
            _ = _engine.RemoveSourceAsync(SourceId, CancellationToken.None).ContinueWith(static _ => { }, TaskScheduler.Default); // fire-and-forget: not awaited, result intentionally ignored
    }

    /// <summary>
    /// After the current line, go on with the first script line of this product. Nothing
    /// changes when the script is already on that product or has no line for it.
    /// </summary>
    public void RequestJumpToProduct(Guid productId)
    {
        lock (_gate) _jumpTo = productId;
    }

    private async Task RunAsync(List<VoiceLine> lines, bool loop, bool enableSellerChat, CancellationToken ct)
    {
        var next = 0;
        VoiceLine? lastScript = null;
        try
        {
            while (!ct.IsCancellationRequested && _engine.IsConnected)
            {
                Guid? jump;
                lock (_gate) { jump = _jumpTo; _jumpTo = null; }
                if (jump is { } productId && LipsyncScriptFlow.JumpIndex(lines, lastScript, productId) is { } at)
                    next = at;

                var scriptLeft = next < lines.Count;
                VoiceLine? line = null;
                if (!scriptLeft || enableSellerChat)
                {
                    // Replies held to the section end may still not go while the next script line
                    // continues the product being read.
                    var holdReplies = _holdReplies && scriptLeft && LipsyncScriptFlow.ContinuesSection(lines, next, lastScript);
                    line = Inserts.TryDequeue(holdReplies ? l => !VoiceLineSources.IsReply(l.Source) : null);
                }

                if (line is null && scriptLeft)
                {
                    line = lines[next++];
                    lastScript = line;
                }

                if (line is null)
                {
                    if (loop && lines.Count > 0)
                    {
                        next = 0;
                        continue;
                    }

                    if (!loop && Inserts.Count == 0)
                        return;
                    await Task.Delay(IdlePollMs, ct).ConfigureAwait(false);
                    continue;
                }

                await ReadLineAsync(line, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Stopped.
        }
        finally
        {
            _current = null;
            try { Stopped?.Invoke(); } catch { }
        }
    }

    private async Task ReadLineAsync(VoiceLine line, CancellationToken ct)
    {
        var speaking = false;
        _current = line;
        try
        {
            var path = await _synthesize(line, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            try { LineStarted?.Invoke(line); } catch { }

            try { await _engine.RemoveSourceAsync(SourceId, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { /* not there yet */ }
            await _engine.AddAudioAsync(new AddAudioRequest(SourceId, path), ct).ConfigureAwait(false);
            await _engine.PlayAsync(SourceId, ct).ConfigureAwait(false);

            speaking = true;
            try { SpeakingChanged?.Invoke(true); } catch { }
            await ModeBScriptRunner.WaitForLineEndAsync(_engine, SourceId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            try { Failed?.Invoke(ex.Message); } catch { }
            // A pause after a failure keeps a script whose every line fails from spinning.
            await Task.Delay(1000, ct).ConfigureAwait(false);
        }
        finally
        {
            _current = null;
            if (speaking)
            {
                try { SpeakingChanged?.Invoke(false); } catch { }
            }
        }
    }
}
