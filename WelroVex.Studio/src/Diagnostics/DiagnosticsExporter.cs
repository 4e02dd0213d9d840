using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Runtime;

namespace WelroVex.Studio.Diagnostics;

/// <summary>
/// Builds the support zip (Settings → Advanced → Export diagnostics): the studio's log files, the
/// media runtime launcher's state and the broadcast engine's status, plus a short system note.
/// The zip is written to <see cref="CaldazaPaths.LogsDir"/>.
/// </summary>
public sealed class DiagnosticsExporter
{
    /// <summary>The engine status is asked for at most this long, so a hung runtime cannot stall the export.</summary>
    private static readonly TimeSpan EngineStatusTimeout = TimeSpan.FromSeconds(3);

    private readonly IBroadcastEngine _broadcast;
    private readonly IMediaRuntimeLauncher _runtime;

    public DiagnosticsExporter(IBroadcastEngine broadcast, IMediaRuntimeLauncher runtime)
    {
        _broadcast = broadcast;
        _runtime = runtime;
    }

    /// <summary>
    /// Ok with the zip's full path, or not ok with the error text. Log files are read while the
    /// studio may still be writing them; one that cannot be read is noted in the zip and skipped.
    /// </summary>
    public async Task<(bool Ok, string Message)> ExportSupportZipAsync()
    {
        try
        {
            CaldazaPaths.EnsureDirs();
            var now = DateTimeOffset.Now;
            var zipPath = Path.Combine(CaldazaPaths.LogsDir, $"welrovex-support-{now:yyyyMMdd-HHmmss-fff}.zip");
            var engine = await DescribeEngineAsync().ConfigureAwait(false);
            var runtime = DescribeRuntime();

            await Task.Run(() =>
            {
                using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                var skipped = new List<string>();
                // Root logs (rpc.log, preview.log, playlist.log, … and their ".1" backups), then
                // everything in the logs folder except earlier support zips.
                AddFiles(zip, CaldazaPaths.AppDataDir, "*.log*", "logs/", skipped);
                AddFiles(zip, CaldazaPaths.LogsDir, "*", "logs/logs/", skipped);
                AddText(zip, "system.txt", DescribeSystem(now));
                AddText(zip, "runtime.txt", runtime);
                AddText(zip, "engine.txt", engine);
                if (skipped.Count > 0)
                    AddText(zip, "skipped.txt", string.Join(Environment.NewLine, skipped));
            }).ConfigureAwait(false);
            return (true, zipPath);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static void AddFiles(ZipArchive zip, string dir, string pattern, string prefix, List<string> skipped)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var path in Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly).Order(StringComparer.Ordinal))
        {
            if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                // ReadWrite sharing: a log still open for appending can be copied as it stands.
                using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var target = zip.CreateEntry(prefix + Path.GetFileName(path), CompressionLevel.Optimal).Open();
                source.CopyTo(target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skipped.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
        }
    }

    private static void AddText(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }

    private static string DescribeSystem(DateTimeOffset now)
    {
        var version = typeof(DiagnosticsExporter).Assembly.GetName().Version;
        return new StringBuilder()
            .AppendLine($"Exported: {now:yyyy-MM-dd HH:mm:ss zzz}")
            .AppendLine($"Studio: {version}")
            .AppendLine($"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})")
            .AppendLine($".NET: {RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})")
            .AppendLine($"Processors: {Environment.ProcessorCount}")
            .ToString();
    }

    private string DescribeRuntime()
    {
        var sb = new StringBuilder();
        try
        {
            var snap = _runtime.Snapshot();
            sb.AppendLine($"Activity: {snap.Activity}");
            sb.AppendLine($"Host: {snap.CurrentPath ?? "-"}");
            var root = _runtime.ResolveRuntimeRoot();
            sb.AppendLine($"Root: {root}");
            sb.AppendLine(_runtime.TryVerifyBundle(root, out var error) ? "Bundle: ok" : "Bundle: " + error);
        }
        catch (Exception ex)
        {
            sb.AppendLine("Launcher error: " + ex.Message);
        }

        return sb.ToString();
    }

    private async Task<string> DescribeEngineAsync()
    {
        var sb = new StringBuilder().AppendLine($"Connected: {_broadcast.IsConnected}");
        if (!_broadcast.IsConnected) return sb.ToString();
        try
        {
            using var cts = new CancellationTokenSource(EngineStatusTimeout);
            var s = await _broadcast.GetStatusAsync(cts.Token).ConfigureAwait(false);
            sb.AppendLine($"State: {s.State} · mode {s.Mode} · streaming {s.Streaming} · recording {s.Recording}");
            sb.AppendLine($"Canvas: {s.Width}x{s.Height} @ {s.Fps} fps (active {s.ActiveFps:0.#}) · encoder {s.Encoder}");
            if (await _broadcast.GetStreamHealthAsync(cts.Token).ConfigureAwait(false) is { } health)
                sb.AppendLine("Stream health: " + health);
        }
        catch (Exception ex)
        {
            sb.AppendLine("Status error: " + ex.Message);
        }

        return sb.ToString();
    }
}
