using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Một ô trên sơ đồ: cả sản phẩm có một dãy ô theo QUY TẮC của tên clip
/// (xin chào · chốt mua 1…n · giới thiệu 1…n · chốt lại 1…n · trả lời),
/// kể cả ô trống - ô trống nào cũng bấm vào được để thêm.
/// </summary>
public sealed partial class DiagramLaneVm : ObservableObject
{
    public ObservableCollection<CreateAvatarMediaItemVm> Items { get; } = [];

    public ObservableCollection<object> StripItems { get; } = [];

    public DiagramLaneVm(
        DiagramLane? lane,
        AvatarProductGroupVm group,
        IEnumerable<CreateAvatarMediaItemVm> items,
        bool isHidden = false)
    {
        Lane = lane;
        Group = group;
        IsHidden = isHidden;
        // The add tile goes in before any clip, so it leads the strip. Unplaced and hidden lanes
        // get none, matching CanAdd.
        if (Lane is not null && !IsHidden) StripItems.Add(new DiagramLaneAddVm(this));
        var idx = 0;
        foreach (var item in items)
        {
            idx++;
            // This overwrites SortIndex on the passed items: three items become 1, 2 and 3
            // regardless of their earlier values.
            item.SortIndex = idx; // đã lọc theo ô rồi → số thứ tự CHẠY 1…n trong ô
            Items.Add(item);
            // Hidden lanes still hold their clips in Items, so the counts remain, but the strip
            // shows none of them.
            if (!IsHidden) StripItems.Add(item);
        }
    }

    public DiagramLane? Lane { get; }
    public AvatarProductGroupVm Group { get; }

    /// <summary>Có ô ẨN dùng được hay không - chỉ 2 ô TRẢ LỜI (chung · PROMO).</summary>
    public bool CanHide => Lane?.Key is "reply_promo" or "reply_ai";

    /// <summary>Ô đang ẨN - video nằm đây vẫn HIỆN bên HomeHost, kho và phiên, chỉ KỊCH BẢN không dùng đến.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShown), nameof(CountLabel), nameof(IsMissing))]
    private bool _isHidden;

    public bool IsShown => !IsHidden;
    public bool IsUnplaced => Lane is null;
    public string Code => Lane?.Code ?? "?";
    public string Title => Lane?.Title ?? "Chưa xếp vào sơ đồ";
    public string Hint => Lane?.Hint ?? "Không phát trong kiểu kịch bản này — bấm + ở ô cần dùng để xếp lại";

    /// <summary>Ô BẮT BUỘC trống → viền đỏ + số đỏ, để biết clip đặt sai tên đến từng ô.</summary>
    public bool IsMissing => !IsHidden && Lane is { Required: true } && Items.Count == 0;

    /// <summary>
    /// Unlike IsMissing, this ignores hiding and whether the lane is required.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;
    public bool CanAdd => Lane is not null && !IsHidden; // không có nơi xếp về → không hiện + (ô ẩn cũng thế)
    public bool IsSilentLane => Lane?.Silent ?? false;

    /// <summary>
    /// Hidden is checked first, so a hidden lane never shows a count or the missing text.
    /// </summary>
    public string CountLabel => IsHidden ? "Đã ẩn — trả lời dùng “hỏi chung”" : Items.Count > 0 ? $"{Items.Count} video" : IsMissing ? "Cần ít nhất 1 video" : "Chưa có video";
}

public sealed class DiagramLaneAddVm
{
    private readonly DiagramLaneVm _lane;
    public DiagramLaneAddVm(DiagramLaneVm lane) { _lane = lane; Lane = lane; }
    public DiagramLaneVm Lane { get; }
    /// <summary>
    /// Read from the lane on each access rather than copied.
    /// </summary>
    public bool IsMissing => _lane.IsMissing;
}

/// <summary>Một nhóm trên sơ đồ: một sản phẩm và đủ bộ ô của nó.</summary>
public sealed class DiagramSectionVm(
    AvatarProductGroupVm group,
    IReadOnlyList<DiagramLaneVm> lanes)
{
    public AvatarProductGroupVm Group { get; } = group;
    public IReadOnlyList<DiagramLaneVm> Lanes { get; } = lanes;
    /// <summary>
    /// The unassigned group becomes the shared section for clips without a product.
    /// </summary>
    public bool IsShared => Group.IsUnassigned;
    public string Title => IsShared ? "Dùng chung" : Group.Name;
    public string Subtitle => IsShared ? "Clip không gắn sản phẩm, dùng cho cả phiên" : Group.ScriptSubLabel;
    /// <summary>
    /// Recounted on every read. Hidden lanes never count, since IsMissing is false for them.
    /// </summary>
    public int MissingCount => Lanes.Count(l => l.IsMissing);
    public bool HasMissing => MissingCount > 0;
}

/// <summary>Một lời kịch bản trong cửa sổ widget phát giọng nói.</summary>
public sealed partial class VoiceLineRowVm(string id, string text, string productName, int number = 0) : ObservableObject
{
    public string Id { get; } = id;
    public string Text { get; } = text;
    /// <summary>
    /// A null name becomes empty, so ProductLabel falls back to the shared-line label.
    /// </summary>
    public string ProductName { get; } = productName ?? "";
    /// <summary>Thứ tự khi phát.</summary>
    public int Number { get; } = number;
    public string ProductLabel => !string.IsNullOrWhiteSpace(ProductName) ? ProductName : "Câu chung";

    [ObservableProperty]
    private bool _isCurrent;
}

/// <summary>Một clip trong chuyến quay - danh sách chính, hiện theo đúng thứ tự đã chọn.</summary>
public sealed partial class SessionClipRowVm : ObservableObject
{
    public SessionClipRowVm(int number, SessionClipInfo clip, string kindLabel, string code)
    {
        Number = number.ToString();
        Title = code;
        ClipTitle = clip.Title;
        ProductName = clip.ProductName ?? "";
        ProductLabel = HasProduct ? ProductName : "Dùng chung";
        KindLabel = kindLabel;
        LocalPath = clip.LocalPath ?? "";
        IsSilent = clip.IsSilent;
    }

    public string Number { get; }
    public string Title { get; }
    public string ProductLabel { get; }
    public string ClipTitle { get; }
    public string ProductName { get; }
    public bool HasProduct => !string.IsNullOrWhiteSpace(ProductName);
    public string KindLabel { get; }
    public string LocalPath { get; }
    public bool IsSilent { get; }

    [ObservableProperty]
    private bool _isCurrent;
}

/// <summary>Một ô trên sơ đồ - kho cho phiên đang mở.</summary>
public sealed partial class SessionDiagramTileVm(
    string code,
    string title,
    string localPath,
    string duration,
    ImageSource? thumb) : ObservableObject
{
    public string Code { get; } = code;
    public string Title { get; } = title;
    public string LocalPath { get; } = localPath;
    public string Duration { get; } = duration;
    public ImageSource? Thumb { get; } = thumb;
    public bool HasThumb => Thumb is not null;

    [ObservableProperty]
    private bool _isCurrent;

    [ObservableProperty]
    private bool _isNext;
}

public sealed partial class DiagramPickVm : ObservableObject
{
    public required string Title { get; init; }
    public bool IsUsed => UsedIn.Length > 0;
    public bool HasTranscript => Transcript.Length > 0;

    public RemoteAiAvatarClipDto? AvatarClip { get; init; }
    public CreateAvatarMediaItemVm? Existing { get; init; }
    public CreateAvatarMediaItemVm? Template { get; init; }
    public bool IsLocal { get; init; }
    public string Transcript { get; init; } = "";
    /// <summary>
    /// Detail turns " s" into "s" and puts it before the transcript, so "12 s" shows as "12s".
    /// </summary>
    public string DurationLabel { get; init; } = "";
    /// <summary>
    /// IsUsed depends only on this text being non-empty, not on UsedCount.
    /// </summary>
    public string UsedIn { get; init; } = "";

    /// <summary>Số clip của sản phẩm đã ở trong sơ đồ - > 1 nghĩa là đã thêm TRÙNG.</summary>
    public int UsedCount { get; init; }

    /// <summary>Tên clip - nguồn DUY NHẤT: rút <see cref="Code"/> và <see cref="ProductName"/> ra dòng đầu, bỏ bớt phần ấy khỏi <see cref="Transcript"/>.</summary>
    public string Code { get; init; } = "";

    /// <summary>
    /// Headline joins this after Code, or after Title when Code is empty. Empty parts drop out, so
    /// Code "G1" alone gives "G1".
    /// </summary>
    public string ProductName { get; init; } = "";

    /// <summary>Dòng đầu của thẻ: mã ô + sản phẩm - kịch bản và cài avatar xét KHÍA CẠNH NÀY, nên người dùng phải nhận ra clip nào là clip nào.</summary>
    public string Headline => string.Join(" - ", new[] { Code.Length > 0 ? Code : Title, ProductName }.Where(s => s.Length > 0));

    /// <summary>Dòng phụ: thời lượng rồi lời thoại.</summary>
    public string Detail => string.Join(" - ", new[] { DurationLabel.Replace(" s", "s"), Transcript }.Where(s => s.Length > 0));

    /// <summary>Nhãn cho chỉ dấu đã thêm - trùng thì ghi rõ số lần, để lỡ thêm 2 lần người ta thấy RA ngay.</summary>
    public string UsedBadge => UsedCount <= 1 ? "Đã thêm" : $"Đã thêm ×{UsedCount}";

    public bool HasThumb => Thumb is not null;

    [ObservableProperty]
    private ImageSource? _thumb;

    /// <summary>
    /// HasThumb is computed, so without this raise its bindings would not update when Thumb
    /// changes.
    /// </summary>
    partial void OnThumbChanged(ImageSource? value) => OnPropertyChanged(nameof(HasThumb));
}
