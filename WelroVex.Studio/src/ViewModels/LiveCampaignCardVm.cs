/*
 * Wraps one LiveCampaign and computes display strings and progress fractions from it on every
 * read. Nothing is cached, and no change notifications are raised. Target progress and labels
 * exist only when a positive target is set.
 */
using WelroVex.Studio.Domain.Analytics;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Thẻ hiển thị một chiến dịch livestream: nhãn ngày, số buổi live, đơn, doanh thu và tiến độ mục tiêu.
/// </summary>
public sealed class LiveCampaignCardVm
{
    public LiveCampaignCardVm(LiveCampaign c)
    {
        Campaign = c;
    }

    public LiveCampaign Campaign { get; }

    public string Name => Campaign.Name;

    /// <summary>
    /// The first matching case wins. Both dates give a range, only a start date gives "Từ", only an
    /// end date gives "Đến", and no dates give the no-limit text.
    /// </summary>
    public string DatesLabel => Campaign.StartDate is { } start && Campaign.EndDate is { } end
        ? $"{start:dd/MM/yyyy} – {end:dd/MM/yyyy}"
        : Campaign.StartDate is { } from
            ? $"Từ {from:dd/MM/yyyy}"
            : Campaign.EndDate is { } to
                ? $"Đến {to:dd/MM/yyyy}"
                : "Không giới hạn ngày";

    public string RunsLabel
        => $"{Campaign.RunCount} buổi live · {AnalyticsFormat.Duration(Campaign.LiveSeconds)} · {Campaign.SessionIds.Count} phiên";

    public string OrdersLabel
        => AnalyticsFormat.Num(Campaign.Orders) + " đơn · " + AnalyticsFormat.Money(Campaign.Gmv);

    public string PeakLabel => Campaign.PeakViewers is { } peak ? "Người xem cao nhất " + AnalyticsFormat.Num(peak) : "";

    /// <summary>
    /// A null or zero target counts as no target, which also keeps the divisions below from
    /// dividing by zero.
    /// </summary>
    public bool HasOrderTarget => Campaign.TargetOrders is > 0;

    public bool HasGmvTarget => Campaign.TargetGmv is > 0;

    /// <summary>
    /// The fraction is clamped to 0–1, so exceeding the target still reads full. For example, 150
    /// orders against a target of 100 gives 1, and 30 gives 0.3.
    /// </summary>
    public double OrderProgress
        => HasOrderTarget ? Math.Clamp(Campaign.Orders / (double)Campaign.TargetOrders!.Value, 0, 1) : 0;

    /// <summary>
    /// The ratio is clamped before it is converted to double.
    /// </summary>
    public double GmvProgress
        => HasGmvTarget ? (double)Math.Clamp(Campaign.Gmv / Campaign.TargetGmv!.Value, 0, 1) : 0;

    public string OrderTargetLabel => HasOrderTarget
        ? $"Đơn: {AnalyticsFormat.Num(Campaign.Orders)}/{AnalyticsFormat.Num(Campaign.TargetOrders!.Value)} ({OrderProgress:P0})"
        : "";

    public string GmvTargetLabel => HasGmvTarget
        ? $"Doanh thu: {AnalyticsFormat.Money(Campaign.Gmv)}/{AnalyticsFormat.Money(Campaign.TargetGmv)} ({GmvProgress:P0})"
        : "";

    public string Note => Campaign.Note;

    public bool HasNote => !string.IsNullOrWhiteSpace(Campaign.Note);
}
