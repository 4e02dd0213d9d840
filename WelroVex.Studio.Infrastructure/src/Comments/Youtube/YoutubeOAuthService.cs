using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelroVex.Studio.Domain.Comments.Youtube;

namespace WelroVex.Studio.Infrastructure.Comments.Youtube;

/// <summary>
/// Google OAuth 2.0 for a desktop program: consent in the browser, the code comes back to a
/// loopback listener on the redirect URI (PKCE), tokens are kept by the auth store. Without a
/// handed-in config the client id and secret come from WELROVEX_YT_CLIENT_ID and
/// WELROVEX_YT_CLIENT_SECRET.
/// </summary>
public sealed class YoutubeOAuthService
{
    /// <summary>Covers reading and posting live chat.</summary>
    private const string ChatWriteScope = "https://www.googleapis.com/auth/youtube.force-ssl";

    private readonly IYoutubeAuthStore _store;
    private readonly YoutubeOAuthClientConfig _config;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public YoutubeOAuthService(IYoutubeAuthStore store, YoutubeOAuthClientConfig? config = null, HttpClient? http = null)
    {
        _store = store;
        _config = config ?? new YoutubeOAuthClientConfig(
            Environment.GetEnvironmentVariable("WELROVEX_YT_CLIENT_ID") ?? "",
            Environment.GetEnvironmentVariable("WELROVEX_YT_CLIENT_SECRET") ?? "");
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public Uri AuthorizationEndpoint { get; init; } = new("https://accounts.google.com/o/oauth2/v2/auth");

    public Uri TokenEndpoint { get; init; } = new("https://oauth2.googleapis.com/token");

    /// <summary>Shows the consent page; the default browser unless replaced.</summary>
    public Action<string> OpenBrowser { get; init; } =
        url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>The full youtube scope also allows posting.</summary>
    public static bool TokenHasChatWriteScope(string? scope) =>
        !string.IsNullOrWhiteSpace(scope) &&
        scope.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Any(s => s is ChatWriteScope or "https://www.googleapis.com/auth/youtube");

    /// <summary>
    /// Waits on the redirect until Google sends this sign-in back or the token is cancelled.
    /// </summary>
    public async Task AuthorizeInteractiveAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_config.ClientId))
        {
            throw new InvalidOperationException("Chưa cấu hình OAuth client Google (WELROVEX_YT_CLIENT_ID).");
        }

        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        using var listener = new HttpListener();
        listener.Prefixes.Add(_config.RedirectUri);
        listener.Start();

        OpenBrowser(AuthorizationEndpoint + "?" + string.Join("&", new Dictionary<string, string>
        {
            ["client_id"] = _config.ClientId,
            ["redirect_uri"] = _config.RedirectUri,
            ["response_type"] = "code",
            ["scope"] = ChatWriteScope,
            // offline + consent make Google hand out a refresh token every time.
            ["access_type"] = "offline",
            ["prompt"] = "consent",
            ["state"] = state,
            ["code_challenge"] = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),
            ["code_challenge_method"] = "S256",
        }.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}")));

        string? code = null;
        while (code is null)
        {
            var context = await listener.GetContextAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            var query = context.Request.QueryString;
            // A request without this sign-in's state (an old tab, a stray hit) is turned away.
            if (query["state"] != state)
            {
                await RespondAsync(context, 400, "Yêu cầu không thuộc lần đăng nhập này.").ConfigureAwait(false);
                continue;
            }

            if (!string.IsNullOrEmpty(query["error"]) || string.IsNullOrEmpty(query["code"]))
            {
                await RespondAsync(context, 400, "Đăng nhập Google không thành công — quay lại WelroVex Studio.").ConfigureAwait(false);
                throw new InvalidOperationException($"Google không cấp quyền: {query["error"] ?? "no code"}");
            }

            code = query["code"];
            await RespondAsync(context, 200, "Đã liên kết YouTube — quay lại WelroVex Studio.").ConfigureAwait(false);
        }

        var json = await PostTokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["code_verifier"] = verifier,
            ["redirect_uri"] = _config.RedirectUri,
            ["client_id"] = _config.ClientId,
            ["client_secret"] = _config.ClientSecret,
        }, cancellationToken).ConfigureAwait(false);
        _store.SaveTokens(ToTokens(json, _store.TryLoadTokens()?.RefreshToken ?? "", null));
    }

    /// <summary>
    /// Returns the stored access token while it has more than a minute left, else refreshes it.
    /// No link, or a refresh Google refuses, throws YoutubeReauthRequiredException.
    /// </summary>
    public async Task<string> GetValidAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var tokens = _store.TryLoadTokens()
                ?? throw new YoutubeReauthRequiredException("YouTube: chưa liên kết tài khoản Google.");
            if (!string.IsNullOrEmpty(tokens.AccessToken) && tokens.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
            {
                return tokens.AccessToken;
            }

            if (string.IsNullOrEmpty(tokens.RefreshToken))
            {
                throw new YoutubeReauthRequiredException("YouTube: phiên Google đã hết hạn.");
            }

            var json = await PostTokenAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = tokens.RefreshToken,
                ["client_id"] = _config.ClientId,
                ["client_secret"] = _config.ClientSecret,
            }, cancellationToken).ConfigureAwait(false);
            var fresh = ToTokens(json, tokens.RefreshToken, tokens.Scope);
            _store.SaveTokens(fresh);
            return fresh.AccessToken;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private async Task<JsonNode> PostTokenAsync(Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(form);
        using var resp = await _http.PostAsync(TokenEndpoint, content, cancellationToken).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonNode? json = null;
        try { json = JsonNode.Parse(body); } catch (JsonException) { }

        if (resp.IsSuccessStatusCode && json?["access_token"] is not null)
        {
            return json;
        }

        var error = json?["error"]?.ToString();
        // invalid_grant: the refresh token was revoked or has expired; only a new sign-in helps.
        if (error == "invalid_grant")
        {
            throw new YoutubeReauthRequiredException("YouTube: liên kết Google đã hết hạn hoặc bị thu hồi.");
        }

        throw new InvalidOperationException($"Google token: {error ?? $"HTTP {(int)resp.StatusCode}"}");
    }

    /// <summary>Google leaves out refresh_token and scope on a refresh; the kept ones stay.</summary>
    private static YoutubeOAuthTokens ToTokens(JsonNode json, string refreshToken, string? scope) => new(
        json["access_token"]!.ToString(),
        json["refresh_token"]?.ToString() ?? refreshToken,
        DateTimeOffset.UtcNow.AddSeconds(json["expires_in"]?.GetValue<int>() ?? 3600),
        json["scope"]?.ToString() ?? scope);

    private static async Task RespondAsync(HttpListenerContext context, int status, string text)
    {
        var bytes = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><p>{WebUtility.HtmlEncode(text)}</p>");
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        context.Response.Close();
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
