using System.IO;
using System.Text.Json;
using WelroVex.Studio.Domain.Comments.Youtube;
using WelroVex.Studio.Infrastructure.Settings;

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

            var access = DpapiAiApiKeyStore.Unprotect(dto.AccessTokenProtected);
            var refresh = DpapiAiApiKeyStore.Unprotect(dto.RefreshTokenProtected);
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
            AccessTokenProtected = DpapiAiApiKeyStore.Protect(tokens.AccessToken),
            RefreshTokenProtected = DpapiAiApiKeyStore.Protect(tokens.RefreshToken),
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

    private sealed class Dto
    {
        public string? AccessTokenProtected { get; set; }
        public string? RefreshTokenProtected { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        public string? Scope { get; set; }
    }
}
