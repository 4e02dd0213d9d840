using System.IO;
using System.Linq;
using System.Text;

namespace WelroVex.Studio.Domain.Diagnostics;

/// <summary>
/// Shared safeguard for append-only diagnostic logs (studio.log, ffmpeg.log,
/// capcut.log). One writer gate + a size cap so a log that an error loop
/// is hammering on cannot fill the disk. When a file crosses the cap it is rolled
/// to `&lt;name&gt;.1`, overwriting the previous backup — so the newest entries
/// always live in the plain log file.
/// </summary>
public static class LogFile
{
    /// <summary>Roll a log file once it reaches this size (default 10 MB).</summary>
    public const long DefaultMaxBytes = 10L * 1024 * 1024;

    /// <summary>
    /// One gate for every path in this process, so writes to different logs also wait on each
    /// other.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Append text, rolling the file first if it is at the size cap.</summary>
    public static void Append(string path, string text)
        => Append(path, text, Encoding.UTF8, DefaultMaxBytes);

    public static void Append(string path, string text, Encoding encoding)
        => Append(path, text, encoding, DefaultMaxBytes);

    public static void Append(string path, string text, Encoding encoding, long maxBytes)
    {
        try
        {
            lock (Gate)
            {
                // The size check runs before the write. A file just under the cap can therefore
                // pass it by one whole append, and it rolls on the next call.
                RollIfNeeded(path, maxBytes);
                // AppendAllText creates a missing file but not a missing directory. That failure
                // is swallowed below.
                File.AppendAllText(path, text, encoding);
            }
        }
        catch { /* best-effort */ }
    }

    /// <summary>If the file is at/over the cap, move it to `&lt;name&gt;.1` (replacing
    /// any previous backup) so the live log file starts fresh.</summary>
    public static void RollIfNeeded(string path, long maxBytes)
    {
        try
        {
            var fi = new FileInfo(path);
            // A missing file is left alone, and a file exactly at maxBytes is rolled.
            if (!fi.Exists || fi.Length < maxBytes) return;
            // Only one backup is kept; the previous .1 is overwritten and lost.
            File.Move(path, path + ".1", overwrite: true);
        }
        catch { /* best-effort */ }
    }

    /// <summary>Delete all but the newest <paramref name="keepNewest"/> files matching
    /// a glob (e.g. event-*.jsonl).</summary>
    public static void PruneOld(string dir, string pattern, int keepNewest)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            var files = new DirectoryInfo(dir).GetFiles(pattern);
            // Ordered by last write time, not by name. A keepNewest of zero or less deletes every
            // match. Each delete has its own catch, so one locked file does not stop the rest.
            foreach (var f in files.OrderByDescending(f => f.LastWriteTimeUtc).Skip(keepNewest))
                try { f.Delete(); } catch { /* ignore */ }
        }
        catch { /* best-effort */ }
    }
}
