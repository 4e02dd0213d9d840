using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using WelroVex.Studio.Domain.Runtime;
using WelroVex.Studio.Infrastructure.Runtime;
using Xunit;

namespace WelroVex.Studio.Tests.Infrastructure;

/// <summary>
/// Tests that start the media runtime stand-in. They run one at a time with the local data folder
/// (rpc.log, playlist.log) pointed at a temporary folder.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class MediaRuntimeCollection : ICollectionFixture<MediaRuntimeCollection.LocalData>
{
    public const string Name = "MediaRuntime";

    public sealed class LocalData : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "wvx-data-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Field initializers run before the constructor body, so these keep the values from before
        /// the fixture replaced them, and Dispose puts those values back.
        /// </summary>
        private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string? _local = Environment.GetEnvironmentVariable("LOCALAPPDATA");

        public LocalData()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", _folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", _local);
            // An IOException on delete is ignored, so a leftover folder does not fail the run once
            // the variables are restored.
            try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
        }
    }
}

/// <summary>
/// A runtime bundle in a temporary folder: plugins64/ with one plugin, and a runtime.json whose HostExe
/// is the stand-in (stubs/MediaRuntime) built into the test output, on a free loopback port.
/// </summary>
public sealed class StandInBundle : IDisposable
{
    public const string Plugin = "obs-core.dll";

    public string Root { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "wvx-runtime-" + Guid.NewGuid().ToString("N"))).FullName;

    public int Port { get; } = Wait.FreePort();

    public PortableMediaRuntimeLauncher Launcher { get; }

    public static string HostExe => Path.Combine(AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "WelroVex.Broadcast.exe" : "WelroVex.Broadcast");

    public string Plugins => Path.Combine(Root, "plugins64");

    public StandInBundle()
    {
        Directory.CreateDirectory(Plugins);
        File.WriteAllBytes(Path.Combine(Plugins, Plugin), Encoding.ASCII.GetBytes("plugin v1"));
        // The hash is computed after the plugin file is written, so the manifest describes the
        // plugins folder as it stands.
        WriteManifest(MediaRuntimeBundleHash.ComputeFromPluginsDirectory(Plugins), HostExe);
        Launcher = new PortableMediaRuntimeLauncher(Root);
    }

    /// <summary>
    /// Overwrites runtime.json each call; the port stays the bundle's own.
    /// </summary>
    public void WriteManifest(string bundleHash, string hostExe) =>
        File.WriteAllText(Path.Combine(Root, "runtime.json"), JsonSerializer.Serialize(new MediaRuntimeManifest
        {
            Version = "1.0.0",
            BundleHash = bundleHash,
            Plugins = [Plugin],
            HostExe = hostExe,
            ControlPort = Port,
        }));

    /// <summary>A file with only an MP4 movie header, which is what gives the stand-in the clip's length.</summary>
    public string Clip(string name, int durationMs)
    {
        // A version 0 mvhd box: size and name, then version, flags and two timestamps left zero,
        // timescale at offset 20 and duration at 24. With timescale 1000, durationMs 1500 reads as
        // 1.5 s.
        var mvhd = new byte[108];
        BinaryPrimitives.WriteInt32BigEndian(mvhd, mvhd.Length);
        "mvhd"u8.CopyTo(mvhd.AsSpan(4));
        BinaryPrimitives.WriteInt32BigEndian(mvhd.AsSpan(20), 1000); // timescale
        BinaryPrimitives.WriteInt32BigEndian(mvhd.AsSpan(24), durationMs);
        var moov = new byte[8];
        // The moov box wraps the mvhd, so its size is 8 + 108 = 116.
        BinaryPrimitives.WriteInt32BigEndian(moov, 8 + mvhd.Length);
        "moov"u8.CopyTo(moov.AsSpan(4));
        var path = Path.Combine(Root, name);
        // A 16-byte ftyp box (size, "ftyp", "isom", zero minor version) comes first, so the file
        // is 132 bytes in all.
        File.WriteAllBytes(path, [0, 0, 0, 16, .. "ftypisom"u8, 0, 0, 0, 0, .. moov, .. mvhd]);
        return path;
    }

    /// <summary>
    /// Only checks that a TCP connect succeeds; no WebSocket handshake is made, so any listener on
    /// the port counts.
    /// </summary>
    public bool Answers()
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, Port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // The launcher's process is stopped before the folder is deleted; IO and access errors on
        // delete are ignored.
        Launcher.StopOwnedProcess();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
