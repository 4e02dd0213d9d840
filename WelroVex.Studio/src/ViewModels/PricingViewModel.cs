using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>Thẻ gói credit (dựa trên mẫu HTML duyệt): <see cref="Sku"/> null = gói Free.</summary>
public sealed partial class SkuCardVm : ObservableObject
{
    public required ApiSku? Sku { get; init; }
    public required string Title { get; init; }
    public required string PriceText { get; init; }
    public string? PriceNote { get; init; }
    public string? SaveBadge { get; init; }
    public bool IsHighlighted { get; init; }
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();

    [ObservableProperty] private bool _canBuy = true;
    [ObservableProperty] private string _buyLabel = "Chọn";
    [ObservableProperty] private string? _disabledReason;

    public int Quantity { get; init; } = 1;
}

/// <summary>Một tuỳ chọn trong nhóm add-on: option đóng gói (<see cref="Sku"/>) hoặc nhóm có số lượng tuỳ chỉnh (<see cref="IsCustom"/>).</summary>
public sealed partial class AddOnOptionVm : ObservableObject
{
    public ApiSku? Sku { get; init; }
    public bool IsCustom { get; init; }
    [ObservableProperty] private string _amountText = "";
    [ObservableProperty] private string _unitText = "";
    [ObservableProperty] private string _priceText = "";
}

/// <summary>Nhóm add-on (AI credit / bộ nhớ) trong câu chuyện nâng cấp: option đóng gói + số lượng tuỳ chỉnh.</summary>
public sealed partial class AddOnGroupVm : ObservableObject
{
    /// <summary>
    /// This is the binary gigabyte, 1,073,741,824 bytes.
    /// </summary>
    private const long Gb = 1L << 30;
    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>"credit" hoặc "storage" — quyết định hiển thị dung lượng và quy tắc chốt đơn.</summary>
    public required string Kind { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }

    /// <summary>Bước tuỳ chỉnh = gói rẻ nhất cùng loại (map từ API có sẵn).</summary>
    public ApiSku? StepSku { get; set; }

    public int MaxCustomCount { get; init; } = 100;

    public ObservableCollection<AddOnOptionVm> Options { get; } = new();

    [ObservableProperty] private string _balanceLabel = "";
    [ObservableProperty] private string _balanceText = "";
    [ObservableProperty] private string _balanceNote = "";
    [ObservableProperty] private double _usagePercent;
    [ObservableProperty] private bool _hasUsageBar;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomSelected))]
    private AddOnOptionVm? _selected;

    public bool IsCustomSelected => Selected?.IsCustom == true;

    /// <summary>
    /// HasOptions reads Options.Count, but adding to Options raises no change for it. Call this
    /// after filling Options.
    /// </summary>
    public void NotifyOptions() => OnPropertyChanged(nameof(HasOptions));

    public bool IsStorage => Kind == "storage";

    public bool HasOptions => Options.Count > 0;

    [ObservableProperty] private int _customCount = 2;
    [ObservableProperty] private string _customText = "";
    [ObservableProperty] private string _stepNote = "";
    [ObservableProperty] private string _totalText = "";
    [ObservableProperty] private string _totalNote = "";

    partial void OnSelectedChanged(AddOnOptionVm? value) => Refresh();

    partial void OnCustomCountChanged(int value)
    {
        // Setting CustomCount to the clamped value re-enters this handler with an in-range value,
        // and that second pass runs Refresh. Returning here keeps Refresh from running twice. For
        // example, 150 becomes 100 with MaxCustomCount at 100.
        var clamped = Math.Clamp(value, 1, MaxCustomCount);
        if (clamped != value)
        {
            CustomCount = clamped;
            return;
        }

        Refresh();
    }

    [RelayCommand]
    private void IncreaseCustom() => CustomCount = Math.Min(MaxCustomCount, CustomCount + 1);

    [RelayCommand]
    private void DecreaseCustom() => CustomCount = Math.Max(1, CustomCount - 1);

    /// <summary>Gói sẽ được chốt: (sản phẩm, số lượng, nhãn tổng) hoặc null nếu chưa chọn được.</summary>
    public (ApiSku Sku, int Count, string Summary)? Purchase
    {
        get
        {
            // A custom pick only counts when StepSku is set. Otherwise this falls through to
            // Selected.Sku, which yields null if the custom option has no Sku.
            if (Selected is { IsCustom: true } && StepSku is { } step)
                return (step, CustomCount, $"{AmountOf(step, CustomCount)} {UnitOf()}");
            if (Selected?.Sku is { } sku)
                return (sku, 1, sku.DisplayName);
            return null;
        }
    }

    /// <summary>Tính lại dòng tổng + giá từng loại tuỳ chỉnh theo số lượng đang chọn.</summary>
    public void Refresh()
    {
        if (StepSku is { } step)
        {
            CustomText = $"{AmountOf(step, CustomCount)} {UnitOf()}";
            StepNote = $"Mỗi bước {AmountOf(step, 1)} {UnitOf()} · {Vnd(step.AmountVnd)} — tối đa {MaxCustomCount} bước";
            var custom = Options.FirstOrDefault(o => o.IsCustom);
            // The custom option shows the step size in its price slot. Its real price appears in
            // TotalText.
            if (custom != null) custom.PriceText = $"bước {AmountOf(step, 1)}";
        }

        // With nothing purchasable, the total lines are cleared rather than left showing an
        // earlier selection.
        if (Purchase is not { } p)
        {
            TotalText = "";
            TotalNote = "";
            return;
        }

        TotalText = Vnd(p.Sku.AmountVnd * p.Count);
        TotalNote = $"+{AmountOf(p.Sku, p.Count)} {UnitOf()}" + (p.Count > 1 ? $" ({p.Count} × {Vnd(p.Sku.AmountVnd)})" : "");
    }

    /// <summary>
    /// Credits are cast to long before multiplying, so the product is computed in long. Storage is
    /// shown in whole GB after N0 rounding. For example, a 5 GB step times 3 shows "15 GB".
    /// </summary>
    public string AmountOf(ApiSku sku, int count)
        => Kind != "storage"
            ? ((long)sku.CreditsDelta * count).ToString("N0", Vi)
            : (sku.BytesDelta * count / (double)Gb).ToString("N0", Vi) + " GB";

    private string UnitOf() => Kind != "storage" ? "credit" : "thư viện";

    /// <summary>
    /// vi-VN groups digits with dots, so 1500000 becomes "1.500.000 ₫".
    /// </summary>
    public static string Vnd(long amount) => amount.ToString("N0", Vi) + " ₫";
}

/// <summary>Một dòng tính năng trong card gói: true = có ✓, false = dòng gạch <see cref="IsExcluded"/>.</summary>
public sealed class PlanFeatureVm(string text, bool included = true, bool bold = false)
{
    public string Text { get; } = text;
    public bool Included { get; } = included;
    public bool Bold { get; } = bold;
    public bool IsExcluded => !Included;
}
