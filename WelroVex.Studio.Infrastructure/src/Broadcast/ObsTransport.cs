using System.IO;
using WelroVex.Studio.Domain.Diagnostics;

namespace WelroVex.Studio.Infrastructure.Broadcast;

/// <summary>
/// Non-ASCII пути к медиа заменяются для OBS: файл копируется в
/// %LocalAppData%\WelroVex\media-cache под именем с SHA-256 хешем (ASCII), и OBS-у шлётся этот путь.
/// Имя зависит только от исходного пути, поэтому повторная загрузка того же файла попадает в тот же кэш.
/// </summary>
public static class ObsMediaPathNormalizer
{
    /// <summary>
    /// Возвращает путь, который OBS примет как строку. Если источник ASCII или файла не существует —
    /// возвращает как есть.
    /// </summary>
    public static string ForObs(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        if (!File.Exists(path)) return path; // не наша проблема — OBS сам скажет missing
        // The whole path is checked, so a non-ASCII folder alone forces a copy.
        if (IsAscii(path)) return path;

        var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelroVex", "media-cache");
        Directory.CreateDirectory(cacheDir);

        var ext = Path.GetExtension(path);
        // Empty, over-10-character or non-ASCII extensions become ".bin" so the cache name stays
        // ASCII.
        if (string.IsNullOrEmpty(ext) || ext.Length > 10 || !IsAscii(ext)) ext = ".bin";
        // Hashes the path's UTF-8 bytes, not the file content; 16 hex characters keep 8 of the 32
        // digest bytes.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(path))).Substring(0, 16);
        var dst = Path.Combine(cacheDir, "m" + hash + ext.ToLowerInvariant());

        var src = new FileInfo(path);
        var dstInfo = new FileInfo(dst);
        // cached copy up to date by size+date — skip re-copy
        if (!dstInfo.Exists || dstInfo.Length != src.Length || dstInfo.LastWriteTimeUtc < src.LastWriteTimeUtc)
            File.Copy(path, dst, overwrite: true);

        return dst;
    }

    private static bool IsAscii(string s)
    {
        // Compares UTF-16 code units, so surrogate pairs also count as non-ASCII.
        foreach (var c in s) if (c > 127) return false;
        return true;
    }
}

/// <summary>
/// RPC trace log: per-call диагностика. Логи вида `HH:mm:ss.fff ...` в %LocalAppData%\WelroVex\rpc.log,
/// лимит 5MB. Запись буферизуется и сбрасывается в фоне.
/// </summary>
internal static class RpcTraceLog
{
    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> Pending = new();
    private static readonly string? LogPath;
    private static int _flushScheduled;
    private const long MaxBytes = 5 * 1024 * 1024;

    // Polling calls are logged only when they hit a non-ok outcome OR reach the slow threshold below.
    private static readonly HashSet<string> PollingMethods = new(StringComparer.Ordinal)
        { "media.getState", "preview.getSharedHandle", "preview.getFrame" };
    public const long SlowRpcMs = 50;

    static RpcTraceLog()
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex");
            Directory.CreateDirectory(dir);
            LogPath = Path.Combine(dir, "rpc.log");
        }
        catch { LogPath = null; }
    }

    public static bool ShouldLog(string method, string outcome, long ms)
    {
        // Keep non-polling RPCs always.
        if (!PollingMethods.Contains(method)) return true;
        // Keep polling lines only when something is off (non-ok outcome) or slow.
        return outcome != "ok" || ms >= SlowRpcMs;
    }

    public static void Write(string msg)
    {
        // Null when the folder could not be created; messages are then dropped.
        if (LogPath is null) return;
        Pending.Enqueue($"{DateTime.Now:HH:mm:ss.fff} {msg}");
        // Only the caller that flips the flag from 0 to 1 starts a flush, so one flush runs at a
        // time.
        if (Interlocked.CompareExchange(ref _flushScheduled, 1, 0) == 0) _ = Task.Run(FlushSoonAsync);
    }

    private static async Task FlushSoonAsync()
    {
        try
        {
            // Batches every line queued within 250 ms into one append.
            await Task.Delay(250).ConfigureAwait(false);
            var sb = new System.Text.StringBuilder();
            while (Pending.TryDequeue(out var line)) sb.Append(line).Append('\n');
            if (sb.Length > 0) LogFile.Append(LogPath, sb.ToString(), System.Text.Encoding.UTF8, MaxBytes);
        }
        catch { /* ignore */ }
        finally
        {
            Interlocked.Exchange(ref _flushScheduled, 0);
            // Lines queued after the dequeue loop saw the flag still set and started no flush, so
            // re-check here.
            if (!Pending.IsEmpty && Interlocked.CompareExchange(ref _flushScheduled, 1, 0) == 0)
                _ = Task.Run(FlushSoonAsync);
        }
    }
}
