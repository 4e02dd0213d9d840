using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// State of the studio scene editor (layers, drag/transform throttling, audio mixer, preview
/// statistics, confirm overlay) that the other ShellViewModel parts read and write.
/// </summary>
public partial class ShellViewModel
{
    // ----- Audio mixer -----

    /// <summary>User mixer choice per host source id; ".__touched" keys are markers, never persisted.</summary>
    private readonly Dictionary<string, (double volumePercent, bool muted)> _audioPrefs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CancellationTokenSource> _audioPushCts = new(StringComparer.OrdinalIgnoreCase);
    private bool _audioRebuildQueued;
    private int _audioPersistGen;
    private bool _suppressKeepVideoAudioPush;
    private bool _suppressLayerVolumeSync;

    // ----- Group drag of grouped stickers / texts -----

    /// <summary>Sibling box relative to the moving sticker (x, y, w, h as fractions of it).</summary>
    private Dictionary<string, (double RelX, double RelY, double RatioW, double RatioH)>? _groupDragRel;
    /// <summary>Sibling absolute start box, moved by the drag delta.</summary>
    private Dictionary<string, (double X, double Y, double W, double H)>? _groupDragAbs;
    private string? _groupDragKey;
    private bool _groupDragByDelta;
    private double _groupDragOriginX;
    private double _groupDragOriginY;
    private DateTime _groupTextPushUtc;

    // ----- Layer transform push throttling -----

    private SceneLayerVm? _pendingLayerTransform;
    private bool _pendingLayerTransformEnforceAspect;
    private bool _layerTransformPushInFlight;
    private int _layerTransformWakeScheduled;
    private int _layerTransformThrottleWakeGen;
    private DateTime _lastLayerTransformPushUtc;
    private bool _liveLayerDragPrepared;
    private bool _liveLayerDragJpegPaused;
    private bool _committingLayerTransform;
    private bool _sceneRebuildAfterDrag;
    private int _demoteMigrateGeneration;
    private DateTime _cachedCanvasUtc;

    // ----- Layer turn (rotation) -----

    private Dictionary<string, LayerTurn> _turnsBySourceId = new(StringComparer.OrdinalIgnoreCase);
    private System.Windows.Threading.DispatcherTimer? _turnSaveTimer;
    private SceneLayerVm? _turnSaveLayer;
    private bool _layerTurnPushInFlight;
    private DateTime _lastLayerTurnPushUtc;

    // ----- Layer look / fit / editor sync guards -----

    /// <summary>Last look signature pushed per host source id (lock the map to use it).</summary>
    private readonly Dictionary<string, string> _hostLookBySourceId = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _layerLookCts;
    private bool _loadingLayerColor;
    private string? _layerSetupShownKey;
    private bool _suppressFontSizeCodeSync;
    private bool _suppressFontSizeFitWrite;
    private bool _suppressOpacityPercentSync;
    private bool _suppressFitScaleSync;
    private int _fitScaleApplyGen;
    private int _fitPresetApplyGen;
    private string _pendingFitPresetMode = "";
    private bool _textOverlayAddInFlight;
    private bool _suppressFrameRestyle;
    private int _frameRestyleGeneration;
    private int _extraFrameRestyleGen;
    private int _videoFiltersApplyScheduled;

    // ----- Canvas orientation -----

    private int _canvasOrientationApplyGate;
    private int _canvasOrientBusyGate;
    private string _lastSettledCanvasOrientation = "";
    /// <summary>Avatar fit scale captured from the live box before an orientation change.</summary>
    private double? _lockedAvatarFitScaleForOrient;

    // ----- Dynamic texts and layer rules -----

    private readonly Dictionary<Guid, DynamicProductData> _dynamicProducts = new();
    private Guid? _dynamicOnAirId;
    private bool _applyingDynamicTexts;
    private readonly HashSet<string> _ruleHiddenKeys = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _ruleHiddenHostIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Layer keys whose image comes from a custom URL.</summary>
    private readonly Dictionary<string, string> _imageCustomUrls = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Sentinel code of the "+ new group" entry in the group picker.</summary>
    private const string NewGroupCode = "__new_group__";

    // ----- Preview statistics -----

    private System.Windows.Threading.DispatcherTimer? _sharedPresentTimer;
    private EventHandler? _d3d9RenderingHook;
    private long _d3d9StatSinceTicks;
    private int _d3d9StatInvalidates;
    private long _lastPresentTicks;
    private double _statMaxGapMs;
    private int _statHitches;
    private bool _previewJpegDumped;
    private int _d3d9StatTicks;
    private double _d3d9StatMaxLockMs;
    private long _d3d9LastInvalidateTicks;
    private bool _previewDumped;
    private int _previewDumpWindows;

    /// <summary>WELROVEX_D3D9_NO_INVALIDATE=1 keeps the present timer running but skips the present (diagnostics).</summary>
    private static readonly bool D3d9NoInvalidateDiag =
        string.Equals(Environment.GetEnvironmentVariable("WELROVEX_D3D9_NO_INVALIDATE"), "1", StringComparison.Ordinal);

    /// <summary>WELROVEX_HOST_FPS_DIAG=1 shows the host's own fps next to the preview fps.</summary>
    private static readonly bool HostFpsDiag =
        string.Equals(Environment.GetEnvironmentVariable("WELROVEX_HOST_FPS_DIAG"), "1", StringComparison.Ordinal);

    // ----- Confirm overlay -----

    private TaskCompletionSource<StudioConfirmResult>? _confirmTcs;
    [ObservableProperty] private string _confirmTitle = "";
    [ObservableProperty] private string _confirmMessage = "";
    [ObservableProperty] private string _confirmPrimaryText = "";
    [ObservableProperty] private string _confirmSecondaryText = "";
    [ObservableProperty] private string _confirmCancelText = "";
    [ObservableProperty] private bool _confirmShowCancel;
    [ObservableProperty] private bool _confirmPrimaryIsDanger;
    [ObservableProperty] private bool _confirmShowDetails;
    [ObservableProperty] private System.Windows.Media.ImageSource? _confirmThumbnail;
    [ObservableProperty] private string _confirmDetailName = "";
    [ObservableProperty] private string _confirmDetailAspect = "";
    [ObservableProperty] private string _confirmDetailSubtitle = "";

    // ----- Chroma and picture filters -----

    private static readonly IReadOnlyList<SettingsOption> ChromaKeyTypes = new SettingsOption[]
    {
        new(ChromaAutoKey.Auto, "Tự động"),
        new("green", "Phông xanh lá"),
        new("blue", "Phông xanh dương"),
        new("magenta", "Phông hồng"),
        new("custom", "Màu tùy chọn"),
    };

    /// <summary>Key colour of each preset of <see cref="ChromaKeyTypes"/>.</summary>
    private static readonly IReadOnlyDictionary<string, string> ChromaPresetColors = new Dictionary<string, string>
    {
        ["green"] = "#00B140",
        ["blue"] = "#0047BB",
        ["magenta"] = "#FF00FF",
    };

    /// <summary>Chroma editor targets one product's own settings rather than the whole session.</summary>
    public bool ChromaTargetIsProduct => ChromaTargetProductId is not null;

    private static readonly IReadOnlyList<SettingsOption> LutChoices = new SettingsOption[]
    {
        new("", "Không dùng LUT"),
        new("custom", "File LUT riêng"),
    };

    // ----- List view modes, misc -----

    private static string ViewModesPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelroVex", "studio", "view-modes.json");
    private bool _viewModesLoading;
    private bool _trialToastShown;
    private int _autoEnterLoginOnce;
    private bool _commentScriptStarted;

    private string CameraLayerDisplayName => _localizer["Live_LayerCamera"];

    // ----- Facebook live -----

    /// <summary>How long the Facebook connect flow waits for the pages to appear.</summary>
    private static readonly TimeSpan FacebookConnectWait = TimeSpan.FromMinutes(3);
    private CancellationTokenSource? _facebookConnectCts;
    private FacebookLiveCommentPoller? _facebookPoller;
    [ObservableProperty] private string _facebookLiveTitle = "";
}
