using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace WelroVex.Studio.Domain.Diagnostics;

/// <summary>
/// Optional JSONL lag trace. **No network, no telemetry** — local file only, and
/// only when explicitly enabled by setting the environment variable
/// <c>WELROVEX_LAG_PROBE=1</c> before launch. Default path:
/// <c>%LocalAppData%\WelroVex\logs\lag-probe-YYYYMMDD-HHmmss.jsonl</c>.
///
/// Each record: `{t, n, cat, msg, ms?, x?, tid}`:
/// - `t`/`n` wall-clock & monotonic counter so events can be aligned
///   with user reports;
/// - `cat` groups by subsystem (`cmd`, `json`, `host`, `avatar`, `comment`,
///   `ffmpeg`, `ffprobe`, `whisper`, `tts`, `http`, `ui`, …);
/// - `msg` short verb-led sentence ("package json write", "spawn ffmpeg cut");
/// - `ms` is the measured duration, when given;
/// - `x` is a free-form tag for special cases (e.g. "queue=12",
///   "file=ModuleGioiThieu.json", "skipped=cache");
/// - `tid` so UI-thread stalls vs. background-thread work can be distinguished.
///
/// Hot-path safety: writes go through an in-memory buffer that is flushed once it
/// holds 8KB or 250ms have passed since the last flush. Cheap enough to leave on for a
/// short lag investigation; **do not leave on permanently**.
/// </summary>
public static class LagProbe
{
    private static readonly object Gate = new();
    /// <summary>
    /// This is read once, when the type initialises. Setting the variable after launch has no
    /// effect, and only the exact value "1" enables the probe.
    /// </summary>
    private static readonly bool Enabled =
        string.Equals(Environment.GetEnvironmentVariable("WELROVEX_LAG_PROBE"), "1", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Set on first use of LogPath. The timestamp in the file name comes from that moment, so a run
    /// writes one file.
    /// </summary>
    private static string? _path;
    private static long _seq;
    /// <summary>
    /// Guarded by Gate. The 16K capacity is twice the 8K flush threshold, so a flush normally
    /// happens before the builder has to grow.
    /// </summary>
    private static readonly StringBuilder Buffer = new(16 * 1024);
    /// <summary>
    /// Stopwatch ticks, not DateTime ticks. It is compared against Stopwatch.Frequency / 4, which
    /// is 250 ms.
    /// </summary>
    private static long _lastFlushTicks;

    /// <summary>Absolute path of the local lag-probe log.</summary>
    public static string LogPath =>
        _path ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelroVex", "logs", $"lag-probe-{DateTime.Now:yyyyMMdd-HHmmss}.jsonl");

    /// <summary>True when WELROVEX_LAG_PROBE=1 was set at launch.</summary>
    public static bool IsEnabled => Enabled;

    /// <summary>Records a single event. Safe to call from any thread.</summary>
    public static void Event(string cat, string msg, long? ms = null, string? extra = null)
    {
        if (!Enabled) return;
        try
        {
            // Numbered before the lock is taken, so n is unique across threads, but two racing
            // lines can reach the buffer out of n order.
            var n = Interlocked.Increment(ref _seq);
            var when = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // The JSON line is built outside the lock to keep the time spent holding Gate short.
            var sb = new StringBuilder(192);
            sb.Append('{');
            sb.Append("\"t\":\"").Append(when).Append('"');
            sb.Append(",\"n\":").Append(n);
            sb.Append(",\"cat\":\"").Append(Escape(cat)).Append('"');
            sb.Append(",\"msg\":\"").Append(Escape(msg)).Append('"');
            if (ms.HasValue) sb.Append(",\"ms\":").Append(ms.Value.ToString(CultureInfo.InvariantCulture));
            // An empty extra omits the x field entirely instead of writing an empty string.
            if (!string.IsNullOrEmpty(extra)) sb.Append(",\"x\":\"").Append(Escape(extra)).Append('"');
            sb.Append(",\"tid\":").Append(Environment.CurrentManagedThreadId);
            sb.Append('}');
            lock (Gate)
            {
                // This runs on every event, so a log folder deleted mid-run is recreated.
                var dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir!);

                Buffer.AppendLine(sb.ToString());
                var now = Stopwatch.GetTimestamp();
                // Flushes at 8192 buffered chars (not bytes) or after 250 ms. The check only runs
                // when an event arrives, so once events stop, the tail stays buffered until Flush
                // is called.
                if (Buffer.Length >= 8 * 1024 ||
                    now - _lastFlushTicks > Stopwatch.Frequency / 4)
                {
                    // Going through LogFile gives this trace the same 10 MB roll cap. LogFile
                    // swallows write errors, so the buffer is still cleared and those lines are
                    // dropped.
                    LogFile.Append(LogPath, Buffer.ToString(), Encoding.UTF8);
                    Buffer.Clear();
                    _lastFlushTicks = now;
                }
            }
        }
        catch { /* never let diagnostics throw on a hot path */ }
    }

    /// <summary>
    /// Convenience helper for paths known to be slow:
    /// only records when <paramref name="ms"/> is at least <paramref name="thresholdMs"/>.
    /// </summary>
    public static void Slow(string cat, string msg, long ms, int thresholdMs = 30, string? extra = null)
    {
        // The threshold is inclusive: with the default of 30, an ms of exactly 30 is recorded.
        if (!Enabled) return;
        if (ms < thresholdMs) return;
        Event(cat, msg, ms, extra);
    }

    /// <summary>Force a synchronous flush.</summary>
    public static void Flush()
    {
        if (!Enabled) return;
        try
        {
            lock (Gate)
            {
                // An empty buffer returns without touching the disk.
                if (Buffer.Length == 0) return;
                var dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir!);
                LogFile.Append(LogPath, Buffer.ToString(), Encoding.UTF8);
                Buffer.Clear();
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Backslash is replaced first so the backslashes added before quotes are not doubled. CR and
    /// LF become spaces so each record stays on a single JSONL line.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("\\", "\\\\", StringComparison.Ordinal)
         .Replace("\"", "\\\"", StringComparison.Ordinal)
         .Replace("\r", " ", StringComparison.Ordinal)
         .Replace("\n", " ", StringComparison.Ordinal);
}
