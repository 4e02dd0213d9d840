/*
 * Snapshot of run indicators at one moment, serialized to JSON under the short names given in the
 * attributes. Every indicator except T is nullable, so a snapshot can leave any of them unset.
 */
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Domain.Analytics;

/// <summary>Снимок показателей прогона (для графиков).</summary>
public sealed record LiveRunMetric
{
    [JsonPropertyName("t")]
    public int T { get; init; }

    [JsonPropertyName("viewers")]
    public int? Viewers { get; init; }

    [JsonPropertyName("likes")]
    public long? Likes { get; init; }

    [JsonPropertyName("commentsPerMin")]
    public int? CommentsPerMin { get; init; }

    [JsonPropertyName("orders")]
    public long? Orders { get; init; }

    /// <summary>
    /// Decimal holds this amount without binary floating-point rounding.
    /// </summary>
    [JsonPropertyName("gmv")]
    public decimal? Gmv { get; init; }

    [JsonPropertyName("bitrateKbps")]
    public int? BitrateKbps { get; init; }
}
