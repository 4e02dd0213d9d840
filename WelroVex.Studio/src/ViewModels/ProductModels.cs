/*
 * View models for the session diagram and for the product library picker. Sections hold lanes, and
 * each lane holds tiles and reads its code, title and hint from a diagram lane. Library rows wrap
 * a workspace product, format its display fields once at construction, and expose added state that
 * drives the row's button.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Localization;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>Một bộ phận (lane) trong sơ đồ phiên.</summary>
public sealed class SessionDiagramLaneVm
{
    private readonly DiagramLane? _lane;

    public SessionDiagramLaneVm(DiagramLane lane, IReadOnlyList<SessionDiagramTileVm> tiles)
    {
        _lane = lane;
        Tiles = tiles;
    }

    /// <summary>
    /// With no lane these fall back to placeholder text, and IsMissing stays false.
    /// </summary>
    public string Code => _lane?.Code ?? "?";
    public string Title => _lane?.Title ?? "Không dùng trong kiểu này";
    public string Hint => _lane?.Hint ?? "";
    public IReadOnlyList<SessionDiagramTileVm> Tiles { get; }

    /// <summary>Bắt buộc nhưng chưa có ô — nền đỏ nhạt.</summary>
    public bool IsMissing => _lane is { Required: true } && Tiles.Count == 0;
    /// <summary>
    /// True for any lane without tiles, required or not; only required lanes also count as missing.
    /// </summary>
    public bool IsEmpty => Tiles.Count == 0;
}

/// <summary>Một dải ngang trong sơ đồ phiên.</summary>
public sealed class SessionDiagramSectionVm
{
    public SessionDiagramSectionVm(string title, IReadOnlyList<SessionDiagramLaneVm> lanes)
    {
        Title = title;
        Lanes = lanes;
    }

    public string Title { get; }
    public IReadOnlyList<SessionDiagramLaneVm> Lanes { get; }
}

/// <summary>Một dòng trong tab Content kịch bản: chọn sản phẩm quan trọng từ thư viện chính workspace.</summary>
public sealed partial class SessionProductLibraryRowVm : ObservableObject
{
    /// <summary>
    /// Changing either flag raises change notices for the derived button properties, so bound
    /// buttons refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionLabel), nameof(CanAdd), nameof(CanRemove))]
    private bool _isAdded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionLabel), nameof(CanRemove))]
    private bool _isFromScript;

    public SessionProductLibraryRowVm(ApiWorkspaceProduct p)
    {
        Product = p;
        Name = p.Name;
        // A blank SKU, category or price shows as a dash.
        Sku = string.IsNullOrWhiteSpace(p.Sku) ? "—" : p.Sku;
        Category = string.IsNullOrWhiteSpace(p.Category) ? "—" : p.Category;
        PriceLabel = string.IsNullOrWhiteSpace(p.PriceLabel) ? "—" : p.PriceLabel;
        // The first non-blank image URL is used; with none, ImageUrl is null and HasImage is
        // false.
        ImageUrl = (p.ImageUrls ?? Array.Empty<string>()).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
        // Example: " apple" trims to "apple" and gives "A"; a blank name gives "?".
        Initial = string.IsNullOrWhiteSpace(p.Name) ? "?" : p.Name.Trim()[..1].ToUpperInvariant();
        LockedLabel = AppStrings.S("Shell.Product.InScript");
    }

    public ApiWorkspaceProduct Product { get; }
    public string Name { get; }
    public string Sku { get; }
    public string Category { get; }
    public string PriceLabel { get; }
    public string? ImageUrl { get; }
    public bool HasImage => ImageUrl is not null;
    public string Initial { get; }
    /// <summary>Nhãn nút khi sản phẩm đã có trong kịch bản.</summary>
    public string LockedLabel { get; set; }
    public bool CanAdd => !IsAdded;
    /// <summary>
    /// Products that came from the script stay locked: once added they can't be removed.
    /// </summary>
    public bool CanRemove => IsAdded && !IsFromScript;

    /// <summary>
    /// Not added shows the add label, added from the script shows LockedLabel, otherwise the added
    /// label.
    /// </summary>
    public string ActionLabel => IsAdded
        ? (IsFromScript ? LockedLabel : "Đã thêm")
        : "Thêm";
}
