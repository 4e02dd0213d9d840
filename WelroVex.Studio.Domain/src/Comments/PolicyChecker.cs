/*
 * Rates a reply before it is sent, and the first rule that matches decides. It checks for abuse in
 * the comment, then blocked claims in the reply, then warning terms or beauty-category terms, and
 * otherwise returns ok. Null texts count as empty, and all matching is case-insensitive substring
 * search.
 */
namespace WelroVex.Studio.Domain.Comments;

public static class PolicyChecker
{
    private static readonly string[] BlockedTerms =
    [
        "chữa bệnh", "trị bệnh", "khỏi hẳn", "khỏi bệnh", "100% hiệu quả",
        "không tác dụng phụ", "thải độc", "giảm cân ngay"
    ];

    private static readonly string[] WarningTerms =
    [
        "trị mụn", "trắng da tức thì", "cam kết khỏi", "giảm ngay"
    ];

    public static PolicyCheckResult Check(string replyText, string? category = null, string? commentText = null)
    {
        var text = replyText ?? string.Empty;
        var comment = commentText ?? string.Empty;
        var flags = new List<string>();

        // Abuse is tested on the comment, so it blocks even an empty reply.
        if (ContainsAny(comment, ["đm", "vcl", "đồ ngu", "chửi"]))
        {
            return new PolicyCheckResult("blocked", "Không trả lời comment thiếu lịch sự.", ["abuse"]);
        }

        if (ContainsAny(text, BlockedTerms))
        {
            return new PolicyCheckResult("blocked", "Claim nhạy cảm — đổi câu an toàn.", ["health-claim"]);
        }

        // 'trắng da' alone warns only when the category is Beauty, while 'trắng da tức thì' warns
        // in any category.
        if (ContainsAny(text, WarningTerms)
            || (string.Equals(category, "Beauty", StringComparison.OrdinalIgnoreCase)
                && ContainsAny(text, ["trị mụn", "trắng da"])))
        {
            flags.Add("sensitive-category");
            return new PolicyCheckResult("warning", "Operator nên duyệt trước khi gửi.", flags);
        }

        return new PolicyCheckResult("ok", "", flags);
    }

    private static bool ContainsAny(string haystack, IEnumerable<string> terms)
    {
        return terms.Any(term => haystack.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
