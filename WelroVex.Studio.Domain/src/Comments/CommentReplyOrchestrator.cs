/*
 * Decides for each live comment whether its drafted reply is sent and spoken automatically, routed
 * to an operator, or blocked. Plan builds the draft and the knowledge gate, then applies checks in
 * order: duplicate ID, human-only topics, intent allowlist, cooldown, and the auto-mode
 * conditions. The first check that fails decides the result. Seen IDs and cooldowns are kept on
 * the instance and persist across calls.
 */
using WelroVex.Studio.Domain;

namespace WelroVex.Studio.Domain.Comments;

public sealed class CommentReplyOrchestrator
{
    private readonly Dictionary<string, DateTimeOffset> _cooldowns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled before the later checks, so a repeated ID is reported as duplicate even if its first
    /// plan was blocked.
    /// </summary>
    private readonly HashSet<string> _seenCommentIds = new(StringComparer.Ordinal);

    public CommentReplyPlan Plan(
        LiveComment comment,
        SessionKnowledge knowledge,
        HostAssistantSettings settings,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(comment);
        ArgumentNullException.ThrowIfNull(knowledge);
        ArgumentNullException.ThrowIfNull(settings);

        var gate = SessionKnowledgeGate.Evaluate(knowledge);
        var draft = CommentResponder.Suggest(comment.Message, knowledge.ToProduct());

        if (!_seenCommentIds.Add(comment.CommentId))
        {
            return Block(comment, draft, "duplicate", gate);
        }

        if (HostCommentPolicy.RequiresHuman(comment.Message, knowledge))
        {
            return Block(comment, draft with
            {
                Suggestion = HostCommentPolicy.MissingInformationReply,
                Status = "blocked",
                NeedsApproval = false
            }, "needs-human", gate);
        }

        // Intents outside the allowlist, such as out_of_scope, get the missing-information reply
        // and go to manual approval rather than blocked mode.
        if (!HostCommentPolicy.IsAllowlisted(draft.Intent))
        {
            return Block(comment, draft with
            {
                Suggestion = HostCommentPolicy.MissingInformationReply,
                Status = "needs-approval",
                NeedsApproval = true
            }, "intent-not-allowlisted", gate, mode: "manual");
        }

        if (IsOnCooldown(comment.Author, draft.Intent, now))
        {
            return Block(comment, draft, "cooldown", gate, mode: "manual");
        }

        // The reason names the gate first, then entitlement; 'suggest-only' covers a non-auto
        // reply mode and a blocked or warned policy.
        if (!string.Equals(settings.ReplyMode, "auto", StringComparison.OrdinalIgnoreCase)
            || !settings.HasHostEntitlement
            || !gate.IsReady
            || draft.Policy.IsBlocked
            || draft.Policy.IsWarning)
        {
            var reason = !gate.IsReady
                ? "knowledge-incomplete"
                : !settings.HasHostEntitlement
                    ? "entitlement-missing"
                    : "suggest-only";

            return new CommentReplyPlan(
                comment,
                draft with
                {
                    Status = "needs-approval",
                    NeedsApproval = true,
                    AutoReplyAllowed = false
                },
                Mode: "manual",
                ShouldSpeak: false,
                Reason: reason,
                KnowledgeGate: gate);
        }

        // Only auto-approved replies start a cooldown, so manual or blocked plans never delay the
        // next auto reply.
        RememberCooldown(comment.Author, draft.Intent, now);
        return new CommentReplyPlan(
            comment,
            draft with
            {
                Status = "approved",
                NeedsApproval = false,
                AutoReplyAllowed = true
            },
            Mode: "auto",
            ShouldSpeak: true,
            Reason: "allowed",
            KnowledgeGate: gate);
    }

    /// <summary>
    /// Keys ignore case and the author's surrounding spaces. For example, with a last approval at
    /// 10:00:00, a comment at 10:00:15 is on cooldown, but one at 10:00:20 is not, since the
    /// comparison is strict.
    /// </summary>
    private bool IsOnCooldown(string author, string intent, DateTimeOffset now)
    {
        var key = $"{author.Trim()}|{intent}";
        return _cooldowns.TryGetValue(key, out var last) && now - last < TimeSpan.FromSeconds(20);
    }

    private void RememberCooldown(string author, string intent, DateTimeOffset now)
    {
        _cooldowns[$"{author.Trim()}|{intent}"] = now;
    }

    /// <summary>
    /// Always clears AutoReplyAllowed and ShouldSpeak; the mode defaults to blocked unless the
    /// caller passes manual.
    /// </summary>
    private static CommentReplyPlan Block(
        LiveComment comment,
        CommentReplyDraft draft,
        string reason,
        SessionKnowledgeGateResult gate,
        string mode = "blocked")
    {
        return new CommentReplyPlan(
            comment,
            draft with { AutoReplyAllowed = false },
            mode,
            ShouldSpeak: false,
            Reason: reason,
            KnowledgeGate: gate);
    }
}
