/*
 * Synthesizes speech to a WAV file through Windows SAPI and returns its path. Results are cached
 * by a hash of the voice and text. Whenever SAPI produces no file or throws, the work goes to the
 * injected fallback synthesizer. Speak runs on a thread-pool thread, so the caller is not blocked
 * while it speaks.
 */
using System.IO;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using WelroVex.Studio.Domain.Tts;

namespace WelroVex.Studio.Infrastructure.Tts;

/// <summary>
/// Development TTS: Windows SAPI — ใช้ voiceName ถ้ามี ไม่งั้นใช้เสียง default.
/// ใช้เพื่อให้ได้ยินของจริงเวลาเทสต์ ไม่ใช่ production realistic TTS
/// สำเร็จเสมอ: SAPI/Voice/ไฟล์ไม่พร้อม → fallback เป็น synthesizer สำรอง (ไม่ค้าง)
/// Synthesize off UI thread; เช็ค cancel ก่อน Speak เสมอ.
/// </summary>
public sealed class WindowsSpeechTtsSynthesizer : ITtsSynthesizer
{
    private readonly ITtsSynthesizer _fallback;

    public WindowsSpeechTtsSynthesizer(ITtsSynthesizer fallback)
    {
        _fallback = fallback;
    }

    public async Task<string> SynthesizeAsync(string text, string? voiceName = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        try
        {
            Directory.CreateDirectory(LocalStubTtsSynthesizer.CacheDirectory);
            // The file name uses the first 16 hex characters of the SHA-256 of "sapi|voice|text".
            // The "sapi" input and the "speech-" name prefix keep these files apart from the
            // stub's files in the same folder. An existing file is returned without synthesizing
            // again.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"sapi|{voiceName}|{text}"))).Substring(0, 16);
            var path = Path.Combine(LocalStubTtsSynthesizer.CacheDirectory, $"speech-{hash}.wav");
            if (File.Exists(path))
            {
                return path;
            }
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var speaker = new SpeechSynthesizer();
                if (!string.IsNullOrWhiteSpace(voiceName))
                {
                    // An unknown or unavailable voice is ignored, and the default voice speaks.
                    try { speaker.SelectVoice(voiceName); } catch { /* voice อื่น ๆ จะใช้ default */ }
                }
                speaker.SetOutputToWaveFile(path);
                speaker.Speak(text);
                speaker.SetOutputToNull();
            }, cancellationToken).ConfigureAwait(false);
            // Checked again because synthesis can finish without creating the file.
            if (File.Exists(path))
            {
                return path;
            }
            return await _fallback.SynthesizeAsync(text, voiceName, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, including cancellation, goes to the fallback with the same token. With
            // a cancelled token, the fallback may throw in turn.
            return await _fallback.SynthesizeAsync(text, voiceName, cancellationToken).ConfigureAwait(false);
        }
    }
}
