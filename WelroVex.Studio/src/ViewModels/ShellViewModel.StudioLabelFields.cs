/*
 * Holds bindable state for the shell view model. For each private field marked
 * [ObservableProperty], the CommunityToolkit generator creates a public property (for example,
 * _liveFpsValue becomes LiveFpsValue) whose setter raises PropertyChanged when the value changes,
 * so bound views refresh. Label and header strings start empty and the live statistic values start
 * as "-" until other code assigns them.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Starts at 0.88 rather than the double default of 0.
    /// </summary>
    [ObservableProperty]
    private double _decorFrameNormH = 0.88;

    [ObservableProperty]
    private string _applyModeALabel = string.Empty;

    [ObservableProperty]
    private string _modeASectionLabel = string.Empty;

    [ObservableProperty]
    private string _keepVideoAudioLabel = string.Empty;

    /// <summary>
    /// Like the other bool flags here, it starts false until set.
    /// </summary>
    [ObservableProperty]
    private bool _keepVideoAudio;

    [ObservableProperty]
    private bool _hasAvatarLoaded;

    [ObservableProperty]
    private string _streamHealthText = string.Empty;

    [ObservableProperty]
    private string _liveBitrateHeader = string.Empty;

    [ObservableProperty]
    private string _liveFpsHeader = string.Empty;

    [ObservableProperty]
    private string _liveDroppedHeader = string.Empty;

    [ObservableProperty]
    private string _liveEncoderHeader = string.Empty;

    /// <summary>
    /// Each live value starts as "-", so a readout has text before any statistic arrives.
    /// </summary>
    [ObservableProperty]
    private string _liveBitrateValue = "-";

    [ObservableProperty]
    private string _liveFpsValue = "-";

    [ObservableProperty]
    private string _liveDroppedValue = "-";

    [ObservableProperty]
    private string _liveEncoderValue = "-";

    /// <summary>
    /// The severity is a free-form string that starts as "neutral", so the generated setter accepts
    /// any other text.
    /// </summary>
    [ObservableProperty]
    private string _liveDroppedSeverity = "neutral";

    [ObservableProperty]
    private string _preflightText = string.Empty;

    [ObservableProperty]
    private string _playlistLabel = string.Empty;

    [ObservableProperty]
    private string _addClipsLabel = string.Empty;

    [ObservableProperty]
    private string _removeClipLabel = string.Empty;

    [ObservableProperty]
    private string _removeLayerLabel = string.Empty;

    [ObservableProperty]
    private string _playlistStatusText = string.Empty;

    /// <summary>
    /// Nullable, so the generated property reads null until an item is assigned.
    /// </summary>
    [ObservableProperty]
    private string? _selectedPlaylistItem;

    [ObservableProperty]
    private string _libraryLabel = string.Empty;

    [ObservableProperty]
    private string _settingsLabel = string.Empty;

    [ObservableProperty]
    private string _settingsTitle = string.Empty;

    [ObservableProperty]
    private string _closeSettingsLabel = string.Empty;

    [ObservableProperty]
    private string _goLiveSectionLabel = string.Empty;

    [ObservableProperty]
    private string _colorLabel = string.Empty;

    [ObservableProperty]
    private string _frameSizeLabel = string.Empty;

    [ObservableProperty]
    private string _overlaySizeLabel = string.Empty;

    [ObservableProperty]
    private string _decorMediaLabel = string.Empty;

    [ObservableProperty]
    private string _addDecorLabel = string.Empty;

    [ObservableProperty]
    private string _stickerLabel = string.Empty;
}
