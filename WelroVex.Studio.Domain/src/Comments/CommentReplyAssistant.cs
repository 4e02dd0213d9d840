/*
 * Records here carry the data for answering comments: a reply draft with its policy check, the
 * product knowledge for a session, and a plan that ties a comment to its draft and a spoken or
 * silent mode. SessionKnowledgeGate checks five session fields and reports readiness plus the
 * labels of those left blank. SessionKnowledge.ToProduct maps session fields onto a
 * ProductKnowledge.
 */
namespace WelroVex.Studio.Domain.Comments;

public sealed record CommentReplyDraft(
    string Intent,
    double Confidence,
    string Suggestion,
    string Status,
    bool NeedsApproval,
    bool AutoReplyAllowed,
    PolicyCheckResult Policy,
    string Provider);

public sealed record SessionKnowledge(
    string ProductId,
    string ProductName,
    string Price,
    string Shipping,
    string ReturnPolicy,
    string Variants,
    string Category,
    string Promotion = "",
    IReadOnlyList<string>? ForbiddenTopics = null,
    IReadOnlyList<string>? SellingPoints = null)
{
    public static SessionKnowledge Empty { get; } = new("", "", "", "", "", "", "");

    /// <summary>
    /// A null list reads as empty, so callers and ToProduct need no null checks.
    /// </summary>
    public IReadOnlyList<string> SafeForbiddenTopics => ForbiddenTopics ?? [];

    public IReadOnlyList<string> SafeSellingPoints => SellingPoints ?? [];

    public ProductKnowledge ToProduct() =>
        new(
            ProductId,
            ProductName,
            Price,
            Promotion,
            Shipping,
            ReturnPolicy,
            Variants,
            Category,
            SafeSellingPoints);
}

public sealed record SessionKnowledgeGateResult(
    bool IsReady,
    IReadOnlyList<string> MissingFields)
{
    public string DisplayText => IsReady
        ? "Đủ file hàng — có thể auto trong phạm vi cho phép."
        : $"Chỉ gợi ý: thiếu {string.Join(", ", MissingFields)}.";
}

public static class SessionKnowledgeGate
{
    /// <summary>
    /// Category and Promotion are not checked, and whitespace-only text counts as missing; for
    /// example, Price "  " with Variants "" yields two labels, in check order.
    /// </summary>
    public static SessionKnowledgeGateResult Evaluate(SessionKnowledge knowledge)
    {
        ArgumentNullException.ThrowIfNull(knowledge);
        var missing = new List<string>();

        if (string.IsNullOrWhiteSpace(knowledge.ProductName))
            missing.Add("sản phẩm");
        if (string.IsNullOrWhiteSpace(knowledge.Price))
            missing.Add("giá");
        if (string.IsNullOrWhiteSpace(knowledge.Shipping))
            missing.Add("giao hàng");
        if (string.IsNullOrWhiteSpace(knowledge.ReturnPolicy))
            missing.Add("đổi trả");
        if (string.IsNullOrWhiteSpace(knowledge.Variants))
            missing.Add("variant");

        // Ready is true only when no label was added.
        return new SessionKnowledgeGateResult(missing.Count == 0, missing);
    }
}

public sealed record HostAssistantSettings(
    string ReplyMode = "suggest",
    bool HasHostEntitlement = true);

public sealed record CommentReplyPlan(
    LiveComment Comment,
    CommentReplyDraft Draft,
    string Mode,
    bool ShouldSpeak,
    string Reason,
    SessionKnowledgeGateResult KnowledgeGate);
