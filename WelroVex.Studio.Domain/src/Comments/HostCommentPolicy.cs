/*
 * Decides which comments must go to a person. Fixed human-only terms plus the session's forbidden
 * topics are matched as case-insensitive substrings, with blank entries skipped. Only intents in a
 * fixed list may be answered automatically.
 */
namespace WelroVex.Studio.Domain.Comments;

public static class HostCommentPolicy
{
    public const string MissingInformationReply = "Shop chưa nạp thông tin này — inbox để được hỗ trợ giúp mình nhé.";

    private static readonly HashSet<string> AutoIntentAllowlist = new(StringComparer.OrdinalIgnoreCase)
    {
        "price", "shipping", "return_policy", "size", "color",
        "stock", "voucher", "payment", "greeting", "cta_how_to_buy"
    };

    private static readonly string[] HumanOnlyTerms =
    [
        "mặc cả", "bớt", "giảm thêm", "chốt giá", "khiếu nại", "đơn cũ",
        "số điện thoại", "địa chỉ", "căn cước", "khỏi bệnh", "chữa bệnh"
    ];

    public static bool IsAllowlisted(string intent) => AutoIntentAllowlist.Contains(intent);

    /// <summary>
    /// Any match wins, whatever the comment's intent.
    /// </summary>
    public static bool RequiresHuman(string message, SessionKnowledge knowledge)
    {
        return HumanOnlyTerms.Concat(knowledge.SafeForbiddenTopics)
            .Any(term => !string.IsNullOrWhiteSpace(term)
                && message.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
