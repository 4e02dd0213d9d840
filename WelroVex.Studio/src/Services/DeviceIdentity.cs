using System.IO;

namespace WelroVex.Studio.Services;

/// <summary>
/// Identifies this installation to the backend's device slots. The id is made once per Windows
/// user on this machine and kept in the local (non-roaming) AppData folder, so it stays the same
/// between starts and never follows the profile to another machine.
/// </summary>
public static class DeviceIdentity
{
    private static readonly Lazy<string> LazyId = new(LoadOrCreateId);

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "device-id");

    public static string Id => LazyId.Value;

    /// <summary>The name shown for this device in the account's device list.</summary>
    public static string Name => Environment.MachineName;

    private static string LoadOrCreateId()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var saved = File.ReadAllText(FilePath).Trim();
                if (Guid.TryParseExact(saved, "N", out _))
                    return saved;
            }
        }
        catch
        {
            // Unreadable: a new id is made below.
        }

        var id = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, id);
        }
        catch
        {
            // Not saved: this start still uses the id; the next start makes another.
        }

        return id;
    }
}
