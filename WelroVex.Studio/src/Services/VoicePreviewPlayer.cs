using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace WelroVex.Studio.Services;

/// Plays a voice's AI preview. The wav caches under
/// %LOCALAPPDATA%\WelroVex\voice-samples. Callers share this one instance, so there
/// is only ever a single preview playing.
public sealed class VoicePreviewPlayer
{
    public static VoicePreviewPlayer Shared { get; } = new();

    private SoundPlayer? _player;
    /// <summary>
    /// SoundPlayer raises no end event, so the end is estimated from the wav length and polled
    /// every 250 ms.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private DateTime _ends;

    private VoicePreviewPlayer()
    {
        // Clears Playing and raises Changed at most about 250 ms after the estimated end.
        _timer.Tick += (_, _) => { if (DateTime.UtcNow >= _ends) Stop(); };
    }

    /// The key (typically the voice code) of whatever is playing now, or null.
    public string? Playing { get; private set; }

    public static string CacheDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelroVex", "voice-samples");

    public event EventHandler? Changed;

    /// Play the preview for `code`, downloading (and caching) it first if needed.
    /// `download` supplies the wav bytes; the caller owns the network.
    public async Task PlayAsync(string code, Func<Task<byte[]>> download)
    {
        // Ends the previous preview, and raises Changed, before a possibly slow download.
        Stop();
        // Keeps separators and dots out of the file name. Codes that reduce alike, such as "en_US"
        // and "enUS", share one cached file.
        var safe = new string(code.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
        var file = Path.Combine(CacheDir, safe + ".wav");
        if (!File.Exists(file))
        {
            // Resumes on the captured context so PlayFile, the timer and Changed run on the
            // caller's thread. A failed download throws before anything is cached or played.
            var bytes = await download().ConfigureAwait(true);
            Directory.CreateDirectory(CacheDir);
            await File.WriteAllBytesAsync(file, bytes).ConfigureAwait(true);
        }
        PlayFile(file, code);
    }

    public void PlayFile(string path, string key)
    {
        Stop();
        _player = new SoundPlayer(path);
        _player.Load();
        _player.Play();
        Playing = key;
        // Unreadable headers give 0, so the preview is cleared after at least half a second.
        _ends = DateTime.UtcNow.AddSeconds(Math.Max(0.5, WavSeconds(path)));
        _timer.Start();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        _timer.Stop();
        // A no-op when idle, so Changed fires only on an actual stop.
        if (_player is null && Playing is null) return;
        _player?.Stop();
        _player?.Dispose();
        _player = null;
        Playing = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// Duration from the wav's byte-rate header; 0 when unreadable.
    public static double WavSeconds(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var br = new BinaryReader(fs);
            fs.Position = 28; // "fmt " chunk body + 4 — avgBytesPerSec sits right here
            int byteRate = br.ReadInt32();
            // Assumes the data starts at byte 44. A 64044-byte file at 32000 bytes/s gives (64044
            // - 44) / 32000 = 2.0 s.
            return byteRate > 0 ? (fs.Length - 44) / (double)byteRate : 0;
        }
        catch { return 0; }
    }
}
