namespace WelroVex.Studio.Domain.Analytics;

/// <summary>
/// Haftanın günü ve saatine göre yayın istatistiği: yayın sayısı ile ortalama izleyici, sipariş ve yorum.
/// </summary>
public sealed record LiveRunHourStat(
    int DayOfWeek,
    int Hour,
    int Runs,
    double? AvgViewers,
    double? AvgOrders,
    double AvgComments);
