namespace WelroVex.Studio.Domain.ModeA;

/// <summary>One decor layer. Position and size are normalized 0..1 fractions of the fixed OBS canvas
/// (<c>SCHEMA.md</c> §12.3 — the canvas IS the contract), so a layout is portable across any viewport
/// and never knows about CSS pixels.</summary>
public sealed class DecorLayer
{
    /// <summary>The id of what was uploaded. Distinct per layer — uploading the same clip twice makes two
    /// layers over the SAME file, NOT one layer at two positions — which is why it is not the index.</summary>
    public string SourceId { get; set; } = "";
    /// <summary>Where upload landed the file.</summary>
    public string Path { get; set; } = "";
    /// <summary>
    /// A new layer starts shown.
    /// </summary>
    public bool Visible { get; set; } = true;
    /// <summary>
    /// With these defaults X+W = 0.68 + 0.28 = 0.96, and Y+H is the same, so a fresh layer fits
    /// inside the 0..1 canvas with 0.04 left on each axis.
    /// </summary>
    public double X { get; set; } = 0.68;
    public double Y { get; set; } = 0.68;
    public double W { get; set; } = 0.28;
    /// <summary>
    /// The setters accept any double, so keeping X+W and Y+H within 1 is up to whoever sets them.
    /// </summary>
    public double H { get; set; } = 0.28;
    /// <summary>True when the layer is a CLIP rather than a still (<c>SCHEMA.md</c> §22.4). PER LAYER,
    /// not one flag.</summary>
    public bool IsVideo { get; set; }
    /// <summary>True when the file has an alpha channel (see <see cref="ClipAlpha.HasAlpha"/>).
    /// MP4/H.264 delivery is opaque and stays false.</summary>
    public bool HasAlpha { get; set; }
    /// <summary>True when the scene puts this layer BEHIND the ticker and lower third. False is the
    /// default: the layout editor is what moves a layer to the back.</summary>
    public bool IsBackground { get; set; }
    /// <summary>This layer's own look (<c>SCHEMA.md</c> §24.10). <c>null</c> is NOT "no look" — it is "no
    /// look chosen for THIS layer", which is precisely the state every scene saved BEFORE per-layer looks
    /// existed on disk. Read through <see cref="DecorLooks.For"/>, which falls back to
    /// <see cref="DecorLooks.Resolve"/> — so an older scene renders the look it rendered before,
    /// no migration needed.</summary>
    public VideoFilterSettings? Look { get; set; }
}
