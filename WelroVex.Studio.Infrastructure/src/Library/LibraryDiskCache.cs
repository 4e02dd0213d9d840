/*
 * Caches library asset files in one folder, naming each from a lowercase hash and a file-name-safe
 * asset id. Lookups prefer an exact hash-and-id match, then any file whose name ends in _id before
 * an extension. Downloads go through a caller-supplied delegate into a .partial file that is
 * renamed only when complete, so lookups and trimming skip unfinished downloads. Hits update the
 * last access time, which TrimToBudget uses to delete the least recently used files first.
 */
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.Infrastructure.Library;

/// <summary>
/// Bộ nhớ đệm nội dung thư viện theo <c>{sha256}_{assetId}.{ext}</c> trong LocalAppData.
/// Ưu tiên tìm theo cả <c>assetId</c> lẫn <c>sha256</c>; fallback chỉ theo <c>assetId</c> để giữ tương thích với file cũ.
/// </summary>
public sealed class LibraryDiskCache : ILibraryDiskCache
{
    /// <summary>
    /// Taken only by EvictAsset and TrimToBudget, so the two cannot run at the same time; lookups
    /// and writes do not take it.
    /// </summary>
    private readonly object _gate = new();

    public LibraryDiskCache(string? root = null)
    {
        CacheRoot = string.IsNullOrWhiteSpace(root)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelroVex",
                "library-cache")
            : root;
        Directory.CreateDirectory(CacheRoot);
    }

    /// <inheritdoc />
    public string CacheRoot { get; }

    /// <inheritdoc />
    public string? TryGetPath(string assetId, string? sha256)
    {
        if (!Directory.Exists(CacheRoot) || string.IsNullOrWhiteSpace(assetId))
        {
            return null;
        }

        // 1) Khớp chính xác {sha256}_{assetId}.{ext}.
        if (!string.IsNullOrWhiteSpace(sha256) && !string.Equals(sha256, "nosha", StringComparison.OrdinalIgnoreCase))
        {
            // A hash of nosha is skipped because BuildPrefix uses that word for a missing hash;
            // such lookups rely on the id-only match below.
            var prefix = BuildPrefix(assetId, sha256);
            // Files ending in .partial are downloads still in progress and never count as hits.
            var exact = Directory.EnumerateFiles(CacheRoot, prefix + ".*")
                .FirstOrDefault(f => !f.EndsWith(".partial", StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
            {
                // Touching the access time marks the file as recently used for TrimToBudget; if
                // the touch fails, the hit is still returned.
                try { File.SetLastAccessTimeUtc(exact, DateTime.UtcNow); } catch { /* ignore */ }
                return exact;
            }
        }

        // 2) Fallback cũ: chỉ theo {assetId} (sha256 sai hoặc file rename thủ công).
        var safeId = string.Join("_", assetId.Split(Path.GetInvalidFileNameChars()));
        // The id is made file-name-safe the same way as in BuildPrefix, so a file written under
        // any hash, or under nosha, still matches.
        var fallback = Directory
            .EnumerateFiles(CacheRoot, "*_" + safeId + ".*")
            .FirstOrDefault(f => !f.EndsWith(".partial", StringComparison.OrdinalIgnoreCase));
        if (fallback is null)
        {
            return null;
        }

        try { File.SetLastAccessTimeUtc(fallback, DateTime.UtcNow); } catch { /* ignore */ }
        return fallback;
    }

    /// <inheritdoc />
    public void EvictAsset(string assetId)
    {
        if (!Directory.Exists(CacheRoot) || string.IsNullOrWhiteSpace(assetId))
        {
            return;
        }

        var safeId = string.Join("_", assetId.Split(Path.GetInvalidFileNameChars()));
        lock (_gate)
        {
            // Deletes every cached copy of the id, whatever its hash or extension.
            foreach (var f in Directory.EnumerateFiles(CacheRoot, "*_" + safeId + ".*"))
            {
                try { File.Delete(f); }
                catch
                {
                    // ignore — file có thể đang mở trong UI preview
                }
            }
        }
    }

    /// <inheritdoc />
    public async Task<string> PutFromFileAsync(string assetId, string? sha256, string sourcePath, CancellationToken ct = default)
    {
        var ext = Path.GetExtension(sourcePath);
        var dest = ResolvePath(assetId, sha256, ext);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // When source and destination are the same file, the copy is skipped, because File.Create
        // would truncate the file being read.
        if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
        {
            await using var src = File.OpenRead(sourcePath);
            await using var dst = File.Create(dest);
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);
        }

        return dest;
    }

    /// <inheritdoc />
    public async Task<string?> EnsureDownloadedAsync(
        string assetId,
        string? sha256,
        long byteSize,
        Func<string, CancellationToken, Task> downloadToPath,
        CancellationToken ct = default,
        string? preferredExtension = null)
    {
        var existing = TryGetPath(assetId, sha256);
        if (existing is not null)
        {
            try
            {
                // A byteSize of zero or less skips the size check. Otherwise a cached 900-byte
                // file for a 1000-byte asset, for example, is deleted and downloaded again.
                var sizeOk = byteSize <= 0 || new FileInfo(existing).Length == byteSize;
                var ext = string.IsNullOrWhiteSpace(preferredExtension)
                    ? null
                    : preferredExtension.StartsWith('.') ? preferredExtension : "." + preferredExtension;
                var extOk = ext is null || string.Equals(Path.GetExtension(existing), ext, StringComparison.OrdinalIgnoreCase);
                if (sizeOk && extOk)
                {
                    return existing;
                }

                try { File.Delete(existing); } catch { /* ignore */ }
            }
            catch
            {
                // Nếu kiểm tra kích thước fail (file bị khoá), thử download lại và overwrite sau
            }
        }

        var ext2 = string.IsNullOrWhiteSpace(preferredExtension) ? ".bin" : preferredExtension;
        if (!ext2.StartsWith('.')) ext2 = "." + ext2;

        var dest = ResolvePath(assetId, sha256, ext2);
        var tmp = dest + ".partial";
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        // The delegate writes to the .partial path; if it throws, the exception propagates and
        // dest is left untouched.
        await downloadToPath(tmp, ct).ConfigureAwait(false);

        // An existing dest, such as a cached copy that could not be checked above, is replaced by
        // the finished download.
        if (File.Exists(dest))
        {
            File.Delete(dest);
        }

        File.Move(tmp, dest);
        return dest;
    }

    /// <inheritdoc />
    public long TrimToBudget(long maxBytes)
    {
        // A budget below 1 byte is raised to 1, so trimming deletes files until at most 1 byte
        // remains.
        if (maxBytes < 1)
        {
            maxBytes = 1;
        }

        lock (_gate)
        {
            if (!Directory.Exists(CacheRoot))
            {
                return 0;
            }

            // Scans subfolders too, skips .partial files, and orders files from oldest access
            // first.
            var files = new DirectoryInfo(CacheRoot)
                .EnumerateFiles("*", SearchOption.AllDirectories)
                .Where(f => !f.Name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                .Select(f => (Info: f, LastAccess: SafeLastAccess(f)))
                .OrderBy(x => x.LastAccess)
                .ToList();

            long total = files.Sum(x => x.Info.Length);
            var freed = 0L;
            // Example: files of 5, 3 and 4 MB, oldest first, with an 8 MB budget give a total of
            // 12 MB. Deleting the 5 MB file leaves 7 MB, so the loop stops and returns 5 MB. A
            // file that fails to delete stays counted in the total.
            foreach (var item in files)
            {
                if (total <= maxBytes)
                {
                    break;
                }

                try
                {
                    var size = item.Info.Length;
                    item.Info.Delete();
                    total -= size;
                    freed += size;
                }
                catch
                {
                    // ignore
                }
            }

            return freed;
        }
    }

    private string ResolvePath(string assetId, string? sha256, string extension)
    {
        var ext = string.IsNullOrWhiteSpace(extension) ? ".bin" : extension;
        if (!ext.StartsWith('.')) ext = "." + ext;
        var prefix = BuildPrefix(assetId, sha256);
        return Path.Combine(CacheRoot, prefix + ext);
    }

    private static string BuildPrefix(string assetId, string? sha256)
    {
        // Each invalid file-name character becomes an underscore and a blank hash becomes nosha;
        // for example, id a/b with hash " ABC " gives abc_a_b.
        var safeId = string.Join("_", (assetId ?? "unknown").Split(Path.GetInvalidFileNameChars()));
        var safeSha = string.IsNullOrWhiteSpace(sha256)
            ? "nosha"
            : sha256.Trim().ToLowerInvariant();
        return safeSha + "_" + safeId;
    }

    private static DateTime SafeLastAccess(FileInfo f)
    {
        // Falls back to the last write time if the access time cannot be read.
        try { return f.LastAccessTimeUtc; } catch { return f.LastWriteTimeUtc; }
    }
}
