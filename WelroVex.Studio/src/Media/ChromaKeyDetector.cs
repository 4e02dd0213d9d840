using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelroVex.Studio.Domain.ModeA;

namespace WelroVex.Studio.Media;

/// <summary>
/// Finds the backdrop colour of a greenscreen (or blue / magenta screen) avatar video: one frame
/// a little after the start is read and measured with <see cref="ChromaAutoKey.Detect"/>. Results
/// are kept per file (path and last write time), so each clip is measured once.
/// </summary>
public static class ChromaKeyDetector
{
    /// <summary>Width the frame is read at; the edges of a 320 px frame are plenty to measure.</summary>
    private const int FrameWidth = 320;

    private static readonly ConcurrentDictionary<string, string?> Measured = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, Task> Running = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The backdrop colour of the video as "#RRGGBB", measuring it now if needed; null when it cannot be read.</summary>
    public static string? Detect(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        var key = KeyOf(path);
        if (Measured.TryGetValue(key, out var known)) return known;
        var color = Measure(path);
        Measured[key] = color;
        return color;
    }

    /// <summary>The colour already measured for the video, without measuring; null when not measured yet.</summary>
    public static string? Peek(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        return Measured.TryGetValue(KeyOf(path), out var known) ? known : null;
    }

    /// <summary>Starts measuring, in the background, each video not measured yet.</summary>
    public static void Prewarm(IEnumerable<string> paths)
    {
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
            var key = KeyOf(path);
            if (Measured.ContainsKey(key)) continue;
            Running.GetOrAdd(key, k => Task.Run(() =>
            {
                try { Detect(path); }
                finally { Running.TryRemove(key, out _); }
            }));
        }
    }

    private static string KeyOf(string path) =>
        path + "|" + File.GetLastWriteTimeUtc(path).Ticks;

    private static string? Measure(string path)
    {
        try
        {
            var frame = VideoFrames.Grab(path, FrameWidth)?.Frame;
            if (frame is null) return null;
            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight, stride = w * 4;
            var pixels = new byte[stride * h];
            bgra.CopyPixels(pixels, stride, 0);
            return ChromaAutoKey.Detect(pixels, w, h, stride);
        }
        catch
        {
            return null;
        }
    }
}
