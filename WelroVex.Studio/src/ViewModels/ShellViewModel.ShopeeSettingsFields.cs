/*
 * Holds the state behind the shell's settings and editor screens: local text-to-speech status,
 * microphone and render-mode selection, Shopee setup and live state, TikTok and YouTube credential
 * status, cache sizes, update checks, sticker picker item sizes, text-layer motion and color
 * effects, and the trial flag. Each private field is marked [ObservableProperty], so the
 * CommunityToolkit source generator adds a public property for it that raises PropertyChanged when
 * the value changes.
 */
using System.Runtime.InteropServices;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using WelroVex.Studio.Services;

using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Web;
using System.Windows;
using System.Windows.Threading;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Starts from the catalog's ready text, so the status reads as ready before any check has run.
    /// </summary>
    [ObservableProperty]
    private string _localTtsStatus = LocalTtsStatusCatalog.ReadyText;

    [ObservableProperty]
    private bool _isLocalTtsChecking;

    [ObservableProperty]
    private AudioCaptureDevice? _selectedMicDevice;

    [ObservableProperty]
    private SettingsOption? _selectedRenderMode;

    [ObservableProperty]
    private bool _renderModeNeedsRestart;


    // ════════════════════════════════════════════════════════════
    //  Shopee Partner setup
    // ════════════════════════════════════════════════════════════

    [ObservableProperty]
    private bool _shopeeConfigured;

    [ObservableProperty]
    private string _shopeeStatusText = "Ú₤Úð¡ÚÑÚ¯Ú°ÚÈÚ¥ÚýÚÑÚÎÚ´";

    [ObservableProperty]
    private bool _isShopeeBusy;

    // ════════════════════════════════════════════════════════════
    //  TikTok developer credential (Settings → TikTok)
    // ════════════════════════════════════════════════════════════

    [ObservableProperty]
    private string _tikTokKeyStatusText = "Ú₤Úð¡ÚÑÚ¯Ú°ÚÈÚ¥ÚýÚÑÚÎÚ´";

    [ObservableProperty]
    private bool _hasTikTokKey;

    [ObservableProperty]
    private string _youtubeSettingsStatus = "Optional";

    // ════════════════════════════════════════════════════════════
    //  System & update checks
    // ════════════════════════════════════════════════════════════
    [ObservableProperty]
    private string _voiceCacheSizeText = "ÀƒÀ¡";

    [ObservableProperty]
    private string _mediaCacheSizeText = "ÀƒÀ¡";

    [ObservableProperty]
    private string _updateStatusText = "ÀÏÚ4ÚÚƒÚ¡ÚÚ¡ÚÚÏÕ ÚÎÚÈ´";

    /// <summary>
    /// Any change to the URL also raises PropertyChanged for HasUpdateDownload, so bindings to that
    /// property read its value again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdateDownload))]
    private string? _updateDownloadUrl;

    /// <summary>
    /// Changes to this flag also notify CanCheckUpdate, so controls bound to it refresh while a
    /// check starts and finishes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCheckUpdate))]
    private bool _isCheckingUpdate;

    [ObservableProperty]
    private bool _isShopeeGoLive;

    [ObservableProperty]
    private bool _shopeeAutoLive;

    [ObservableProperty]
    private string _shopeeLiveTitle = "";

    [ObservableProperty]
    private ApiShopeeShop? _selectedShopeeShop;

    [ObservableProperty]
    private bool _isShopeeChatActive;

    [ObservableProperty]
    private Guid? _shopeeLiveId;

    /// <summary>
    /// Width and height both start at 104, so picker items begin square.
    /// </summary>
    [ObservableProperty]
    private double _libraryPickerStickerItemWidth = 104d;

    [ObservableProperty]
    private double _libraryPickerStickerItemHeight = 104d;

    /// <summary>
    /// Changes also notify LayerTextMotionIsMarquee; the default motion value is "scroll-left".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LayerTextMotionIsMarquee))]
    private string _layerTextMotion = "scroll-left";

    [ObservableProperty]
    private string _layerTextMotionDir = "top";

    /// <summary>
    /// Changes also notify LayerTextColorIsGradient; the default is "solid", and the two colors
    /// below are hex RGB strings, white and a red.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LayerTextColorIsGradient))]
    private string _layerTextColorFx = "solid";

    [ObservableProperty]
    private string _layerTextColor1 = "#FFFFFF";

    [ObservableProperty]
    private string _layerTextColor2 = "#E5414D";

    [ObservableProperty]
    private bool _layerAnimShowTextMotion;

    [ObservableProperty]
    private bool _isTrialEnded;
}
