namespace WelroVex.Studio.Domain.Host;

/// <summary>
/// Which slot of the product cycle is live right now.
/// </summary>
public sealed record ClipReplyStep(
    string Path,
    ClipReplySlot Slot,
    Guid ProductId,

    /// <summary>
    /// Where the product's own intros resume after this interruption. <see cref="int.MaxValue"/> on
    /// transitions: once the crossfade to the next product has begun, the old product is finished and the
    /// new one starts from its first intro.
    /// </summary>
    int Resume = 0,

    /// <summary>Intro clips of the current product elapsed since the last interruption, clamped to 99.</summary>
    int IntrosSinceReply = ClipReplyCycle.NoReplyYet,

    ClipReplyGroup? Group = null,
    Guid? Target = null);

/// <summary>
/// The closed vocabulary of the cycle, as stable kind strings so the client needs no shared enum to diff
/// positions. Which clips may follow which is entirely this class: the client never invents an edge.
/// </summary>
public static class ClipReplyCycle
{
    /// <summary>
    /// True only for the interruption kinds; intro kinds such as "product" give false.
    /// </summary>
    public const string TransitionKind = "transition";
    public const string ReplyOpenKind = "reply_open";
    public const string SwitchOpenKind = "switch_open";
    public const string ReplyPromoKind = "reply_promo";
    public const string ReplyAiKind = "reply_ai";
    public const string ReplyGeneralKind = "reply_general";
    public const string WelcomeKind = "welcome";

    /// <summary>
    /// How many of a product's intros must play since the last reply before the next one may pre-empt.
    /// </summary>
    public const int MinIntrosBetweenReplies = 3;

    /// <summary>
    /// Sentinel for "no reply yet" and also the cap on the intro count. It sits far above
    /// MinIntrosBetweenReplies, so a fresh cycle may take a reply right after its first intro.
    /// </summary>
    public const int NoReplyYet = 99;

    public static bool IsRealtimeKind(        string kind)
    {
        return kind switch
        {
            TransitionKind => true,
            ReplyOpenKind => true,
            SwitchOpenKind => true,
            ReplyPromoKind => true,
            ReplyAiKind => true,
            ReplyGeneralKind => true,
            WelcomeKind => true,
            _ => false,
        };
    }

    /// <summary>
    /// Any group other than Promo and Ai is served by the general reply clips.
    /// </summary>
    public static string KindOf(ClipReplyGroup group)
    {
        return group switch
        {
            ClipReplyGroup.Promo => ReplyPromoKind,
            ClipReplyGroup.Ai => ReplyAiKind,
            _ => ReplyGeneralKind,
        };
    }

    private static bool IsIntro(PlannerClip c)
    {
        // Silent clips never count as intros, and a clip with an empty kind counts as one.
        return !c.IsSilent && c.Kind is "product" or "cta" or "other" or "intro" or "";
    }

    private static List<PlannerClip> IntrosOf(
        IReadOnlyList<PlannerClip> clips,
        Guid product)
    {
        return clips.Where(c => c.ProductId == product && IsIntro(c)).ToList();
    }

    private static List<PlannerClip> OfKind(
        IReadOnlyList<PlannerClip> clips,
        string kind,
        Guid? product)
    {
        // Clips tied to this product win. Product-less clips are only a fallback when the product
        // has none of this kind.
        var attributed = product is { } p
            ? clips.Where(c => c.Kind == kind && c.ProductId == p).ToList()
            : [];
        return attributed.Count > 0
            ? attributed
            : clips.Where(c => c.Kind == kind && c.ProductId == null).ToList();
    }

    /// <summary>
    /// The products that own a cycle (intro clips), in their order on the timeline. An interruption with
    /// no product of its own rides the product whose cycle is running, so the interruptions are never
    /// returned among them.
    /// </summary>
    public static IReadOnlyList<Guid> Products(IReadOnlyList<PlannerClip> clips)
    {
        // Distinct keeps the first occurrence, so products come in the order their first intro
        // appears.
        return clips
            .Where(c => c.ProductId != null && IsIntro(c))
            .Select(c => c.ProductId!.Value)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// The products that are not paused. When no options are given, or every product is paused, every
    /// product runs.
    /// </summary>
    public static IReadOnlyList<Guid> ActiveProducts(
        IReadOnlyList<PlannerClip> clips,
        CycleOptions? options = null)
    {
        var all = Products(clips);
        // With no options, nothing is paused.
        var active = all.Where(p => options?.IsPaused(p) != true).ToList();
        return active.Count > 0 ? active : all;
    }

    public static bool HasCycle(IReadOnlyList<PlannerClip> clips) => Products(clips).Count > 0;

    public static bool HasReply(
        IReadOnlyList<PlannerClip> clips,
        ClipReplyGroup group,
        Guid? product = null) => OfKind(clips, KindOf(group), product).Count > 0;

    public static bool HasWelcome(
        IReadOnlyList<PlannerClip> clips,
        Guid? product = null) => OfKind(clips, WelcomeKind, product).Count > 0;

    /// <summary>
    /// Where a cycle with no live position starts: the first active product, or a random one when
    /// reordering shuffles.
    /// </summary>
    public static ClipReplyStep? First(
        IReadOnlyList<PlannerClip> clips,
        CycleOptions? options = null,
        Random? rng = null)
    {
        var active = ActiveProducts(clips, options);
        if (active.Count == 0)
        {
            return null;
        }

        var product = options?.ShuffleProducts == true && rng != null
            ? active[rng.Next(active.Count)]
            : active[0];
        // Starting at NoReplyYet makes a reply due right after the first intro.
        return StartOf(clips, product, NoReplyYet);
    }

    /// <summary>The first intro of a product, or nothing when the product has no intros.</summary>
    public static ClipReplyStep? StartOf(
        IReadOnlyList<PlannerClip> clips,
        Guid product,
        int introsSinceReply = NoReplyYet)
    {
        var intros = IntrosOf(clips, product);
        if (intros.Count == 0)
        {
            return null;
        }

        return new ClipReplyStep(intros[0].Path, ClipReplySlot.Intro, product, 1, Bump(introsSinceReply));
    }

    /// <summary>
    /// The step a clip that actually played stands for, read against the step before it. Nothing when the
    /// clip is not part of the cycle.
    /// </summary>
    public static ClipReplyStep? StepOf(
        IReadOnlyList<PlannerClip> clips,
        string path,
        ClipReplyStep? context)
    {
        // Paths compare case-insensitively, and the first matching clip wins.
        var clip = clips.FirstOrDefault(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase));
        if (clip == null)
        {
            return null;
        }

        if (IsIntro(clip) && clip.ProductId is { } own)
        {
            // Resume is the position after this intro. Playing the third intro gives 3, so the
            // next intro resumed is at index 3.
            var index = IntrosOf(clips, own)
                .FindIndex(c => string.Equals(c.Path, clip.Path, StringComparison.OrdinalIgnoreCase));
            return new ClipReplyStep(
                clip.Path,
                ClipReplySlot.Intro,
                own,
                index + 1,
                Bump(context?.IntrosSinceReply ?? NoReplyYet));
        }

        // A clip without a product of its own belongs to the product that was running. With no
        // context and no products, Guid.Empty falls through to nothing.
        var product = clip.ProductId ?? context?.ProductId ?? ActiveProducts(clips).FirstOrDefault();
        if (product == Guid.Empty)
        {
            return null;
        }

        // With no context, the interruption resumes at the product's first intro.
        var resume = context?.Resume ?? 0;

        return clip.Kind switch
        {
            TransitionKind => new ClipReplyStep(
                clip.Path,
                ClipReplySlot.Transition,
                product,
                resume,
                context?.IntrosSinceReply ?? NoReplyYet,
                Target: NextProductAfter(clips, product, CycleOptions.Default, null)),
            ReplyOpenKind => new ClipReplyStep(clip.Path, ClipReplySlot.ReplyOpen, product, resume, 0, ClipReplyGroup.General),
            SwitchOpenKind => new ClipReplyStep(
                clip.Path,
                ClipReplySlot.SwitchOpen,
                product,
                resume,
                0,
                Target: NextProductAfter(clips, product, CycleOptions.Default, null)),
            WelcomeKind => new ClipReplyStep(clip.Path, ClipReplySlot.Welcome, product, resume, 0),
            ReplyPromoKind => new ClipReplyStep(clip.Path, ClipReplySlot.Reply, product, resume, 0, ClipReplyGroup.Promo),
            ReplyAiKind => new ClipReplyStep(clip.Path, ClipReplySlot.Reply, product, resume, 0, ClipReplyGroup.Ai),
            ReplyGeneralKind => new ClipReplyStep(clip.Path, ClipReplySlot.Reply, product, resume, 0, ClipReplyGroup.General),
            _ => null,
        };
    }

    /// <summary>
    /// The step that follows the current one: a pending switch first, then a due reply, then a due
    /// welcome, otherwise the product's next intro.
    /// </summary>
    public static ClipReplyStep? Next(
        IReadOnlyList<PlannerClip> clips,
        ClipReplyStep? current,
        ClipReplyPending pending,
        Random rng,
        CycleOptions? options = null)
    {
        options ??= CycleOptions.Default;
        if (current == null)
        {
            return First(clips, options, rng);
        }

        var product = current.ProductId;
        var active = ActiveProducts(clips, options);

        // A product paused mid-cycle is left at once, but a transition or switch already heading
        // elsewhere finishes first.
        if (!active.Contains(product)
            && current.Slot is not (ClipReplySlot.Transition or ClipReplySlot.SwitchOpen))
        {
            return NextProductStep(clips, current, options, rng);
        }

        switch (current.Slot)
        {
            case ClipReplySlot.ReplyOpen:
                if (current.Group is { } openedGroup
                    && Pick(OfKind(clips, KindOf(openedGroup), product), pending.Turn) is { } openedReply)
                {
                    return new ClipReplyStep(openedReply.Path, ClipReplySlot.Reply, product, current.Resume, 0, openedGroup);
                }

                // An opener whose group has no reply clip for this product falls back to the
                // intros.
                return Resume(clips, current, options, rng);

            case ClipReplySlot.Transition:
            case ClipReplySlot.SwitchOpen:
                // The target's first intro carries the intro count over a transition. A
                // switch-open has already reset it to 0.
                if (current.Target is { } target
                    && StartOf(clips, target, current.IntrosSinceReply) is { } start)
                {
                    return start;
                }

                return NextProductStep(clips, current, options, rng);
        }

        // A switch pre-empts replies and welcomes, and MinIntrosBetweenReplies does not hold it
        // back. It is ignored when the target is the running product or is paused.
        if (pending.SwitchTo is { } switchTo && switchTo != product && active.Contains(switchTo))
        {
            var switchOpen = Pick(OfKind(clips, SwitchOpenKind, product), pending.Turn);
            if (switchOpen == null)
            {
                // Without a switch-open clip, the cut goes straight to the target's first intro,
                // counted as 1 intro since the last interruption.
                return StartOf(clips, switchTo, 0);
            }

            return new ClipReplyStep(switchOpen.Path, ClipReplySlot.SwitchOpen, product, current.Resume, 0, Target: switchTo);
        }

        // Replies and welcomes set the count to 0, and intros then bump it to 1, 2, 3. So the
        // third intro after an interruption makes the next one due.
        var due = current.IntrosSinceReply >= MinIntrosBetweenReplies;

        if (due && pending.Reply is { } asked && HasReply(clips, asked, product))
        {
            var replyOpen = Pick(OfKind(clips, ReplyOpenKind, product), pending.Turn);
            if (replyOpen != null)
            {
                // The opener carries the group; the following Next call plays the reply itself
                // from the ReplyOpen case.
                return new ClipReplyStep(replyOpen.Path, ClipReplySlot.ReplyOpen, product, current.Resume, 0, asked);
            }

            // Never null: HasReply just found this same list non-empty.
            var reply = Pick(OfKind(clips, KindOf(asked), product), pending.Turn)!;
            return new ClipReplyStep(reply.Path, ClipReplySlot.Reply, product, current.Resume, 0, asked);
        }

        if (due && pending.Welcome && Pick(OfKind(clips, WelcomeKind, product), pending.Turn) is { } welcome)
        {
            return new ClipReplyStep(welcome.Path, ClipReplySlot.Welcome, product, current.Resume, 0);
        }

        return Resume(clips, current, options, rng);
    }

    /// <summary>What a step that started playing settles: a reply, a switch, a welcome.</summary>
    public static (bool Reply, bool Switch, bool Welcome) Serves(ClipReplyStep step, ClipReplyStep? before)
    {
        // The tuple is (reply, switch, welcome). A reply right after its opener settles nothing
        // more, because the opener already counted. An intro of another product that no transition
        // or switch-open led into counts as a switch served.
        return step.Slot switch
        {
            ClipReplySlot.ReplyOpen => (true, false, false),
            ClipReplySlot.Reply => (before?.Slot != ClipReplySlot.ReplyOpen, false, false),
            ClipReplySlot.SwitchOpen => (false, true, false),
            ClipReplySlot.Welcome => (false, false, true),
            ClipReplySlot.Intro when before != null
                && step.ProductId != before.ProductId
                && before.Slot is not (ClipReplySlot.Transition or ClipReplySlot.SwitchOpen) => (false, true, false),
            _ => (false, false, false),
        };
    }

    private static ClipReplyStep? Resume(
        IReadOnlyList<PlannerClip> clips,
        ClipReplyStep current,
        CycleOptions options,
        Random rng)
    {
        var product = current.ProductId;
        var intros = IntrosOf(clips, product);
        // Resume is int.MaxValue after a transition, so this never replays the old product's
        // intros.
        if (current.Resume < intros.Count)
        {
            return new ClipReplyStep(
                intros[current.Resume].Path,
                ClipReplySlot.Intro,
                product,
                current.Resume + 1,
                Bump(current.IntrosSinceReply));
        }

        return NextProductStep(clips, current, options, rng);
    }

    private static ClipReplyStep? NextProductStep(
        IReadOnlyList<PlannerClip> clips,
        ClipReplyStep current,
        CycleOptions options,
        Random rng)
    {
        if (NextProductAfter(clips, current.ProductId, options, rng) is not { } next)
        {
            return null;
        }

        // Only one product runs, so its intros start over with no transition clip.
        if (next == current.ProductId)
        {
            return StartOf(clips, next, current.IntrosSinceReply);
        }

        // Never two transitions in a row. The transition clip is chosen at random rather than by
        // turn.
        if (current.Slot != ClipReplySlot.Transition
            && Pick(OfKind(clips, TransitionKind, current.ProductId), rng.Next(1000)) is { } transition)
        {
            return new ClipReplyStep(
                transition.Path,
                ClipReplySlot.Transition,
                current.ProductId,
                int.MaxValue,
                current.IntrosSinceReply,
                Target: next);
        }

        return StartOf(clips, next, current.IntrosSinceReply);
    }

    /// <summary>
    /// Which product is up next, in preference order. When reordering shuffles, some other active product;
    /// when it does not, the next one round the list, wrapping at the end.
    /// </summary>
    private static Guid? NextProductAfter(
        IReadOnlyList<PlannerClip> clips,
        Guid from,
        CycleOptions? options,
        Random? rng)
    {
        var active = ActiveProducts(clips, options);
        if (active.Count == 0)
        {
            return null;
        }

        // Shuffling needs a random source and a second product. StepOf passes none, so the Target
        // it records is always the round-robin successor.
        if (options is { ShuffleProducts: true } && active.Count > 1 && rng != null)
        {
            var rest = active.Where(p => p != from).ToList();

            // Rest is never empty here, because active holds more than one distinct product.
            return rest[rng.Next(rest.Count)];
        }

        var all = Products(clips).ToList();
        var at = all.IndexOf(from);
        for (var step = 1; step <= all.Count; step++)
        {
            // Walks forward from the current product and wraps. With 3 products and the current
            // one at index 2, step 1 reaches index 0. A product not on the list gives at = -1, so
            // the walk starts at index 0.
            var p = all[(at + step + all.Count) % all.Count];
            if (active.Contains(p))
            {
                return p;
            }
        }

        return active[0];
    }

    private static PlannerClip? Pick(List<PlannerClip> list, int turn)
    {
        // Turn may be any int; the double modulo keeps the index in range. With 3 clips, turn 7
        // picks index 1 and turn -1 picks index 2.
        return list.Count == 0 ? null : list[((turn % list.Count) + list.Count) % list.Count];
    }

    /// <summary>
    /// Counts one more intro, saturating at NoReplyYet: 0 becomes 1, 2 becomes 3, and 99 stays 99.
    /// </summary>
    private static int Bump(int since) => Math.Min(since, NoReplyYet - 1) + 1;
}
