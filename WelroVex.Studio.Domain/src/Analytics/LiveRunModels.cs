/*
 * Immutable records describing a live run and its per-product and per-clip rows; they carry data
 * only, and nullable members mark values that may be absent.
 */
namespace WelroVex.Studio.Domain.Analytics;

public sealed record LiveRunInfo(
    Guid Id, string? SessionId, string? SessionTitle, Guid? CampaignId, string? CampaignName,
    string? Platform, DateTimeOffset StartedUtc, DateTimeOffset? EndedUtc, long DurationSeconds,
    LiveRunSummary? Summary,
    string? OrderSource, long? Orders, decimal? Gmv, string? Currency,
    int? Rating, string? Note, bool EventsPurged, DateTimeOffset UpdatedUtc);

/// <summary>
/// Orders and Gmv here have the same nullable types as the run-level fields in LiveRunInfo.
/// </summary>
public sealed record LiveRunProductRow(
    Guid? ProductId, string Name, int AirSeconds, int Asks, int Replies, int? AvgViewers,
    long? Orders, decimal? Gmv);

public sealed record LiveRunClipRow(
    string Clip, string Role, string? ProductName, int Plays, double? ViewerDeltaPerMin);
