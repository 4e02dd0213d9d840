using System.Windows.Media;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// One entry of the "attach to sticker" picker of a text layer. An empty <paramref name="Key"/>
/// is the "not attached" entry.
/// </summary>
/// <param name="Key">Layer key of the sticker.</param>
/// <param name="Label">Short name shown in the picker.</param>
/// <param name="ToolTip">Full name.</param>
/// <param name="Tag">Group tag of the sticker (image_N or typed by hand).</param>
/// <param name="TagBrush">Chip colour of the tag; null for none.</param>
/// <param name="TagTextBrush">Text colour of the tag chip; null for none.</param>
public sealed record StickerAttachOption(
    string Key,
    string Label,
    string ToolTip,
    string Tag,
    Brush? TagBrush,
    Brush? TagTextBrush);
