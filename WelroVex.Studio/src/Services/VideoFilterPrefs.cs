/*
 * Holds the chromakey and output-adjustment values and keeps them as indented JSON under roaming
 * app data. Load returns fresh defaults when the file is missing, deserializes to null or fails to
 * read. Save creates the folder first and swallows every error.
 */
using System.IO;
using System.Text.Json;
using WelroVex.Studio.Domain.ModeA;

namespace WelroVex.Studio.Services;

/// The global chromakey defaults (colour, similarity, smoothness, spill, opacity)
/// and output video adjustments (gamma, contrast, brightness + LUT), shared by every
/// video layer.
public sealed record VideoFilterPrefs
{
    public string ChromaColor { get; init; } = "auto";
    public double Similarity { get; init; } = 0.15;
    public double Smoothness { get; init; } = 0.08;
    public double Spill { get; init; } = 0.08;
    public double Opacity { get; init; } = 1.0;

    public double Contrast { get; init; } = 1.0;
    public double Brightness { get; init; } = 1.0;
    public double Gamma { get; init; } = 1.0;
    public string Lut { get; init; } = "";

    /// Extra video filters. See VideoFilterSettings.
    public VideoFilterSettings Filters { get; init; } = VideoFilterSettings.None;

    public bool LoopCrossfade { get; init; }

    /// <summary>
    /// Default options mean property names are written as declared and matched case-sensitively on
    /// read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public static string FilePath { get; } = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "WelroVex", "studio", "video-filters.json");

    public static VideoFilterPrefs Load()
    {
        try
        {
            // Keys absent from the JSON keep the initializer values declared above.
            if (!File.Exists(FilePath)) return new VideoFilterPrefs();
            return JsonSerializer.Deserialize<VideoFilterPrefs>(File.ReadAllText(FilePath), Json)
                   ?? new VideoFilterPrefs();
        }
        catch { return new VideoFilterPrefs(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The record is written as is, so values are not clamped or normalized before saving.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch { }
    }
}
