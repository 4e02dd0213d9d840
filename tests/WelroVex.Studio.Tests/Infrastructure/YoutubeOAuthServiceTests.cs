/*
 * Tests YoutubeOAuthService against a FakeHttpServer standing in for Google's token endpoint and a
 * MemoryAuthStore. The interactive test follows the PKCE authorization-code flow: the recorded
 * consent URL, then the code exchange, then the stored tokens. The refresh tests check
 * GetValidAccessTokenAsync on an expired token, when Google accepts the refresh token and when it
 * refuses it.
 */
using Xunit;
using WelroVex.Studio.Tests.App;
using System.Security.Cryptography;
using System.Text;
using WelroVex.Studio.Domain.Comments.Youtube;
using WelroVex.Studio.Infrastructure.Comments.Youtube;

namespace WelroVex.Studio.Tests.Infrastructure;

public sealed class YoutubeOAuthServiceTests
{
    [Fact]
    public async Task AuthorizeInteractive_ExchangesTheRedirectedCode_AndKeepsTheTokens()
    {
        using var google = new FakeHttpServer(_ => new FakeResponse(200,
            $"{{\"access_token\":\"at1\",\"expires_in\":3599,\"refresh_token\":\"rt1\",\"scope\":\"{FakeGoogle.ChatScope}\",\"token_type\":\"Bearer\"}}"));
        var store = new MemoryAuthStore();
        var consent = new List<string>();
        // Collects each consent URL the service opens; the test expects exactly one.
        var oauth = FakeGoogle.OAuth(store, google, consent);

        await oauth.AuthorizeInteractiveAsync().WaitAsync(TimeSpan.FromSeconds(10));

        var asked = System.Web.HttpUtility.ParseQueryString(new Uri(Assert.Single(consent)).Query);
        // Offline access asks Google for a refresh token, and S256 means the challenge is a
        // SHA-256 hash of the verifier.
        Assert.Equal(("client-1", "code", "offline", "S256"), (asked["client_id"], asked["response_type"], asked["access_type"], asked["code_challenge_method"]));
        var exchange = Assert.Single(google.Requests);
        // The code goes to /token in the form body with an empty query, and its redirect_uri must
        // equal the one in the consent URL.
        Assert.Equal(("/token", "", "authorization_code", "c1", asked["redirect_uri"]),
            (exchange.Path, exchange.Query, FakeGoogle.Form(exchange, "grant_type"), FakeGoogle.Form(exchange, "code"), FakeGoogle.Form(exchange, "redirect_uri")));
        // Recomputes the challenge from the posted verifier: SHA-256 of its ASCII bytes,
        // base64url-encoded without padding.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(FakeGoogle.Form(exchange, "code_verifier"))))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(asked["code_challenge"], challenge);
        Assert.Equal(("at1", "rt1"), (store.Tokens!.AccessToken, store.Tokens.RefreshToken));
        Assert.True(YoutubeOAuthService.TokenHasChatWriteScope(store.Tokens.Scope));

        // The fresh token comes back from the store without a second request to Google.
        Assert.Equal("at1", await oauth.GetValidAccessTokenAsync());
        Assert.Single(google.Requests);
    }

    [Fact]
    public async Task GetValidAccessToken_RefreshesAnExpiredToken_AndKeepsTheRefreshToken()
    {
        // The refresh response has neither refresh_token nor scope, so the service must keep the
        // stored ones.
        using var google = new FakeHttpServer(_ => new FakeResponse(200, "{\"access_token\":\"at2\",\"expires_in\":3599}"));
        var store = new MemoryAuthStore { Tokens = new YoutubeOAuthTokens("at1", "rt1", DateTimeOffset.UtcNow.AddSeconds(-5), FakeGoogle.ChatScope) };

        Assert.Equal("at2", await FakeGoogle.OAuth(store, google).GetValidAccessTokenAsync());

        var refresh = Assert.Single(google.Requests);
        Assert.Equal(("refresh_token", "rt1", "client-1"),
            (FakeGoogle.Form(refresh, "grant_type"), FakeGoogle.Form(refresh, "refresh_token"), FakeGoogle.Form(refresh, "client_id")));
        Assert.Equal(("at2", "rt1", FakeGoogle.ChatScope), (store.Tokens!.AccessToken, store.Tokens.RefreshToken, store.Tokens.Scope));
        // expires_in 3599 seconds puts expiry just under an hour ahead, so a 55-minute floor shows
        // it came from the response.
        Assert.True(store.Tokens.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(55));
    }

    [Fact]
    public async Task GetValidAccessToken_AsksForReauth_WhenGoogleRefusesTheRefreshToken()
    {
        using var google = new FakeHttpServer(_ => new FakeResponse(400, "{\"error\":\"invalid_grant\",\"error_description\":\"Token has been expired or revoked.\"}"));
        var store = new MemoryAuthStore { Tokens = new YoutubeOAuthTokens("at1", "rt1", DateTimeOffset.UtcNow.AddSeconds(-5)) };

        // invalid_grant on refresh becomes YoutubeReauthRequiredException, which tells callers to
        // sign in again.
        await Assert.ThrowsAsync<YoutubeReauthRequiredException>(() => FakeGoogle.OAuth(store, google).GetValidAccessTokenAsync());
    }

    /// <summary>
    /// Scopes are space-separated, so force-ssl counts even after openid; readonly and a null scope
    /// cannot post.
    /// </summary>
    [Theory]
    [InlineData("https://www.googleapis.com/auth/youtube.readonly", false)]
    [InlineData("openid https://www.googleapis.com/auth/youtube.force-ssl", true)]
    [InlineData("https://www.googleapis.com/auth/youtube", true)]
    [InlineData(null, false)]
    public void TokenHasChatWriteScope_OnlyForScopesThatMayPostChat(string? scope, bool canPost) =>
        Assert.Equal(canPost, YoutubeOAuthService.TokenHasChatWriteScope(scope));
}
