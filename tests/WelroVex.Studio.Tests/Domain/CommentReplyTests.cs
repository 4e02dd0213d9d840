/*
 * Tests the comment reply pipeline. CommentReplyOrchestrator.Plan takes a comment, the session's
 * product knowledge, the assistant settings and the current time. It returns a mode, a reason, a
 * speak flag, a draft reply and a knowledge gate. The orchestrator keeps state between calls: a
 * second allowed question inside twenty seconds turns manual with a cooldown reason.
 * PolicyChecker.Check is tested on its own, for the order in which it flags abuse, health claims
 * and sensitive category wording.
 */
using WelroVex.Studio.Domain.Comments;
using Xunit;

namespace WelroVex.Studio.Tests.Domain;

public sealed class CommentReplyTests
{
    /// <summary>
    /// A complete knowledge record with one forbidden topic. Later tests derive incomplete or
    /// unsafe variants from it with `with` expressions.
    /// </summary>
    private static readonly SessionKnowledge Serum = new(
        "p1", "Serum C", "299k", "Giao 2 ngày.", "Đổi trong 7 ngày.", "30ml", "Beauty",
        ForbiddenTopics: ["hàng xách tay"]);

    /// <summary>
    /// Auto mode plus the entitlement flag is the only setting combination under which a plan here
    /// is auto-answered and spoken.
    /// </summary>
    private static readonly HostAssistantSettings Auto = new("auto", true);
    private static readonly DateTimeOffset T0 = new(2025, 3, 10, 10, 0, 0, TimeSpan.Zero);

    private static LiveComment Comment(string message, string author = "Mai") =>
        new(Guid.NewGuid().ToString("N"), author, message);

    [Fact]
    public void An_allowed_question_is_answered_automatically_then_cooled_down_for_twenty_seconds()
    {
        var orchestrator = new CommentReplyOrchestrator();

        var first = orchestrator.Plan(Comment("giao hàng mấy ngày"), Serum, Auto, T0);
        // The cooldown hits even though the author string differs (" mai" against "Mai"). At
        // exactly 20 seconds the next question is allowed again.
        var again = orchestrator.Plan(Comment("ship bao lâu", " mai"), Serum, Auto, T0.AddSeconds(19));
        var later = orchestrator.Plan(Comment("ship bao lâu"), Serum, Auto, T0.AddSeconds(20));

        Assert.Equal(("auto", "allowed", true, "approved"), (first.Mode, first.Reason, first.ShouldSpeak, first.Draft.Status));
        // The automatic answer is the Shipping field text followed by a fixed freeship sentence,
        // with confidence 0.82.
        Assert.Equal("Giao 2 ngày. Đơn đủ điều kiện shop hỗ trợ freeship.", first.Draft.Suggestion);
        Assert.Equal(0.82, first.Draft.Confidence);
        Assert.True(first.KnowledgeGate.IsReady);
        Assert.Equal(("manual", "cooldown"), (again.Mode, again.Reason));
        Assert.Equal("allowed", later.Reason);
    }

    /// <summary>
    /// Each row pins one reason a reply stays unspoken: a forbidden topic (blocked, needs-human),
    /// an intent outside the allowlist, suggest mode, or a missing entitlement.
    /// </summary>
    [Theory]
    [InlineData("có hàng xách tay không", "auto", true, "blocked", "needs-human")]
    [InlineData("đắt quá shop ơi", "auto", true, "manual", "intent-not-allowlisted")]
    [InlineData("giá bao nhiêu", "suggest", true, "manual", "suggest-only")]
    [InlineData("giá bao nhiêu", "auto", false, "manual", "entitlement-missing")]
    public void Comments_that_must_not_be_auto_answered_say_why(
        string message, string mode, bool entitled, string planMode, string reason)
    {
        var plan = new CommentReplyOrchestrator().Plan(Comment(message), Serum, new HostAssistantSettings(mode, entitled), T0);

        Assert.Equal((planMode, reason, false, false), (plan.Mode, plan.Reason, plan.ShouldSpeak, plan.Draft.AutoReplyAllowed));
        // Only the two content-based reasons are checked for the missing-information draft. The
        // suggest-only and entitlement rows are not checked for it.
        if (reason is "needs-human" or "intent-not-allowlisted")
            Assert.Equal(HostCommentPolicy.MissingInformationReply, plan.Draft.Suggestion);
    }

    [Fact]
    public void Incomplete_knowledge_and_a_drafted_health_claim_keep_replies_manual()
    {
        var orchestrator = new CommentReplyOrchestrator();
        // A whitespace-only Shipping counts as missing, just like an empty Variants. The gate text
        // lists both, shipping first.
        var thin = Serum with { Shipping = " ", Variants = "" };
        // A promotion with a health-claim phrase makes the drafted reply fail policy. The plan
        // then falls to suggest-only with the fallback text.
        var claim = Serum with { Promotion = "cam kết khỏi bệnh" };

        var gated = orchestrator.Plan(Comment("ship bao lâu"), thin, Auto, T0);
        var unsafeDraft = orchestrator.Plan(Comment("có voucher không"), claim, Auto, T0);

        Assert.Equal("knowledge-incomplete", gated.Reason);
        Assert.Equal("Chỉ gợi ý: thiếu giao hàng, variant.", gated.KnowledgeGate.DisplayText);
        Assert.Equal(CommentResponder.Fallback, gated.Draft.Suggestion);
        Assert.Equal(("suggest-only", "blocked", CommentResponder.Fallback),
            (unsafeDraft.Reason, unsafeDraft.Draft.Policy.Status, unsafeDraft.Draft.Suggestion));
    }

    /// <summary>
    /// Order of checks: abusive comment text is reported as abuse, then a health claim in the
    /// reply. The beauty category turns whitening wording into a warning, while Fashion leaves it
    /// ok. A guarantee phrase that is not a health claim still warns as sensitive under Fashion.
    /// </summary>
    [Theory]
    [InlineData("Shop ơi", null, "đồ ngu", "blocked", "abuse")]
    [InlineData("Uống là khỏi bệnh", null, null, "blocked", "health-claim")]
    [InlineData("Giúp trắng da mịn", "beauty", null, "warning", "sensitive-category")]
    [InlineData("Giúp trắng da mịn", "Fashion", null, "ok", null)]
    [InlineData("Cam kết khỏi sau 3 ngày", "Fashion", null, "warning", "sensitive-category")]
    public void The_policy_checks_abuse_then_claims_then_sensitive_wording(
        string reply, string? category, string? comment, string status, string? flag)
    {
        var result = PolicyChecker.Check(reply, category, comment);

        string[] flags = flag is null ? [] : [flag];
        Assert.Equal(status, result.Status);
        Assert.Equal(flags, result.Flags);
    }

    [Fact]
    public void Missing_arguments_are_refused()
    {
        var orchestrator = new CommentReplyOrchestrator();
        // Each of the three reference arguments is null-checked separately.
        Assert.Throws<ArgumentNullException>(() => orchestrator.Plan(null!, Serum, Auto, T0));
        Assert.Throws<ArgumentNullException>(() => orchestrator.Plan(Comment("giá"), null!, Auto, T0));
        Assert.Throws<ArgumentNullException>(() => orchestrator.Plan(Comment("giá"), Serum, null!, T0));
    }
}
