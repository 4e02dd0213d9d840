/*
 * Immutable records describe one stored workspace asset and the storage plan's quota figures.
 */
namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Pixel width, pixel height and duration may each be null.
/// </summary>
public sealed record RemoteLibraryAsset(
    string Id,
    string WorkspaceId,
    string Kind,
    string DisplayName,
    string ContentType,
    long ByteSize,
    string Sha256,
    string StorageKey,
    int? PixelWidth,
    int? PixelHeight,
    int? DurationMs,
    DateTimeOffset CreatedUtc);

/// <summary>
/// Remaining bytes and the warning flag are stored as given and are not derived from the other
/// fields.
/// </summary>
public sealed record RemoteLibraryStorageStatus(
    string Plan,
    long LimitBytes,
    long UsedBytes,
    long RemainingBytes,
    double SoftWarnPercent,
    bool Warning);
