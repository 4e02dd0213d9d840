/*
 * A WPF view model for one card on the home screen, standing for either a saved session or a
 * template slot, built on CommunityToolkit observable properties. The constructor sets identity
 * and orientation, then computes size and aspect label; callers then push data in through
 * ApplyLiveHistory, ApplyLiveStats and SetThumbnail. Many displayed values are computed properties
 * with no storage, so the partial On...Changed hooks at the end raise PropertyChanged for the
 * computed values that depend on each field. Placeholder images are loaded once into static fields
 * and shared by all cards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain;

namespace WelroVex.Studio.ViewModels;

public partial class HomeSessionCardVm : ObservableObject
{
    /// <summary>
    /// RecalcCardSize resets CardHeight to this value on every call, so any other height assigned
    /// later lasts only until the next orientation change.
    /// </summary>
    public const double DefaultCardHeight = 320;

    /// <summary>
    /// Filled lazily by the properties below on first read and then reused by every card instance.
    /// </summary>
    private static ImageSource? _portraitPlaceholder;
    private static ImageSource? _landscapePlaceholder;

    /// <summary>
    /// The ??= loads the pack resource only while the field is still null; later reads return the
    /// cached frozen image.
    /// </summary>
    private static ImageSource PortraitPlaceholder =>
        _portraitPlaceholder ??= LoadPackImage("pack://application:,,,/Assets/Home/placeholder-portrait.png");

    private static ImageSource LandscapePlaceholder =>
        _landscapePlaceholder ??= LoadPackImage("pack://application:,,,/Assets/Home/placeholder-landscape.png");

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _subtitle = "";

    [ObservableProperty]
    private string? _thumbnailPath;

    [ObservableProperty]
    private ImageSource? _thumbnail;

    [ObservableProperty]
    private bool _hasThumbnail;

    [ObservableProperty]
    private bool _isPortrait = true;

    /// <summary>
    /// The 162 default is overwritten in the constructor by RecalcCardSize, which gives 180 for a
    /// portrait card.
    /// </summary>
    [ObservableProperty]
    private double _cardWidth = 162;

    [ObservableProperty]
    private double _cardHeight = DefaultCardHeight;

    [ObservableProperty]
    private bool _showYoutube;

    [ObservableProperty]
    private bool _showTikTok;

    [ObservableProperty]
    private bool _showShopee;

    [ObservableProperty]
    private bool _showFacebook;

    [ObservableProperty]
    private bool _hasLived;

    [ObservableProperty]
    private DateTimeOffset? _lastLiveUtc;

    /// <summary>
    /// A plain auto-property, so assigning it raises no change notification for bindings.
    /// </summary>
    public Guid? LiveScriptId { get; set; }

    /// <summary>
    /// Stays the dash until ApplyLiveHistory receives a last-live time; a later call with null
    /// leaves the previous label in place.
    /// </summary>
    [ObservableProperty]
    private string _lastLiveLabel = "—";

    [ObservableProperty]
    private int _liveCount;

    [ObservableProperty]
    private long _liveSeconds;

    [ObservableProperty]
    private long _commentCount;

    [ObservableProperty]
    private long _aiReplyCount;

    [ObservableProperty]
    private string _liveScriptName = "";

    /// <summary>
    /// The attribute covers three dependents; ScriptKindLabel is raised separately in
    /// OnScriptKindChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLipsync), nameof(HasScriptKind), nameof(ScriptStyle))]
    private string _scriptKind = "";

    /// <summary>
    /// Ordinal, case-sensitive comparison, so "Lipsync" does not count.
    /// </summary>
    public bool IsLipsync => ScriptKind == "lipsync";
    public bool HasScriptKind => ScriptKind.Length > 0;

    /// <summary>Alias dùng cho badge trong template Home (`SessionScriptStyle`).</summary>
    public string ScriptStyle => ScriptKind;

    public string ScriptKindLabel => ScriptStyleShortLabel(ScriptKind);

    /// <summary>
    /// Any unrecognised style, including the empty string, falls to the default label.
    /// </summary>
    public static string ScriptStyleShortLabel(string style) =>
        style switch
        {
            "cycle" => "Theo vai trò",
            "clips" => "Trả lời bằng clip",
            "lipsync" => "Nhép miệng",
            _ => "Tuần tự"
        };

    [ObservableProperty]
    private DateTimeOffset? _updatedUtc;

    [ObservableProperty]
    private DateTimeOffset? _lastOpenedUtc;

    [ObservableProperty]
    private int _usageCount;

    [ObservableProperty]
    private string _usageLabel = "";

    [ObservableProperty]
    private string _aspectLabel = "9:16";

    [ObservableProperty]
    private string _statusBadge = "";

    [ObservableProperty]
    private string _accentHex = "#FF3366";

    [ObservableProperty]
    private bool _isTrending;

    [ObservableProperty]
    private string _industry = "";

    [ObservableProperty]
    private string? _posterContentPath;

    [ObservableProperty]
    private string _actionLabel = "";

    [ObservableProperty]
    private string _templateDescription = "";

    public string Id { get; }

    public bool IsTemplate { get; }

    /// <summary>Ô tạo kịch bản (`add`) — không hiện Tạo/Tải, chỉ chạm để tạo.</summary>
    public bool IsAddTemplateSlot { get; init; }

    /// <summary>
    /// Falls back from last-opened to updated time, and to MinValue when both are null, so cards
    /// never opened or edited sort as the earliest possible time.
    /// </summary>
    public DateTimeOffset SortOpenedUtc => LastOpenedUtc ?? UpdatedUtc ?? DateTimeOffset.MinValue;

    public string LiveCountLabel => LiveCount.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Example: 3725 seconds gives "1h 02m"; 59 seconds divides to 0 minutes and is clamped to
    /// "1m"; zero or negative shows the dash.
    /// </summary>
    public string LiveTimeLabel => LiveSeconds > 0
        ? LiveSeconds >= 3600
            ? $"{LiveSeconds / 3600}h {LiveSeconds % 3600 / 60:00}m"
            : $"{Math.Max(1, LiveSeconds / 60)}m"
        : "—";

    /// <summary>
    /// A dash is shown until the card has a live time, even if nonzero counts were applied.
    /// </summary>
    public string CommentCountLabel => HasLived ? CommentCount.ToString("N0", CultureInfo.CurrentCulture) : "—";

    public string AiReplyCountLabel => HasLived ? AiReplyCount.ToString("N0", CultureInfo.CurrentCulture) : "—";

    public bool HasLiveScript => !string.IsNullOrWhiteSpace(LiveScriptName);

    public string CardTimeLabel
    {
        get
        {
            var live = LastLiveUtc is { } l ? $"Live gần nhất {l.ToLocalTime():dd/MM HH:mm}" : "Chưa live";
            return UpdatedUtc is { } u ? $"{live} · sửa {u.ToLocalTime():dd/MM HH:mm}" : live;
        }
    }

    /// <summary>
    /// Each setter fires its own label notification through the matching partial hook, so all four
    /// labels refresh without extra calls.
    /// </summary>
    public void ApplyLiveStats(int liveCount, long liveSeconds, long comments, long aiReplies)
    {
        LiveCount = liveCount;
        LiveSeconds = liveSeconds;
        CommentCount = comments;
        AiReplyCount = aiReplies;
    }

    /// <summary>
    /// A new brush is parsed on every read; an unparsable AccentHex yields the fallback colour from
    /// ParseBrush.
    /// </summary>
    public Brush AccentBrush => ParseBrush(AccentHex);
    public Brush AccentSoftBrush => ParseBrush(AccentHex, 0.28);

    /// <summary>
    /// The real thumbnail is used only when the flag and the image agree; otherwise the placeholder
    /// matches the current orientation.
    /// </summary>
    public ImageSource? DisplayImage => HasThumbnail && Thumbnail is not null
        ? Thumbnail
        : IsPortrait
            ? PortraitPlaceholder
            : LandscapePlaceholder;

    /// <summary>
    /// Template cards hide the platform row and status badge whatever the platform flags say.
    /// </summary>
    public bool ShowPlatformRow => !IsTemplate && (ShowYoutube || ShowTikTok || ShowShopee || ShowFacebook);
    public bool ShowSessionMeta => !IsTemplate;
    public bool ShowTemplateMeta => IsTemplate;
    public bool ShowTemplateSecondaryAction => IsTemplate && !IsAddTemplateSlot;
    public bool ShowTemplateActionAlways => IsAddTemplateSlot;
    public bool ShowStatusBadge => !IsTemplate && !string.IsNullOrWhiteSpace(StatusBadge);

    /// <summary>Kích thước cố định; chỉ đổi tỷ lệ hiển thị, không cắt ảnh thumbnail.</summary>
    public void RecalcCardSize()
    {
        // Width follows height: portrait 320 × 9/16 = 180, landscape 320 × 16/9 ≈ 568.9 rounded to
        // 569; the 96 floor never binds at this height.
        CardHeight = DefaultCardHeight;
        var aspect = IsPortrait ? 9d / 16d : 16d / 9d;
        CardWidth = Math.Max(96, Math.Round(CardHeight * aspect));
    }

    private void RefreshAspectLabel() => AspectLabel = IsPortrait ? "9:16" : "16:9";

    public HomeSessionCardVm(string id, string title, string subtitle, bool isTemplate = false, bool isPortrait = true)
    {
        Id = id;
        Title = title;
        Subtitle = subtitle;
        IsTemplate = isTemplate;
        IsPortrait = isPortrait;
        // OnIsPortraitChanged fires only when the value differs from the default true, so these
        // explicit calls are what size and label a portrait card.
        RecalcCardSize();
        RefreshAspectLabel();
    }

    public void ApplyLiveHistory(IEnumerable<string> platforms, DateTimeOffset? lastLiveUtc)
    {
        // Null input becomes an empty set; matching ignores case, so "YouTube" sets the flag, and
        // duplicates collapse.
        var set = new HashSet<string>(platforms ?? [], StringComparer.OrdinalIgnoreCase);
        ShowYoutube = set.Contains("youtube");
        ShowTikTok = set.Contains("tiktok");
        ShowShopee = set.Contains("shopee");
        ShowFacebook = set.Contains("facebook");
        LastLiveUtc = lastLiveUtc;
        HasLived = lastLiveUtc.HasValue;
        // Every call sets one of two badge texts, so after this runs ShowStatusBadge is true for
        // any non-template card.
        StatusBadge = HasLived ? "Đã live" : "Nháp";
        if (lastLiveUtc.HasValue)
            LastLiveLabel = $"Live {lastLiveUtc.Value.ToLocalTime():dd/MM/yyyy HH:mm}";
    }

    /// <summary>
    /// Codes come out in a fixed order and lowercase, regardless of the order or casing passed to
    /// ApplyLiveHistory.
    /// </summary>
    public IReadOnlyList<string> LivePlatformCodes()
    {
        var list = new List<string>();
        if (ShowYoutube) list.Add("youtube");
        if (ShowTikTok) list.Add("tiktok");
        if (ShowShopee) list.Add("shopee");
        if (ShowFacebook) list.Add("facebook");
        return list;
    }

    public void SetThumbnail(string? path, ImageSource? image)
    {
        ThumbnailPath = path;
        Thumbnail = image;
        // HasThumbnail tracks the image, not the path, so a path with a null image still shows the
        // placeholder.
        HasThumbnail = image is not null;
    }

    private static ImageSource LoadPackImage(string packUri)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(packUri, UriKind.Absolute);
        // OnLoad decodes the whole file during EndInit and IgnoreImageCache skips WPF's shared
        // image cache; Freeze then makes the bitmap immutable and usable across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static Brush ParseBrush(string? hex, double opacity = 1)
    {
        try
        {
            // BrushConverter turns named colours and hex forms into a brush; null or malformed
            // text throws and lands in the catch.
            var brush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
            if (opacity < 1)
            {
                // Opacity replaces the source alpha rather than scaling it: 0.28 gives (byte)71.4,
                // which is 71.
                var c = brush.Color;
                brush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B));
            }

            brush.Freeze();
            return brush;
        }
        catch
        {
            // Same colour as the default AccentHex, so a bad value looks like an untouched card.
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 51, 102));
        }
    }

    partial void OnThumbnailChanged(ImageSource? value) => OnPropertyChanged(nameof(DisplayImage));

    partial void OnHasThumbnailChanged(bool value) => OnPropertyChanged(nameof(DisplayImage));

    /// <summary>
    /// Orientation drives size, aspect label and which placeholder DisplayImage returns, so all
    /// three are refreshed together.
    /// </summary>
    partial void OnIsPortraitChanged(bool value)
    {
        RecalcCardSize();
        RefreshAspectLabel();
        OnPropertyChanged(nameof(DisplayImage));
    }

    partial void OnShowYoutubeChanged(bool value) => OnPropertyChanged(nameof(ShowPlatformRow));

    partial void OnShowTikTokChanged(bool value) => OnPropertyChanged(nameof(ShowPlatformRow));

    partial void OnShowShopeeChanged(bool value) => OnPropertyChanged(nameof(ShowPlatformRow));

    partial void OnShowFacebookChanged(bool value) => OnPropertyChanged(nameof(ShowPlatformRow));

    /// <summary>
    /// Both count labels switch between numbers and the dash on this flag.
    /// </summary>
    partial void OnHasLivedChanged(bool value)
    {
        OnPropertyChanged(nameof(CommentCountLabel));
        OnPropertyChanged(nameof(AiReplyCountLabel));
    }

    /// <summary>
    /// CardTimeLabel reads both LastLiveUtc and UpdatedUtc, so either change must re-raise it.
    /// </summary>
    partial void OnLastLiveUtcChanged(DateTimeOffset? value) => OnPropertyChanged(nameof(CardTimeLabel));

    partial void OnLiveCountChanged(int value) => OnPropertyChanged(nameof(LiveCountLabel));

    partial void OnLiveSecondsChanged(long value) => OnPropertyChanged(nameof(LiveTimeLabel));

    partial void OnCommentCountChanged(long value) => OnPropertyChanged(nameof(CommentCountLabel));

    partial void OnAiReplyCountChanged(long value) => OnPropertyChanged(nameof(AiReplyCountLabel));

    partial void OnLiveScriptNameChanged(string value) => OnPropertyChanged(nameof(HasLiveScript));

    partial void OnScriptKindChanged(string value) => OnPropertyChanged(nameof(ScriptKindLabel));

    partial void OnUpdatedUtcChanged(DateTimeOffset? value) => OnPropertyChanged(nameof(CardTimeLabel));

    partial void OnStatusBadgeChanged(string value) => OnPropertyChanged(nameof(ShowStatusBadge));

    /// <summary>
    /// Both brushes derive from AccentHex and are rebuilt on the next read after this notification.
    /// </summary>
    partial void OnAccentHexChanged(string value)
    {
        OnPropertyChanged(nameof(AccentBrush));
        OnPropertyChanged(nameof(AccentSoftBrush));
    }
}
