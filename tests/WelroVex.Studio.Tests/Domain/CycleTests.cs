/*
 * Tests two clip planners that choose the next video clip for a live host, each call taking the
 * previous step so that a run is a chain. ClipReplyCycle walks a product's clips in order. It
 * inserts reply or welcome clips when a ClipReplyPending asks and they are due, moves between
 * products through a transition clip, and counts intros played since the last reply.
 * RoleCyclePlanner sequences clips by role (opening, answer, intro, put-down, assistant), given
 * whether a comment is waiting. A seeded Random keeps random picks repeatable.
 */
using WelroVex.Studio.Domain.Host;
using Xunit;

namespace WelroVex.Studio.Tests.Domain;

public sealed class CycleTests
{
    private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid();

    /// <summary>
    /// Topics are empty. Kind gives the clip's role, and a null product marks a clip shared across
    /// products.
    /// </summary>
    private static PlannerClip Clip(string path, string kind, Guid? product, bool silent = false) => new(path, kind, product, [], silent);

    private static readonly PlannerClip[] ReplyClips =
    [
        Clip("a1", "product", A), Clip("a2", "product", A), Clip("a3", "cta", A), Clip("a4", "", A),
        Clip("b1", "product", B),
        Clip("t", "transition", null), Clip("ro", "reply_open", null), Clip("rp", "reply_promo", null), Clip("w", "welcome", null),
    ];

    [Fact]
    public void The_clip_reply_cycle_answers_when_due_and_moves_through_a_transition()
    {
        var rng = new Random(1);
        var promo = new ClipReplyPending(Reply: ClipReplyGroup.Promo);
        // One request per Next call after the first. The promo after a2 and the welcome after a3
        // get no reply clip. The welcome after b1, with 4 intros counted, does play.
        var pending = new[] { promo, promo, ClipReplyPending.None, promo, new(Welcome: true), ClipReplyPending.None, ClipReplyPending.None, new(Welcome: true) };

        var steps = new List<ClipReplyStep> { ClipReplyCycle.Next(ReplyClips, null, ClipReplyPending.None, rng)! };
        foreach (var p in pending)
            steps.Add(ClipReplyCycle.Next(ReplyClips, steps[^1], p, rng)!);

        // The first promo request plays the reply_open clip and the second plays the promo itself.
        // A's clips a2 to a4 follow, with the empty-kind a4 counting as an intro, and the
        // transition then leads to B.
        Assert.Equal(["a1", "ro", "rp", "a2", "a3", "a4", "t", "b1", "w"], steps.Select(s => s.Path));
        // The counter is 99 before any reply and resets to 0 on reply and welcome clips. It adds
        // one per intro, and the transition keeps 3.
        Assert.Equal([99, 0, 0, 1, 2, 3, 3, 4, 0], steps.Select(s => s.IntrosSinceReply));
        // The promo step records Resume 1, which matches the a2 played right after it.
        Assert.Equal((ClipReplySlot.Reply, ClipReplyGroup.Promo, 1), (steps[2].Slot, steps[2].Group, steps[2].Resume));
        Assert.Equal((int.MaxValue, B), (steps[6].Resume, steps[6].Target));
        Assert.Equal((ClipReplySlot.Welcome, B), (steps[8].Slot, steps[8].ProductId));
        // The second flag of Serves marks a served switch (see the switch case below). Here the
        // first flag shows that ro after a1 served the reply.
        Assert.Equal((true, false, false), ClipReplyCycle.Serves(steps[1], steps[0]));
        Assert.Equal((false, false, false), ClipReplyCycle.Serves(steps[2], steps[1])); // the opener already counted
    }

    [Fact]
    public void Switches_pre_empt_the_intro_gap_and_paused_products_are_left()
    {
        var rng = new Random(1);
        // A reply with no context rides the first product; the intro played after it counts 1.
        var a2 = ClipReplyCycle.StepOf(ReplyClips, "A2", ClipReplyCycle.StepOf(ReplyClips, "rp", null))!;
        Assert.Equal((ClipReplySlot.Intro, A, 2, 1), (a2.Slot, a2.ProductId, a2.Resume, a2.IntrosSinceReply));

        // Switching to B cuts to b1 and leaves the counter at 1 instead of counting another intro.
        var switched = ClipReplyCycle.Next(ReplyClips, a2, new ClipReplyPending(SwitchTo: B), rng)!;
        // A switch to the product already on screen just continues with A's next clip, a3.
        var same = ClipReplyCycle.Next(ReplyClips, a2, new ClipReplyPending(SwitchTo: A), rng)!;
        // With A paused through CycleOptions, the next step is the transition clip targeting B.
        var paused = ClipReplyCycle.Next(ReplyClips, a2, ClipReplyPending.None, rng, new CycleOptions(new HashSet<Guid> { A }))!;

        Assert.Equal(("b1", 1), (switched.Path, switched.IntrosSinceReply)); // no switch_open clip: straight cut
        Assert.Equal((false, true, false), ClipReplyCycle.Serves(switched, a2));
        Assert.Equal("a3", same.Path);
        Assert.Equal(("t", B), (paused.Path, paused.Target));
        // A reply played from a2 keeps product A, records Resume 2 and resets the counter to 0.
        var reply = ClipReplyCycle.StepOf(ReplyClips, "rp", a2)!;
        Assert.Equal((ClipReplySlot.Reply, A, 2, 0), (reply.Slot, reply.ProductId, reply.Resume, reply.IntrosSinceReply));
        Assert.Null(ClipReplyCycle.StepOf(ReplyClips, "nope.mp4", a2));
        // A catalogue holding only a reply clip has nothing First can open with.
        Assert.Null(ClipReplyCycle.First([Clip("rp", "reply_promo", null)]));
    }

    private static readonly PlannerClip[] RoleClips =
    [
        Clip("m1", "intro", A), Clip("g1", "product", A), Clip("g2", "product", A),
        Clip("t1", "faq", A), Clip("t2", "faq", A), Clip("c1", "idle", A, silent: true), Clip("h1", "outro", A),
        Clip("bg1", "product", B),
    ];

    [Fact]
    public void The_role_cycle_opens_answers_introduces_puts_down_and_moves_on()
    {
        var rng = new Random(1);
        // Whether a comment waits at each of the six Next calls. The waiting comment after t2 gets
        // g2, an intro, and the put-down h1 comes before moving to B.
        var waiting = new[] { true, true, false, true, false, false };

        var steps = new List<CycleStep> { RoleCyclePlanner.First(RoleClips)! };
        foreach (var answer in waiting)
            steps.Add(RoleCyclePlanner.Next(RoleClips, steps[^1], answer, false, rng)!);

        Assert.Equal(["m1", "t1", "t2", "g1", "g2", "h1", "bg1"], steps.Select(s => s.Path));
        Assert.Equal([CycleSlot.Opening, CycleSlot.Answer, CycleSlot.Answer, CycleSlot.Intro, CycleSlot.Intro, CycleSlot.PutDown, CycleSlot.Intro],
            steps.Select(s => s.Slot));
        // Answers reset the counter to 0 and intros add one, while the put-down h1 leaves it at 2.
        Assert.Equal([99, 0, 0, 1, 2, 2, 3], steps.Select(s => s.IntrosSinceReply));
        // CanLeaveAfter is true after the opening, false after the first answer, and true after
        // the second answer and after an intro.
        Assert.Equal([true, false, true, true], new[] { steps[0], steps[1], steps[2], steps[3] }.Select(RoleCyclePlanner.CanLeaveAfter));
        Assert.Equal("t2", RoleCyclePlanner.NextVoiceClip(RoleClips, steps[0], CycleSlot.Answer)!.Path);
    }

    [Fact]
    public void Role_lookups_fall_back_to_another_product_and_a_lone_product_loops_without_repeats()
    {
        // B has no faq clip, so the answer lookup falls back to A's faq clips and returns t2.
        Assert.Equal("t2", RoleCyclePlanner.AnswerVoiceClip(RoleClips, B)!.Path);
        // The silent idle clip c1 is found from "C1" and placed in the Assistant slot with
        // CarriesVoice true.
        var assistant = RoleCyclePlanner.StepOf(RoleClips, "C1")!;
        Assert.Equal((CycleSlot.Assistant, true), (assistant.Slot, assistant.CarriesVoice));
        Assert.Null(RoleCyclePlanner.StepOf(RoleClips, "nope"));

        // A single product with three product clips. Thirty steps must never play the same clip
        // twice in a row, and all three must appear.
        PlannerClip[] lone = [Clip("g1", "product", A), Clip("g2", "product", A), Clip("g3", "product", A)];
        var rng = new Random(7);
        var step = RoleCyclePlanner.First(lone)!;
        var played = new List<string> { step.Path };
        for (var i = 0; i < 30; i++)
            played.Add((step = RoleCyclePlanner.Next(lone, step, false, false, rng)!).Path);

        Assert.All(played.Zip(played.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
        Assert.Equal(["g1", "g2", "g3"], played.Distinct().Order());
    }
}
