using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Tts;

namespace WelroVex.Studio.Application.Tts;

/// <summary>
/// Speaks a line into the broadcast: the text is synthesised to a WAV file, which then plays on
/// the program as the audio source <see cref="SourceId"/>. Each new line replaces the one before,
/// so only one spoken line is on air at a time.
/// </summary>
public sealed class TtsBroadcastService
{
    /// <summary>The broadcast audio source that carries the spoken line.</summary>
    public const string SourceId = "tts";

    private readonly ITtsSynthesizer _synthesizer;
    private readonly IBroadcastEngine _engine;

    /// <summary>
    /// Calls can come from the UI, the comment pipeline and the script runner at once; the gate
    /// keeps one line's remove/add/play from interleaving with another's.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public TtsBroadcastService(ITtsSynthesizer synthesizer, IBroadcastEngine engine)
    {
        _synthesizer = synthesizer;
        _engine = engine;
    }

    /// <summary>
    /// Returns the WAV path. While the broadcast is not connected the line is only synthesised
    /// (and so cached) and nothing plays; synthesis and engine errors reach the caller.
    /// </summary>
    public async Task<string> SpeakAsync(string text, string? voiceName = null, CancellationToken cancellationToken = default)
    {
        var path = await _synthesizer.SynthesizeAsync(text, voiceName, cancellationToken).ConfigureAwait(false);
        if (!_engine.IsConnected)
            return path;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The previous line's source may not exist (first line, or after a canvas reset).
            try { await _engine.RemoveSourceAsync(SourceId, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }

            await _engine.AddAudioAsync(new AddAudioRequest(SourceId, path), cancellationToken).ConfigureAwait(false);
            await _engine.PlayAsync(SourceId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        return path;
    }
}
