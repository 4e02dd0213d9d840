using System.Text.Json;

namespace WelroVex.Studio.Domain.Analytics;

/// <summary>
/// Full "one live" payload, assembled per user INSIDE that user's RLS scope (the
/// tenant/account/profile check + live-run scope filter lives in the query, not the domain).
/// Deep-link source of truth is <see cref="Run"/> (id + url). Config/Events/Metrics come from
/// the UN-managed <c>welrovex_prod</c>; Clips/ProductRows from the mirrored studio tables by
/// <c>run_id</c> (empty when nothing is linked/mirrored yet). Every event payload and
/// <c>config_json</c> has already been redacted by the caller
/// (<see cref="AnalyticsPrivacy.Scrub"/>) before it reaches this function — never the DB's
/// <c>*_redacted_json</c>, which is usually empty/<c>{}</c>.
/// <c>EventRetentionDays</c>/<c>RunRetentionDays</c> come from the effective analytics policy
/// (tenant/group/profile/run) so the UI never hard-codes a retention number; the retention job
/// itself enforces <c>runs ≥ event-log ≥ outcomes</c>.
/// </summary>
public sealed record LiveRunDetail(
    LiveRunInfo Run,
    JsonElement? Config,
    IReadOnlyList<LiveRunEvent> Events,
    IReadOnlyList<LiveRunMetric> Metrics,
    IReadOnlyList<LiveRunProductRow> Products,
    IReadOnlyList<LiveRunClipRow> Clips,
    IReadOnlyList<LiveRunQuestionGroup> Questions,
    IReadOnlyList<LiveRunInsight> Insights,
    IReadOnlyList<LiveRunProductOrders> ProductOrders,
    IReadOnlyList<LiveRunReplyFeedback> Feedback,
    int EventRetentionDays,
    int? RunRetentionDays);

/// <summary>
/// Viewer-facing rollup of comment questions for one key/topic ("ลด 30%" asked 31 คน).
/// <see cref="Examples"/> are already-scrubbed sample texts (≤3 — the full log stays behind an
/// admin dump per the privacy boundary). Ranked count desc, key asc.
/// </summary>
public sealed record LiveRunQuestionGroup(
    string Topic,
    int Count,
    bool HasClip,
    IReadOnlyList<string> Examples);

/// <summary>
/// One rule-based "what to change next time" suggestion derived from the run's metrics/events —
/// never an LLM call: predictable, cheap, no prompt-injection surface. <see cref="Kind"/>
/// (ok|warn) drives the card's left-border color; <see cref="Text"/> is the Thai copy.
/// </summary>
public sealed record LiveRunInsight(string Kind, string Text);

/// <summary>
/// One product's order aggregate for this run (true order/qty/GMV per product_id — NOT the
/// approximate per-IDEA count). Joined via run products so the mirrored name shows instead of a
/// bare uuid; Name stays null when the product was never mirrored/named (caller falls back).
/// </summary>
public sealed record LiveRunProductOrders(
    Guid? ProductId,
    string? Name,
    long Orders,
    long Quantity,
    decimal Gmv);

/// <summary>
/// One hand-corrected 👍/👎 reply feedback (the ให้คะแนน pair) — the viewer's own verdict, with
/// the teacher's correction when 👎. Scrubbed (individuals never leak).
/// </summary>
public sealed record LiveRunReplyFeedback(
    int N,
    bool Good,
    string? CorrectedText,
    DateTimeOffset AtUtc);
