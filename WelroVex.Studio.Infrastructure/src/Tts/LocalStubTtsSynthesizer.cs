using System.IO;
using System.Security.Cryptography;
using System.Text;
using WelroVex.Studio.Domain.Tts;

namespace WelroVex.Studio.Infrastructure.Tts;

/// <summary>
/// Dev/Test synthesizer: พ่น WAV ความถี่เดี่ยวเล็กๆ ไม่พึ่ง Microsoft.CognitiveServices.Speech.
/// ผลิตเพื่อ end-to-end flow: ตัดสินใจ → สังเคราะห์ → เล่นเสียงใน preview/broadcast
/// ไม่ใช้ใน production จริง แต่ใช้สำหรับ dev/test ได้ทันที
/// </summary>
public sealed class LocalStubTtsSynthesizer : ITtsSynthesizer
{
    /// <summary>โฟลเดอร์เก็บ WAV stub.</summary>
    public static string CacheDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelroVex", "studio", "tts");

    public Task<string> SynthesizeAsync(string text, string? voiceName = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        cancellationToken.ThrowIfCancellationRequested();

        Directory.CreateDirectory(CacheDirectory);
        // The "stub|" prefix keeps these keys apart from the speech synthesizer's keys in the
        // shared folder. Only the first 16 hex characters (64 bits) of the hash are kept. The same
        // voice and text always map to the same file.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"stub|{voiceName}|{text}"))).Substring(0, 16);
        var path = Path.Combine(CacheDirectory, $"stub-{hash}.wav");
        // A file already on disk is returned as-is, without being rewritten.
        if (File.Exists(path))
        {
            return Task.FromResult(path);
        }

        // พิมพ์สั้นๆ ก็ยังมีเสียง (อย่างน้อย 0.6 วินาที); ข้อความยาวไม่เกิน 12 วินาที เพื่อกันเสียงค้าง
        var seconds = Math.Clamp(0.4 + (text.Length * 0.045), 0.6, 12.0);
        // The length grows 0.045 s per character. For example, 5 characters give 0.4 + 0.225 =
        // 0.625 s. 300 characters give 13.9 s, which is clamped to 12.
        WriteToneWav(path, seconds);
        return Task.FromResult(path);
    }

    private static void WriteToneWav(string path, double seconds)
    {
        const int SampleRate = 22050;
        // The sample count is truncated. For example, 22050 × 0.625 = 13781.25, which becomes
        // 13781.
        var samples = (int)(SampleRate * seconds);
        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);

        var dataSize = samples * sizeof(short);
        // RIFF header
        bw.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size is 36 + data bytes: 4 for "WAVE", 24 for the fmt chunk and 8 for the data
        // header.
        bw.Write(36 + dataSize);
        bw.Write(Encoding.ASCII.GetBytes("WAVE"));
        // fmt chunk (PCM, mono, 16-bit)
        bw.Write(Encoding.ASCII.GetBytes("fmt "));
        bw.Write(16);
        bw.Write((short)1); // PCM
        bw.Write((short)1); // mono
        bw.Write(SampleRate);
        // The byte rate is SampleRate × block align: 22050 × 2 = 44100.
        bw.Write(SampleRate * 2);
        bw.Write((short)2); // block align
        bw.Write((short)16); // bits/sample
        // data chunk
        bw.Write(Encoding.ASCII.GetBytes("data"));
        bw.Write(dataSize);

        // โทน 440 Hz เบาๆ + fade in/out ธรรมดา
        const double Freq = 2.0 * Math.PI * 440.0;
        for (var i = 0; i < samples; i++)
        {
            var t = i / (double)SampleRate;
            // This ramps linearly over 0.25 s at each end. The 0.6 s minimum means the two ramps
            // never overlap.
            var fade = Math.Min(1.0, Math.Min(t * 4.0, (seconds - t) * 4.0));
            // The peak of 6000 stays well below the short maximum of 32767, so the tone never
            // clips.
            var amp = (short)(Math.Sin(Freq * t) * 6000.0 * fade);
            bw.Write(amp);
        }
    }
}
