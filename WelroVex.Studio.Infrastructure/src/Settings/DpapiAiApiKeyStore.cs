/*
 * Persists API keys for each AI provider to a JSON file under the user's roaming AppData. Each key
 * is encrypted with Windows DPAPI in CurrentUser scope, which ties the ciphertext to the current
 * Windows user. Load reads the version-2 map of provider id to base64 ciphertext, and falls back
 * to the two older top-level fields when that map is absent or empty. Save writes both the map and
 * those fields. Protect and Unprotect convert between plaintext and base64 ciphertext, and both
 * turn blank input into an empty string.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelroVex.Studio.Domain.Settings;

namespace WelroVex.Studio.Infrastructure.Settings;

/// <summary>
/// AI API Key ต่อ provider (Gemini/ChatGPT/Claude …) — DPAPI CurrentUser.
/// ไม่ SQLite; ไม่ log plaintext.
/// </summary>
public sealed class DpapiAiApiKeyStore : IAiApiKeyStore
{
    private readonly string _filePath;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// A non-blank filePath replaces the default ai-api-keys.json location, but the AppData folder
    /// is created either way.
    /// </summary>
    public DpapiAiApiKeyStore(string? filePath = null)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WelroVex",
            "studio");
        Directory.CreateDirectory(dir);
        _filePath = string.IsNullOrWhiteSpace(filePath)
            ? Path.Combine(dir, "ai-api-keys.json")
            : filePath;
    }

    public AiApiKeys Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return AiApiKeys.Empty;
            }

            var json = File.ReadAllText(_filePath);
            var dto = JsonSerializer.Deserialize<Dto>(json);
            if (dto is null)
            {
                return AiApiKeys.Empty;
            }

            // Case-insensitive, so ids that differ only in case collapse to one entry; a later one
            // overwrites an earlier one.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (dto.KeysProtected is { Count: > 0 })
            {
                foreach (var (providerId, protectedB64) in dto.KeysProtected)
                {
                    // An entry that cannot be decrypted becomes an empty string rather than
                    // failing the whole load.
                    map[providerId] = Unprotect(protectedB64);
                }
            }
            else
            {
                // v1 migration: Gemini/ChatGPT top-level fields
                map["gemini"] = Unprotect(dto.GeminiApiKeyProtected);
                map["chatgpt"] = Unprotect(dto.ChatGptApiKeyProtected);
            }

            return new AiApiKeys(map);
        }
        catch
        {
            return AiApiKeys.Empty;
        }
    }

    public void Save(AiApiKeys keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var protectedKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Known provider ids are written even with no key set, because Protect turns a null or
        // empty key into an empty string.
        foreach (var id in AiProviderIds.All)
        {
            protectedKeys[id] = Protect(keys.Get(id));
        }

        // provider ที่ไม่อยู่ใน All — บันทึกเพิ่มด้วย
        foreach (var (providerId, plain) in keys.Keys)
        {
            if (!protectedKeys.ContainsKey(providerId))
            {
                protectedKeys[providerId] = Protect(plain);
            }
        }

        // Version is written as 2 but Load never reads it. Load picks the format only by whether
        // KeysProtected has entries.
        var dto = new Dto
        {
            Version = 2,
            KeysProtected = protectedKeys,
            // backward-compat v1 fields เพื่อให้ฉบับเก่าอ่านได้ (Gemini/ChatGPT)
            GeminiApiKeyProtected = Protect(keys.Get("gemini")),
            ChatGptApiKeyProtected = Protect(keys.Get("chatgpt"))
        };

        // Overwrites the whole file. Unlike Load, write failures propagate to the caller.
        File.WriteAllText(_filePath, JsonSerializer.Serialize(dto, JsonOptions));
    }

    internal static string Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain))
        {
            return "";
        }

        var bytes = Encoding.UTF8.GetBytes(plain);
        var cipher = ProtectedData.Protect(bytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipher);
    }

    /// <summary>
    /// Bad base64, or ciphertext that DPAPI cannot decrypt for this user, maps to an empty string.
    /// </summary>
    internal static string Unprotect(string? protectedB64)
    {
        if (string.IsNullOrWhiteSpace(protectedB64))
        {
            return "";
        }

        try
        {
            var cipher = Convert.FromBase64String(protectedB64);
            var plain = ProtectedData.Unprotect(cipher, optionalEntropy: null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return "";
        }
    }

    private sealed class Dto
    {
        public int Version { get; set; }
        public Dictionary<string, string>? KeysProtected { get; set; }
        public string? GeminiApiKeyProtected { get; set; }
        public string? ChatGptApiKeyProtected { get; set; }
    }
}
