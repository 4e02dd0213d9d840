/*
 * Keeps a local media library of files copied into avatars and decor folders under a root, plus an
 * index.json listing them. Import validates a file, copies it under a new id, reloads the index,
 * appends the item and saves the whole list. Remove drops the entry, saves, then deletes the file.
 * Every change rewrites the index from what Load returns, so entries that Load filters out are not
 * written back. The constructor creates the root and both subfolders.
 */
using System.Text.Json;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.Infrastructure.Library;

public sealed class JsonLocalMediaLibraryStore : ILocalMediaLibraryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// The extension sets compare case-insensitively, so .MP4 and .mp4 both count as video.
    /// </summary>
    private static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".webm", ".mkv", ".m4v",
    };

    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif",
    };

    private readonly string _root;
    private readonly string _indexPath;

    public JsonLocalMediaLibraryStore(string? root = null)
    {
        // A null, empty or blank root falls back to WelroVex/studio/library under roaming app
        // data.
        _root = string.IsNullOrWhiteSpace(root)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WelroVex",
                "studio",
                "library")
            : root;

        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(Path.Combine(_root, "avatars"));
        Directory.CreateDirectory(Path.Combine(_root, "decor"));
        _indexPath = Path.Combine(_root, "index.json");
    }

    public string LibraryRoot => _root;

    public IReadOnlyList<MediaLibraryItem> Load() => Load(throwOnError: false);

    /// <summary>
    /// Keeps entries whose local file still exists or which have a cloud asset id, ordered by
    /// SortOrder and then by AddedUtc for ties.
    /// </summary>
    private IReadOnlyList<MediaLibraryItem> Load(bool throwOnError)
    {
        try
        {
            if (!File.Exists(_indexPath))
            {
                return Array.Empty<MediaLibraryItem>();
            }

            var json = File.ReadAllText(_indexPath);
            var items = JsonSerializer.Deserialize<List<MediaLibraryItem>>(json, JsonOptions) ?? new List<MediaLibraryItem>();
            return items
                .Where(i =>
                    (!string.IsNullOrWhiteSpace(i.LocalPath) && File.Exists(i.LocalPath))
                    || !string.IsNullOrWhiteSpace(i.CloudAssetId))
                .OrderBy(i => i.SortOrder)
                .ThenBy(i => i.AddedUtc)
                .ToList();
        }
        catch when (!throwOnError)
        {
            // Any read or parse failure gives an empty library unless the caller asks for the
            // error instead.
            return Array.Empty<MediaLibraryItem>();
        }
    }

    public void Save(IEnumerable<MediaLibraryItem> items)
    {
        var list = items.ToList();
        var json = JsonSerializer.Serialize(list, JsonOptions);
        File.WriteAllText(_indexPath, json);
    }

    public MediaLibraryItem Import(MediaRole role, string sourcePath, bool asBackground = false)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Media file not found", sourcePath);
        }

        var kind = DetectFileKind(sourcePath);
        // DetectFileKind has already thrown for extensions in neither set, so only known kinds
        // reach this check.
        if (role == MediaRole.Avatar && kind != MediaFileKind.Video)
        {
            throw new InvalidOperationException("Avatar playlist only accepts video files.");
        }

        // A decor WebM is detected as video but, once it is within the byte limit, is stored with
        // the image kind. The else branch therefore only limits GIFs, because WebM files are
        // handled here.
        if (role == MediaRole.Decor && AnimatedOverlayLimits.IsWebm(sourcePath))
        {
            if (!AnimatedOverlayLimits.WithinByteLimit(sourcePath, out var wErr))
            {
                throw new InvalidOperationException(wErr ?? "WebM sticker quá lớn.");
            }

            kind = MediaFileKind.Image;
        }
        else if (role == MediaRole.Decor && AnimatedOverlayLimits.IsGifOrWebm(sourcePath) &&
                 !AnimatedOverlayLimits.WithinByteLimit(sourcePath, out var gErr))
        {
            throw new InvalidOperationException(gErr ?? "GIF sticker quá lớn.");
        }

        var subfolder = role == MediaRole.Avatar ? "avatars" : "decor";
        var destDir = Path.Combine(_root, subfolder);
        Directory.CreateDirectory(destDir);

        var ext = Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(ext))
        {
            ext = ".bin";
        }

        // The id is a hex GUID without hyphens and also names the copied file, e.g. avatars/<32
        // hex chars>.mp4.
        var id = Guid.NewGuid().ToString("N");
        var destFile = Path.Combine(destDir, id + ext);
        File.Copy(sourcePath, destFile, overwrite: true);

        // Throws on a corrupt index instead of returning an empty list, so the save below cannot
        // replace the existing index with only the new item.
        var items = Load(throwOnError: true).ToList();
        // New items go last within their role: with three avatars already listed, a new avatar
        // gets SortOrder 3.
        var sortOrder = items.Count(i => i.Role == role);
        var item = new MediaLibraryItem
        {
            Id = id,
            Role = role,
            FileKind = kind,
            DisplayName = Path.GetFileNameWithoutExtension(sourcePath),
            LocalPath = destFile,
            AddedUtc = DateTime.UtcNow,
            SortOrder = sortOrder,
            Visible = true,
            IsBackground = role == MediaRole.Decor && asBackground,
            NormX = 0.68,
            NormY = 0.68,
            NormW = 0,
            NormH = 0,
            AspectRatio = 0,
        };

        // Only one decor item stays marked as background: the others are cleared, and the
        // background covers the full normalized frame from 0,0 with size 1 by 1.
        if (item.IsBackground)
        {
            foreach (var existing in items.Where(i => i.Role == MediaRole.Decor))
            {
                existing.IsBackground = false;
            }

            item.NormX = 0;
            item.NormY = 0;
            item.NormW = 1;
            item.NormH = 1;
        }

        items.Add(item);
        Save(items);
        return item;
    }

    public void Remove(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        // Uses the non-throwing Load, so an unreadable index leaves nothing to match and the call
        // returns without change.
        var items = Load().ToList();
        var item = items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return;
        }

        // The index is saved before the file is deleted; a failed delete leaves the file on disk
        // with no entry pointing to it.
        items.Remove(item);
        Save(items);

        try
        {
            if (!string.IsNullOrWhiteSpace(item.LocalPath) && File.Exists(item.LocalPath))
            {
                File.Delete(item.LocalPath);
            }
        }
        catch
        {
            // best-effort cleanup
        }
    }

    /// <summary>
    /// Throws for any extension outside both sets, including a path with no extension.
    /// </summary>
    public static MediaFileKind DetectFileKind(string path)
    {
        var ext = Path.GetExtension(path);
        if (VideoExt.Contains(ext))
        {
            return MediaFileKind.Video;
        }

        if (ImageExt.Contains(ext))
        {
            return MediaFileKind.Image;
        }

        throw new InvalidOperationException($"Unsupported media type: {ext}");
    }
}
