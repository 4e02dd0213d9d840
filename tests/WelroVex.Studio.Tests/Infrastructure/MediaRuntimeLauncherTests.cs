using WelroVex.Studio.Domain.Runtime;
using WelroVex.Studio.Infrastructure.Runtime;
using Xunit;

namespace WelroVex.Studio.Tests.Infrastructure;

[Collection(MediaRuntimeCollection.Name)]
public sealed class MediaRuntimeLauncherTests
{
    [Fact]
    public async Task Starts_the_runtime_from_runtime_json_reuses_it_and_stops_only_its_own()
    {
        using var bundle = new StandInBundle();

        var (ok, log) = await bundle.Launcher.EnsureRunningAsync();

        Assert.True(ok, log);
        Assert.True(bundle.Answers());
        Assert.Equal(("running", StandInBundle.HostExe), (bundle.Launcher.Snapshot().Activity, bundle.Launcher.Snapshot().CurrentPath));
        var pid = log[(log.IndexOf("pid ", StringComparison.Ordinal) + 4)..].Split(')')[0];

        // A second call finds its own runtime answering and starts nothing.
        var again = await bundle.Launcher.EnsureRunningAsync();
        Assert.True(again.Ok, again.LogText);
        Assert.Contains($"pid {pid}", again.LogText);

        // Another launcher over the same bundle reuses the runtime and does not own it.
        var other = new PortableMediaRuntimeLauncher(bundle.Root);
        Assert.True((await other.EnsureRunningAsync()).Ok);
        Assert.Equal("reused", other.Snapshot().Activity);
        other.StopOwnedProcess();
        Assert.True(bundle.Answers());

        bundle.Launcher.StopOwnedProcess();
        await Wait.Until(() => !bundle.Answers());
        Assert.Equal("stopped", bundle.Launcher.Snapshot().Activity);
    }

    [Theory]
    [InlineData("tampered plugin", "bundle hash mismatch")]
    [InlineData("plugin deleted", "plugin missing: " + StandInBundle.Plugin)]
    [InlineData("host missing", "host not found")]
    [InlineData("no plugins64", "plugins folder not found")]
    [InlineData("no runtime.json", "runtime.json not found")]
    public async Task Refuses_a_bundle_that_does_not_verify_and_starts_nothing(string fault, string error)
    {
        using var bundle = new StandInBundle();
        var plugin = Path.Combine(bundle.Plugins, StandInBundle.Plugin);
        switch (fault)
        {
            case "tampered plugin": File.WriteAllText(plugin, "plugin v2"); break;
            case "plugin deleted":
                File.Delete(plugin);
                bundle.WriteManifest(MediaRuntimeBundleHash.ComputeFromPluginsDirectory(bundle.Plugins), StandInBundle.HostExe);
                break;
            case "host missing":
                bundle.WriteManifest(MediaRuntimeBundleHash.ComputeFromPluginsDirectory(bundle.Plugins), "WelroVex.Broadcast.exe");
                break;
            case "no plugins64": Directory.Delete(bundle.Plugins, recursive: true); break;
            case "no runtime.json": File.Delete(Path.Combine(bundle.Root, "runtime.json")); break;
        }

        Assert.False(bundle.Launcher.TryVerifyBundle(bundle.Root, out var verifyError));
        var (ok, log) = await bundle.Launcher.EnsureRunningAsync();

        Assert.False(ok);
        Assert.Equal(verifyError, log);
        Assert.Contains(error, log);
        Assert.Equal("failed", bundle.Launcher.Snapshot().Activity);
        Assert.False(bundle.Answers());
    }
}
