namespace WelroVex.Studio.Domain.Analytics;

/// <summary>
/// Chiến dịch livestream: gom nhiều buổi (<see cref="SessionIds"/>) + mục tiêu
/// (<see cref="TargetOrders"/>/<see cref="TargetGmv"/>) để đánh giá tiến độ so mục tiêu.
/// Rollup: <see cref="RunCount"/>, <see cref="LiveSeconds"/>, <see cref="Orders"/>,
/// <see cref="Gmv"/>, <see cref="PeakViewers"/>.
/// </summary>
public sealed record LiveCampaign(
    Guid Id,
    string Name,
    DateOnly? StartDate,
    DateOnly? EndDate,
    int? TargetOrders,
    decimal? TargetGmv,
    string? Note,
    IReadOnlyList<string> SessionIds,
    int RunCount,
    long LiveSeconds,
    long Orders,
    decimal Gmv,
    int? PeakViewers,
    DateTimeOffset? LastRunUtc,
    DateTimeOffset CreatedUtc);
