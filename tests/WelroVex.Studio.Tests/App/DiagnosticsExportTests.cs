/*
 * Checks the support zip that DiagnosticsExporter builds by reading each archive entry back as
 * text through Read and asserting on entry names and contents. One test uses a connected engine.
 * One uses a launcher pointed at a folder that was never created. One puts a plain file where the
 * logs folder should be. The tests write into the local application data folder, so the class
 * joins MediaRuntimeCollection.
 */
using System.IO.Compression;
using WelroVex.Studio.Diagnostics;
using WelroVex.Studio.Infrastructure.Broadcast;
using WelroVex.Studio.Infrastructure.Runtime;
using WelroVex.Studio.Tests.Infrastructure;
using Xunit;

namespace WelroVex.Studio.Tests.App;

/// <summary>
/// Diagnostics: the support zip built from the studio's logs, the media runtime launcher and
/// the broadcast engine. The collection points the local data folder at a temporary one.
/// </summary>
[Collection(MediaRuntimeCollection.Name)]
public sealed class DiagnosticsExportTests
{
    /// <summary>
    /// Resolved through Environment.GetFolderPath on each access, so it follows whatever the
    /// environment variables point at when the test runs.
    /// </summary>
    private static string AppData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex");

    /// <summary>
    /// Maps each entry's full path, folders included, to its whole text. Two entries with the same
    /// name would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Read(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        return zip.Entries.ToDictionary(e => e.FullName, e =>
        {
            using var reader = new StreamReader(e.Open());
            return reader.ReadToEnd();
        });
    }

    [Fact]
    public async Task Export_PacksTheLogsWithRuntimeAndEngineState()
    {
        // Declared before the engine, so it is disposed after it, because using declarations
        // unwind in reverse order.
        using var bundle = new StandInBundle();
        await using var engine = await WebsocketBroadcastEngineTests.ConnectAsync(bundle);
        // EnsureDirs runs first so LogsDir exists for the writes. The preview log goes in the
        // app-data folder itself, and the TTS log goes in LogsDir.
        CaldazaPaths.EnsureDirs();
        File.WriteAllText(Path.Combine(AppData, "preview.log"), "frame 1\n");
        File.WriteAllText(Path.Combine(CaldazaPaths.LogsDir, "local-tts.log"), "tts ready\n");
        // An earlier support zip left in the logs folder. The assertions check that it is not
        // packed into the new archive.
        File.WriteAllText(Path.Combine(CaldazaPaths.LogsDir, "welrovex-support-old.zip"), "old");

        // On success, message holds the path of the new zip, which is why it is next checked as a
        // directory and passed to Read.
        var (ok, message) = await new DiagnosticsExporter(engine, bundle.Launcher).ExportSupportZipAsync();

        Assert.True(ok, message);
        Assert.Equal(CaldazaPaths.LogsDir, Path.GetDirectoryName(message));
        var entries = Read(message);
        Assert.Equal("frame 1\n", entries["logs/preview.log"]);
        // The expected names place entries under logs/ by their path relative to the app-data
        // folder. So preview.log, at the folder's top, becomes logs/preview.log, and the file in
        // LogsDir gains a second logs/ level.
        Assert.Equal("tts ready\n", entries["logs/logs/local-tts.log"]);
        Assert.DoesNotContain(entries.Keys, k => k.EndsWith(".zip"));
        Assert.Contains("Activity: running", entries["runtime.txt"]);
        Assert.Contains("Bundle: ok", entries["runtime.txt"]);
        Assert.Contains("Connected: True", entries["engine.txt"]);
        Assert.Contains("Canvas: 720x1280", entries["engine.txt"]);
        Assert.Contains("OS: ", entries["system.txt"]);
    }

    [Fact]
    public async Task Export_WithoutARuntime_NotesWhatIsMissing()
    {
        // A fresh folder that is never created, so the launcher finds no runtime bundle there.
        var root = Path.Combine(Path.GetTempPath(), "wvx-no-runtime-" + Guid.NewGuid().ToString("N"));
        var launcher = new PortableMediaRuntimeLauncher(root);
        // The engine is never connected, so engine.txt is expected to hold only the Connected
        // line.
        var engine = new WebsocketBroadcastEngine(launcher);

        var (ok, message) = await new DiagnosticsExporter(engine, launcher).ExportSupportZipAsync();

        Assert.True(ok, message);
        var entries = Read(message);
        // Trim drops surrounding whitespace such as a final newline, so the whole file can be
        // compared with one line.
        Assert.Equal("Connected: False", entries["engine.txt"].Trim());
        Assert.DoesNotContain("Bundle: ok", entries["runtime.txt"]);
        Assert.Contains("Bundle: ", entries["runtime.txt"]);
    }

    [Fact]
    public async Task Export_LogsFolderBlocked_ReportsTheErrorInsteadOfAPath()
    {
        // Makes sure the parent exists, so the file written at the logs path below can be created.
        Directory.CreateDirectory(AppData);
        var logs = CaldazaPaths.LogsDir;
        // A random suffix keeps the moved folder from colliding with one left by an earlier run.
        var moved = logs + ".moved-" + Guid.NewGuid().ToString("N")[..6];
        if (Directory.Exists(logs)) Directory.Move(logs, moved);
        // A plain file at the logs path makes any attempt to create or write into that folder
        // fail.
        File.WriteAllText(logs, "a file where the logs folder belongs");
        try
        {
            var launcher = new PortableMediaRuntimeLauncher(Path.GetTempPath());
            var (ok, message) = await new DiagnosticsExporter(new WebsocketBroadcastEngine(launcher), launcher)
                .ExportSupportZipAsync();

            Assert.False(ok);
            // On failure, message carries error text rather than a path, so no file by that name
            // should exist.
            Assert.False(File.Exists(message));
            Assert.NotEmpty(message);
        }
        finally
        {
            // Runs even when an assertion fails, deleting the blocking file and moving the real
            // logs folder back for the other tests in the collection.
            File.Delete(logs);
            if (Directory.Exists(moved)) Directory.Move(moved, logs);
        }
    }
}
