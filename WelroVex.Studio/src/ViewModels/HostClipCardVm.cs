/*
 * Holds one host clip for display as a card. The path, kind, product name and optional thumbnail
 * are fixed at construction, the tooltip and overflow badge are derived from them, and only
 * IsCurrent raises change notifications.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public sealed partial class HostClipCardVm : ObservableObject
{
    public HostClipCardVm(string localPath, string kindLabel, string productName, ImageSource? thumb)
    {
        LocalPath = localPath;
        KindLabel = kindLabel;
        ProductName = productName;
        Thumb = thumb;
    }

    public string LocalPath { get; }
    public string KindLabel { get; }
    public string ProductName { get; }
    public ImageSource? Thumb { get; }
    public bool HasThumb => Thumb is not null;
    /// <summary>
    /// A blank product name gives just the kind label; otherwise both are shown, as in "Soap ·
    /// Video".
    /// </summary>
    public string Tip => string.IsNullOrWhiteSpace(ProductName) ? KindLabel : $"{ProductName} · {KindLabel}";
    public int MoreCount { get; init; }
    public bool HasMore => MoreCount > 0;
    public string MoreLabel => $"+{MoreCount}";

    [ObservableProperty] private bool _isCurrent;
}
