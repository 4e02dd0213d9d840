using System;
using System.IO;
using WelroVex.Studio.Domain.Diagnostics;

namespace WelroVex.Studio.Diagnostics;

/// <summary>
/// Trace of the audio mixer's mute/volume pushes to the media runtime, one line per step, in
/// %LocalAppData%\WelroVex\logs\audio-mute.log. Logging never throws.
/// </summary>
public static class AudioMuteLog
{
    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "logs", "audio-mute.log");

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            LogFile.Append(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {message}\n");
        }
        catch { /* diagnostics only */ }
    }
}
