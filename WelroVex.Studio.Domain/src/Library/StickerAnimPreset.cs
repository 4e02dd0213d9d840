namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// User-managed sticker entry/loop animation preset (`stickerAnimPresets` in the Asset Catalog,
/// library.v1 §7.17) — how admins classify uploaded stickers into sample groups and attach the
/// Appear/Entrance entry behavior and Movement loop behavior to that group's stickers.
/// </summary>
/// <param name="Kind">One of assets/emoji/other, assigned manually by the admin.</param>
/// <param name="Enter">Entry preset id; "fade" or "none"
/// when <see cref="Bounce"/> is the effective Entrance behavior.</param>
/// <param name="Loop">Loop preset id or "none".</param>
/// <param name="Bounce">One-shot entry bounce — when true the effective Entrance behavior is
/// bounce; when false the effective behavior is the <see cref="Enter"/> preset on its own.</param>
public sealed class StickerAnimPreset
{
    /// <summary>
    /// When true, bounce is the effective entrance and Enter is expected to be "fade" or "none".
    /// </summary>
    public bool Bounce { get; set; }

    /// <summary>
    /// The default "fade" means a new preset enters with a fade until changed.
    /// </summary>
    public string Enter { get; set; } = "fade";

    public string Loop { get; set; } = "none";

    /// <summary>
    /// Defaults to "other", so a sticker not yet classified by an admin lands in that group.
    /// </summary>
    public string Kind { get; set; } = "other";
}
