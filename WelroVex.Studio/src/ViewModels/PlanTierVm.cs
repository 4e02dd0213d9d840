using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;

namespace WelroVex.Studio.ViewModels;

/// <summary>One plan card on the shop's plan selection screen.</summary>
public sealed partial class PlanTierVm : ObservableObject
{
    /// <summary>
    /// Text fields start as "" rather than null, so bound text shows blank.
    /// </summary>
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _description = "";

    /// <summary>
    /// Changing Badge also raises a change for IsSaveBadge, which is computed from it; without
    /// this, a bound IsSaveBadge would stay stale. A null or whitespace badge gives false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSaveBadge))]
    private string? _badge;

    [ObservableProperty] private string _priceText = "";
    [ObservableProperty] private string _priceSuffix = "";
    [ObservableProperty] private string _priceNote = "";

    /// <summary>Card accent color (a brand color name), e.g. "Indigo" / "Cyan" / "Amber".</summary>
    public required string Accent { get; init; }

    /// <summary><c>true</c> for the highlighted plan.</summary>
    public bool IsPrimary { get; init; }

    /// <summary>Drives the tiny CTA button text ("Mua" / "Đã có" / "Chi tiết").</summary>
    [ObservableProperty] private string _buttonLabel = "";

    /// <summary>Whether the plan can be bought.</summary>
    [ObservableProperty] private bool _canBuy;

    /// <summary>
    /// Starts as an empty array so bindings never see null. Only assigning a new list raises a
    /// change; editing items inside it does not.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<PlanFeatureVm> _features = Array.Empty<PlanFeatureVm>();

    /// <summary>Strike-through "oldprice" shown next to a discount price.</summary>
    [ObservableProperty] private string _wasText = "";

    /// <summary>Affiliate perk line, e.g. "+20% hoa hồng" / "+35% hoa hồng (bonus)".</summary>
    [ObservableProperty] private string _perkText = "";

    /// <summary>True when the badge announces yearly savings and should use the green pill treatment.</summary>
    public bool IsSaveBadge =>
        !string.IsNullOrWhiteSpace(Badge) &&
        Badge.StartsWith("Tiết kiệm", StringComparison.OrdinalIgnoreCase);

    /// <summary>Static prompt used when <see cref="Badge"/> is empty (e.g. "Nâng cấp ngay" / "Áp dụng").</summary>
    public string? DefaultBadge { get; set; }

    /// <summary>Invoked by the plan card's purchase button.</summary>
    public ICommand? Command { get; set; }
}
