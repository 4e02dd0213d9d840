namespace WelroVex.Studio.Diagnostics;

/// <summary>
/// Folders of this installation on disk. The studio's logs sit in %LocalAppData%\WelroVex
/// (rpc.log, preview.log, playlist.log, …) and in its logs subfolder (local-tts.log, support zips).
/// </summary>
public static class CaldazaPaths
{
    /// <summary>%LocalAppData%\WelroVex — the root the studio's own log files are written to.</summary>
    internal static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex");

    /// <summary>%LocalAppData%\WelroVex\logs.</summary>
    public static string LogsDir => Path.Combine(AppDataDir, "logs");

    /// <summary>Creates the folders above when they are missing.</summary>
    public static void EnsureDirs() => Directory.CreateDirectory(LogsDir);
}
