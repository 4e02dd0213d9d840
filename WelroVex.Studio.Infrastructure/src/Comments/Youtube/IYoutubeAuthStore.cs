using WelroVex.Studio.Domain.Comments.Youtube;

namespace WelroVex.Studio.Infrastructure.Comments.Youtube;

/// <summary>Keeps the Google OAuth tokens of the linked YouTube account.</summary>
public interface IYoutubeAuthStore
{
    bool HasRefreshToken { get; }

    /// <summary>Null when nothing usable is stored.</summary>
    YoutubeOAuthTokens? TryLoadTokens();

    void SaveTokens(YoutubeOAuthTokens tokens);

    void ClearTokens();
}
