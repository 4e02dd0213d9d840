using Xunit;
namespace WelroVex.Studio.Tests;

/// <summary>
/// Tests that reach Environment.SpecialFolder run here, one at a time, with HOME and the XDG
/// folders pointed at a temporary folder.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection : ICollectionFixture<TempHomeFixture>
{
}

public sealed class TempHomeFixture : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();

    public TempHomeFixture()
    {
        Root = Directory.CreateTempSubdirectory("wvx-home-").FullName;
        foreach (var (name, sub) in new[] { ("HOME", ""), ("XDG_CONFIG_HOME", ".config"), ("XDG_DATA_HOME", ".local/share") })
        {
            _saved[name] = Environment.GetEnvironmentVariable(name);
            var dir = Path.Combine(Root, sub);
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable(name, dir);
        }
    }

    public string Root { get; }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}
