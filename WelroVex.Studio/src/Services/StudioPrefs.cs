using System.IO;
using System.Text.Json;

namespace WelroVex.Studio.Services;

/// Settings that are the same across Studio: your default AI voice, your default
/// microphone (by Windows device id; "default" = Windows' own), and the GPU-readback
/// setting. Per-machine devices.
public sealed record StudioPrefs(string DefaultAiVoice = "",
                                 string MicDeviceId = "default",
                                 string RenderMode = StudioPrefs.RenderAuto,
                                 bool IgnoreStreamRecommendations = false,
                                 // Text-to-speech engine for Mode B: "cloud" (the
                                 // Studio TTS server) or "local" (this machine's
                                 // TTS sidecar — a local clone via Voice Lab).
                                 string TtsEngine = "cloud",
                                 // Where to find the local TTS server, and
                                 // what to do when it is down: "skip" the caption
                                 // or fall back to "cloud" for that line.
                                 string LocalTtsUrl = "http://127.0.0.1:8791",
                                 string LocalTtsFallback = "cloud")
{
    /// <summary>
    /// Only these three values survive Normalized. The match is exact and case-sensitive, so
    /// "Software" becomes "auto".
    /// </summary>
    public const string RenderAuto = "auto";
    public const string RenderSoftware = "software";
    public const string RenderHardware = "hardware";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelroVex", "studio", "studio-prefs.json");

    /// <summary>
    /// Never throws. A missing, unreadable or malformed file, or a JSON null, gives the defaults;
    /// only a parsed file goes through Normalized.
    /// </summary>
    public static StudioPrefs Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new StudioPrefs("", "default", RenderAuto, false, "cloud",
                    "http://127.0.0.1:8791", "cloud");
            return (JsonSerializer.Deserialize<StudioPrefs>(File.ReadAllText(FilePath), Json)
                    ?? new StudioPrefs("", "default", RenderAuto, false, "cloud",
                           "http://127.0.0.1:8791", "cloud")).Normalized();
        }
        catch { return new StudioPrefs("", "default", RenderAuto, false, "cloud",
            "http://127.0.0.1:8791", "cloud"); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writes the normalized copy, so the file only holds recognised render, engine and
        // fallback values. Unlike Load, I/O failures reach the caller.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Normalized(), Json));
    }

    /// <summary>
    /// A blank mic id becomes "default", a null voice becomes "", and an unknown render mode such
    /// as "gpu" becomes "auto".
    /// </summary>
    public StudioPrefs Normalized() => this with
    {
        DefaultAiVoice = (DefaultAiVoice ?? "").Trim(),
        MicDeviceId = string.IsNullOrWhiteSpace(MicDeviceId) ? "default" : MicDeviceId.Trim(),
        RenderMode = RenderMode is RenderSoftware or RenderHardware ? RenderMode : RenderAuto,
        // "local" only if explicitly chosen; anything else is the cloud engine.
        TtsEngine = TtsEngine == "local" ? "local" : "cloud",
        LocalTtsUrl = LocalTts.NormalizeUrl(LocalTtsUrl),
        LocalTtsFallback = LocalTtsFallback == "skip" ? "skip" : "cloud"
    };
}
