using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelroVex.Studio.Domain.Comments.Youtube;

namespace WelroVex.Studio.Infrastructure.Comments.Youtube;

/// <summary>
/// YouTube OAuth tokens in youtube-oauth.json; both tokens DPAPI CurrentUser, never logged.
/// </summary>
public sealed class DpapiYoutubeAuthStore : IYoutubeAuthStore
{
    private readonly string _filePath;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public DpapiYoutubeAuthStore(string? filePath = null)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WelroVex",
            "studio");
        Directory.CreateDirectory(dir);
        _filePath = string.IsNullOrWhiteSpace(filePath)
            ? Path.Combine(dir, "youtube-oauth.json")
            : filePath;
    }

    public bool HasRefreshToken => !string.IsNullOrEmpty(TryLoadTokens()?.RefreshToken);

    /// <summary>
    /// This never throws. A missing, unreadable or malformed file, or one whose tokens no longer
    /// decrypt, yields null.
    /// </summary>
    public YoutubeOAuthTokens? TryLoadTokens()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_filePath));
            if (dto is null)
            {
                return null;
            }

            var access = Unprotect(dto.AccessTokenProtected);
            var refresh = Unprotect(dto.RefreshTokenProtected);
            if (access.Length == 0 && refresh.Length == 0)
            {
                return null;
            }

            return new YoutubeOAuthTokens(access, refresh, dto.ExpiresAt, dto.Scope);
        }
        catch
        {
            return null;
        }
    }

    public void SaveTokens(YoutubeOAuthTokens tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        var dto = new Dto
        {
            AccessTokenProtected = Protect(tokens.AccessToken),
            RefreshTokenProtected = Protect(tokens.RefreshToken),
            ExpiresAt = tokens.ExpiresAt,
            Scope = tokens.Scope
        };
        File.WriteAllText(_filePath, JsonSerializer.Serialize(dto, JsonOptions));
    }

    public void ClearTokens()
    {
        if (File.Exists(_filePath))
        {
            File.Delete(_filePath);
        }
    }

    private static string Protect(string? plain)
    {
        // An empty token is stored as "" without encryption.
        if (string.IsNullOrEmpty(plain))
        {
            return "";
        }

        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), optionalEntropy: null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipher);
    }

    private static string Unprotect(string? protectedB64)
    {
        // Bad base64 or a failed decryption yields "", never an exception.
        if (string.IsNullOrWhiteSpace(protectedB64))
        {
            return "";
        }

        try
        {
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedB64), optionalEntropy: null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return "";
        }
    }

    private sealed class Dto
    {
        public string? AccessTokenProtected { get; set; }
        public string? RefreshTokenProtected { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        public string? Scope { get; set; }
    }
}
