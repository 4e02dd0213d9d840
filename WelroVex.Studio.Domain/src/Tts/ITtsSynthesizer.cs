/*
 * Synthesizes speech from text, optionally with a named voice, returning a string.
 */
namespace WelroVex.Studio.Domain.Tts;

public interface ITtsSynthesizer
{
    Task<string> SynthesizeAsync(string text, string? voiceName = null, CancellationToken cancellationToken = default);
}
