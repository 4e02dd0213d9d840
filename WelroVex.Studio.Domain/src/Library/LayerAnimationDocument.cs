using System.Text.Json.Serialization;

namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Per-layer animation settings. The string fields hold preset names that Normalize passes through
/// LayerAnimations.
/// </summary>
public sealed class LayerAnimationDocument
{
    /// <summary>Stage name or object key — never .mlsession HostPath.</summary>
    public string Key { get; set; } = "";

    public string Enter { get; set; } = "none";

    public string Loop { get; set; } = "none";

    public string Speed { get; set; } = "mid";

    /// <summary>One Shot layer animation kind: bounce | fade | grow | shrink | pulse | slide-up | slide-down.</summary>
    public string TextMotion { get; set; } = "none";

    /// <summary>Bounce only: left | right.</summary>
    public string TextMotionDir { get; set; } = "left";

    /// <summary>
    /// Pulsating color preset on One Shot text layers: none | red | white | gold | pink | blue (the named
    /// two-color presets), or custom (TextColor1/TextColor2 are user-chosen #AARRGGBB).
    /// </summary>
    public string TextColor { get; set; } = "none";

    /// <summary>First stop of a custom text-color pulse, #AARRGGBB.</summary>
    public string TextColor1 { get; set; } = "#FFFFD54F";

    /// <summary>Second stop of a custom text-color pulse, #AARRGGBB.</summary>
    public string TextColor2 { get; set; } = "#FFFF4081";

    /// <summary>
    /// Play the chosen <see cref="Speed"/> once, then exit — overrides the catalog's once/loop
    /// default.
    /// </summary>
    public bool BounceOnChange { get; set; }

    /// <summary>Fade the layer out after its animation plays.</summary>
    public bool ExitFade { get; set; }

    /// <summary>
    /// Computed and excluded from JSON. The comparison ignores case, so "None" counts as none even
    /// before Normalize runs.
    /// </summary>
    [JsonIgnore]
    public bool HasTextMotion =>
        !string.Equals(TextMotion, "none", StringComparison.OrdinalIgnoreCase)
        || !string.Equals(TextColor, "none", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ExitFade, Speed and TextMotionDir alone never make this true. For example, ExitFade = true
    /// with Enter and Loop both "none" still gives false.
    /// </summary>
    [JsonIgnore]
    public bool HasEffect =>
        !string.Equals(Enter, "none", StringComparison.OrdinalIgnoreCase)
        || !string.Equals(Loop, "none", StringComparison.OrdinalIgnoreCase)
        || BounceOnChange
        || HasTextMotion;

    /// <summary>
    /// Copies every settable property. A new property must be added here too, or clones silently
    /// reset it to its default.
    /// </summary>
    public LayerAnimationDocument Clone() =>
        new()
        {
            Key = Key,
            Enter = Enter,
            Loop = Loop,
            Speed = Speed,
            BounceOnChange = BounceOnChange,
            ExitFade = ExitFade,
            TextMotion = TextMotion,
            TextMotionDir = TextMotionDir,
            TextColor = TextColor,
            TextColor1 = TextColor1,
            TextColor2 = TextColor2,
        };

    /// <summary>
    /// Key, TextColor1, TextColor2 and the flags are left as they are. Only the preset names are
    /// normalized.
    /// </summary>
    public void Normalize()
    {
        Enter = LayerAnimations.NormalizeEnter(Enter);
        Loop = LayerAnimations.NormalizeLoop(Loop);
        Speed = LayerAnimations.NormalizeSpeed(Speed);
        TextMotion = LayerAnimations.NormalizeTextMotion(TextMotion);
        // Exact, case-sensitive match, so "Right" or an empty value becomes "left".
        TextMotionDir = TextMotionDir == "right" ? "right" : "left";
        TextColor = LayerAnimations.NormalizeTextColor(TextColor);
    }
}
