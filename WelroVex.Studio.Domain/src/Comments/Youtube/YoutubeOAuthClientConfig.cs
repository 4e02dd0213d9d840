/*
 * Carries OAuth client credentials plus a redirect URI with a default.
 */
namespace WelroVex.Studio.Domain.Comments.Youtube;

public sealed record YoutubeOAuthClientConfig(
    string ClientId,
    string ClientSecret,
    string RedirectUri = "http://127.0.0.1:8732/oauth2redirect/");
