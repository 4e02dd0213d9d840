/*
 * Immutable records list the assets in a manifest, each with an id, SHA-256 hash, byte size and
 * content path, plus optional id lists.
 */
namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// When not given, Source defaults to "library".
/// </summary>
public sealed record RemoteHydrateAsset(
    string AssetId,
    string Sha256,
    long ByteSize,
    string ContentPath,
    string? ContentType = null,
    string? FileName = null,
    string Source = "library");

public sealed record RemoteHydrateManifest(
    IReadOnlyList<RemoteHydrateAsset> Assets,
    IReadOnlyList<string>? CatalogAssetIds = null,
    IReadOnlyList<string>? LibraryAssetIds = null);
