/*
 * Holds the bindable state for the preview pane, the busy indicator, the live-status badges, the
 * canvas orientation and the avatar and chroma-key controls. The CommunityToolkit generator turns
 * each field into a public property that raises PropertyChanged when its value changes.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private string _bitrateKbps;

    [ObservableProperty]
    private double _busyProgress;

    [ObservableProperty]
    private bool _busyIsIndeterminate;

    [ObservableProperty]
    private string _busyProgressText;

    [ObservableProperty]
    private bool _isPreviewLive;

    [ObservableProperty]
    private bool _isStreaming;

    [ObservableProperty]
    private string _previewTitleLabel;

    [ObservableProperty]
    private string _liveOnAirLabel;

    [ObservableProperty]
    private bool _showPreviewIdleTitle;

    [ObservableProperty]
    private bool _showLiveOnAir;

    /// <summary>
    /// The four brand flags are separate booleans, so nothing here stops more than one from being
    /// true at once.
    /// </summary>
    [ObservableProperty]
    private bool _showLiveBrandYoutube;

    [ObservableProperty]
    private bool _showLiveBrandTikTok;

    [ObservableProperty]
    private bool _showLiveBrandShopee;

    [ObservableProperty]
    private bool _showLiveBrandFacebook;

    [ObservableProperty]
    private string _canvasOrientation;

    [ObservableProperty]
    private string _canvasOrientationTooltip;

    /// <summary>
    /// Typed as a WPF ImageSource and annotated nullable, so bound views must handle null.
    /// </summary>
    [ObservableProperty]
    private ImageSource? _previewFrame;

    [ObservableProperty]
    private string _avatarSectionLabel;

    [ObservableProperty]
    private string _chromaSectionLabel;

    [ObservableProperty]
    private string _browseAvatarLabel;

    [ObservableProperty]
    private string _browseBgLabel;

    [ObservableProperty]
    private string _loadSceneLabel;

    [ObservableProperty]
    private string _applyChromaLabel;

    [ObservableProperty]
    private string _chromaEnabledLabel;

    [ObservableProperty]
    private string _similarityLabel;

    [ObservableProperty]
    private string _smoothnessLabel;

    [ObservableProperty]
    private string _spillLabel;

    /// <summary>
    /// Neither path has an initializer, so both start as null, not as an empty string.
    /// </summary>
    [ObservableProperty]
    private string _avatarPath;

    [ObservableProperty]
    private string _backgroundPath;

    [ObservableProperty]
    private bool _chromaEnabled;

    /// <summary>
    /// This is the only string field with an initializer; the other string fields start as null.
    /// </summary>
    [ObservableProperty]
    private string _chromaColor = Domain.ModeA.ChromaAutoKey.FallbackColor;

    /// <summary>
    /// Starts at 0.0, and ChromaEnabled starts as false.
    /// </summary>
    [ObservableProperty]
    private double _chromaSimilarity;
}
