using System.Collections.Concurrent;

namespace WelroVex.Studio.Domain.ModeA;

/// <summary>
/// Which clip files are straight-alpha WEBM/MKV — files whose Matroska header marks an alpha
/// channel. Only those extensions are inspected; the first 64 KiB of the file is searched for
/// either alpha marker, and the answer is remembered per path.</summary>
public static class ClipAlpha
{
    /// <summary>Memoized per path (case-insensitive); a path is read at most once.</summary>
    private static readonly ConcurrentDictionary<string, bool> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The Matroska <c>AlphaMode</c> element (ID <c>0x53C0</c>, size 1, value 1) a muxer
    /// writes for a track with an alpha channel.</summary>
    private static readonly byte[] AlphaModeElement = [0x53, 0xC0, 0x81, 0x01];

    /// <summary>The same fact as a LITERAL tag in the file (<b>UTF-8 bytes</b>, no length byte).</summary>
    private static readonly byte[] AlphaModeTag = "ALPHA_MODE"u8.ToArray();

    public static bool HasAlpha(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // The extension is lowercased first, so ".WEBM" and ".Mkv" pass the check too.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // ONLY a WEBM/MKV container is checked; any other extension counts as no alpha.
        if (ext is not (".webm" or ".mkv")) return false;

        // The first answer per path is kept for the life of the process, including a false from a
        // read that threw. A file replaced later keeps its old answer.
        return Cache.GetOrAdd(path, static p =>
        {
            try
            {
                using var stream = File.OpenRead(p);
                var buf = new byte[64 * 1024];
                // Only what this one Read returns is searched. A file shorter than the buffer
                // gives a shorter span.
                var read = stream.Read(buf, 0, buf.Length);
                var column = buf.AsSpan(0, read);
                // Either marker is enough.
                return column.IndexOf(AlphaModeElement) >= 0 || column.IndexOf(AlphaModeTag) >= 0;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });
    }
}
