/*
 * Bindable state for the shell's preview, metrics, language switch and go-live panel: the MVVM
 * Toolkit source generator turns each [ObservableProperty] field into a public property, named
 * without the underscore and capitalized, whose setter raises PropertyChanged only when the new
 * value differs.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Bindings must target the generated NextStep property, since writing _nextStep directly skips
    /// change notification.
    /// </summary>
    [ObservableProperty]
    private string _nextStep;

    [ObservableProperty]
    private string _footerMetricsText;

    [ObservableProperty]
    private string _metricsFpsValue;

    [ObservableProperty]
    private string _metricsRamValue;

    [ObservableProperty]
    private string _metricsCpuValue;

    /// <summary>
    /// Zoom is held three ways, as int percent, double scale and display text; the generator does
    /// not keep them in step, so each must be set on its own.
    /// </summary>
    [ObservableProperty]
    private int _previewZoomPercent;

    [ObservableProperty]
    private string _previewZoomLabel;

    [ObservableProperty]
    private double _previewZoomScale;

    [ObservableProperty]
    private string _fitToWindowLabel;

    [ObservableProperty]
    private string _langViLabel;

    [ObservableProperty]
    private string _langEnLabel;

    [ObservableProperty]
    private string _selectedCulture;

    [ObservableProperty]
    private string _broadcastStatus;

    [ObservableProperty]
    private string _connectLabel;

    [ObservableProperty]
    private string _previewPlaceholder;

    [ObservableProperty]
    private string _previewLoadingText;

    /// <summary>
    /// Both flags start false until assigned.
    /// </summary>
    [ObservableProperty]
    private bool _isPreviewLoading;

    [ObservableProperty]
    private bool _previewRevealHold;

    /// <summary>
    /// The only nullable reference field here, so bindings must tolerate a null image.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.ImageSource? _previewHoldFrame;

    [ObservableProperty]
    private string _streamServerLabel;

    [ObservableProperty]
    private string _streamKeyLabel;

    [ObservableProperty]
    private string _bitrateLabel;

    [ObservableProperty]
    private string _goLiveLabel;

    [ObservableProperty]
    private string _goLiveYoutubeLabel;

    [ObservableProperty]
    private string _goLiveTikTokLabel;

    [ObservableProperty]
    private string _goLiveShopeeLabel;

    [ObservableProperty]
    private string _goLiveFacebookLabel;

    [ObservableProperty]
    private string _goLiveConfigTitle;

    [ObservableProperty]
    private string _goLiveConfigSubtitle;

    [ObservableProperty]
    private string _startStreamingLabel;

    /// <summary>
    /// A value rather than a caption, separate from the matching label field above.
    /// </summary>
    [ObservableProperty]
    private string _streamServerUrl;

    [ObservableProperty]
    private string _streamKey;
}
