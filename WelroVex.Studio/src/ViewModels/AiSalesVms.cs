using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>Một cảnh trong kịch bản — <b>tên cảnh + nội dung + giây</b> (mở đầu / 1 / câu / chốt).</summary>
public sealed partial class AiScriptSegmentVm : ObservableObject
{
    [ObservableProperty]
    private string _kind = "";

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _product = "";

    [ObservableProperty]
    private string _text = "";

    [ObservableProperty]
    private int _seconds;

    [ObservableProperty]
    private string? _audioPath;

    [ObservableProperty]
    private bool _isVoicing;

    [ObservableProperty]
    private string _voiceInfo = "";

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private string _playStatus = "";

    /// <summary>Chữ có sẵn gắn SP nào (SP[1], SP[2], …) — dùng cho cảnh đọc/đếm SP.</summary>
    public bool HasProduct => !string.IsNullOrEmpty(Product);

    /// <summary>
    /// An empty-string path still counts as audio; only null means none.
    /// </summary>
    public bool HasAudio => AudioPath is not null;

    /// <summary>Nút ▶ chỉ sáng khi cảnh <b>đã có file nghe</b>.</summary>
    public bool CanListen => HasAudio && !IsPlaying;

    partial void OnTextChanged(string value)
    {
        // Edited text no longer matches the voiced file, so the audio is dropped and must be
        // voiced again. The early return keeps VoiceInfo untouched when there was no audio to
        // drop.
        if (AudioPath is null) return;
        AudioPath = null;
        VoiceInfo = "Đã sửa chữ — tạo lại giọng";
    }

    partial void OnProductChanged(string value) => OnPropertyChanged(nameof(HasProduct));
    /// <summary>
    /// HasAudio and CanListen are computed, not generated, so every source change must raise them
    /// by hand or bound buttons go stale.
    /// </summary>
    partial void OnAudioPathChanged(string? value) { OnPropertyChanged(nameof(HasAudio)); OnPropertyChanged(nameof(CanListen)); }
    partial void OnIsPlayingChanged(bool value) => OnPropertyChanged(nameof(CanListen));
}

/// <summary>Một món trong sheet — 1 dòng = tên/nhãn + ô nhập.</summary>
public sealed partial class AiAttributeVm : ObservableObject
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public string Hint { get; init; } = "";

    [ObservableProperty]
    private string _value = "";
}

/// <summary>Một trang trong sơ đồ admin — ảnh chụp, nguyên văn, đọc chi tiết hay không.</summary>
public sealed record InAppPage(string Url, string Text, byte[] Screenshot,
    IReadOnlyList<string> ImageUrls, bool Loaded = true)
{
    /// <summary>Trang đăng nhập / phiếu ngăn Soi — không lấy được chữ trong.</summary>
    public bool Blocked => IsWallUrl(Url);

    /// <summary>
    /// Only absolute URLs can match; relative or unparsable input returns false. The pattern is
    /// tested case-insensitively as a substring of the path alone, so the host and query never
    /// count, and "/login" also hits "/loginx".
    /// </summary>
    public static bool IsWallUrl(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && System.Text.RegularExpressions.Regex.IsMatch(u.AbsolutePath,
                 @"verify/traffic|/verify/|buyer/login|/login|/signin|captcha|punish|_____tmd_____",
                 System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}

/// <summary>
/// Một dòng ưu đãi trong hồ sơ shop — giá/quy cách/mức tặng/CK.
/// </summary>
public sealed partial class AiOfferVm : ObservableObject
{
    [ObservableProperty] private OfferKindOption? _kind;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _value = "";
    [ObservableProperty] private string _condition = "";
    [ObservableProperty] private string _code = "";

    /// <summary>Tên SP nếu Kind=Product.</summary>
    public string Product { get; init; } = "";

    /// <summary>
    /// A missing Kind is sent as "discount". Text fields are trimmed, but Product is passed as set.
    /// </summary>
    public ApiAiOffer ToApi() => new(
        Kind:      Kind?.Code ?? "discount",
        Title:     Title.Trim(),
        Value:     Value.Trim(),
        Condition: Condition.Trim(),
        Code:      Code.Trim(),
        Product:   Product);
}

public sealed record OfferKindOption(string Code, string Name)
{
    /// <summary>
    /// Pickers that show items through ToString display Name rather than the record dump.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record IndustryOptionVm(string Code, string Name, ApiIndustryProfile Profile)
{
    public override string ToString() => Name;
}

/// <summary>Một ảnh trong thư viện shop — bấm để bật/tắt chọn.</summary>
public sealed partial class GalleryImageVm : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public string Url { get; init; } = "";
    public required string Path { get; init; }
    public ImageSource? Thumbnail { get; init; }
}
