using System;
using System.IO;

namespace WelroVex.Studio.Services;

/// <summary>Local folders of the studio: the logs every diagnostic writer puts under %LocalAppData%\WelroVex.</summary>
public static class CaldazaPaths
{
    public static string LocalRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex");

    public static string LogsDir { get; } = Path.Combine(LocalRoot, "logs");

    public static void EnsureDirs() => Directory.CreateDirectory(LogsDir);
}
