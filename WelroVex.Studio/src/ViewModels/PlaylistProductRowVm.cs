/*
 * Wraps a session product as a playlist row whose prices, image and playback flags are set after
 * construction and raise change notifications. The generated price and flag properties also notify
 * the labels derived from them, so PriceLabel, OldPriceLabel and PausedLabel refresh in the view.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public sealed partial class PlaylistProductRowVm : ObservableObject
{
    public PlaylistProductRowVm(SessionProductVm product)
    {
        Product = product;
        // Backing fields are set directly, so prices start as empty strings rather than null and
        // no notifications fire during construction.
        _livePrice = "";
        _basePrice = "";
        _canTogglePause = true;
    }

    public SessionProductVm Product { get; }
    public Guid Id => Product.Id;
    public string Name => Product.Name;
    public string VideoCountLabel => $"{Product.ClipCount} video";
    public string PausedLabel => IsLeaving ? "Dừng sau khi cất" : "Đã dừng";

    public string PriceLabel => string.IsNullOrWhiteSpace(LivePrice) ? BasePrice : LivePrice;
    public bool HasPrice => !string.IsNullOrWhiteSpace(PriceLabel);
    /// <summary>
    /// True only when both prices are set and differ after trimming, ignoring case. Live "99k" over
    /// base "129k" shows 129k as the old price, while "99k" and "99K " show none.
    /// </summary>
    public bool HasOldPrice => !string.IsNullOrWhiteSpace(LivePrice)
                               && !string.IsNullOrWhiteSpace(BasePrice)
                               && !string.Equals(LivePrice.Trim(), BasePrice.Trim(), StringComparison.OrdinalIgnoreCase);
    public string OldPriceLabel => HasOldPrice ? BasePrice : "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriceLabel), nameof(OldPriceLabel), nameof(HasOldPrice), nameof(HasPrice))]
    private string _livePrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriceLabel), nameof(OldPriceLabel), nameof(HasOldPrice), nameof(HasPrice))]
    private string _basePrice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImage))]
    private ImageSource? _image;

    public bool HasImage => Image is not null;
    [ObservableProperty] private bool _isCurrent;
    [ObservableProperty] private bool _isNext;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PausedLabel))]
    private bool _isPaused;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PausedLabel))]
    private bool _isLeaving;

    [ObservableProperty] private bool _canTogglePause;
}
