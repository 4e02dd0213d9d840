/*
 * Immutable positional records for live-session data; Shopee streams and comment lists are built
 * by nesting the session and comment records.
 */
namespace WelroVex.Studio.Services;

/// <summary>
/// Shopee live session.
/// </summary>
public sealed record ApiShopeeLiveSession(
    Guid Id,
    Guid ShopeeShopId,
    long SessionId,
    string Title,
    bool IsTest,
    string Status,
    string ShareUrl,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt);

/// <summary>
/// Pairs a Shopee session with its push URL and key and its play URL.
/// </summary>
public sealed record ApiShopeeLiveStream(
    ApiShopeeLiveSession Session,
    string PushUrl,
    string PushKey,
    string PlayUrl);

public sealed record ApiShopeeComment(
    long CommentId,
    string Content,
    DateTimeOffset Timestamp,
    long UserId,
    string Username);

/// <summary>
/// Items is exposed only as a read-only list, with an integer NextOffset carried beside it.
/// </summary>
public sealed record ApiShopeeComments(
    IReadOnlyList<ApiShopeeComment> Items,
    int NextOffset);

/// <summary>
/// Live product reference, identified by `(shopId, itemId)`.
/// </summary>
public sealed record ApiShopeeLiveItemRef(long ShopId, long ItemId);

/// <summary>
/// Unlike the Shopee session, the live video id is a string, and there are no timestamps or test
/// flag.
/// </summary>
public sealed record ApiFacebookLiveSession(
    Guid Id,
    Guid FacebookPageId,
    string LiveVideoId,
    string Title,
    string Status,
    string PermalinkUrl);
