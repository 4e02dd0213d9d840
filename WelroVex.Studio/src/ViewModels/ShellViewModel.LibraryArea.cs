using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// State of the home hub, sessions, products and the media library that the other partials of
/// this area read and write.
/// </summary>
public partial class ShellViewModel
{
    // --- Permissions held by staff accounts (owners pass every check) ---
    public const string PermLiveRun = "live.run";
    public const string PermProductsEdit = "products.edit";
    /// <summary>Import and catalog refresh of the whole product list.</summary>
    public const string PermProductsAll = "products.all";
    public const string PermAiCreate = "ai.create";

    /// <summary>Permissions are read again from the server at most this often.</summary>
    private static readonly TimeSpan StaffAccessRefreshMin = TimeSpan.FromMinutes(1);
    private DateTimeOffset _staffAccessReadAt = DateTimeOffset.MinValue;

    // --- Sign-in and home shell ---
    [ObservableProperty] private bool _showLoggedInHome;
    [ObservableProperty] private bool _isLoggingIn;

    /// <summary>Challenge token of a temporary password, kept until the new password is set.</summary>
    private string? _passwordChangeToken;

    private DispatcherTimer? _homeClockTimer;
    private int _cachedCredits;
    private string _cachedPlan = "Free";
    private bool _studioAppConfigLoaded;

    /// <summary>Id of the "add template" card editors see first in the template list.</summary>
    private const string AddTemplateSlotId = "__add_template__";

    /// <summary>Used when the catalog has no industries (or cannot be reached).</summary>
    private static readonly string[] FallbackSessionIndustries =
        ["Thời trang", "Mỹ phẩm", "Gia dụng", "Thực phẩm", "Điện tử", "Mẹ & bé", "Khác"];

    /// <summary>Used when the catalog has no avatar age ranges.</summary>
    private static readonly string[] FallbackAvatarAgeRanges =
        ["Thanh niên (18-24)", "Trưởng thành (25-34)", "Trung niên (35-49)", "Lớn tuổi (50+)"];

    // --- Help and contact ---
    private const string SupportEmail = "support@hostedcast.example";
    private const string UserGuideUrl = "https://www.hostedcast.example/huong-dan";
    private int _contactCaptchaExpected;

    /// <summary>Short timeout: the server health check only asks whether it answers.</summary>
    private static readonly HttpClient HealthHttp = new() { Timeout = TimeSpan.FromSeconds(5) };

    // --- Home voices: "Name 2" groups as "Name", number 2 ---
    private static readonly Regex VoiceFamilyNumber = new(@"^(.+?)\s+(\d+)$", RegexOptions.CultureInvariant);
    private const string VoiceGroupNamed = "Giọng khác";

    // --- Product library ---
    private List<ApiWorkspaceProduct> _libraryProductSource = [];
    private bool _libraryProductsLoaded;
    private bool _libraryTracked;
    private List<IndustryOptionVm>? _industryOptions;

    private static string ProductErrorText(string message) =>
        message.Contains("API error 403", StringComparison.Ordinal)
            ? "Tài khoản không có quyền sửa kho sản phẩm."
            : "Không lưu được sản phẩm: " + message;

    // --- Session edit lock ---
    private string? _lockedSessionId;
    private DispatcherTimer? _sessionLockTimer;

    // --- Media library picker ---
    public const long LibraryPickerMaxVideoBytes = 524288000L;
    private readonly SystemStickerCatalogStore _stickerCatalog = new();
    private IReadOnlyList<RemoteSystemCatalogMedia> _effectCatalogItems = [];

    // --- Dynamic TVC layers ---
    private readonly SemaphoreSlim _tvcGate = new(1, 1);
    private bool _tvcRefreshAgain;
    private DispatcherTimer? _tvcTimer;
    private bool _tvcTickBusy;
    private static readonly HttpClient TvcHttp = new() { Timeout = TimeSpan.FromMinutes(5) };

    // --- Broadcast auto-recover ---
    private int _broadcastAutoRecoverGeneration;
    private DateTime _broadcastAutoRecoverCooldownUtc = DateTime.MinValue;

    // --- Multi-selection of scene layers (ctrl-click) and the layers that follow the dragged one ---
    private readonly HashSet<string> _multiKeys = new(StringComparer.OrdinalIgnoreCase);
    private List<FollowerItem>? _followers;
    private string? _followerKey;
    private bool _followerResize;
    private (double X, double Y, double W, double H) _followerPrimary0;
    private DateTime _followerPushUtc = DateTime.MinValue;

    // --- Session packs (.caldaza) and catalog templates ---
    /// <summary>Layouts travel as the server writes them: camelCase JSON.</summary>
    private static readonly JsonSerializerOptions CaldazaLayoutJson = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions TemplateLayoutJsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>Fields of a session layout that name this account's own session, avatar and script.</summary>
    /// <summary>Product images are fetched from their public URLs into the pack.</summary>
    private static readonly HttpClient CaldazaImageHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static readonly string[] CaldazaLayoutIdentityFields =
        ["id", "workspaceId", "updatedUtc", "revision", "avatarId", "avatarAssetId", "avatarPlaylistAssetIds", "liveScriptId"];

    private readonly SessionShareApiClient _shareApi = new();

    // --- Avatar picker opened from the studio ---
    /// <summary>Catalog templates take catalog avatars only, so personal videos are not offered.</summary>
    public bool ShowAvatarPickerPersonalFilter => !_catalogTemplateEditorActive;

    public string AvatarPickerModeCaption => _catalogTemplateEditorActive
        ? "Avatar catalog cho template"
        : "Chọn avatar cho phiên live";

    /// <summary>Title of the session clip on that path, else the file name.</summary>
    private string ClipDisplayName(string path)
    {
        var clip = _sessionClips.FirstOrDefault(c => string.Equals(c.LocalPath, path, StringComparison.OrdinalIgnoreCase));
        return clip is not null && !string.IsNullOrWhiteSpace(clip.Title)
            ? clip.Title
            : Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>Queued clips of a product that is now off are taken out of the clip queue.</summary>
    private void DropOffProductAnswers()
    {
        foreach (var queued in _clipQueue.Snapshot())
        {
            var product = SessionProducts.FirstOrDefault(p =>
                string.Equals(p.Name, queued.ProductName, StringComparison.OrdinalIgnoreCase));
            if (product is not null && IsProductOff(product.Id))
                _clipQueue.Remove(queued.Id);
        }
    }
}
