using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WelroVex.Studio.Domain.Host;

/// <summary>
/// Decides which catalog product a viewer's comment is about. Pure text — no model, no
/// database — so the two things the Host must get RIGHT on camera are decided here:
///  1. A comment that names a DIFFERENT product than the one on screen switches the pitch.
///  2. A question with no product named matches nothing, so it stays on the one on screen
///     instead of being guessed.
/// </summary>
public static partial class HostCommentMatcher
{
    /// <summary>
    /// Words dropped from product names before overlap scoring. Each is filler or shop talk that
    /// appears across many products and viewer comments.
    /// </summary>
    private static readonly HashSet<string> Stop = new(StringComparer.Ordinal)
    {
        "shop", "ban", "cho", "cua", "va", "voi", "nay", "kia", "do", "loai", "hang",
        "san", "pham", "sp", "mau", "size", "gia", "con", "khong", "ko", "co", "la",
        "em", "anh", "chi", "minh", "nha", "nhe", "a", "oi", "the", "nao", "bao",
        "nhieu", "cai", "chiec", "bo", "set", "moi", "hot", "dep", "re", "chinh",
        "hang", "new",
    };

    /// <summary>
    /// Cues ending or starting with a space match as written, so "co " also hits "co mau". Cues
    /// without spaces match only as whole words.
    /// </summary>
    private static readonly string[] QuestionCues =
    [
        "bao nhieu", "bn", "gia", "con khong", "con ko", "con k", "size", "ship",
        "freeship", "mau gi", "mau nao", "chat lieu", "bao hanh", "doi tra", "the nao",
        "nhu nao", "sao", "khong", " ko", " k ", "nhieu", "co ", "mua", "dat ", "chot",
        "inbox", "bao lau", "khi nao", "o dau", "nao ", "vay", "ha "
    ];

    private static readonly string[] SwitchCues =
    [
        "chuyen sang", "chuyen qua", "doi sang", "doi qua", "sang mon", "qua mon",
        "cho xem", "cho em xem", "cho minh xem", "cho chi xem", "cho anh xem", "show",
        "gioi thieu", "xem mon", "len mon", "quay lai", "tiep mon"
    ];

    private static readonly string[] AskCues =
    [
        "bao nhieu", "bn", "gia", "ship", "freeship", "con khong", "con ko", "size",
        "bao lau", "the nao", "nhu nao", "mua", "dat hang", "chot", "khi nao", "o dau",
        "co khong", "khong", "ko"
    ];

    /// <summary>Lower-case, accent-stripped, collapsed — the form every rule here works in.</summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        // Lowering runs before the "đ" replacement, so "Đ" is lowered to "đ" first and then
        // becomes "d".
        var lowered = text.Trim().ToLowerInvariant().Replace('đ', 'd');
        var decomposed = lowered.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                // Punctuation becomes a space rather than being removed, so "Áo-Thun!!" normalizes
                // to "ao thun", not "aothun".
                builder.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            }
        }

        return SpacesRegex().Replace(builder.ToString(), " ").Trim();
    }

    private static string[] Tokens(string normalized)
    {
        return normalized.Length == 0
            ? []
            : normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// The product a comment is about, or null when it does not clearly name one. Position
    /// references ("sp 5", "mau so 3") win over names; then a product name contained in the
    /// comment wins over loose word overlap; ties resolve to NOTHING — an undecided comment
    /// answers about the product on screen instead of betting the wrong one.
    /// </summary>
    public static Guid? MatchProduct(string comment, IReadOnlyList<HostProduct> products)
    {
        if (products.Count == 0)
        {
            return null;
        }

        var normalized = Normalize(comment);
        if (normalized.Length == 0)
        {
            return null;
        }

        // A number that points at no product in the lineup does not stop matching, so the name
        // rules still get a chance.
        var position = NumberRefRegex().Match(normalized);
        if (position.Success && int.TryParse(position.Groups[1].Value, out var wanted))
        {
            var byPosition = products.FirstOrDefault(p => p.Position == wanted);
            if (byPosition != null)
            {
                return byPosition.Id;
            }
        }

        var padded = " " + normalized + " ";
        var contained = products
            .Where(p =>
            {
                var name = Normalize(p.Name);
                // Whole-word containment in padded text: a name "ao" is too short to count, and
                // "ao thun" does not match inside "bao thun".
                return name != null && name.Length > 2 && padded.Contains(" " + name + " ");
            })
            .ToList();
        // Two names both contained is ambiguous, so it falls through to word overlap instead of
        // picking one.
        if (contained.Count == 1)
        {
            return contained[0].Id;
        }

        var words = Tokens(normalized).ToHashSet(StringComparer.Ordinal);
        // ToDictionary throws when two products share an Id, so product Ids must be unique.
        var nameWords = products.ToDictionary(
            p => p.Id,
            p => Tokens(Normalize(p.Name))
                .Where(t => t.Length >= 2 && !Stop.Contains(t))
                .Distinct()
                .ToList());

        var scored = products
            .Select(p => (p.Id, Hits: nameWords[p.Id].Where(words.Contains).ToList()))
            .Where(x => x.Hits.Count > 0)
            .OrderByDescending(x => x.Hits.Count)
            .ToList();

        if (scored.Count == 0)
        {
            return null;
        }

        // An equal top score, such as two products each sharing two words, means no match, as the
        // summary promises.
        if (scored.Count > 1 && scored[0].Hits.Count == scored[1].Hits.Count)
        {
            return null;
        }

        var top = scored[0];

        // Two shared words is a real signal — one shared word ("ao", "quan", "bo") is how
        // unrelated products look whenever every product serves the same audience.
        if (top.Hits.Count >= 2)
        {
            return top.Id;
        }

        var shared = top.Hits[0];
        // Two-letter shared words are too generic to settle a match on their own.
        if (shared.Length < 3)
        {
            return null;
        }

        // A single shared word counts only when no other product name has it. "jean" in only one
        // name matches; "thun" in three names does not.
        var sharers = nameWords.Values.Count(list => list.Contains(shared));
        return sharers == 1 ? top.Id : null;
    }

    /// <summary>
    /// True when the comment is a question for the product on screen — a question mark, or
    /// price/size/shipping/availability wording. Used to keep such a comment on the current
    /// product even when a stray word overlaps a neighbour's name.
    /// </summary>
    public static bool LooksLikeQuestion(string comment)
    {
        if (string.IsNullOrWhiteSpace(comment))
        {
            return false;
        }

        // The question mark is tested on the raw text because Normalize turns it into a space.
        if (comment.Contains('?'))
        {
            return true;
        }

        var padded = " " + Normalize(comment) + " ";
        return QuestionCues.Any(cue =>
            padded.Contains(cue.StartsWith(' ') || cue.EndsWith(' ') ? cue : " " + cue + " ")
            || padded.Contains(" " + cue.Trim() + " "));
    }

    /// <summary>
    /// True when the comment asks to move on to ANOTHER product ("chuyển sang em xem chiếc
    /// bên cạnh") rather than to talk about the one on screen. A switch cue counts only when
    /// no price/size/stock question is also there and there is no question mark —
    /// "chuyển sang em xem BAO NHIÊU" is still about the product on screen.
    /// </summary>
    public static bool IsSwitchRequest(string comment)
    {
        // A question mark always means the comment is about the product on screen, so it can never
        // be a switch.
        if (string.IsNullOrWhiteSpace(comment) || comment.Contains('?'))
        {
            return false;
        }

        var normalized = Normalize(comment);
        var padded = " " + normalized + " ";

        // A comment that opens with "qua " or "sang " counts as switching even without a fuller
        // cue, as in "sang cái váy".
        var switching = SwitchCues.Any(c => padded.Contains(" " + c + " "))
                        || normalized.StartsWith("qua ")
                        || normalized.StartsWith("sang ");
        var asking = AskCues.Any(c => padded.Contains(" " + c + " "));

        // A price, size or stock cue anywhere outweighs a switch cue.
        return switching && !asking;
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex SpacesRegex();

    // "sp 5", "san pham so 5", "mau so 3", "link so 2"
    [GeneratedRegex(@"\b(?:sp|san pham|link|mau|so|ma)\s*(?:so\s*)?(\d{1,2})\b")]
    private static partial Regex NumberRefRegex();
}
