using System.Text.RegularExpressions;

namespace WelroVex.Studio.Domain.Host;

/// Which passages are worth showing the writer, for a given buyer comment.
///
/// A passage that mentions neither the product nor the aspect being asked
/// about is noise, and noise here costs real tokens on every comment.
///
/// Deliberately a ranker and not a matcher: when no passage matches, the
/// passages keep their original order rather than being dropped.
public static partial class HostKnowledgeRanker
{
    /// Sentence-boundary chunking, so every passage is a whole thought. A
    /// sentence longer than this is cut on spaces instead.
    public const int MaxPassageChars = 380;

    /// <summary>
    /// Whitespace is collapsed to single spaces before splitting, so chunk lengths count the
    /// collapsed text. Null or blank text gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> Chunk(string? text, int maxChars = MaxPassageChars)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // Every sentence that reaches the loop is at most maxChars long, so no chunk ever exceeds
        // maxChars.
        var sentences = SentenceRegex()
            .Split(SpacesRegex().Replace(text.Trim(), " "))
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .SelectMany(s => s.Length > maxChars ? CutOnSpaces(s, maxChars) : [s]);

        var chunks = new List<string>();
        var current = "";
        foreach (var sentence in sentences)
        {
            if (current.Length == 0)
            {
                current = sentence;
            }
            else if (current.Length + 1 + sentence.Length <= maxChars)
            {
                current += " " + sentence;
            }
            else
            {
                chunks.Add(current);
                current = sentence;
            }
        }

        if (current.Length > 0)
        {
            chunks.Add(current);
        }

        return chunks;
    }

    /// Stable for ties, so passages with equal scores keep their original order.
    ///
    /// Passages that normalise to the same text are removed here, once, so the
    /// same entry does not reach the writer more than once.
    public static IReadOnlyList<HostKnowledgePassage>
        Rank(string comment, Guid? productId, IEnumerable<HostKnowledgePassage> passages, int take)
    {
        var words = Words(comment);
        return passages
            .Where(p => !string.IsNullOrWhiteSpace(p.Text))
            .DistinctBy(p => HostCommentMatcher.Normalize(p.Text))
            .Select((p, i) => (passage: p, index: i, score: Score(words, productId, p)))
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.index)
            .Take(Math.Max(0, take))
            .Select(x => x.passage)
            .ToList();
    }

    public static int Score(IReadOnlySet<string> commentWords, Guid? productId, HostKnowledgePassage passage)
    {
        // A passage that shares the asker's words outranks one that does not.
        var lexical = Words(passage.Text).Count(commentWords.Contains);

        // A passage tied to another product is worth less than one tied to
        // this product — it may describe the wrong SKU.
        var product = productId is not null && passage.ProductId == productId
            ? 3
            : passage.ProductId is null ? 1 : 0;

        // Example: a passage for this product that shares no words scores 3. A passage for another
        // product that shares two words scores 4 and outranks it.
        return lexical * 2 + product;
    }

    /// The normalised words of a text, ignoring single characters.
    public static IReadOnlySet<string> Words(string text) =>
        HostCommentMatcher.Normalize(text)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 2) // "?", stray single letters
            .ToHashSet(StringComparer.Ordinal);

    private static IEnumerable<string> CutOnSpaces(string s, int maxChars)
    {
        while (s.Length > maxChars)
        {
            var cut = s.LastIndexOf(' ', maxChars);
            // LastIndexOf searches back from index maxChars, so each piece is at most maxChars
            // long. With no usable space, the word is cut hard at maxChars.
            if (cut <= 0)
            {
                cut = maxChars;
            }

            yield return s[..cut].Trim();
            // Trimming drops the space the cut landed on.
            s = s[cut..].Trim();
        }

        if (s.Length > 0)
        {
            yield return s;
        }
    }

    /// <summary>
    /// The lookbehind keeps the end punctuation on its own sentence.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?…])\s+")]
    private static partial Regex SentenceRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex SpacesRegex();
}
