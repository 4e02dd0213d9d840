using WelroVex.Studio.Domain.Broadcast;

namespace WelroVex.Studio.Domain.ModeA;
/// <summary>The chroma-key one video uses — the operator picks this per product, since products come
/// in mixed background colors.</summary>
/// <param name="Color">A hex color (<c>#00ff00</c>) or the word <c>auto</c>, which detects it per video.</param>
public sealed record ChromaProfile(
    bool Enabled,
    string Color,                 // a chroma hex; "auto" detects
    double Similarity,
    double Smoothness,
    double Spill,
    double Opacity = 1.0,         // master video opacity (1.0 opaque → 0.0 invisible)
    // The rest of the video-filter set (0 = off).
    double Contrast = 0.0,
    double Brightness = 0.0,      // 0 = no brightness change
    double Gamma = 0.0)           // 0 = neutral
{
    /// <summary>The default when a video has no per-file pick. The Contrast/Brightness/Gamma are 0 = off.</summary>
    public static ChromaProfile AutoDefaults { get; } = new(
        Enabled: true, Color: "auto", Similarity: 0.15, Smoothness: 0.08, Spill: 0.08);

    /// <summary>The look as an OBS chroma filter for this video. For <c>auto</c> it uses the color
    /// <paramref name="detect"/> finds in the file — but only when <see cref="ChromaAutoKey.IsSafeKey"/>
    /// accepts it; otherwise it falls back to <see cref="ChromaAutoKey.FallbackFor"/> with a wider
    /// similarity and a spill clean-up.</summary>
    public ChromaKeyRequest RequestFor(string sourceId, string? videoPath, Func<string, string?>? detect)
    {
        ChromaKeyRequest key;
        if (!ChromaAutoKey.IsAuto(Color))
        {
            // A fixed hex keeps all three of the profile's own numbers, and detect is never
            // called.
            key = new ChromaKeyRequest(sourceId, Enabled, Color, Similarity, Smoothness, Spill);
        }
        else
        {
            // A blank path or a null detect leaves detected null, which sends auto straight to the
            // fallback color.
            var detected = string.IsNullOrWhiteSpace(videoPath) ? null : detect?.Invoke(videoPath);
            // A safe detection swaps in only the color. On fallback, similarity becomes 0.40 and
            // spill 0.10, while smoothness stays the profile's.
            key = detected is not null && ChromaAutoKey.IsSafeKey(detected, Similarity, Smoothness)
                ? new ChromaKeyRequest(sourceId, Enabled, detected, Similarity, Smoothness, Spill)
                // No detection, or a detection that is not a safe key → the fallback color with a
                // wider similarity and a spill clean-up.
                : new ChromaKeyRequest(sourceId, Enabled, ChromaAutoKey.FallbackFor(detected), ChromaAutoKey.FallbackSimilarity, Smoothness, ChromaAutoKey.FallbackSpill);
        }
        // The looks ride along on every render. Opacity is 1.0 (opaque) by default.
        return key with { Opacity = Opacity, Contrast = Contrast, Brightness = Brightness, Gamma = Gamma };
    }
}
