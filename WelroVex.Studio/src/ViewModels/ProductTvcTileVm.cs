/*
 * Wraps one product TVC item for display, exposing its URL, its media type and a caption.
 */
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public sealed class ProductTvcTileVm
{
    public ProductTvcTileVm(ApiProductTvc item)
    {
        Item = item;
    }

    public ApiProductTvc Item { get; }

    public string Url => Item.Url;

    public bool IsVideo => Item.IsVideo;

    public bool IsImage => !Item.IsVideo;

    /// <summary>
    /// Uses Name when it has non-whitespace text, and otherwise a fixed word chosen by IsVideo.
    /// </summary>
    public string Label =>
        !string.IsNullOrWhiteSpace(Item.Name)
            ? Item.Name!
            : (IsVideo ? "Video" : "Ảnh");
}
