using Xunit;

using System.Runtime.CompilerServices;

namespace WelroVex.Studio.Tests.App;

/// <summary>
/// Points HOME and the XDG folders (which Environment.SpecialFolder reads on Linux) at a fresh
/// temporary folder before any test runs, so the program's settings stores never touch the real
/// home. The stores fix their paths on first use, so this must happen once, at load.
/// </summary>
internal static class AppTestEnvironment
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "welrovex-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        // GetFolderPath answers "" for a folder that does not exist, so each is created.
        foreach (var (name, dir) in new[] { ("XDG_CONFIG_HOME", ".config"), ("XDG_DATA_HOME", ".local/share"), ("XDG_CACHE_HOME", ".cache") })
        {
            var path = Path.Combine(Root, dir);
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable(name, path);
        }
        Environment.SetEnvironmentVariable("TZ", "UTC");
    }
}

/// <summary>Tests that share process-wide state (settings files, LocalTts) run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppStateCollection
{
    public const string Name = "App process state";
}
