/*
 * Checks whether an API key is accepted by one of several AI providers by sending one small
 * authenticated GET and turning the outcome into an AiProbeResult of a success flag and a
 * user-facing message. ProbeAsync normalizes the provider id and dispatches to a per-provider
 * method, each using that provider's auth header style; non-2xx replies go to FailAsync, which
 * pulls readable text from the body through ExtractError and caps it with Truncate. Exceptions and
 * cancellation are caught in ProbeAsync, so callers get a result rather than an exception.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using WelroVex.Studio.Domain.Settings;

namespace WelroVex.Studio.Infrastructure.Settings;

/// <summary>Sends a minimal request to verify a provider API key.</summary>
public sealed class HttpAiProviderProbe : IAiProviderProbe
{
    /// <summary>
    /// Created once and shared by every probe, so its 12-second timeout and User-Agent apply to all
    /// requests; keys go on each request message, not on the shared default headers.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("WelroVexStudio/1.0");
        return c;
    }

    public async Task<AiProbeResult> ProbeAsync(string providerId, string apiKey, CancellationToken cancellationToken = default)
    {
        // A blank or whitespace-only key fails at once without any network call.
        if (string.IsNullOrWhiteSpace(apiKey))
            return new AiProbeResult(false, "Chưa nhập API key.");

        try
        {
            // The id is trimmed and lower-cased, so " Gemini " matches "gemini"; a null id yields
            // null, which falls to the unsupported-provider arm.
            return providerId?.Trim().ToLowerInvariant() switch
            {
                "gemini" => await ProbeGeminiAsync(apiKey, cancellationToken).ConfigureAwait(false),
                "chatgpt" => await ProbeOpenAiCompatibleAsync("https://api.openai.com/v1/models", apiKey, cancellationToken).ConfigureAwait(false),
                "grok" => await ProbeOpenAiCompatibleAsync("https://api.x.ai/v1/models", apiKey, cancellationToken).ConfigureAwait(false),
                "elevenlabs" => await ProbeElevenLabsAsync(apiKey, cancellationToken).ConfigureAwait(false),
                "vbee" => await ProbeVbeeAsync(apiKey, cancellationToken).ConfigureAwait(false),
                "stability" => await ProbeStabilityAsync(apiKey, cancellationToken).ConfigureAwait(false),
                "fal" => await ProbeFalAsync(apiKey, cancellationToken).ConfigureAwait(false),
                "runway" => await ProbeRunwayAsync(apiKey, cancellationToken).ConfigureAwait(false),
                "luma" => await ProbeLumaAsync(apiKey, cancellationToken).ConfigureAwait(false),
                "kling" => await ProbeKlingAsync(apiKey, cancellationToken).ConfigureAwait(false),
                _ => new AiProbeResult(false, "Nhà cung cấp chưa được hỗ trợ kiểm tra."),
            };
        }
        catch (OperationCanceledException)
        {
            // HttpClient reports its own timeout as a TaskCanceledException, which derives from
            // OperationCanceledException, so both the 12-second timeout and caller cancellation
            // end here with the timeout message.
            return new AiProbeResult(false, "Hết thời gian chờ.");
        }
        catch (Exception ex)
        {
            // Network, DNS or TLS errors and any other exception become a failed result carrying
            // the exception message cut to 180 characters.
            return new AiProbeResult(false, Truncate(ex.Message));
        }
    }

    private static async Task<AiProbeResult> ProbeGeminiAsync(string apiKey, CancellationToken ct)
    {
        // This provider takes the key as a query parameter, so it is URL-escaped; pageSize=1 keeps
        // the listing reply small.
        var url =
            "https://generativelanguage.googleapis.com/v1beta/models?pageSize=1&key=" + Uri.EscapeDataString(apiKey);
        using var res = await Http.GetAsync(url, ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
            return new AiProbeResult(true, "Kết nối Gemini OK.");
        return await FailAsync(res, "Gemini", ct).ConfigureAwait(false);
    }

    private static async Task<AiProbeResult> ProbeOpenAiCompatibleAsync(string modelsUrl, string apiKey, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, modelsUrl);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
            return new AiProbeResult(true, "Kết nối OK.");
        return await FailAsync(res, "API", ct).ConfigureAwait(false);
    }

    private static async Task<AiProbeResult> ProbeElevenLabsAsync(string apiKey, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.elevenlabs.io/v1/user");
        // This provider expects the key in an xi-api-key header instead of Authorization;
        // TryAddWithoutValidation skips the header-format check.
        req.Headers.TryAddWithoutValidation("xi-api-key", apiKey);
        using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
            return new AiProbeResult(true, "Kết nối ElevenLabs OK.");
        return await FailAsync(res, "ElevenLabs", ct).ConfigureAwait(false);
    }

    private static async Task<AiProbeResult> ProbeVbeeAsync(string apiKey, CancellationToken ct)
    {
        // Try both common bases; first 2xx wins. 401/403 → auth rejected.
        HttpRequestMessage[] attempts =
        [
            new(HttpMethod.Get, "https://api.vbee.vn/api/v1/voice/list")
            {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", apiKey) },
            },
            new(HttpMethod.Get, "https://vbee.vn/api/v1/tts/voices")
            {
                Headers = { }
            },
        ];
        try
        {
            // The second endpoint takes the key in a custom token header, added here because its
            // initializer above sets no header.
            attempts[1].Headers.TryAddWithoutValidation("token", apiKey);
            // Endpoints are tried in order: a 2xx from either ends with success, a 401 or 403 ends
            // with that response's error, and any other status moves on to the next endpoint.
            foreach (var req in attempts)
            {
                using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
                if (res.IsSuccessStatusCode)
                    return new AiProbeResult(true, "Kết nối Vbee OK.");
                var code = (int)res.StatusCode;
                if (code is 401 or 403)
                    return await FailAsync(res, "Vbee", ct).ConfigureAwait(false);
            }

            return new AiProbeResult(false, "Vbee: không xác thực được key (kiểm tra lại token / endpoint tài khoản).");
        }
        finally
        {
            // The requests are not under a using, so they are disposed here on every exit path,
            // including an exception from SendAsync.
            foreach (var r in attempts)
                r.Dispose();
        }
    }

    private static async Task<AiProbeResult> ProbeStabilityAsync(string apiKey, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.stability.ai/v1/user/account");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
            return new AiProbeResult(true, "Kết nối Stability (ảnh) OK.");
        return await FailAsync(res, "Stability", ct).ConfigureAwait(false);
    }

    private static async Task<AiProbeResult> ProbeFalAsync(string apiKey, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.fal.ai/v1/models?limit=1");
        req.Headers.Authorization = new AuthenticationHeaderValue("Key", apiKey);
        using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
            return new AiProbeResult(true, "Kết nối Fal (ảnh/video) OK.");
        return await FailAsync(res, "Fal", ct).ConfigureAwait(false);
    }

    private static async Task<AiProbeResult> ProbeRunwayAsync(string apiKey, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.dev.runwayml.com/v1/organization");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        req.Headers.TryAddWithoutValidation("X-Runway-Version", "2024-11-06");
        using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
            return new AiProbeResult(true, "Kết nối Runway (video) OK.");
        return await FailAsync(res, "Runway", ct).ConfigureAwait(false);
    }

    private static async Task<AiProbeResult> ProbeLumaAsync(string apiKey, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.lumalabs.ai/dream-machine/v1/credits");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
            return new AiProbeResult(true, "Kết nối Luma (video) OK.");
        return await FailAsync(res, "Luma", ct).ConfigureAwait(false);
    }

    private static async Task<AiProbeResult> ProbeKlingAsync(string apiKey, CancellationToken ct)
    {
        // Kling direct has no single stable "list models" GET; validate key via FAL-compatible or fallback.
        if (apiKey.StartsWith("fal_", StringComparison.OrdinalIgnoreCase))
            return await ProbeFalAsync(apiKey, ct).ConfigureAwait(false);

        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.klingai.com/v1/account");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode)
            return new AiProbeResult(true, "Kết nối Kling (video) OK.");
        var code = (int)res.StatusCode;
        // Only an explicit 401 or 403 counts as a rejected key before the looser 404/405 handling
        // below.
        if (code is 401 or 403)
            return await FailAsync(res, "Kling", ct).ConfigureAwait(false);
        // 404/405 on account = endpoint differs; assume key may still work via direct API → accept format check
        if (code is 404 or 405)
        {
            // With no usable account endpoint the key is judged by length alone: a 32-character
            // key passes, a 12-character one fails, and no request confirms it.
            return apiKey.Length >= 20
                ? new AiProbeResult(true, "Key có định dạng hợp lệ (endpoint Kling thay đổi theo tài khoản — sẽ xác thực khi generate).")
                : new AiProbeResult(false, "Kling key quá ngắn / không hợp lệ.");
        }

        return await FailAsync(res, "Kling", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the failure result from a non-2xx response: the body's error text when ExtractError
    /// finds any, otherwise the status code and reason phrase, e.g. "Luma: HTTP 401 Unauthorized".
    /// </summary>
    private static async Task<AiProbeResult> FailAsync(HttpResponseMessage res, string name, CancellationToken ct)
    {
        var body = "";
        try
        {
            body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }

        var o = ExtractError(body);
        var text = string.IsNullOrWhiteSpace(o)
            ? $"{name}: HTTP {(int)res.StatusCode} {res.ReasonPhrase}"
            : $"{name}: {o}";
        // The combined text is capped at 180 characters, so a 160-character fallback body still
        // fits with its prefix: "Fal: " plus 161 characters including the ellipsis gives 166.
        return new AiProbeResult(false, Truncate(text));
    }

    /// <summary>
    /// Looks for error text in common JSON error shapes, in this order: error.message, error as a
    /// string, top-level message, then detail, whose non-string value is returned as its raw JSON
    /// text.
    /// </summary>
    private static string ExtractError(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return "";
        try
        {
            // A non-JSON body, a root that is not an object, or a message that is not a string all
            // throw here and drop to the raw-body fallback below.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object &&
                err.TryGetProperty("message", out var msg))
                return msg.GetString() ?? "";
            if (root.TryGetProperty("error", out var err2) && err2.ValueKind == JsonValueKind.String)
                return err2.GetString() ?? "";
            if (root.TryGetProperty("message", out var m))
                return m.GetString() ?? "";
            if (root.TryGetProperty("detail", out var d))
                return d.ValueKind == JsonValueKind.String ? d.GetString() ?? "" : d.ToString();
        }
        catch
        {
            // ignore
        }

        // Also reached when the JSON parses but has none of those properties; newlines become
        // spaces and the body is cut to 160 characters.
        return Truncate(body.Replace('\n', ' ').Trim(), 160);
    }

    private static string Truncate(string s, int max = 180)
    {
        s = s.Trim();
        // Trims first, then keeps at most max characters plus an ellipsis: a 200-character string
        // with the default 180 becomes 180 characters followed by "…".
        return s.Length <= max ? s : s[..max] + "…";
    }
}
