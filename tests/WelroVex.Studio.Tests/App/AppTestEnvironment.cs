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
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(Root, ".cache"));
        Environment.SetEnvironmentVariable("TZ", "UTC");
    }
}

/// <summary>Tests that share process-wide state (settings files, LocalTts) run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppStateCollection
{
    public const string Name = "App process state";
}
