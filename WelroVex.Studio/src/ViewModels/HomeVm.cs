/*
 * Small view models for the home page: stat chips, avatar sample cards (including an add-new
 * tile), voice samples and numbered guide steps. An avatar card builds its three brushes from one
 * accent hex at construction. It takes its poster state from SetThumbnail, which sets Thumbnail
 * and HasThumbnail together so the dependent display properties are re-notified. Badge and meta
 * text come from the gender, age and industry strings, each turned into an empty string when null.
 */
using System;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Ô thống kê gọn trên đầu Trang chủ (phiên / credits / gói / lần live gần nhất).
/// </summary>
public partial class HomeStatChipVm : ObservableObject
{
    [ObservableProperty] private bool _showProgress;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _showAccentBadge;
    [ObservableProperty] private string _label = "";
    [ObservableProperty] private string _value = "";

    public HomeStatChipVm(HomeStatKind kind, string label, string value,
        bool showProgress = false, double progress = 0, bool showAccentBadge = false)
    {
        Kind = kind;
        Label = label;
        Value = value;
        ShowProgress = showProgress;
        // Progress is kept within 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
        Progress = Math.Clamp(progress, 0, 1);
        ShowAccentBadge = showAccentBadge;
    }

    public HomeStatKind Kind { get; }

    /// <summary>
    /// At most one of these flags is true, since each compares the fixed Kind with a different
    /// value; the view can pick a chip layout from them.
    /// </summary>
    public bool IsSessions => Kind == HomeStatKind.Sessions;
    public bool IsCredits => Kind == HomeStatKind.Credits;
    public bool IsPlan => Kind == HomeStatKind.Plan;
    public bool IsLastLive => Kind == HomeStatKind.LastLive;
}

/// <summary>Mẫu nhân vật avatar xu hướng (mockup) hoặc ô thêm mới.</summary>
public partial class HomeAvatarSampleVm : ObservableObject
{
    /// <summary>
    /// Id that marks the add-new tile instead of a real avatar.
    /// </summary>
    public const string AddSlotId = "__add_avatar__";

    /// <summary>Khớp card template trên Trang chủ (ngang × cao).</summary>
    public const double DefaultCardWidth = 148;
    public const double DefaultCardHeight = 264;

    /// <summary>
    /// Thumbnail and HasThumbnail both feed DisplayImage, ShowPoster and ShowInitialsFallback, so a
    /// change to either re-raises all three.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayImage))]
    [NotifyPropertyChangedFor(nameof(ShowPoster))]
    [NotifyPropertyChangedFor(nameof(ShowInitialsFallback))]
    private ImageSource? _thumbnail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayImage))]
    [NotifyPropertyChangedFor(nameof(ShowPoster))]
    [NotifyPropertyChangedFor(nameof(ShowInitialsFallback))]
    private bool _hasThumbnail;

    public HomeAvatarSampleVm(string id, string name, string tag, string initials, string accentHex, bool isAddSlot = false,
        string gender = "", string ageTag = "", string industry = "", string? posterContentPath = null,
        bool isPrivate = false, bool canManage = false, bool isLipsync = false)
    {
        Id = id;
        Name = name;
        IsPrivate = isPrivate;
        IsLipsync = isLipsync;
        // The add-new tile can never be managed, whatever canManage says.
        CanManage = canManage && !isAddSlot;
        Tag = tag;
        Initials = initials;
        AccentHex = accentHex;
        IsAddSlot = isAddSlot;
        // Null strings become empty, so MetaLine and the badge checks never see null.
        Gender = gender ?? "";
        AgeTag = ageTag ?? "";
        Industry = industry ?? "";
        PosterContentPath = posterContentPath;
        // All three brushes come from the same hex: full opacity for the accent, 55% for the ring
        // and 22% for the fill; a hex that cannot be parsed gives gray.
        AccentBrush = ParseBrush(accentHex);
        AccentRingBrush = ParseBrush(accentHex, 0.55);
        SoftFillBrush = ParseBrush(accentHex, 0.22);
    }

    /// <summary>Mockup thuần (không có Id).</summary>
    public HomeAvatarSampleVm(string name, string tag, string initials, string accentHex)
        : this("", name, tag, initials, accentHex)
    {
    }

    public string Id { get; }
    public string Name { get; }
    public string Tag { get; }
    public string Initials { get; }
    public string AccentHex { get; }
    public bool IsAddSlot { get; }
    public bool IsPrivate { get; }
    public bool IsLipsync { get; }
    public bool CanManage { get; }
    public string Gender { get; }
    public string AgeTag { get; }
    public string Industry { get; }
    public string? PosterContentPath { get; set; }
    public Brush AccentBrush { get; }

    /// <summary>Viền card.</summary>
    public Brush AccentRingBrush { get; }

    /// <summary>Nền nhạt bên trong card.</summary>
    public Brush SoftFillBrush { get; }

    public double CardWidth => DefaultCardWidth;

    public double CardHeight => DefaultCardHeight;

    /// <summary>Ảnh nền card.</summary>
    public ImageSource? DisplayImage => HasThumbnail ? Thumbnail : null;

    /// <summary>
    /// A poster shows only when the flag is set and an image is actually present.
    /// </summary>
    public bool ShowPoster => HasThumbnail && Thumbnail is not null;

    /// <summary>Chỉ hiện chữ tắt khi chưa có poster (không áp dụng cho ô thêm mới).</summary>
    public bool ShowInitialsFallback => !IsAddSlot && !ShowPoster;

    public string MetaLine
    {
        get
        {
            // Blank parts are dropped so no stray separators appear; for example "Female", "",
            // "Retail" gives "Female · Retail".
            var parts = new[] { Gender, AgeTag, Industry }.Where(x => !string.IsNullOrWhiteSpace(x));
            return string.Join(" · ", parts);
        }
    }

    public bool ShowAgeBadge => !string.IsNullOrWhiteSpace(AgeRangeLabel);
    public bool ShowIndustryBadge => !string.IsNullOrWhiteSpace(Industry);
    /// <summary>
    /// The badge row is shown when any single badge applies.
    /// </summary>
    public bool ShowMetaBadges => ShowAgeBadge || ShowIndustryBadge || IsPrivate || IsLipsync;

    public string AgeRangeLabel
    {
        get
        {
            var raw = (AgeTag ?? "").Trim();
            if (raw.Length == 0)
                return "";
            // Takes the text inside the last pair of parentheses, so "Young (18-25)" gives
            // "18-25"; with no parentheses, empty "()" or a ")" before the "(", the trimmed raw
            // tag is returned.
            var lo = raw.LastIndexOf('(');
            var hi = raw.LastIndexOf(')');
            if (lo >= 0 && hi > lo + 1)
                return raw[(lo + 1)..hi].Trim();
            return raw;
        }
    }

    /// <summary>Đường dẫn preview đã cache.</summary>
    public string? ThumbnailPath { get; private set; }

    /// <summary>
    /// A null image clears HasThumbnail, which hides the poster and brings back the initials; a
    /// null path keeps the earlier ThumbnailPath.
    /// </summary>
    public void SetThumbnail(ImageSource? image, string? path = null)
    {
        Thumbnail = image;
        HasThumbnail = image is not null;
        if (path is not null)
            ThumbnailPath = path;
    }

    private static Brush ParseBrush(string hex, double opacity = 1)
    {
        try
        {
            // A null or non-solid conversion result falls back to gray.
            if (new BrushConverter().ConvertFromString(hex) is not SolidColorBrush b)
                return Brushes.Gray;
            if (opacity < 1)
            {
                var c = b.Color;
                // Alpha is 255 × opacity truncated to a byte: 0.55 gives 140 and 0.22 gives 56.
                b = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(255 * opacity), c.R, c.G, c.B));
            }
            // Freezing makes the brush immutable, so one instance can be shared by every binding
            // that uses it.
            b.Freeze();
            return b;
        }
        catch
        {
            // Any conversion exception, such as a malformed hex string, also gives gray.
            return Brushes.Gray;
        }
    }
}

/// <summary>Mẫu giọng đọc (tên + ngôn ngữ).</summary>
public partial class HomeVoiceSampleVm : ObservableObject
{
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isLoading;

    public HomeVoiceSampleVm(string name, string language, string? id = null)
    {
        Id = id ?? "";
        Name = name;
        Language = language;
    }

    public string Id { get; }
    public string Name { get; }
    public string Language { get; }
    /// <summary>
    /// The first character of the trimmed name, upper-cased; a blank name gives "?".
    /// </summary>
    public string Initial => Name.Trim() is { Length: > 0 } n ? n[..1].ToUpperInvariant() : "?";

    public bool CanPreview { get; init; }
}

/// <summary>Bước hướng dẫn kết nối AI trên trang chủ.</summary>
public sealed class HomeGuideStepVm
{
    public HomeGuideStepVm(int step, string text)
    {
        Step = step;
        Text = text;
    }

    public int Step { get; }
    public string Text { get; }
    /// <summary>
    /// The step number as plain text, e.g. 2 gives "2".
    /// </summary>
    public string StepLabel => Step.ToString();
}
