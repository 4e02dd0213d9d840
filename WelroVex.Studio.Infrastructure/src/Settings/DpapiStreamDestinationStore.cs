/*
 * Stores one streaming destination per platform (server URL, DPAPI-protected stream key and
 * bitrate) in a single JSON map keyed by a lowercase platform name, along with the platform saved
 * last. Load and Save both go through LoadMap. LoadMap reads stream-destinations.json, or migrates
 * the older single-destination stream-destination.json into the YouTube slot and writes the new
 * file when the new one is missing or has no Platforms map. Save reads, modifies and rewrites the
 * whole map, so entries for other platforms survive. Reads swallow errors and fall back to
 * defaults; writes do not.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelroVex.Studio.Domain.Settings;

namespace WelroVex.Studio.Infrastructure.Settings;

/// <summary>
/// เก็บ Stream Key ต่อ "แพลตฟอร์ม" (YouTube Live / TikTok Live) — key เปลือย 1 ค่าไม่พอ
/// เพราะสลับ YouTube↔TikTok ในหน้าปลายทางแล้ว key ของเดิมหาย
/// ใช้ DPAPI (CurrentUser) ไม่ log plaintext key
/// </summary>
public sealed class DpapiStreamDestinationStore : IStreamDestinationStore
{
    private readonly string _filePath;
    private readonly string _legacyFilePath;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Only the new file path can be overridden. The legacy path always stays in the default
    /// AppData folder, so a custom path can still pick up a legacy file there.
    /// </summary>
    public DpapiStreamDestinationStore(string? filePath = null)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WelroVex",
            "studio");
        Directory.CreateDirectory(dir);
        _legacyFilePath = Path.Combine(dir, "stream-destination.json");
        _filePath = string.IsNullOrWhiteSpace(filePath)
            ? Path.Combine(dir, "stream-destinations.json")
            : filePath;
    }

    public StreamDestinationSettings Load(StreamPlatform platform)
    {
        try
        {
            var store = LoadMap();
            var key = PlatformKey(platform);
            // The null check covers a JSON entry that is present but null.
            if (store.Platforms.TryGetValue(key, out var dto) && dto is not null)
            {
                var streamKey = Unprotect(dto.StreamKeyProtected);
                // A missing, zero or negative bitrate becomes 2500 kbps. For example, a saved 0
                // loads as 2500, while a saved 4000 is kept.
                var bitrate = dto.BitrateKbps is > 0 ? dto.BitrateKbps.Value : 2500;
                return new StreamDestinationSettings(
                    string.IsNullOrWhiteSpace(dto.ServerUrl)
                        ? StreamDestinationSettings.DefaultServerUrl(platform)
                        : dto.ServerUrl,
                    streamKey,
                    bitrate);
            }
        }
        catch
        {
            // ignore, fallback defaults
        }

        // Reached when the platform has no entry or when anything above throws. The stream key is
        // empty, so callers see an unconfigured destination.
        return new StreamDestinationSettings(StreamDestinationSettings.DefaultServerUrl(platform), string.Empty, 2500);
    }

    public void Save(StreamPlatform platform, StreamDestinationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var store = LoadMap();
        var key = PlatformKey(platform);
        // Replaces the platform's whole entry, encrypting the key again on each save. An empty key
        // is stored as an empty string.
        store.Platforms[key] = new PlatformDto
        {
            ServerUrl = settings.ServerUrl,
            StreamKeyProtected = Protect(settings.StreamKey),
            BitrateKbps = settings.BitrateKbps
        };
        // LastPlatform follows the most recent Save, not the most recent Load.
        store.LastPlatform = key;

        // LoadMap returns an empty store when the existing file cannot be read, so in that case
        // this write leaves a file holding only this platform.
        File.WriteAllText(_filePath, JsonSerializer.Serialize(store, JsonOptions));
    }

    /// <summary>โหลดไฟล์ใหม่; ย้าย key เดิม (YouTube) จาก stream-destination.json ถ้ามี.</summary>
    private StoreDto LoadMap()
    {
        try
        {
            StoreDto? store = null;

            if (File.Exists(_filePath))
            {
                store = JsonSerializer.Deserialize<StoreDto>(File.ReadAllText(_filePath));
                // A file that parses but has no Platforms map, for example the JSON literal null,
                // is treated like a missing file, and migration is tried.
                if (store?.Platforms is not null)
                {
                    return store;
                }
            }

            // V-002: ย้าย key เดิม (เก็บใน StreamDestinationSettings แบบ single-key) → YouTube
            if (File.Exists(_legacyFilePath))
            {
                // The legacy file has the same shape as one platform entry, so it deserializes
                // directly into PlatformDto.
                var legacy = JsonSerializer.Deserialize<PlatformDto>(File.ReadAllText(_legacyFilePath));
                if (legacy is not null)
                {
                    store = new StoreDto();
                    store.Platforms[PlatformKey(StreamPlatform.Youtube)] = legacy;
                    store.LastPlatform = PlatformKey(StreamPlatform.Youtube);
                    // Writing the new file here makes migration happen once. Later calls find
                    // Platforms in the new file and return early.
                    File.WriteAllText(_filePath, JsonSerializer.Serialize(store, JsonOptions));
                    return store;
                }
            }
        }
        catch
        {
            // ignore
        }

        // Also returned when neither file exists.
        return new StoreDto();
    }

    /// <summary>
    /// Enum values not listed map to "youtube" and share YouTube's entry.
    /// </summary>
    private static string PlatformKey(StreamPlatform platform) => platform switch
    {
        StreamPlatform.Youtube => "youtube",
        StreamPlatform.TikTok => "tiktok",
        StreamPlatform.Shopee => "shopee",
        StreamPlatform.Facebook => "facebook",
        _ => "youtube"
    };

    public StreamPlatform LoadLastPlatform()
    {
        try
        {
            var store = LoadMap();
            // Trimming and lower-casing let a hand-edited value such as " TikTok " still match.
            // Null or unknown names fall back to YouTube.
            return store.LastPlatform?.Trim().ToLowerInvariant() switch
            {
                "tiktok" => StreamPlatform.TikTok,
                "shopee" => StreamPlatform.Shopee,
                "facebook" => StreamPlatform.Facebook,
                _ => StreamPlatform.Youtube
            };
        }
        catch
        {
            return StreamPlatform.Youtube;
        }
    }

    private static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(plain);
        var cipher = ProtectedData.Protect(bytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipher);
    }

    /// <summary>
    /// Unreadable ciphertext yields an empty key instead of throwing.
    /// </summary>
    private static string Unprotect(string? protectedB64)
    {
        if (string.IsNullOrWhiteSpace(protectedB64))
        {
            return string.Empty;
        }

        try
        {
            var cipher = Convert.FromBase64String(protectedB64);
            var plain = ProtectedData.Unprotect(cipher, optionalEntropy: null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return string.Empty;
        }
    }

    private sealed class StoreDto
    {
        public Dictionary<string, PlatformDto> Platforms { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>แพลตฟอร์มที่ใช้ล่าสุด.</summary>
        public string? LastPlatform { get; set; }
    }

    private sealed class PlatformDto
    {
        public string? ServerUrl { get; set; }
        public string? StreamKeyProtected { get; set; }
        public int? BitrateKbps { get; set; }
    }
}
