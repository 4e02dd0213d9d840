/*
 * Holds the shell's bindable state for home steps, server status, voice search, host info and
 * per-layer animation and colour settings. The toolkit's source generator turns each annotated
 * field into a public property that raises change notifications, and some fields also raise them
 * for named dependent properties so that bound views re-read those too.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private string _homeStepsProgress;

    [ObservableProperty]
    private string _homeStepsDoneText;

    [ObservableProperty]
    private DoubleCollection _homeStepsRingDash;

    [ObservableProperty]
    private bool _isHomeServerOffline;

    [ObservableProperty]
    private string _homeServerOfflineText;

    [ObservableProperty]
    private string _voiceSearchText;

    /// <summary>
    /// Starts as "all" rather than unset, unlike the other strings here.
    /// </summary>
    [ObservableProperty]
    private string _voiceGenderFilter = "all";

    [ObservableProperty]
    private string _hostActivity;

    [ObservableProperty]
    private string _hostTestComment;

    [ObservableProperty]
    private string _hostStatsSummary;

    [ObservableProperty]
    private string _layerAnimEnter;

    [ObservableProperty]
    private string _layerAnimLoop;

    [ObservableProperty]
    private string _layerAnimSpeed;

    [ObservableProperty]
    private bool _layerAnimBounce;

    [ObservableProperty]
    private bool _layerAnimExitFade;

    /// <summary>
    /// Toggling this or the shine flag also notifies LayerAnimLoopOptions, so a bound list of loop
    /// choices refreshes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LayerAnimLoopOptions))]
    private bool _layerAnimShowKenBurns;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LayerAnimLoopOptions))]
    private bool _layerAnimShowShine;

    [ObservableProperty]
    private bool _layerAnimShowCountUp;

    [ObservableProperty]
    private bool _layerAnimCountUp;

    /// <summary>
    /// This flag and the tab name notify the same three properties, so views bound to the tab
    /// states and the rules section update whichever of the two changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImageSetupTabIsGeneral))]
    [NotifyPropertyChangedFor(nameof(ImageSetupTabIsAnim))]
    [NotifyPropertyChangedFor(nameof(ShowRulesSection))]
    private bool _showLayerAnimSection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImageSetupTabIsGeneral))]
    [NotifyPropertyChangedFor(nameof(ImageSetupTabIsAnim))]
    [NotifyPropertyChangedFor(nameof(ShowRulesSection))]
    private string _imageSetupTab;

    /// <summary>
    /// Setting the hint also notifies HasLayerAnimGroupHint, so a binding on it follows the hint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLayerAnimGroupHint))]
    private string _layerAnimGroupHint;

    [ObservableProperty]
    private double _layerColorHue;

    [ObservableProperty]
    private double _layerColorSaturation;

    [ObservableProperty]
    private double _layerColorBrightness;

    [ObservableProperty]
    private double _layerColorContrast;

    [ObservableProperty]
    private double _layerColorTintAmount;

    /// <summary>
    /// Setting the tint also notifies LayerColorHasTint; the tint and the preset may be null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LayerColorHasTint))]
    private string? _layerColorTint;

    [ObservableProperty]
    private string? _layerColorPreset;

    [ObservableProperty]
    private string _layerSetupLabel;
}
