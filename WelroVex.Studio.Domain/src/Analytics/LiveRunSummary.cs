/*
 * Totals of one run for its history card, serialized to JSON under the attribute names. Counters
 * are plain value types that default to zero, while the viewer and like figures are nullable, so
 * an unset value stays distinct from a real zero.
 */
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Domain.Analytics;

/// <summary>Итог прогона для карточки в истории.</summary>
public sealed record LiveRunSummary
{
    [JsonPropertyName("comments")]
    public int Comments { get; init; }

    [JsonPropertyName("questions")]
    public int Questions { get; init; }

    [JsonPropertyName("voiceReplies")]
    public int VoiceReplies { get; init; }

    [JsonPropertyName("textReplies")]
    public int TextReplies { get; init; }

    [JsonPropertyName("heldReplies")]
    public int HeldReplies { get; init; }

    [JsonPropertyName("topicClipReplies")]
    public int TopicClipReplies { get; init; }

    [JsonPropertyName("clipPlays")]
    public int ClipPlays { get; init; }

    [JsonPropertyName("credits")]
    public int Credits { get; init; }

    /// <summary>
    /// Stored as whole milliseconds, so any fractional part of an average has no place here.
    /// </summary>
    [JsonPropertyName("avgReplyLatencyMs")]
    public int AvgReplyLatencyMs { get; init; }

    [JsonPropertyName("reconnects")]
    public int Reconnects { get; init; }

    /// <summary>Доля потерянных кадров в %.</summary>
    [JsonPropertyName("droppedFramesPct")]
    public double DroppedFramesPct { get; init; }

    [JsonPropertyName("avgBitrateKbps")]
    public int AvgBitrateKbps { get; init; }

    /// <summary>
    /// Null when no viewer figure is set, rather than zero.
    /// </summary>
    [JsonPropertyName("peakViewers")]
    public int? PeakViewers { get; init; }

    [JsonPropertyName("avgViewers")]
    public int? AvgViewers { get; init; }

    /// <summary>
    /// Long and nullable, unlike the int counters above, matching the likes field in the metric
    /// snapshots.
    /// </summary>
    [JsonPropertyName("likes")]
    public long? Likes { get; init; }

    /// <summary>Сколько проигрываний роликов по ролям (hook → 3; trust_build → 2).</summary>
    [JsonPropertyName("clipsByRole")]
    public Dictionary<string, int> ClipsByRole { get; init; } = new();
}
