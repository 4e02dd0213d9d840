namespace WelroVex.Studio.Domain.Analytics;

/// <summary>Mẻ sự kiện gửi từ run agent, đánh số theo <see cref="Seq"/>.</summary>
public sealed record LiveRunBatch(
    int Seq,
    IReadOnlyList<LiveRunEvent> Events,
    IReadOnlyList<LiveRunMetric> Metrics,
    LiveRunSummary? Summary);
