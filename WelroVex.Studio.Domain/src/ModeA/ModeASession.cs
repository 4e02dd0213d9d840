/*
 * Holds the editable state of a Mode A broadcast: script clips, avatar placement, decor and text
 * layers, a single decor text and frame, chroma and filter settings, and optional callbacks the
 * host can plug in. GetClips resolves the playable clips, and IsReady uses it before pointing
 * VideoPath at the first one. ChromaRequestFor chooses keying settings from clip alpha first, then
 * a per-clip profile, then the shared session values. Per-layer turns are stored by id and applied
 * to transform requests, and ShowsSource combines a layer's flag with an optional hiding rule.
 */
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.Domain.ModeA;

public sealed class ModeASession
{
    public string VideoPath { get; set; } = "";

    public List<string> Playlist { get; set; } = new();

    // Avatar placement: normalized rect. Negative = default placement.
    public double AvatarX { get; set; } = -1;
    public double AvatarY { get; set; } = -1;
    public double AvatarW { get; set; } = -1;
    public double AvatarH { get; set; } = -1;
    public bool AvatarVisible { get; set; } = true;

    public List<DecorLayer> DecorLayers { get; set; } = new();

    public List<TextLayerDocument> TextLayers { get; set; } = new();

    public string? DecorText { get; set; }
    public bool DecorTextVisible { get; set; } = true;
    public string DecorTextColor { get; set; } = "#FFF5F7FB";
    public double DecorTextX { get; set; } = 0.04;
    public double DecorTextY { get; set; } = 0.04;
    public double DecorTextW { get; set; } = 0.50;
    public double DecorTextH { get; set; } = 0.10;
    public int DecorTextFontSize { get; set; } = 42;
    public string DecorTextFont { get; set; } = "Segoe UI";
    public string DecorTextAlign { get; set; } = "left";
    public bool DecorTextOutline { get; set; } = true;
    public string DecorTextOutlineColor { get; set; } = "#FF000000";
    public int DecorTextOutlineSize { get; set; } = 2;
    public double DecorTextOpacity { get; set; } = 1.0;

    public bool DecorFrameEnabled { get; set; }
    public bool DecorFrameVisible { get; set; } = true;
    public string DecorFrameColor { get; set; } = "#CC111827";
    public string? DecorFrameImagePath { get; set; }
    public double DecorFrameX { get; set; } = 0.65;
    public double DecorFrameY { get; set; } = 0.65;
    public double DecorFrameW { get; set; } = 0.32;
    public double DecorFrameH { get; set; } = 0.32;

    /// <summary>
    /// Keyed case-insensitively by layer id. Turned looks up request.Id here and returns the
    /// request unchanged when no turn is stored.
    /// </summary>
    public Dictionary<string, LayerTurn> Turns { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string>? ZOrderSourceIds { get; set; }

    /// <summary>Applies the target layer's saved flip/rotate on top of a drag/resize transform.</summary>
    public SetTransformRequest Turned(SetTransformRequest request, double canvasW, double canvasH) =>
        Turns.TryGetValue(request.Id, out var turn) ? turn.ApplyTo(request, canvasW, canvasH) : request;

    /// <summary>
    /// Optional rule that hides a source regardless of its own visibility flag.
    /// </summary>
    public Func<string, bool>? IsSourceRuleHidden { get; set; }

    /// <summary>
    /// Hidden when the flag is false or the rule returns true; a null rule, or one returning false,
    /// leaves the flag in control.
    /// </summary>
    public bool ShowsSource(string sourceId, bool visible) =>
        visible && IsSourceRuleHidden?.Invoke(sourceId) != true;

    public int LoopCrossfadeMs { get; set; }

    /// <summary>When the script is a playlist and Loop is on, pick the next video at random.</summary>
    public bool Shuffle { get; set; }

    public bool Loop { get; set; } = true;
    public bool KeepVideoAudio { get; set; } = true;

    public bool ChromaEnabled { get; set; } = true;
    public string ChromaColor { get; set; } = "#00FF00";
    public double ChromaSimilarity { get; set; } = 0.40;
    public double ChromaSmoothness { get; set; } = 0.08;
    public double ChromaSpill { get; set; } = 0.10;
    public double ChromaOpacity { get; set; } = 1.0;

    /// <summary>Script-video look (colour correction).</summary>
    public VideoFilterSettings VideoFilters { get; set; } = VideoFilterSettings.None;

    /// <summary>Shared chroma adjustments; a per-clip profile replaces them when one is provided.</summary>
    public double ChromaContrast { get; set; }
    public double ChromaBrightness { get; set; }
    public double ChromaGamma { get; set; }
    public Func<string, string>? DetectChromaColor { get; set; }
    public Func<string, ChromaProfile>? ChromaProfileFor { get; set; }

    public ChromaKeyRequest ChromaRequestFor(string sourceId, string videoPath)
    {
        // Clips that ClipAlpha reports as having alpha get a fixed request built from constants,
        // ignoring every session and profile value.
        if (ClipAlpha.HasAlpha(videoPath))
            return new ChromaKeyRequest(sourceId, false, "#00B140", 0.4, 0.08, 0.1, 1, 0, 0, 0);
        // A per-clip profile from the callback replaces all nine shared values. Otherwise those
        // values are bundled into a profile, so both paths end in the same RequestFor call, which
        // also receives the optional colour detector.
        var profile = ChromaProfileFor?.Invoke(videoPath)
            ?? new ChromaProfile(ChromaEnabled, ChromaColor, ChromaSimilarity, ChromaSmoothness, ChromaSpill,
                   ChromaOpacity, ChromaContrast, ChromaBrightness, ChromaGamma);
        return profile.RequestFor(sourceId, videoPath, DetectChromaColor);
    }

    /// <summary>Optional gate on which files count as usable clips (applied on top of the file-exists check).</summary>
    public Func<string, bool>? ClipFilter { get; set; }

    /// <summary>The script clips playback may use — the playlist when it has entries,
    /// otherwise the single video path.</summary>
    public IReadOnlyList<string> GetClips()
    {
        // A non-empty playlist wins even when VideoPath is set. If none of its entries exist, the
        // result is empty rather than falling back to VideoPath.
        if (Playlist.Count > 0)
        {
            // Blank and missing files are dropped, and duplicates are removed ignoring case,
            // keeping the first spelling.
            var all = Playlist
                .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var filter = ClipFilter;
            // The filter is skipped when there are fewer than two clips. If it rejects every clip,
            // the unfiltered list is returned, so a filter can narrow the choice but never empty
            // it.
            if (filter == null || all.Count < 2)
                return all;

            var usable = all.Where(filter).ToList();
            return usable.Count > 0 ? usable : all;
        }

        return !string.IsNullOrWhiteSpace(VideoPath) && File.Exists(VideoPath)
            ? new[] { VideoPath }
            : Array.Empty<string>();
    }

    /// <summary>
    /// Layers with blank or missing paths are left out here, whereas IsReady fails only on a
    /// non-blank path that is missing.
    /// </summary>
    public IReadOnlyList<DecorLayer> GetValidDecorLayers() =>
        DecorLayers.Where(d => !string.IsNullOrWhiteSpace(d.Path) && File.Exists(d.Path)).ToList();

    public bool IsReady(out string? error)
    {
        var clips = GetClips();
        if (clips.Count == 0)
        {
            error = "Mode A needs at least one valid script video (MP4).";
            return false;
        }
        // IsReady changes state: VideoPath is overwritten with the first usable clip.
        VideoPath = clips[0];

        // Decor layers with blank paths are tolerated; only a set path to a missing file blocks
        // readiness, and the first such file is named in the error.
        foreach (var decor in DecorLayers)
        {
            if (!string.IsNullOrWhiteSpace(decor.Path) && !File.Exists(decor.Path))
            {
                error = $"Decor media not found: {Path.GetFileName(decor.Path)}";
                return false;
            }
        }

        error = null;
        return true;
    }
}
