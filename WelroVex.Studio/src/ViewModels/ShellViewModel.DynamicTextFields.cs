namespace WelroVex.Studio.ViewModels;

using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Application;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Services;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Flipping this flag raises change notifications for the general and dynamic tab flags and
    /// ShowRulesSection, so bindings on those members re-read when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextSetupTabIsGeneral))]
    [NotifyPropertyChangedFor(nameof(TextSetupTabIsDynamic))]
    [NotifyPropertyChangedFor(nameof(ShowRulesSection))]
    private bool _decorTextIsDynamic;

    /// <summary>Tab hiện tại trong popup Thêm văn bản — persist qua overlay settings.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextSetupTabIsGeneral))]
    [NotifyPropertyChangedFor(nameof(TextSetupTabIsDynamic))]
    [NotifyPropertyChangedFor(nameof(TextSetupTabIsSticker))]
    [NotifyPropertyChangedFor(nameof(TextSetupTabIsAnim))]
    [NotifyPropertyChangedFor(nameof(ShowRulesSection))]
    private string _textSetupTab = "general";
    /// <summary>
    /// Tab matching ignores case, so a persisted "General" still selects the general tab. Any other
    /// value, including an empty string, leaves all four tab flags false.
    /// </summary>
    public bool TextSetupTabIsGeneral => string.Equals(TextSetupTab, "general", StringComparison.OrdinalIgnoreCase);
    public bool TextSetupTabIsDynamic => string.Equals(TextSetupTab, "dynamic", StringComparison.OrdinalIgnoreCase);
    public bool TextSetupTabIsSticker => string.Equals(TextSetupTab, "sticker", StringComparison.OrdinalIgnoreCase);
    public bool TextSetupTabIsAnim => string.Equals(TextSetupTab, "anim", StringComparison.OrdinalIgnoreCase);

    // ---- Dynamic text UX (fit + BigStick-style template) ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DecorTextFitIsAuto))]
    [NotifyPropertyChangedFor(nameof(DecorTextFitIsBox))]
    [NotifyPropertyChangedFor(nameof(DecorTextVAlignEnabled))]
    private string _decorTextFitMode = "auto";
    /// <summary>
    /// Automatic font sizing starts on, and the size code below starts with a preset key.
    /// </summary>
    [ObservableProperty] private bool _decorTextFontSizeAuto = true;
    [ObservableProperty] private string _decorTextFontSizeCode = "HHSupperFontsize";
    /// <summary>Sticker đính kèm (BS PlaceHoderSticker) — "" nếu không.</summary>
    [ObservableProperty] private string _textAttachedStickerKey = "";
    [ObservableProperty] private string _decorTextTemplate = "";
    [ObservableProperty] private string _decorTextSource = "";
    [ObservableProperty] private string _decorTextWhenEmpty = "show";
    [ObservableProperty] private string _decorTextFallback = "";
    [ObservableProperty] private string _decorTextPriceFormat = "";
    [ObservableProperty] private bool _decorTextStrikethrough;
    [ObservableProperty] private string _decorTextDynamicPreview = "Latest: Sample Shop 14:30:15 входящий";
    [ObservableProperty] private bool _decorTextDynamicMissing;
    [ObservableProperty] private bool _isDynamicTokenPopupOpen;

    /// <summary>Popup "+ Thêm" trong tab Văn bản ở cột trái (Filter / EndTime / — BigStick btnSetSource).</summary>
    [ObservableProperty] private bool _isTextAddMenuOpen;

    // ---- Layers & Group +, hide + Media source Add menus (BigStick-style) ----
    [ObservableProperty] private string _layerGroupCode = "";
    [ObservableProperty] private string _layerGroupName = "";
    [ObservableProperty] private string _layerShowWhenCode = "";
    [ObservableProperty] private string? _layerShowProductCode = "";
    [ObservableProperty] private bool _layerRuleHiddenNow;
    [ObservableProperty] private bool _isMediaAddMenuOpen;

    /// <summary>Slide config is a Dynamic TVC image list etc. — show sample picker instead of single URL.</summary>
    [ObservableProperty] private bool _layerIsDynamicTvcImage;

    /// <summary>
    /// Image source / Dynamic TVC image list URL. Setter mirrors into DynamicImageIs* flags
    /// so bindings refresh without manual OnPropertyChanged on every path.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DynamicImageIsSample))]
    [NotifyPropertyChangedFor(nameof(DynamicImageIsList))]
    private string _dynamicImageSource = "";

    /// <summary>Seconds per image when source is a list (saved as <c>|seconds=N</c>).</summary>
    [ObservableProperty] private int _dynamicImageSeconds = 3;

    /// <summary>
    /// Page picked in sidebar card editor. Publish creates a LIVE UPDATE
    /// then auto-goes live when <see cref="IsFacebookGoLive"/> + <see cref="FacebookAutoLive"/>
    /// are both on.
    /// </summary>
    [ObservableProperty] private ApiFacebookPage? _selectedFacebookPage;
    /// <summary>
    /// Neither go-live flag is reset when the selected page changes. Both keep their values until
    /// they are set directly.
    /// </summary>
    [ObservableProperty] private bool _isFacebookGoLive;
    [ObservableProperty] private bool _facebookAutoLive;
}
