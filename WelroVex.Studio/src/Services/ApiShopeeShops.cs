namespace WelroVex.Studio.Services;

/// <summary>
/// Wire shapes of the Shopee read paths. Mirror <c>StudioShopeeShopDto</c> /
/// <c>StudioShopeeShopsResponseDto</c> / <c>StudioShopeeProductSyncResponseDto</c>
/// in the backend (PascalCase, default System.Text.Json).
/// </summary>
public sealed record ApiShopeeShop(
    Guid Id,
    long ShopId,
    string? ShopName,
    string? Region,
    string Status,
    DateTimeOffset? AuthExpiresAt,
    DateTimeOffset? ProductsSyncedAt,
    bool LivestreamReady);

/// <summary>
/// System.Text.Json binds through this constructor; keep parameter names matching the backend
/// properties.
/// </summary>
public sealed record ApiShopeeShops(
    bool Configured,
    IReadOnlyList<ApiShopeeShop> Shops);

/// <summary>
/// Counts and SyncedAt are non-nullable, so a missing field deserializes as zero or
/// default(DateTimeOffset).
/// </summary>
public sealed record ApiShopeeProductSyncResult(
    int Fetched,
    int Created,
    int Updated,
    int Linked,
    int Skipped,
    DateTimeOffset SyncedAt,
    string? Warning);
