/*
 * Holds one video or image row in the avatar-creation list, and the edit state for the clip it
 * stands for. The constructor fixes the file facts, ApplyProbe later fills in the measured size,
 * and ApplyBinding loads server values and snapshots them. The snapshots let IsBindingDirty and
 * IsTranscriptDirty compare the current fields with the last saved state. The toolkit generates
 * the observable properties, and the partial On…Changed hooks raise change events for the
 * read-only values that depend on them. SessionProductVm is a separate, immutable product row.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

/// <summary>Một mục chọn clip từ video nguồn — chữ sẽ tải lên gán vào video cắt.</summary>
public sealed partial class CreateAvatarMediaItemVm : ObservableObject
{
    public string? ClipId { get; set; }
    public string? AvatarId { get; set; }
    public string? AvatarClipId { get; set; }
    public string? ScriptSource { get; set; }
    /// <summary>
    /// Both checks use an exact, case-sensitive match, so a null or any other value makes both
    /// false; ScriptSource raises no change event, so bound views do not refresh these two when it
    /// is set.
    /// </summary>
    public bool IsScriptUpload => ScriptSource == "upload";
    public bool IsScriptAvatarClip => ScriptSource == "avatar";
    public string? ScriptAssetId { get; set; }
    public CreateAvatarMediaItemVm? SourceVideo { get; init; }
    [ObservableProperty] private int _usageCount;
    public bool IsUsed => UsageCount > 0;
    /// <summary>
    /// A count of 3 gives "×3", and 0 or a negative count gives an empty label.
    /// </summary>
    public string UsageLabel => UsageCount > 0 ? $"×{UsageCount}" : "";
    public bool HasClip => !string.IsNullOrWhiteSpace(ClipId);

    /// <summary>
    /// This is refreshed through the NotifyPropertyChangedFor on the topics field, not through a
    /// hook.
    /// </summary>
    public bool HasTopics => !string.IsNullOrWhiteSpace(TopicsText);

    // Transcript
    [ObservableProperty] private string _transcript = "";

    // Phân loại · sản phẩm · topic · ghi chú
    [ObservableProperty] private string _clipKind = "other";
    [ObservableProperty] private Guid? _productId;
    [ObservableProperty] private string? _productName;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasTopics))] private string _topicsText = "";
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private string _roleCode = "";
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private int _orderIndex;
    /// <summary>
    /// Only the sign matters: −1 shows the drop marker before the row, 2 shows it after, and 0
    /// shows none.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDropBefore), nameof(IsDropAfter))] private int _dropSide; // âm: chèn trước, dương: chèn sau, 0: không
    [ObservableProperty] private bool _isSilent;
    [ObservableProperty] private bool _isHiddenInScript;

    public bool IsDropBefore => DropSide < 0;
    public bool IsDropAfter => DropSide > 0;
    /// <summary>Thời lượng + độ phân giải — một dòng dưới tên file.</summary>
    public string SpecLabel => string.Join(" · ", new[] { DurationLabel, PixelWidth > 0 && PixelHeight > 0 ? $"{PixelWidth}×{PixelHeight}" : "" }.Where(x => !string.IsNullOrWhiteSpace(x)));

    public bool HasProduct => !string.IsNullOrWhiteSpace(ProductName);
    public bool IsIdle => ClipKind == "idle";
    /// <summary>The clip kind as the UI names it ("ClipKind_*" strings); a blank kind reads as "other".</summary>
    public string ClipKindLabel => Localization.LocalizationService.Instance["ClipKind_" + (string.IsNullOrWhiteSpace(ClipKind) ? "other" : ClipKind)];
    public bool HasTranscript => !string.IsNullOrWhiteSpace(Transcript);

    // snapshot lúc vừa Áp dụng / lưu
    private (string Kind, Guid? Prod, string Topics, string Note)? _savedBinding;
    /// <summary>
    /// This stays null until MarkTranscriptSaved runs, and while it is null IsTranscriptDirty is
    /// always false.
    /// </summary>
    private string? _savedTranscript;

    /// <summary>Chỉnh Phân loại · SP · Chủ đề · Ghi chú mà chưa bấm Áp dụng — nút Áp dụng đổi xanh nhắc lưu.</summary>
    public bool IsBindingDirty => !_savedBinding.HasValue
        || _savedBinding.Value.Kind != ClipKind
        || _savedBinding.Value.Prod != ProductId
        || _savedBinding.Value.Topics != (TopicsText ?? "")
        || _savedBinding.Value.Note != (Note ?? "");

    /// <summary>
    /// Both sides are trimmed, so adding or removing spaces at the ends does not make the
    /// transcript dirty.
    /// </summary>
    public bool IsTranscriptDirty => _savedTranscript != null
        && !string.Equals(_savedTranscript, Transcript.Trim(), StringComparison.Ordinal);

    /// <summary>Đẩy giá trị server vào các prop + chốt baseline cùng lúc.</summary>
    public void ApplyBinding(WelroVex.Studio.Domain.Library.RemoteAvatarClipBinding? b)
    {
        // A null binding resets the row to kind "other" with no product, topics or note, and the
        // row still reads as saved afterwards.
        ClipKind = b?.Kind ?? "other";
        ProductId = b?.ProductId;
        ProductName = b?.ProductName;
        // Server topics ["a","b"] become "a, b"; the user edits this single text line.
        TopicsText = b == null ? "" : string.Join(", ", b.Topics);
        Note = b?.Note ?? "";
        // The snapshot must come after the assignments so that it records the new values; if it
        // came first, IsBindingDirty would be true straight after loading.
        MarkBindingSaved();
    }

    /// <summary>
    /// Nulls are stored as "", the same way IsBindingDirty coalesces them, so null and empty
    /// compare equal; before the first call the binding always reads as dirty, and no change event
    /// is raised for IsBindingDirty here.
    /// </summary>
    public void MarkBindingSaved() => _savedBinding =
        (ClipKind, ProductId, TopicsText ?? "", Note ?? "");

    public void MarkTranscriptSaved() => _savedTranscript = (Transcript ?? "").Trim();

    partial void OnUsageCountChanged(int value)
    {
        OnPropertyChanged(nameof(IsUsed));
        OnPropertyChanged(nameof(UsageLabel));
    }

    partial void OnTranscriptChanged(string value)
    {
        OnPropertyChanged(nameof(HasTranscript));
    }

    partial void OnClipKindChanged(string value)
    {
        OnPropertyChanged(nameof(IsIdle));
        // The string literal must match the property name ClipKindLabel exactly, or the label will
        // not refresh.
        OnPropertyChanged("ClipKindLabel");
    }

    partial void OnProductNameChanged(string? value)
    {
        OnPropertyChanged(nameof(HasProduct));
    }

    partial void OnThumbChanged(ImageSource? value)
    {
        OnPropertyChanged(nameof(HasThumb));
    }

    // ─── Media ───
    public CreateAvatarMediaItemVm(
        string path,
        bool isVideo,
        ImageSource? thumb = null,
        double aspectRatio = 0,
        int pixelWidth = 0,
        int pixelHeight = 0,
        string? displayTitle = null,
        string? roleLabel = null,
        long? durationMs = null,
        int sortIndex = 0)
    {
        Path = path;
        FileName = System.IO.Path.GetFileName(path);
        // A blank title falls back to the file name taken from the path.
        DisplayTitle = string.IsNullOrWhiteSpace(displayTitle) ? FileName : displayTitle.Trim();
        RoleLabel = (roleLabel ?? "").Trim();
        DurationMs = durationMs;
        // The backing field is set directly, so no change events fire during construction.
        _sortIndex = sortIndex;
        IsVideo = isVideo;
        // This goes through the generated setter, so a non-null thumb also raises HasThumb through
        // OnThumbChanged.
        Thumb = thumb;
        AspectRatio = aspectRatio;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
    }

    public string Path { get; }
    public string FileName { get; }
    public string DisplayTitle { get; }
    public string RoleLabel { get; }
    public long? DurationMs { get; }
    public bool IsVideo { get; }
    public bool IsImage => !IsVideo;
    public bool HasThumb => Thumb != null;
    public bool HasRoleLabel => !string.IsNullOrWhiteSpace(RoleLabel);
    public bool HasDurationLabel => !string.IsNullOrWhiteSpace(DurationLabel);

    [ObservableProperty] private ImageSource? _thumb;
    [ObservableProperty] private ImageSource? _previewFrame;
    public double AspectRatio { get; private set; }
    public int PixelWidth { get; private set; }
    public int PixelHeight { get; private set; }

    /// <summary>
    /// Change events go out only for AspectRatio, RatioLabel and MetaLine; PixelWidth, PixelHeight
    /// and SpecLabel raise none.
    /// </summary>
    public void ApplyProbe(double aspectRatio, int pixelWidth, int pixelHeight)
    {
        AspectRatio = aspectRatio;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        OnPropertyChanged(nameof(AspectRatio));
        OnPropertyChanged(nameof(RatioLabel));
        OnPropertyChanged(nameof(MetaLine));
    }

    public string KindLabel => IsVideo ? "Video" : "Ảnh";
    /// <summary>Số thứ tự dòng trong cụm (1..).</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IndexLabel), nameof(HasIndexLabel))] private int _sortIndex;
    public string IndexLabel => SortIndex > 0 ? SortIndex.ToString() : "";
    public bool HasIndexLabel => SortIndex > 0;
    public string DurationLabel
    {
        get
        {
            if (DurationMs is null or <= 0) return "";
            // 61500 ms becomes 61.5 s, which rounds half-to-even to 62 and shows as "1:02".
            // Minutes are not capped at hours, so 3725000 ms shows as "62:05".
            var s = (int)Math.Round(DurationMs.Value / 1000.0);
            var m = s / 60;
            var r = s % 60;
            return m > 0 ? $"{m}:{r:00}" : $"0:{r:00}";
        }
    }

    public string RatioLabel
    {
        get
        {
            if (PixelWidth > 0 && PixelHeight > 0)
                return $"{PixelWidth}×{PixelHeight}";
            // When no pixel size is known, the ratio is shown instead, for example 1.7777 as
            // "1.78" in the current culture's number format; a ratio of 0.01 or less shows
            // nothing.
            return AspectRatio > 0.01 ? AspectRatio.ToString("0.00") : "";
        }
    }

    public string MetaLine
    {
        get
        {
            // Empty parts are dropped, so the separator appears only when both parts exist, for
            // example "0:45 · 1920×1080".
            var parts = new[] { DurationLabel, RatioLabel }
                .Where(x => !string.IsNullOrWhiteSpace(x));
            return string.Join(" · ", parts);
        }
    }
}

/// <summary>
/// Every value is fixed at construction, and none of them raises change events.
/// </summary>
public sealed class SessionProductVm(Guid id, string name, bool fromAvatar, int clipCount = 0, bool canPlay = false)
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;
    public bool FromAvatar { get; } = fromAvatar;
    /// <summary>
    /// Only products that did not come from the avatar can be removed.
    /// </summary>
    public bool CanRemove => !FromAvatar;
    /// <summary>
    /// Avatar products show their clip count, for example "4 video"; all others show the "Tri thức"
    /// label.
    /// </summary>
    public string SourceLabel => FromAvatar ? $"{ClipCount} video" : "Tri thức";
    public int ClipCount { get; } = clipCount;
    public bool CanPlay { get; } = canPlay;
}
