/*
 * Drafts a reply to a shopper's comment using local keyword rules. Classify lowercases the message
 * and takes the first keyword group with a term that appears as a substring. Suggest turns the
 * intent and the product fields into a sentence, checks it with PolicyChecker, and adjusts the
 * confidence. Every draft it returns disallows auto replies, and the orchestrator decides the
 * final status.
 */
namespace WelroVex.Studio.Domain.Comments;

public static class CommentResponder
{
    public const string Fallback = "Mình chưa có thông tin chắc chắn về phần này nên không muốn trả lời sai. Chị inbox shop để được tư vấn chính xác nhé.";
    public const string Provider = "studio-local-rules";
    /// <summary>
    /// Groups are checked top to bottom. 'mắc quá' hits objection_expensive before price, and a
    /// message with 'giảm giá' matches price, because it contains 'giá' and price comes before
    /// voucher.
    /// </summary>
    private static readonly (string Key, string[] Terms)[] IntentKeywords =
    [
        ("spam_or_abuse", ["đm", "vcl", "đồ ngu", "chửi"]),
        ("greeting", ["xin chào", "hello", "hi shop", "chào shop"]),
        ("objection_expensive", ["đắt", "mắc quá", "đắt quá"]),
        ("price", ["giá", "bao nhiêu", "price"]),
        ("voucher", ["voucher", "mã giảm", "giảm giá"]),
        ("shipping", ["ship", "giao", "freeship", "bao lâu"]),
        ("return_policy", ["đổi", "trả", "return"]),
        ("size", ["size", "cỡ"]),
        ("color", ["màu"]),
        ("stock", ["còn hàng", "hết hàng", "còn không"]),
        ("payment", ["thanh toán", "cod", "chuyển khoản"])
    ];

    public static (string Intent, double Confidence) Classify(string? message)
    {
        // Blank input scores 0.2 and an unmatched message scores 0.38, both below a keyword match
        // (0.74) or an abuse match (0.92).
        if (string.IsNullOrWhiteSpace(message))
        {
            return ("out_of_scope", 0.2);
        }

        var text = message.Trim().ToLowerInvariant();
        foreach (var group in IntentKeywords)
        {
            if (group.Terms.Any(keyword => text.Contains(keyword, StringComparison.Ordinal)))
            {
                return (group.Key, group.Key == "spam_or_abuse" ? 0.92 : 0.74);
            }
        }

        return ("out_of_scope", 0.38);
    }

    public static CommentReplyDraft Suggest(string? message, ProductKnowledge? product)
    {
        var (intent, confidence) = Classify(message);
        // Abusive comments skip reply building; the policy check on an empty reply still returns
        // blocked through its abuse test on the comment text.
        if (intent == "spam_or_abuse")
        {
            return new CommentReplyDraft(
                intent,
                confidence,
                "Shop không trả lời comment thiếu lịch sự.",
                Status: "blocked",
                NeedsApproval: false,
                AutoReplyAllowed: false,
                PolicyChecker.Check("", null, message),
                Provider);
        }

        var suggestion = BuildSuggestion(intent, product);
        var policy = PolicyChecker.Check(suggestion, product?.Category, message);

        // A blocked reply is swapped for the fallback, but the blocked policy result stays on the
        // draft.
        if (policy.IsBlocked)
        {
            suggestion = Fallback;
        }

        // For example, a price match at 0.74 with a product and a real sentence rises to 0.82, and
        // a warning caps it at 0.70. The fallback or a null product leaves it unchanged.
        if (policy.IsWarning)
        {
            confidence = Math.Min(confidence, 0.70);
        }
        else if (product is not null && !string.Equals(suggestion, Fallback, StringComparison.Ordinal))
        {
            confidence = Math.Min(0.93, confidence + 0.08);
        }

        return new CommentReplyDraft(
            intent,
            Math.Round(confidence, 2),
            suggestion,
            Status: "needs-approval",
            NeedsApproval: true,
            AutoReplyAllowed: false,
            policy,
            Provider);
    }

    /// <summary>
    /// Each case fires only when the product field it reads is non-blank, so product! is never
    /// reached with a null product. Payment needs no data and always answers, and any other intent
    /// gets the fallback.
    /// </summary>
    private static string BuildSuggestion(string intent, ProductKnowledge? product)
    {
        string? suggestion =
            intent switch
            {
                "price" when Has(product?.PriceLabel) =>
                    $"{product!.Name} đang {product.PriceLabel}{(Has(product.Promotion) ? $", {product.Promotion}" : "")} nha chị.",

                "voucher" when Has(product?.Promotion) =>
                    $"{product!.Promotion}. Chị lấy mã trên màn hình rồi thanh toán giúp shop nha.",

                "shipping" when Has(product?.ShippingInfo) =>
                    $"{product!.ShippingInfo} Đơn đủ điều kiện shop hỗ trợ freeship.",

                "return_policy" when Has(product?.AfterSalesPolicy) =>
                    product!.AfterSalesPolicy,

                "color" or "stock" or "size" when Has(product?.Variants) =>
                    $"{product!.Name} còn {product.Variants}. Chị chốt đúng phân loại trong phiên.",

                "payment" => "Thanh toán COD hoặc chuyển khoản đều được, shop xác nhận đơn ngay trong phiên.",

                "objection_expensive" when Has(product?.PriceLabel) =>
                    $"{product!.Name} đang {product.PriceLabel}. Chị cân nhắc chốt trong live nha.",

                "greeting" when Has(product?.Name) =>
                    $"Chào chị, shop đang live {product!.Name}, hỏi giá/ship/đổi trả cứ comment nha.",

                _ => null
            };

        return string.IsNullOrWhiteSpace(suggestion) ? Fallback : suggestion;
    }

    private static bool Has(string? value) => !string.IsNullOrWhiteSpace(value);
}
