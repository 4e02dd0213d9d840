/*
 * Keeps a local index of the server's sticker catalog under local app data, so the sticker list
 * can be read back without the server. Save keeps only sticker items, sorts them, stamps the fetch
 * time and writes catalog.json. Load reads that file back and returns null when it is missing or
 * unreadable. ResolveLocalPath maps each item to a file named by its Id, and IsLocalReady checks
 * that this file exists and has content.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace WelroVex.Studio.Services;

/// Local clone of sticker assets fetched from the server — lets
/// Choose Sticker work offline after one successful catalog load.
public sealed class SystemStickerCatalogStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static string RootDir =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "WelroVex", "sticker-cache");

    public static string IndexPath => Path.Combine(RootDir, "catalog.json");

    public sealed class IndexDocument
    {
        public DateTimeOffset FetchedUtc { get; set; }
        public List<WelroVex.Studio.Domain.Library.RemoteSystemCatalogMedia> Items { get; set; } = new();
    }

    public IndexDocument? Load()
    {
        try
        {
            if (!File.Exists(IndexPath)) return null;
            // A parse or read error goes to the catch and also yields null, so callers get one
            // signal for "no usable index".
            return JsonSerializer.Deserialize<IndexDocument>(File.ReadAllText(IndexPath), JsonOpts);
        }
        catch { return null; }
    }

    public void Save(IEnumerable<WelroVex.Studio.Domain.Library.RemoteSystemCatalogMedia> items)
    {
        Directory.CreateDirectory(RootDir);
        // Kind is matched to "sticker" ignoring case, then items are ordered by Category and then
        // Name, both case-insensitive, so the stored list is already grouped.
        var doc = new IndexDocument
        {
            FetchedUtc = DateTimeOffset.UtcNow,
            Items = items
                .Where(x => string.Equals(x.Kind, "sticker", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
        File.WriteAllText(IndexPath, JsonSerializer.Serialize(doc, JsonOpts));
    }

    public static string ResolveLocalPath(WelroVex.Studio.Domain.Library.RemoteSystemCatalogMedia item)
    {
        var ext = Path.GetExtension(item.FileName);
        // Example: FileName "Cat.PNG" gives "<Id>.png", and a FileName with no extension also
        // gives "<Id>.png".
        if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
        return Path.Combine(RootDir, item.Id + ext.ToLowerInvariant());
    }

    public static bool IsLocalReady(WelroVex.Studio.Domain.Library.RemoteSystemCatalogMedia item)
    {
        var path = ResolveLocalPath(item);
        // A file under 32 bytes counts as not ready, and any IO error reads as false rather than
        // throwing.
        try { return File.Exists(path) && new FileInfo(path).Length >= 32L; }
        catch { return false; }
    }
}
