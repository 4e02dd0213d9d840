/*
 * Decides which clip plays next, one step at a time. Each call regroups a product's clips into six
 * role lists by Kind and IsSilent. A step walks the product through Opening clips, then Intro
 * clips, then optional Answer and Assistant replies with random filler bridges, then PutDown
 * clips, before the next active product starts. The class keeps no state of its own. The shuffled
 * intro order (Round), the intro index to return to (Resume) and the intro count since the last
 * reply all travel in the CycleStep that the caller passes back into Next.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelroVex.Studio.Domain.Host;

public static class RoleCyclePlanner
{
    /// <summary>
    /// Role lists of one product, each in clip order: M holds non-silent "intro" clips (Opening
    /// slot), G holds non-silent product, cta, other or empty-kind clips (Intro slot), T holds
    /// every "faq" clip (Answer), N holds non-silent fillers (bridges), C holds "idle" clips plus
    /// silent clips of any kind except faq and outro (Assistant), and H holds every "outro" clip
    /// (PutDown). A clip lands in at most one list, and a non-silent clip of an unlisted kind lands
    /// in none.
    /// </summary>
    private sealed record Roles(
        List<PlannerClip> M, List<PlannerClip> G, List<PlannerClip> T,
        List<PlannerClip> N, List<PlannerClip> C, List<PlannerClip> H)
    {
        /// <summary>
        /// Fillers are left out, so a product whose only clips are fillers is not counted as
        /// active.
        /// </summary>
        public bool Any => M.Count + G.Count + T.Count + C.Count + H.Count > 0;
    }

    /// <summary>
    /// Number of Intro steps that must play after a reply before Next lets another reply follow an
    /// Opening, Intro or PutDown step; Opening and PutDown steps do not add to the count.
    /// </summary>
    public const int MinIntrosBetweenReplies = 3;

    /// <summary>
    /// Highest intro count Next can record, since it caps the count at 98 before adding one;
    /// LoopIntro also passes this value when building a looped intro step.
    /// </summary>
    public const int NoReplyYet = 99;

    /// <summary>
    /// Only clips whose ProductId equals the product are used, and the lists are rebuilt on every
    /// call.
    /// </summary>
    private static Roles RolesOf(IReadOnlyList<PlannerClip> clips, Guid product)
    {
        var own = clips.Where(c => c.ProductId == product).ToList();
        return new Roles(
            own.Where(c => c.Kind == "intro" && !c.IsSilent).ToList(),
            own.Where(c => c.Kind is "product" or "cta" or "other" or "" && !c.IsSilent).ToList(),
            own.Where(c => c.Kind == "faq").ToList(),
            own.Where(c => c.Kind == "filler" && !c.IsSilent).ToList(),
            own.Where(c => c.Kind == "idle" || (c.IsSilent && c.Kind is not ("faq" or "outro"))).ToList(),
            own.Where(c => c.Kind == "outro").ToList());
    }

    /// <summary>
    /// Clips without a product are dropped here, so they never take part in any cycle.
    /// </summary>
    public static IReadOnlyList<Guid> Products(IReadOnlyList<PlannerClip> clips)
    {
        return clips
            .Where(c => c.ProductId is not null)
            .Select(c => c.ProductId!.Value)
            .Distinct()
            .ToList();
    }

    public static IReadOnlyList<Guid> ActiveProducts(
        IReadOnlyList<PlannerClip> clips,
        CycleOptions? options = null)
    {
        // Keeps products with at least one non-filler role clip.
        var all = Products(clips).Where(p => RolesOf(clips, p).Any).ToList();
        // The != true test keeps a product when options is null or IsPaused returns false.
        var unpaused = all.Where(p => options?.IsPaused(p) != true).ToList();
        // If every product is paused, pausing is ignored, so pausing them all does not empty the
        // cycle.
        return unpaused.Count > 0 ? unpaused : all;
    }

    private static bool IsOnlyProduct(
        IReadOnlyList<PlannerClip> clips,
        Guid product,
        CycleOptions options)
    {
        var active = ActiveProducts(clips, options);
        // True only for the single active product, and only when it has G clips; LoopIntro relies
        // on that non-empty G.
        return active is [var only] && only == product && RolesOf(clips, product).G.Count > 0;
    }

    public static bool HasCycle(IReadOnlyList<PlannerClip> clips) =>
        Products(clips).Any(p => RolesOf(clips, p).Any);

    /// <summary>
    /// Returns the last faq clip of the given product, else the last faq clip of the first product
    /// that has any, else null.
    /// </summary>
    public static PlannerClip? AnswerVoiceClip(IReadOnlyList<PlannerClip> clips, Guid? product) =>
        Pick(clips, product, r => r.T.LastOrDefault());

    public static PlannerClip? AssistantVoiceClip(IReadOnlyList<PlannerClip> clips, Guid? product) =>
        Pick(clips, product, r => VoiceOf(r.C));

    /// <summary>
    /// Tries the requested product first, then every product in Products order, returning the first
    /// non-null result of the selector; a null product goes straight to the scan.
    /// </summary>
    private static PlannerClip? Pick(
        IReadOnlyList<PlannerClip> clips,
        Guid? product,
        Func<Roles, PlannerClip?> of)
    {
        if (product is { } p)
        {
            var candidate = of(RolesOf(clips, p));
            if (candidate is not null)
                return candidate;
        }
        return Products(clips).Select(x => of(RolesOf(clips, x))).FirstOrDefault(c => c is not null);
    }

    /// <summary>
    /// Prefers the last silent clip, else the last clip; null for an empty list. Assistant steps on
    /// this clip get CarriesVoice.
    /// </summary>
    private static PlannerClip? VoiceOf(List<PlannerClip> c) =>
        c.LastOrDefault(x => x.IsSilent) ?? c.LastOrDefault();

    /// <summary>
    /// Rebuilds a step from a clip path, compared case-insensitively; null if no clip matches or
    /// the clip has no product. Lists are checked in the order below, and any other clip, G clips
    /// included, is reported as Intro.
    /// </summary>
    public static CycleStep? StepOf(IReadOnlyList<PlannerClip> clips, string path)
    {
        var clip = clips.FirstOrDefault(c =>
            string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase));
        if (clip?.ProductId is not { } product)
            return null;
        var r = RolesOf(clips, product);
        bool At(List<PlannerClip> l) => l.Any(c => string.Equals(c.Path, clip.Path, StringComparison.OrdinalIgnoreCase));
        if (At(r.M))
            return new CycleStep(clip.Path, CycleSlot.Opening, product, false);
        // An Answer step carries the voice only on the last faq clip.
        if (At(r.T))
            return new CycleStep(clip.Path, CycleSlot.Answer, product,
                string.Equals(r.T[^1].Path, clip.Path, StringComparison.OrdinalIgnoreCase));
        // A filler is always reported as AnswerBridge, since both bridge slots draw from the same
        // list.
        if (At(r.N))
            return new CycleStep(clip.Path, CycleSlot.AnswerBridge, product, false);
        if (At(r.C))
            return new CycleStep(clip.Path, CycleSlot.Assistant, product, VoiceOf(r.C) == clip);
        if (At(r.H))
            return new CycleStep(clip.Path, CycleSlot.PutDown, product, false);
        return new CycleStep(clip.Path, CycleSlot.Intro, product, false);
    }

    /// <summary>
    /// Starts at the first active product whose Start yields a step. With ShuffleProducts, more
    /// than one active product and an rng, only one randomly picked product is tried, so the result
    /// can be null even if another product could start.
    /// </summary>
    public static CycleStep? First(
        IReadOnlyList<PlannerClip> clips, bool answerWaiting = false, bool assistantWaiting = false,
        Random? rng = null, CycleOptions? options = null)
    {
        var products = ActiveProducts(clips, options);
        if (options?.ShuffleProducts == true && products.Count > 1 && rng is not null)
            products = [products[rng.Next(products.Count)]];
        return products.Select(p => Start(clips, p, answerWaiting, assistantWaiting)).FirstOrDefault(x => x is not null);
    }

    public static CycleStep? Next(
        IReadOnlyList<PlannerClip> clips, CycleStep? current,
        bool answerWaiting, bool assistantWaiting, Random rng, CycleOptions? options = null)
    {
        // Default options let NextRaw and its helpers read ShuffleProducts and pauses without null
        // checks.
        options ??= CycleOptions.Default;
        if (current is null)
            return First(clips, answerWaiting, assistantWaiting, rng, options);

        // Пока интро между ответами мало, ответу здесь не место.
        var sinceReply = current.IntrosSinceReply;
        // Example: a reply resets the count to 0, and the next three Intro steps raise it to 1, 2
        // and 3; only from the third on are waiting replies let through, and below that both flags
        // are cleared for this call only.
        if ((current.Slot is CycleSlot.Opening or CycleSlot.Intro or CycleSlot.PutDown)
            && sinceReply < MinIntrosBetweenReplies)
            answerWaiting = assistantWaiting = false;

        var step = NextRaw(clips, current, answerWaiting, assistantWaiting, rng, options);
        // Reply and bridge steps of the same product inherit the current Round, so a shuffled
        // intro order survives the replies and LoopIntro picks it up again. Intro steps add one to
        // the count, Opening and PutDown carry it over, and replies and bridges reset it to 0.
        return step is null
            ? null
            : step with
            {
                Round = step.Slot is CycleSlot.AnswerBridge or CycleSlot.Answer
                    or CycleSlot.AssistantBridge or CycleSlot.Assistant
                    && step.ProductId == current.ProductId
                        ? current.Round
                        : step.Round,
                IntrosSinceReply = step.Slot switch
                {
                    CycleSlot.Intro => Math.Min(sinceReply, 98) + 1,
                    CycleSlot.Opening or CycleSlot.PutDown => sinceReply,
                    _ => 0,
                },
            };
    }

    /// <summary>
    /// Picks the raw next step from the current slot; Next then fixes Round and the intro count.
    /// ClipAt finds the current clip in a role list by case-insensitive path, or returns -1.
    /// </summary>
    private static CycleStep? NextRaw(
        IReadOnlyList<PlannerClip> clips, CycleStep current,
        bool answerWaiting, bool assistantWaiting, Random rng, CycleOptions options)
    {
        var product = current.ProductId;
        var r = RolesOf(clips, product);
        int ClipAt(List<PlannerClip> l) => l.FindIndex(c => string.Equals(c.Path, current.Path, StringComparison.OrdinalIgnoreCase));
        var onlyCycleProduct = IsOnlyProduct(clips, product, options);

        switch (current.Slot)
        {
            case CycleSlot.Opening:
            {
                // Описание идет целиком, без промежуточных ответов.
                if (After(r.M, ClipAt(r.M)) is { } nextOpening)
                    return new(nextOpening.Path, CycleSlot.Opening, product, false);
                // Once the opening clips are done, a waiting reply may cut in before the first G
                // clip; resume 0 sends a non-looping product back to G[0] afterwards.
                if (r.G.Count > 0)
                {
                    var jump = ReplyNow(r, product, answerWaiting, assistantWaiting, resume: 0);
                    if (jump is not null) return jump;
                }
                // The only active product with G clips loops them in shuffled order instead of
                // moving on.
                if (onlyCycleProduct)
                    return LoopIntro(r, product, current, rng);
                // Otherwise G[0] follows, or, with no G clips, the reply and put-down chain.
                return EnterIntro(clips, product, r, answerWaiting, assistantWaiting, rng, options);
            }

            case CycleSlot.Intro:
            {
                // A looping product lets a waiting reply cut in after any intro; otherwise the
                // next shuffled intro plays.
                if (onlyCycleProduct)
                {
                    var jump = ReplyNow(r, product, answerWaiting, assistantWaiting, resume: 0);
                    return jump ?? LoopIntro(r, product, current, rng);
                }

                // A non-looping product walks G in order, and a reply after G[i] gets Resume i +
                // 1. Example: a reply after G[1] of four intros is followed by G[2].
                var i = ClipAt(r.G);
                // A set Round means the product was looping before, so the in-order walk is
                // skipped.
                if (current.Round is null && After(r.G, i) is { } nextIntro)
                    return ReplyNow(r, product, answerWaiting, assistantWaiting, resume: i + 1)
                           ?? new(nextIntro.Path, CycleSlot.Intro, product, false);
                // After the last G clip come waiting replies, else the outro or the next product.
                return EnterAnswer(clips, product, r, answerWaiting, assistantWaiting, rng, options);
            }

            case CycleSlot.Answer:
                // Answers play through every faq clip in order and keep Resume; the last one
                // carries the voice.
                if (After(r.T, ClipAt(r.T)) is { } nextAnswer)
                    return new(nextAnswer.Path, CycleSlot.Answer, product,
                        nextAnswer == r.T[^1], Resume: current.Resume);
                // A random filler may bridge to the assistant part; when none is picked, the chain
                // goes straight on.
                return Bridge(r, CycleSlot.AnswerBridge, product, rng, current.Resume)
                       ?? EnterAssistant(clips, product, r, assistantWaiting, rng, options, current.Resume, current);

            case CycleSlot.AnswerBridge:
                return EnterAssistant(clips, product, r, assistantWaiting, rng, options, current.Resume, current);

            case CycleSlot.Assistant:
                // Same walk over the Assistant list, but CarriesVoice lands on the VoiceOf clip,
                // which need not be last.
                if (After(r.C, ClipAt(r.C)) is { } nextAssistant)
                    return new(nextAssistant.Path, CycleSlot.Assistant, product,
                        nextAssistant == VoiceOf(r.C), Resume: current.Resume);
                // After the assistant part comes another optional filler, then AfterReplies
                // chooses between looping, resuming intros or putting down.
                return Bridge(r, CycleSlot.AssistantBridge, product, rng, current.Resume)
                       ?? AfterReplies(clips, product, r, rng, options, current.Resume, current);
            case CycleSlot.AssistantBridge:
                return AfterReplies(clips, product, r, rng, options, current.Resume, current);

            default: // PutDown: товар закрывается, цикл переходит дальше.
                // Outro clips play in order, then the next product starts; waiting flags pass on,
                // so its Start can open with a reply when it has no opening or G clips.
                if (After(r.H, ClipAt(r.H)) is { } nextPut)
                    return new(nextPut.Path, CycleSlot.PutDown, product, false);
                return NextProduct(clips, product, answerWaiting, assistantWaiting, rng, options);
        }
    }

    /// <summary>
    /// Runs up to 64 Next calls from current with only the given slot's waiting flag set. It
    /// returns the clip of the first voice-carrying step in that slot, or null if the chain ends
    /// first; the fixed seed makes repeated calls agree.
    /// </summary>
    public static PlannerClip? NextVoiceClip(
        IReadOnlyList<PlannerClip> clips, CycleStep? current, CycleSlot slot,
        CycleOptions? options = null)
    {
        var rng = new Random(0);
        var step = current;
        for (var guard = 0; guard < 64; guard++)
        {
            step = Next(clips, step, answerWaiting: slot == CycleSlot.Answer,
                assistantWaiting: slot == CycleSlot.Assistant, rng, options);
            if (step is null) return null;
            if (step.Slot == slot && step.CarriesVoice)
                return clips.FirstOrDefault(c =>
                    string.Equals(c.Path, step.Path, StringComparison.OrdinalIgnoreCase));
        }
        return null;
    }

    /// <summary>
    /// Step for the product's first outro clip, or null when it has none.
    /// </summary>
    public static CycleStep? PutDownOf(IReadOnlyList<PlannerClip> clips, Guid product)
    {
        var h = RolesOf(clips, product).H;
        return h is { Count: > 0 }
            ? new CycleStep(h[0].Path, CycleSlot.PutDown, product, false)
            : null;
    }

    /// <summary>
    /// No replies are waiting here, so a product with only faq or Assistant clips and no outro gets
    /// null.
    /// </summary>
    public static CycleStep? StartOf(IReadOnlyList<PlannerClip> clips, Guid product) =>
        Start(clips, product, false, false);

    /// <summary>
    /// False only for Answer and Assistant steps that do not carry the voice.
    /// </summary>
    public static bool CanLeaveAfter(CycleStep step) =>
        step.Slot is not (CycleSlot.Answer or CycleSlot.Assistant) || step.CarriesVoice;

    /// <summary>
    /// Returns the item after index, or null at the end; index -1 (clip not in the list) also gives
    /// null.
    /// </summary>
    private static PlannerClip? After(List<PlannerClip> list, int index) =>
        index >= 0 && index + 1 < list.Count ? list[index + 1] : null;

    /// <summary>
    /// Can return null even when Any is true, for example a product with only faq clips and no
    /// answer waiting.
    /// </summary>
    private static CycleStep? Start(IReadOnlyList<PlannerClip> clips, Guid p, bool answerWaiting, bool assistantWaiting)
    {
        var r = RolesOf(clips, p);
        if (!r.Any) return null;
        if (r.M.Count > 0)            // описание: ответ оборвал бы запись
            return new(r.M[0].Path, CycleSlot.Opening, p, false);
        if (r.G.Count > 0)
            return new(r.G[0].Path, CycleSlot.Intro, p, false);
        // A single faq clip makes the first Answer step also the voice step.
        if (answerWaiting && r.T.Count > 0)
            return new(r.T[0].Path, CycleSlot.Answer, p, r.T.Count == 1);
        if (assistantWaiting && r.C.Count > 0)
            return new(r.C[0].Path, CycleSlot.Assistant, p, r.C[0] == VoiceOf(r.C));
        if (r.H.Count > 0)
            return new(r.H[0].Path, CycleSlot.PutDown, p, false);
        return null;
    }

    private static CycleStep? EnterIntro(
        IReadOnlyList<PlannerClip> clips, Guid p, Roles r,
        bool answerWaiting, bool assistantWaiting, Random rng, CycleOptions options)
    {
        if (r.G.Count <= 0)
            return EnterAnswer(clips, p, r, answerWaiting, assistantWaiting, rng, options);
        return new CycleStep(r.G[0].Path, CycleSlot.Intro, p, false);
    }

    /// <summary>
    /// Answer is tried before assistant; with nothing waiting the chain ends in AfterReplies.
    /// </summary>
    private static CycleStep? EnterAnswer(
        IReadOnlyList<PlannerClip> clips, Guid p, Roles r,
        bool answerWaiting, bool assistantWaiting, Random rng, CycleOptions options)
    {
        if (answerWaiting && r.T.Count > 0)
            return new CycleStep(r.T[0].Path, CycleSlot.Answer, p, r.T.Count == 1);
        return EnterAssistant(clips, p, r, assistantWaiting, rng, options);
    }

    /// <summary>
    /// A resume of -1 and a null current mean there is no intro to resume and no Round to continue.
    /// </summary>
    private static CycleStep? EnterAssistant(
        IReadOnlyList<PlannerClip> clips, Guid p, Roles r,
        bool assistantWaiting, Random rng, CycleOptions options,
        int resume = -1, CycleStep? current = null)
    {
        if (assistantWaiting && r.C.Count > 0)
            return new CycleStep(
                r.C[0].Path, CycleSlot.Assistant, p, r.C[0] == VoiceOf(r.C), Resume: resume);
        return AfterReplies(clips, p, r, rng, options, resume, current);
    }

    /// <summary>
    /// Round holds the G indices still to play, so G must be non-empty, which IsOnlyProduct ensures
    /// for every caller.
    /// </summary>
    private static CycleStep LoopIntro(Roles r, Guid p, CycleStep? current, Random rng)
    {
        var order = current?.Round;
        if (order is not { Length: > 0 })
        {
            // When Round is missing or used up, a new order of all indices is drawn by sorting on
            // random keys.
            order = Enumerable.Range(0, r.G.Count).OrderBy(_ => rng.Next()).ToArray();
            var just = current?.Slot == CycleSlot.Intro
                ? r.G.FindIndex(c => string.Equals(c.Path, current.Path, StringComparison.OrdinalIgnoreCase))
                : -1;
            // Swapping the first and last index keeps the intro just played from playing twice in
            // a row. Example: with three intros, order [2, 0, 1] right after G[2] becomes [1, 0,
            // 2].
            if (order.Length > 1 && order[0] == just)
                (order[0], order[^1]) = (order[^1], order[0]);
        }
        // Example: order [1, 0, 2] plays G[1] with Round [0, 2]; once Round is empty, the next
        // call reshuffles.
        return new CycleStep(r.G[order[0]].Path, CycleSlot.Intro, p, false, -1, NoReplyYet, Round: order.AsSpan(1).ToArray());
    }

    /// <summary>
    /// Answer wins when both replies are waiting; resume rides on the step through the reply chain.
    /// </summary>
    private static CycleStep? ReplyNow(
        Roles r, Guid p, bool answerWaiting, bool assistantWaiting, int resume)
    {
        if (answerWaiting && r.T.Count > 0)
            return new CycleStep(r.T[0].Path, CycleSlot.Answer, p, r.T.Count == 1, resume);
        if (assistantWaiting && r.C.Count > 0)
            return new CycleStep(
                r.C[0].Path, CycleSlot.Assistant, p, r.C[0] == VoiceOf(r.C), Resume: resume);
        return null;
    }

    private static CycleStep? AfterReplies(
        IReadOnlyList<PlannerClip> clips, Guid p, Roles r,
        Random rng, CycleOptions options, int resume, CycleStep? current)
    {
        if (IsOnlyProduct(clips, p, options))
            return LoopIntro(r, p, current, rng);
        // Resume is used only for in-order walks with no Round, and only while it still points
        // inside G; otherwise the product closes with its outro.
        if (current?.Round is null && resume >= 0 && resume < r.G.Count)
            return new CycleStep(r.G[resume].Path, CycleSlot.Intro, p, false);
        return EnterPutDown(clips, p, r, rng, options);
    }

    private static CycleStep? EnterPutDown(
        IReadOnlyList<PlannerClip> clips, Guid p, Roles r, Random rng, CycleOptions options)
    {
        // With no outro clips, the next product starts at once and no waiting replies are passed
        // on.
        if (r.H.Count <= 0)
            return NextProduct(clips, p, false, false, rng, options);
        return new CycleStep(r.H[0].Path, CycleSlot.PutDown, p, false);
    }

    /// <summary>
    /// Picks among the fillers plus one extra outcome that means no bridge, all equally likely.
    /// Example: two fillers give rng.Next(3), where 0 or 1 picks that filler and 2 returns null.
    /// </summary>
    private static CycleStep? Bridge(Roles r, CycleSlot slot, Guid p, Random rng, int resume = -1)
    {
        if (r.N.Count == 0) return null;
        var pick = rng.Next(r.N.Count + 1);
        return pick < r.N.Count ? new CycleStep(r.N[pick].Path, slot, p, false, Resume: resume) : null;
    }

    /// <summary>
    /// With ShuffleProducts and several active products, a random product other than from is
    /// started; if that fails or shuffling is off, products are tried in Products order after from,
    /// wrapping around.
    /// </summary>
    private static CycleStep? NextProduct(
        IReadOnlyList<PlannerClip> clips, Guid from,
        bool answerWaiting, bool assistantWaiting, Random rng, CycleOptions options)
    {
        var active = ActiveProducts(clips, options);
        if (options.ShuffleProducts && active.Count > 1)
        {
            // Перемешивание не возвращает к текущему товару.
            var others = active.Where(p => p != from).ToList();
            var shuffled = Start(clips, others[rng.Next(others.Count)], answerWaiting, assistantWaiting);
            if (shuffled is not null)
                return shuffled;
        }
        var products = Products(clips);
        // If from is not in the list, IndexOf gives -1 and the scan starts at index 0.
        var at = products.ToList().IndexOf(from);
        for (var i = 1; i <= products.Count; i++)
        {
            // Example: with products [A, B, C] and from = B, the scan checks C, then A, then B
            // last, so the same product restarts when no other can.
            var next = products[(at + i + products.Count) % products.Count];
            if (active.Contains(next) && Start(clips, next, answerWaiting, assistantWaiting) is { } step)
                return step;
        }
        // Null when no active product can start, for example when all have only reply clips and
        // nothing is waiting.
        return null;
    }
}
