using System.Text.Json.Serialization;

namespace WelroVex.Studio.Domain.Analytics;

/// <summary>Событие телеметрии прогона (для post-mortem и графиков).</summary>
public sealed record LiveRunEvent
{
    /// <summary>Номер элемента плана (0 — не привязано).</summary>
    [JsonPropertyName("n")]
    public int N { get; init; }

    /// <summary>Секунда относительно старта (откуда на таймлайне).</summary>
    [JsonPropertyName("t")]
    public double T { get; init; }

    /// <summary>Тип: segment_marker / segment_go / test_complete / comment / faq_reply / clip_skipped / held.</summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    /// <summary>
    /// Null for event types that carry no clip.
    /// </summary>
    [JsonPropertyName("clip")]
    public string? Clip { get; init; }

    /// <summary>
    /// Clip role, the same kind of key as hook or trust_build in the summary's ClipsByRole.
    /// </summary>
    [JsonPropertyName("role")]
    public string? Role { get; init; }

    /// <summary>
    /// Null when the event is not tied to a product.
    /// </summary>
    [JsonPropertyName("productId")]
    public Guid? ProductId { get; init; }

    [JsonPropertyName("productName")]
    public string? ProductName { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    /// <summary>Площадка комментария (youtube / twitch / vk / …).</summary>
    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("author")]
    public string? Author { get; init; }

    /// <summary>Текст комментария зрителя (для faq_reply/held/comment).</summary>
    [JsonPropertyName("text")]
    public string? Text { get; init; }

    /// <summary>Что ответил (faq_reply/held).</summary>
    [JsonPropertyName("reply")]
    public string? Reply { get; init; }

    /// <summary>Режим ответа (short_voice / short_text / expert_text / held).</summary>
    [JsonPropertyName("mode")]
    public string? Mode { get; init; }

    /// <summary>Был ли комментарий явным вопросом.</summary>
    [JsonPropertyName("question")]
    public bool? Question { get; init; }

    /// <summary>
    /// Milliseconds in an int, so at most 2,147,483,647 ms, about 24.8 days.
    /// </summary>
    [JsonPropertyName("latencyMs")]
    public int? LatencyMs { get; init; }

    /// <summary>
    /// Null for events that carry no credit count.
    /// </summary>
    [JsonPropertyName("credits")]
    public int? Credits { get; init; }

    [JsonPropertyName("warning")]
    public string? Warning { get; init; }
}
