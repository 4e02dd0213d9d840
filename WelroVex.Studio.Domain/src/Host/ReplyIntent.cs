namespace WelroVex.Studio.Domain.Host;

/// What a buyer is actually asking, worked out without an LLM.
///
/// An exact, self-contained question gets its intent; anything vaguer goes to
/// the writer, which is the only thing that can tell "cho tôi xem giá"
/// (a request to see the product) from "giá bao nhiêu" (a request to be told).
///
/// Pure matching with no model behind it: given the same question it must give
/// the same intent every time.
public static class ReplyIntent
{
    public const string Price = "price";
    public const string Shipping = "shipping";
    public const string Stock = "stock";
    public const string Promo = "promo";

    /// A question, not a paragraph. Long messages drift ("size bao nhiêu mà có
    /// màu hồng không ạ shop") and are the writer's job.
    public const int MaxWords = 12;

    /// The intent, or null when the message is not unambiguously one question.
    ///
    /// Two different intents, or none, means the writer decides — a message
    /// that names both price and shipping wants both answers.
    public static string? Detect(string? message)
    {
        var normalized = HostCommentMatcher.Normalize(message);
        // A message that is empty after normalising has no intent.
        if (normalized.Length == 0)
        {
            return null;
        }

        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Exactly MaxWords tokens is still accepted.
        if (tokens.Length > MaxWords)
        {
            return null;
        }

        // The padding lets a phrase match at the very start or end of the message.
        var padded = " " + normalized + " ";
        var hit = Rules
            .Where(r => r.Words.Any(tokens.Contains) || r.Phrases.Any(p => padded.Contains(" " + p + " ")))
            .Select(r => r.Intent)
            .Distinct()
            .ToList();

        // Zero intents or several intents both give null.
        return hit.Count == 1 ? hit[0] : null;
    }

    /// What a buyer plausibly types for this intent, in the product's own terms.
    public static IReadOnlyList<string> SampleQuestions(string intent, string product) => intent switch
    {
        Price => [$"{product} giá bao nhiêu vậy shop", $"giá {product} sao shop ơi"],
        Shipping => [$"{product} có ship COD không shop, giao mấy ngày", $"phí ship {product} thế nào shop"],
        Stock => [$"{product} còn hàng không shop", $"shop ơi {product} còn không"],
        Promo => [$"{product} đang có khuyến mãi gì không shop", $"mua {product} có ưu đãi gì không shop"],
        _ => []
    };

    /// Every intent.
    public static readonly IReadOnlyList<string> Prewarm = [Price, Shipping, Stock, Promo];

    // Normalised — tokens are split on spaces, so a diacritised spelling would
    // silently never match. Phrases are matched with spaces on both sides:
    // lone words like "gia" or "bn" collide with substrings of other words.
    private static readonly (string Intent, string[] Words, string[] Phrases)[] Rules =
    [
        (Price, ["gia", "bn", "bnhieu", "bnh"],
            ["bao nhieu tien", "may tien", "nhieu tien", "bao nhieu vay", "bao nhieu a", "bao nhieu shop", "bao nhieu z"]),
        (Shipping, ["ship", "cod", "freeship", "giao"],
            ["van chuyen", "may ngay", "nhan hang", "phi ship"]),
        (Stock, [], ["con hang", "het hang", "con khong", "con ko", "con k", "con size", "con mau"]),
        (Promo, ["voucher", "sale", "km", "khuyenmai"],
            ["khuyen mai", "giam gia", "uu dai", "tang kem", "qua tang", "ma giam"])
    ];
}
