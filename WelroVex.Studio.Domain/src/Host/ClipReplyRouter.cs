using System.Text.RegularExpressions;

namespace WelroVex.Studio.Domain.Host;

/// <summary>
/// Which pre-rendered interruption a comment serves, if any. Pure: the same comment always means the same
/// thing, so the panel the host watches and the conductor that decides are one classification.
/// </summary>
public enum ClipReplyRoute
{
    /// <summary>Nothing to say: exclamations, emoji, praise. The talk continues as it was.</summary>
    None,

    /// <summary>
    /// Promotions and price asks alike.
    /// </summary>
    Promo,

    /// <summary>About being AI: "are you a real person", "this is fake".</summary>
    Ai,

    /// <summary>A genuine question the set has no answer for (delivery, stock, how to order).</summary>
    General,

    /// <summary>A greeting on its own: welcoming anyone who arrives is an event, not a reply.</summary>
    Greeting,

    /// <summary>Could be a question and the vocabulary does not know it.</summary>
    Unknown,
}

public static partial class ClipReplyRouter
{
    #region cue vocabulary

    // Cues are matched on the normalized comment ("khuyen mãi" -> "khuyen mai"); stems, not phrase lists,
    // because the host's commenters write the same ideas in hundreds of ways.
    private static readonly string[] PromoCues =
    {
        "khuyen mai", "giam gia", "uu dai", "voucher", "vocher", "ma giam", "freeship", "free ship",
        "mien phi van chuyen", "mien phi ship", "flash sale", "qua tang", "tang kem", "promo", "discount",
        "coupon", "free shipping", "free delivery", "any sale", "offer",

        // Malay / Indonesian.
        "promosi", "diskaun", "diskon", "baucar", "kupon", "penghantaran percuma", "pos percuma",
        "postage percuma", "free pos", "tawaran", "potongan harga", "harga istimewa", "kod diskaun",
        "ada sale",
    };

    /// <summary>
    /// These route to Promo as well, checked after the promotion cues.
    /// </summary>
    private static readonly string[] PriceCues =
    {
        "gia tien", "gia bao nhieu", "gia nhieu", "gia sao", "gia ca", "bao gia", "bao nhieu tien",
        "may tien", "het bao nhieu", "nhieu tien", "gia the nao", "gia la", "xin gia", "gia ntn",
        "how much", "price", "prices", "the cost", "cost",

        // Malay / Indonesian ("brp" is what Malaysian commenters actually type).
        "harga", "berapa ringgit", "berapa rm", "berapa sebungkus", "berapa satu", "berapa sepek",
        "berapa ni", "berapa tu", "brp", "berapa harga",
    };

    // A bare price word makes a comment of one or two words a price ask. These are matched as whole
    // tokens only.
    private static readonly string[] PriceWords = { "gia", "harga", "price", "brp", "berapa" };

    private static readonly string[] AiCues =
    {
        "nguoi that", "nguoi ao", "robot", "chatbot", "bot", "may doc", "tri tue nhan tao", "real person",
        "real human", "is this ai", "are you ai", "you ai", "are you real", "is she real", "fake",

        // Malay / Indonesian.
        "orang betul", "orang sebenar", "manusia", "orang ke", "real ke", "palsu", "betul ke orang",
        "guna ai", "live ai", "ai ke", "ai kah", "ai ya", "ke ai", "ni ai", "ini ai", "dia ai", "avatar",
    };

    // Whole-phrase cues: "hai" alone is not a greeting, and a comment that greets AND asks is a question.
    private static readonly string[] GreetingCues =
    {
        "chao shop", "chao em", "chao ca nha", "chao moi nguoi", "xin chao", "hello", "helo", "hi shop",
        "hai shop", "hey", "halo", "hai kak", "hi kak", "assalamualaikum", "salam", "selamat pagi",
        "selamat petang", "selamat malam", "selamat tengah hari", "good morning", "good evening",
    };

    // Chit-chat-only words: a short comment made of these alone is nothing-to-say.
    private static readonly string[] ChitChatOnly = { "ok", "oke", "okay", "haha", "hehe", "wow", "nice", "dep", "xinh", "cantik", "best", "mantap", "lol", "👍", "❤\uFE0F" };

    // Question cues the matcher leaves out, above all Malay / Indonesian question words. Each is matched
    // at the start of a word.
    private static readonly string[] QuestionCues =
    {
        "berapa", "harga", "bila", "macam mana", "camne", "camana", "boleh", "ada tak", "ada ke", "mana",
        "apa", "kenapa", "how much", "how many", "price", "when", "where", "what", "can i", "do you",
        "is it", "size", "ship", "pos", "cod", "order", "beli", "nak", "stok", "stock",
    };

    #endregion

    public static ClipReplyRoute Classify(string? comment)
    {
        var text = (comment ?? "").Trim();
        if (text.Length == 0)
        {
            return ClipReplyRoute.None;
        }

        // Padding with spaces lets every cue match as whole words, including the first and last
        // word.
        var normalized = $" {HostCommentMatcher.Normalize(text)} ";

        // The upper-case "AI" / "A.I" is checked on the comment as written: normalization lowercases, so
        // it could not be told from other text afterwards.
        if (UpperAiRegex().IsMatch(text) || AiCues.Any(c => normalized.Contains($" {c} ", StringComparison.Ordinal)))
        {
            // Checks run in a fixed precedence: AI, promotion, price, greeting, chit-chat. A
            // comment that both asks the price and calls the host fake goes to Ai.
            return ClipReplyRoute.Ai;
        }

        if (PromoCues.Any(c => normalized.Contains($" {c} ", StringComparison.Ordinal)))
        {
            return ClipReplyRoute.Promo;
        }

        // A price ask: a price cue anywhere, or a bare price word in a comment of one or two words.
        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Price asks are served by the Promo route.
        if (PriceCues.Any(c => normalized.Contains($" {c} ", StringComparison.Ordinal))
            || (tokens is { Length: > 0 and <= 2 } && tokens.Any(w => PriceWords.Contains(w))))
        {
            return ClipReplyRoute.Promo;
        }

        // The prefix test is not word-bounded, so a comment whose normalized text begins with a
        // cue, such as "heyy", also qualifies. Longer greetings and greetings that ask are left to
        // the later checks.
        if (GreetingCues.Any(c => normalized.Contains($" {c} ", StringComparison.Ordinal) || normalized.Trim().StartsWith(c, StringComparison.Ordinal))
            && tokens.Length <= 5
            && !LooksLikeQuestion(text))
        {
            return ClipReplyRoute.Greeting;
        }

        // Nothing-to-say: a comment of at most two words, without a question mark, made only of
        // chit-chat words.
        if (tokens.Length <= 2 && !text.Contains('?'))
        {
            var tokensAll = tokens;
            // A comment that normalizes to no words says nothing.
            if (tokensAll.Length == 0 || tokensAll.All(w => ChitChatOnly.Contains(w)))
            {
                return ClipReplyRoute.None;
            }
        }

        // Only symbols or emoji, at any length.
        if (text.All(ch => !char.IsLetterOrDigit(ch)))
        {
            return ClipReplyRoute.None;
        }

        // Classify never returns General; that route only comes from the status API.
        return ClipReplyRoute.Unknown;
    }

    /// <summary>
    /// The matcher's rule plus the question cues it leaves out.
    /// </summary>
    public static bool LooksLikeQuestion(string? comment)
    {
        if (HostCommentMatcher.LooksLikeQuestion(comment))
        {
            return true;
        }

        var normalized = $" {HostCommentMatcher.Normalize(comment)} ";
        // Only a leading space is required, so a cue also matches longer words that start with it:
        // "pos" matches "postage".
        return QuestionCues.Any(c => normalized.Contains($" {c}", StringComparison.Ordinal));
    }

    /// <summary>The reply group a route is served by; none for routes that get no reply clip.</summary>
    public static ClipReplyGroup? GroupOf(ClipReplyRoute route) =>
        route switch
        {
            ClipReplyRoute.Promo => ClipReplyGroup.Promo,
            ClipReplyRoute.Ai => ClipReplyGroup.Ai,
            ClipReplyRoute.General => ClipReplyGroup.General,
            _ => null,
        };

    /// <summary>
    /// The status API's route words; anything it does not recognize is <see cref="ClipReplyRoute.None"/>.
    /// </summary>
    public static ClipReplyRoute FromApi(string? route)
    {
        // Case and surrounding spaces are ignored. "unknown" has no route word and maps to None.
        return (route ?? "").Trim().ToLowerInvariant() switch
        {
            "promo" => ClipReplyRoute.Promo,
            "ai" => ClipReplyRoute.Ai,
            "general" => ClipReplyRoute.General,
            "greeting" => ClipReplyRoute.Greeting,
            _ => ClipReplyRoute.None,
        };
    }

    /// <summary>
    /// Only upper-case AI, optionally dotted, standing apart from other Latin letters: "AI?" and
    /// "A.I" match, "SAID" does not.
    /// </summary>
    [GeneratedRegex(@"(^|[^A-Za-z])A\.?I([^A-Za-z]|$)")]
    private static partial Regex UpperAiRegex();
}
