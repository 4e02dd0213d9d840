/*
 * Carries OAuth access and refresh tokens, their expiry, and optional scope.
 */
namespace WelroVex.Studio.Domain.Comments.Youtube;

public sealed record YoutubeOAuthTokens(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    string? Scope = null);
