/*
 * Wraps a backend's workspace-scoped live-analytics REST API for recording runs, managing
 * campaigns and order data, and reading stats back. Each public method builds a fresh HttpClient
 * from the caller's base URL and bearer token, sends one request under the workspace prefix, and
 * disposes the client and response before returning. Nothing is kept between calls except the
 * shared JSON options, so the URL, token and workspace id go with every call. Every response
 * passes through EnsureAsync, which turns a non-success status into a LiveRunApiException.
 * ReadAsync then deserializes the body and also throws when it yields null.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelroVex.Studio.Domain.Analytics;

namespace WelroVex.Studio.Services;

/// <summary>
/// Server-side analytics API client (per-workspace).
/// </summary>
public sealed class LiveRunApiClient
{
    /// <summary>
    /// Web defaults write camelCase property names and read case-insensitively, so the anonymous
    /// request bodies and the response types match camelCase JSON; every request and ReadAsync
    /// share this one instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private static HttpClient Create(string baseUrl, string token, TimeSpan? timeout = null)
    {
        var b = baseUrl.Trim().TrimEnd('/');
        if (!Uri.TryCreate(b, UriKind.Absolute, out var u))
            throw new InvalidOperationException("Backend URL is invalid.");
        var http = new HttpClient { BaseAddress = u, Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http;
    }

    /// <summary>
    /// The "D" format gives the hyphenated 36-character form. Run ids elsewhere are concatenated
    /// with plain Guid.ToString(), which also uses "D", so all path segments have the same shape.
    /// </summary>
    private static string Root(Guid ws) => "/api/v1/workspaces/" + ws.ToString("D") + "/live-analytics";

    /// <summary>Registers the run with the backend.</summary>
    public async Task StartRunAsync(
        string baseUrl, string token, Guid ws, LiveRunRecorder run, CancellationToken ct = default)
    {
        using var http = Create(baseUrl, token);
        // ConfigJson -> System.Text.Json.JsonElement (JSON object), nullable when unset.
        JsonElement? config = null;
        // A null or whitespace ConfigJson sends config as JSON null; text that is not valid JSON
        // throws JsonException here, before any request is made.
        if (!string.IsNullOrWhiteSpace(run.ConfigJson))
        {
            var doc = JsonDocument.Parse(run.ConfigJson!);
            // Clone copies the root out of the parsed document, so the element stays usable as
            // part of the body independently of that document.
            config = doc.RootElement.Clone();
        }
        var body = new
        {
            id = run.RunId,
            sessionId = run.SessionId,
            sessionTitle = run.SessionTitle,
            platform = run.Platform,
            startedUtc = run.StartedUtc,
            config,
        };
        using var resp = await http.PostAsJsonAsync(Root(ws) + "/runs", body, JsonOpts, ct).ConfigureAwait(false);
        await EnsureAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Sends a batch of events + metrics.</summary>
    public async Task SendBatchAsync(
        string baseUrl, string token, Guid ws, Guid runId,
        LiveRunBatch batch, CancellationToken ct = default)
    {
        // Seq is sent unchanged; this method neither numbers nor reorders batches, so the caller
        // supplies the sequence.
        using var http = Create(baseUrl, token, TimeSpan.FromSeconds(60));
        var body = new { seq = batch.Seq, events = batch.Events, metrics = batch.Metrics, summary = batch.Summary };
        using var resp = await http.PostAsJsonAsync(Root(ws) + "/runs/" + runId + "/batches", body, JsonOpts, ct)
            .ConfigureAwait(false);
        await EnsureAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Finalises the run.</summary>
    public async Task EndRunAsync(
        string baseUrl, string token, Guid ws, Guid runId,
        DateTimeOffset endedUtc, LiveRunSummary summary, CancellationToken ct = default)
    {
        using var http = Create(baseUrl, token);
        using var resp = await http.PostAsJsonAsync(
            Root(ws) + "/runs/" + runId + "/end",
            new { endedUtc, summary }, JsonOpts, ct).ConfigureAwait(false);
        await EnsureAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Lists workspace runs.</summary>
    public Task<List<LiveRunInfo>> ListRunsAsync(
        string baseUrl, string token, Guid ws, Guid? campaignId = null, string? sessionId = null,
        int take = 200, CancellationToken ct = default)
    {
        // take is always sent, while campaignId and sessionId are appended only when set.
        // sessionId is escaped, so "a b&c" becomes "a%20b%26c" and cannot split the query; a
        // whitespace-only sessionId is left out.
        var qs = $"?take={take}";
        if (campaignId is Guid c) qs += "&campaignId=" + c.ToString("D");
        if (!string.IsNullOrWhiteSpace(sessionId)) qs += "&sessionId=" + Uri.EscapeDataString(sessionId!);
        return GetAsync<List<LiveRunInfo>>(baseUrl, token, Root(ws) + "/runs" + qs, ct);
    }

    /// <summary>Run detail.</summary>
    public Task<LiveRunDetail> GetRunAsync(string baseUrl, string token, Guid ws, Guid runId, CancellationToken ct = default)
        => GetAsync<LiveRunDetail>(baseUrl, token, Root(ws) + "/runs/" + runId, ct);

    public Task<List<LiveCampaign>> ListCampaignsAsync(string baseUrl, string token, Guid ws, CancellationToken ct = default)
        => GetAsync<List<LiveCampaign>>(baseUrl, token, Root(ws) + "/campaigns", ct);

    /// <summary>
    /// days goes into the query string as given, 90 when omitted.
    /// </summary>
    public Task<List<LiveRunHourStat>> HoursAsync(string baseUrl, string token, Guid ws, int days = 90, CancellationToken ct = default)
        => GetAsync<List<LiveRunHourStat>>(baseUrl, token, Root(ws) + $"/hours?days={days}", ct);

    /// <summary>Creates/updates a campaign (<paramref name="id"/> null = create).</summary>
    public async Task<LiveCampaign> SaveCampaignAsync(
        string baseUrl, string token, Guid ws, Guid? id, string name,
        DateOnly? start, DateOnly? end, int? targetOrders, decimal? targetGmv, string? note,
        IReadOnlyList<string>? sessionIds, CancellationToken ct = default)
    {
        using var http = Create(baseUrl, token);
        var body = new { name, start, end, targetOrders, targetGmv, note, sessionIds };
        // A null id chooses POST to /campaigns, which creates; a value chooses PUT to
        // /campaigns/{id}. Both read the saved campaign back through ReadAsync.
        using var resp = id is { } cid
            ? await http.PutAsJsonAsync(Root(ws) + "/campaigns/" + cid.ToString("D"), body, JsonOpts, ct).ConfigureAwait(false)
            : await http.PostAsJsonAsync(Root(ws) + "/campaigns", body, JsonOpts, ct).ConfigureAwait(false);
        return await ReadAsync<LiveCampaign>(resp, ct).ConfigureAwait(false);
    }

    public async Task DeleteCampaignAsync(string baseUrl, string token, Guid ws, Guid id, CancellationToken ct = default)
    {
        using var http = Create(baseUrl, token);
        using var resp = await http.DeleteAsync(Root(ws) + "/campaigns/" + id.ToString("D"), ct).ConfigureAwait(false);
        await EnsureAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Rate/note a run; optionally assign it to a campaign.</summary>
    public async Task<LiveRunInfo> ReviewAsync(
        string baseUrl, string token, Guid ws, Guid runId,
        int? rating, string? note, bool setCampaign, Guid? campaignId, CancellationToken ct = default)
    {
        // setCampaign travels beside campaignId, so the body can say "set the campaign to null"
        // (true, null) distinctly from "leave it alone" (false).
        using var http = Create(baseUrl, token);
        using var resp = await http.PutAsJsonAsync(
            Root(ws) + "/runs/" + runId + "/review",
            new { rating, note, setCampaign, campaignId }, JsonOpts, ct).ConfigureAwait(false);
        return await ReadAsync<LiveRunInfo>(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Good/corrected feedback on reply #n → updated feedback list.</summary>
    public async Task<List<LiveRunReplyFeedback>> FeedbackAsync(
        string baseUrl, string token, Guid ws, Guid runId, int n, bool good, string? corrected, CancellationToken ct = default)
    {
        using var http = Create(baseUrl, token);
        // n picks the reply; good and corrected are sent as given, and corrected may be null.
        using var resp = await http.PostAsJsonAsync(
            Root(ws) + "/runs/" + runId + "/feedback",
            new { n, good, corrected }, JsonOpts, ct).ConfigureAwait(false);
        return await ReadAsync<List<LiveRunReplyFeedback>>(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Enters orders/GMV manually (manual source); a null value clears that figure.</summary>
    public async Task<LiveRunInfo> SetManualOrdersAsync(
        string baseUrl, string token, Guid ws, Guid runId, long? orders, decimal? gmv, CancellationToken ct = default)
    {
        using var http = Create(baseUrl, token);
        // Web defaults do not drop null properties, so a null orders or gmv is still written as an
        // explicit JSON null in the body.
        using var resp = await http.PostAsJsonAsync(
            Root(ws) + "/runs/" + runId + "/orders/manual", new { orders, gmv }, JsonOpts, ct).ConfigureAwait(false);
        return await ReadAsync<LiveRunInfo>(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Order-file import: without apply it only previews; apply=true saves the orders.</summary>
    public async Task<OrderImportPreview> ImportOrdersAsync(
        string baseUrl, string token, Guid ws, Guid runId, string filePath, bool apply = false, CancellationToken ct = default)
    {
        // The whole file is read into memory; a missing or unreadable file throws before any
        // request. The two-minute timeout covers the upload.
        using var http = Create(baseUrl, token, TimeSpan.FromMinutes(2));
        using var form = new MultipartFormDataContent();
        var bytes = await File.ReadAllBytesAsync(filePath, ct).ConfigureAwait(false);
        var part = new ByteArrayContent(bytes);
        part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The part is named "file" and carries only the file name, with no directory.
        form.Add(part, "file", Path.GetFileName(filePath));
        // apply maps to the commit query flag, always sent as "true" or "false".
        using var resp = await http.PostAsync(
            Root(ws) + "/runs/" + runId + "/orders/file?commit=" + (apply ? "true" : "false"), form, ct)
            .ConfigureAwait(false);
        return await ReadAsync<OrderImportPreview>(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Triggers the Shopee order refresh on the server.</summary>
    public async Task<LiveRunInfo> RefreshShopeeAsync(
        string baseUrl, string token, Guid ws, Guid runId, CancellationToken ct = default)
    {
        using var http = Create(baseUrl, token, TimeSpan.FromSeconds(45));
        // Posts with no content; the run id in the path is the only input.
        using var resp = await http.PostAsync(Root(ws) + "/runs/" + runId + "/orders/shopee", null, ct)
            .ConfigureAwait(false);
        return await ReadAsync<LiveRunInfo>(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Deletes the run's event data on the server.</summary>
    public async Task DeleteEventsAsync(string baseUrl, string token, Guid ws, Guid runId, CancellationToken ct = default)
    {
        using var http = Create(baseUrl, token);
        using var resp = await http.DeleteAsync(Root(ws) + "/runs/" + runId + "/events", ct).ConfigureAwait(false);
        await EnsureAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Deletes the whole run.</summary>
    public async Task DeleteRunAsync(string baseUrl, string token, Guid ws, Guid runId, CancellationToken ct = default)
    {
        using var http = Create(baseUrl, token);
        using var resp = await http.DeleteAsync(Root(ws) + "/runs/" + runId, ct).ConfigureAwait(false);
        await EnsureAsync(resp, ct).ConfigureAwait(false);
    }

    /// <summary>Downloads the run export as bytes.</summary>
    public async Task<byte[]> ExportAsync(string baseUrl, string token, Guid ws, Guid runId, CancellationToken ct = default)
    {
        using var http = Create(baseUrl, token, TimeSpan.FromMinutes(1));
        using var resp = await http.GetAsync(Root(ws) + "/runs/" + runId + "/export", ct).ConfigureAwait(false);
        // Checking status first keeps an error body from being returned as export bytes.
        await EnsureAsync(resp, ct).ConfigureAwait(false);
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the list and detail calls; each call gets its own client with the default
    /// 30-second timeout.
    /// </summary>
    private static async Task<T> GetAsync<T>(string baseUrl, string token, string path, CancellationToken ct)
    {
        using var http = Create(baseUrl, token);
        using var resp = await http.GetAsync(path, ct).ConfigureAwait(false);
        return await ReadAsync<T>(resp, ct).ConfigureAwait(false);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        await EnsureAsync(resp, ct).ConfigureAwait(false);
        // A body that deserializes to null throws below with the status code and no error code.
        var v = await resp.Content.ReadFromJsonAsync<T>(JsonOpts, ct).ConfigureAwait(false);
        return v ?? throw new LiveRunApiException("Máy chủ trả về rỗng.", resp.StatusCode, null);
    }

    private static async Task EnsureAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // On success the body is left unread, so ReadAsync and ExportAsync can still read it.
        if (resp.IsSuccessStatusCode) return;
        string? code = null, message = null;
        try
        {
            // The error body is read as JSON with optional "error" (a code) and "message" fields.
            // A non-JSON or empty body raises JsonException, which is swallowed and leaves both
            // fields null.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e)) code = e.GetString();
            if (doc.RootElement.TryGetProperty("message", out var m)) message = m.GetString();
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException) { /* empty body fallback */ }

        // A server message always wins. Otherwise, RUN_NOT_FOUND and FORBIDDEN map to fixed
        // localized text, and anything else gets a generic message with the numeric status. For
        // example, a 502 with no body yields the fallback containing "(502)".
        message ??= code switch
        {
            "RUN_NOT_FOUND" => "Không tìm thấy buổi live.",
            "FORBIDDEN" => "Bạn không có quyền xem thống kê của workspace này.",
            _ => $"Lỗi máy chủ ({(int)resp.StatusCode}).",
        };
        // Every failure path ends here, carrying the status and the possibly-null code, so callers
        // can branch on either.
        throw new LiveRunApiException(message, resp.StatusCode, code);
    }
}
