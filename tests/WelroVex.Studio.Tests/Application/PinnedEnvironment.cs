using Xunit;

namespace WelroVex.Studio.Tests.Application;

/// <summary>Process-wide state for the "Environment" collection (see EnvironmentCollection).</summary>
public static class PinnedEnvironment
{
    public const string Name = "Environment";

    /// <summary>Points TZ at <paramref name="zone"/> until disposed; TimeZoneInfo.Local is re-read both ways.</summary>
    public static IDisposable TimeZone(string zone)
    {
        var before = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", zone);
        TimeZoneInfo.ClearCachedData();
        return new Restore(() =>
        {
            Environment.SetEnvironmentVariable("TZ", before);
            TimeZoneInfo.ClearCachedData();
        });
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
