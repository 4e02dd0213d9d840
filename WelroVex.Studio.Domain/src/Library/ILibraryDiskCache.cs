namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Disk cache for catalog assets that are referenced remotely but not the actively-used set.
/// Keyed by the asset id so the same asset always resolves to the same cached file
/// regardless of which clip references it.
/// </summary>
public interface ILibraryDiskCache
{
    /// <summary>Absolute, normalized cache root.</summary>
    string CacheRoot { get; }

    /// <summary>Synchronous "is the asset on disk?" probe. Returns the absolute path, or
    /// <c>null</c> when the cache doesn't have that asset.</summary>
    string TryGetPath(string assetId, string sha256);

    /// <summary>Evicts cached files for an asset (any extension, any partial download). No-op if absent.</summary>
    void EvictAsset(string assetId);

    /// <summary>
    /// Copies a local file into the cache (when it isn't already present) and returns the cached path.
    /// </summary>
    Task<string> PutFromFileAsync(
        string assetId, string sha256, string sourcePath, CancellationToken ct = default);

    /// <summary>
    /// Returns the cached path for <paramref name="assetId"/>/<paramref name="sha256"/>,
    /// downloading it via <paramref name="downloadToPath"/> first when not present. The downloader
    /// callback receives the destination path and may use any client.
    /// </summary>
    /// <param name="preferredExtension">
    /// Optional file extension (e.g. <c>".mp4"</c>, <c>".png"</c>) used for the cached file's suffix.
    /// </param>
    Task<string> EnsureDownloadedAsync(
        string assetId,
        string sha256,
        long byteSize,
        Func<string, CancellationToken, Task> downloadToPath,
        CancellationToken ct = default,
        string? preferredExtension = null);

    /// <summary>
    /// Trims the cache toward <paramref name="maxBytes"/>. Returns the post-trim total.
    /// </summary>
    long TrimToBudget(long maxBytes);
}
