/*
 * Immutable result of a catalog-bank upload, giving the stored asset's identity, hash, size and
 * location.
 */
namespace WelroVex.Studio.Domain.Library;

public sealed record RemoteCatalogAsset(
    string Id,
    string Kind,
    string Sha256,
    long ByteSize,
    string ContentType,
    string StorageKey,
    long? DurationMs,
    string ContentPath);
