namespace WelroVex.Studio.Domain.Host;

/// <summary>
/// Pure clip selection for the playlist builder — every clip kind the host track has, and which one
/// should follow a given event. Kept free of I/O so it is unit-testable.
/// </summary>
public static class ReplyClipPlanner
{
    /// <summary>
    /// The kind strings are matched against each clip's Kind with ordinal equality, so changing a
    /// value changes which catalog clips every selector here finds.
    /// </summary>
    public const string AnswerKind = "faq";
    public const string BridgeKind = "filler";
    public const string OpeningKind = "intro";
    public const string IntroKind = "product";
    public const string PutDownKind = "outro";

    /// <summary>
    /// The most extra words the matcher allows between two consecutive words of one topic, so a topic
    /// matches a phrase rather than words scattered across the message.
    /// </summary>
    public const int TopicWordGap = 2;

    /// <summary>
    /// Kinds that are only played in reply to something and never in the rotation: answers, bridges
    /// and realtime kinds.
    /// </summary>
    public static bool IsSequenceOnly(string kind) =>
        kind is AnswerKind or BridgeKind || ClipReplyCycle.IsRealtimeKind(kind);

    /// <summary>
    /// The answer clip for the comment on screen: the on-air product's own answers when it has any,
    /// else the shared ones, else any answer clip; <paramref name="turn"/> rotates among them.
    /// </summary>
    public static PlannerClip Answer(IReadOnlyList<PlannerClip> clips, Guid? onAir, int turn) =>
        PickFor(clips, AnswerKind, onAir, turn);

    /// <summary>
    /// The filler clip to bridge a wait, chosen the same way as <see cref="Answer"/>.
    /// </summary>
    public static PlannerClip Bridge(IReadOnlyList<PlannerClip> clips, Guid? onAir, int turn) =>
        PickFor(clips, BridgeKind, onAir, turn);

    /// <summary>
    /// The clip that opens a product's section: its opening clip, else its pitch, else any other of
    /// its own playable clips that is not idle or an outro; null when it has none.
    /// </summary>
    public static PlannerClip SectionStart(IReadOnlyList<PlannerClip> clips, Guid productId)
    {
        // Candidates are the product's own voiced clips, minus reply-only kinds, idle and outro
        // clips.
        var own = clips.Where(c => c.ProductId == productId && !c.IsSilent && !IsSequenceOnly(c.Kind) && c.Kind is not ("idle" or PutDownKind)).ToList();
        // Preference order is OpeningKind, then IntroKind, then the first remaining clip in
        // catalog order.
        return own.FirstOrDefault(c => c.Kind == OpeningKind)
            ?? own.FirstOrDefault(c => c.Kind == IntroKind)
            ?? own.FirstOrDefault();
    }

    /// <summary>
    /// The clips that hand the host from one product to another — the opening of the new one after
    /// whatever wraps up the old one. <paramref name="from"/> null means there is nothing to wrap up:
    /// the opening plays alone.
    /// </summary>
    public static IReadOnlyList<PlannerClip> Switch(IReadOnlyList<PlannerClip> clips, Guid? from, Guid to)
    {
        // A target with no opening clip yields an empty list, even when the old product has an
        // outro.
        var intro = SectionStart(clips, to);
        if (intro is null)
        {
            return Array.Empty<PlannerClip>();
        }
        // A switch to the product already on screen has nothing to wrap up.
        if (from is null || from == to)
        {
            return [intro];
        }
        // The wrap-up is the old product's outro clip; without one the opening plays alone.
        var outro = clips.FirstOrDefault(c => c.ProductId == from && c.Kind == PutDownKind && !c.IsSilent);
        // The outro comes first so the old product is wrapped up before the new one opens.
        return outro is null ? [intro] : [outro, intro];
    }

    /// <summary>
    /// The pitch clip of the given product whose <see cref="PlannerClip.Topics"/> phrase appears in the
    /// message, or null when none does.
    /// </summary>
    public static PlannerClip TopicClip(IReadOnlyList<PlannerClip> clips, Guid? productId, string message)
    {
        // Topic clips belong to a product, so with nothing on air there is nothing to match.
        if (productId is null)
        {
            return null;
        }
        var tokens = HostCommentMatcher.Normalize(message);
        if (tokens.Length == 0)
        {
            return null;
        }
        // Tokens and topic words go through the same normalization, so equality below compares
        // like with like.
        var words = tokens.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        PlannerClip match = null;
        var matchLength = 0;
        // The longest phrase wins, then the tightest gaps, so the result does not depend on catalog order.
        var matchGaps = int.MaxValue;
        foreach (var clip in clips)
        {
            if (clip.ProductId != productId || clip.IsSilent || clip.Kind != IntroKind)
            {
                continue;
            }
            foreach (var topic in clip.Topics)
            {
                var words2 = HostCommentMatcher.Normalize(topic).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Single-word topics are not distinctive, so they never match.
                if (words2.Length < 2)
                {
                    continue;
                }
                // Strict comparisons mean a later topic replaces the current match only when it is
                // longer, or as long with fewer gaps.
                if (MatchGaps(words, words2) is { } gaps && (words2.Length > matchLength || (words2.Length == matchLength && gaps < matchGaps)))
                {
                    match = clip;
                    matchLength = words2.Length;
                    matchGaps = gaps;
                }
            }
        }
        return match;
    }

    /// <summary>
    /// The fewest extra words crossed in total when the words of a topic appear in order within the
    /// tokens, each at most <see cref="TopicWordGap"/> words after the previous one — or null when they
    /// do not appear. Null keeps "no match" apart from any gap count.
    /// </summary>
    internal static int? MatchGaps(IReadOnlyList<string> tokens, IReadOnlyList<string> topic)
    {
        // Every position holding the topic's first word is tried as a start, and the smallest
        // total is kept.
        int? best = null;
        for (var start = 0; start < tokens.Count; start++)
        {
            if (tokens[start] != topic[0])
            {
                continue;
            }
            var at = start;
            var total = 0;
            var found = true;
            for (var i = 1; i < topic.Count && found; i++)
            {
                var next = -1;
                // The window allows at most TopicWordGap skipped words: with "red silk scarf" and
                // topic "red scarf", "scarf" at index 2 is reachable from index 0.
                for (var j = at + 1; j < tokens.Count && j <= at + 1 + TopicWordGap; j++)
                {
                    if (tokens[j] == topic[i]) // first occurrence = the least interleaved tier
                    {
                        next = j;
                        break;
                    }
                }
                if (next < 0)
                {
                    found = false;
                    break;
                }
                // Skipped words are summed over the whole topic; in the example above the total is
                // 2 - 0 - 1 = 1.
                total += next - at - 1;
                at = next;
            }
            if (found && (best is null || total < best))
            {
                best = total;
            }
        }
        return best;
    }

    /// <summary>
    /// Returns null only when no clip has the kind; otherwise a clip is always returned.
    /// </summary>
    private static PlannerClip PickFor(IReadOnlyList<PlannerClip> clips, string kind, Guid? onAir, int turn)
    {
        var of = clips.Where(c => c.Kind == kind).ToList();
        if (of.Count == 0)
        {
            return null;
        }
        List<PlannerClip> eligible;
        // The on-air product's clips are used only when it has at least one of this kind.
        if (onAir is { } product && of.Where(c => c.ProductId == product).ToList() is { Count: > 0 } owned)
        {
            eligible = owned;
        }
        else
        {
            // Shared clips have no product; when there are none, clips of other products are used.
            eligible = of.Where(c => c.ProductId is null).ToList() is { Count: > 0 } shared ? shared : of;
        }
        // The unsigned cast keeps a negative turn a valid index: with turn -1 and 2 clips,
        // 4294967295 % 2 = 1.
        return eligible[(int)((uint)turn % (uint)eligible.Count)];
    }

}
