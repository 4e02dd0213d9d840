/*
 * Looks up a creator's live broadcast, live chat id, viewer and like counts, and stream ingest
 * state through YouTube Data API v3 GET calls, each sent with the caller's bearer token on one
 * shared HttpClient. ResolveActiveBroadcastAsync tries a query for active broadcasts first and
 * then a scan of the user's own broadcasts, and both parse items through ParseBroadcast. Failures
 * are handled in two ways: GetLiveStatsAsync and CheckChannelIngestAsync return null on a
 * non-success status, while the chat-id and broadcast lookups throw. A 403 from those lookups
 * becomes a readable message built from the API's error reason.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using WelroVex.Studio.Domain.Comments.Youtube;

namespace WelroVex.Studio.Infrastructure.Comments.Youtube;

public sealed class YoutubeBroadcastResolver : IYoutubeBroadcastResolver
{
    /// <summary>
    /// Every request in the class goes through this one client, so a caller-supplied client's
    /// timeout and handlers apply to all of them.
    /// </summary>
    private readonly HttpClient _http;

    public YoutubeBroadcastResolver(HttpClient? http = null)
    {
        // When no client is passed in, a new one with a 20-second timeout is created; a supplied
        // client is used as given.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<YoutubeLiveStats?> GetLiveStatsAsync(
        string videoId,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        // A blank id returns null before any request is made; the id is trimmed and escaped before
        // it goes into the query string.
        if (string.IsNullOrWhiteSpace(videoId)) return null;
        var url = "https://www.googleapis.com/youtube/v3/videos"
            + "?part=liveStreamingDetails,statistics"
            + "&id=" + Uri.EscapeDataString(videoId.Trim());
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        // Any non-success status, including 401 and 403, gives null here instead of an exception,
        // so callers cannot tell an auth failure from a missing video.
        if (!resp.IsSuccessStatusCode) return null;
        var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var root = JsonNode.Parse(body);
        var item = root?["items"]?.AsArray().FirstOrDefault();
        if (item is null) return null;

        var live = item["liveStreamingDetails"];
        // ToString covers the count whether the API sends it as a JSON string or a number; the
        // value is clamped to int, so 3000000000 becomes 2147483647. A missing or unparsable field
        // gives null.
        int? viewers = live?["concurrentViewers"] is { } cv
            && long.TryParse(cv.ToString(), out var v)
            ? (int)Math.Min(int.MaxValue, v)
            : null;

        // Likes stay long with no clamping; a missing statistics block or likeCount gives null,
        // and the record is still returned with whichever values were found.
        long? likes = item["statistics"]?["likeCount"] is { } lc
            && long.TryParse(lc.ToString(), out var l)
            ? l
            : null;

        return new YoutubeLiveStats(viewers, likes);
    }

    public async Task<string?> ResolveLiveChatIdByVideoAsync(
        string videoId,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(videoId)) return null;
        var url = "https://www.googleapis.com/youtube/v3/videos"
            + "?part=liveStreamingDetails"
            + "&id=" + Uri.EscapeDataString(videoId.Trim());
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        // The body is read before the status checks so the 403 and generic error messages can
        // include the API's error text.
        var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("YouTube 401 — token hết hạn.");
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException(FormatForbidden("videos.list", body));
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException("videos.list failed: " + Truncate(body));
        var root = JsonNode.Parse(body);
        var item = root?["items"]?.AsArray().FirstOrDefault();
        var details = item?["liveStreamingDetails"];
        // Null results when the video is not found, has no liveStreamingDetails, or has no active
        // chat; only HTTP-level failures throw.
        return details?["activeLiveChatId"]?.GetValue<string>();
    }

    public async Task<YoutubeChannelIngest?> CheckChannelIngestAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        // Local helper that returns the items array, or null on any non-success status or when the
        // response has no items field.
        async Task<JsonArray?> GetItemsAsync(string url)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            return JsonNode.Parse(await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))?["items"]?.AsArray();
        }

        var channel = await GetItemsAsync(
            "https://www.googleapis.com/youtube/v3/channels?part=snippet&mine=true").ConfigureAwait(false);
        var streams = await GetItemsAsync(
            "https://www.googleapis.com/youtube/v3/liveStreams?part=status&mine=true&maxResults=50")
            .ConfigureAwait(false);

        // The two requests run one after the other, and a failure of either one makes the whole
        // result null.
        if (channel is null || streams is null) return null;

        // A channel with no items gives an empty title rather than null.
        var title = channel.FirstOrDefault()?["snippet"]?["title"]?.GetValue<string>() ?? "";
        // Ingest counts as present when any of up to 50 returned streams reports streamStatus
        // "active", compared case-sensitively.
        var ingest = streams.Any(s => s?["status"]?["streamStatus"]?.GetValue<string>() == "active");
        return new YoutubeChannelIngest(title, ingest);
    }

    public async Task<YoutubeLiveBroadcastInfo?> ResolveActiveBroadcastAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        // If the fast path throws on 401, 403 or another failure, the exception propagates and the
        // fallback is not tried; only a null result moves on to it.
        var active = await ResolveActiveViaLiveBroadcastsAsync(accessToken, cancellationToken).ConfigureAwait(false);
        if (active is not null) return active;

        return await ResolveMineLiveBroadcastAsync(accessToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Fast path — YouTube trả broadcast đang LIVE.</summary>
    private async Task<YoutubeLiveBroadcastInfo?> ResolveActiveViaLiveBroadcastsAsync(string accessToken, CancellationToken cancellationToken)
    {
        var url = "https://www.googleapis.com/youtube/v3/liveBroadcasts"
                  + "?part=snippet,status&broadcastStatus=active&broadcastType=all&maxResults=5";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("YouTube 401 — token hết hạn.");
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException(FormatForbidden("liveBroadcasts.list", body));
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException("liveBroadcasts.list failed: " + Truncate(body));
        var root = JsonNode.Parse(body);
        var items = root?["items"]?.AsArray();
        // An empty or missing items array gives null, which lets ResolveActiveBroadcastAsync fall
        // back to the owned-broadcast scan.
        if (items is null || items.Count == 0) return null;
        return PickPreferredBroadcast(items);
    }

    /// <summary>Fallback — khi broadcastStatus=active không trả broadcast.</summary>
    private async Task<YoutubeLiveBroadcastInfo?> ResolveMineLiveBroadcastAsync(string accessToken, CancellationToken cancellationToken)
    {
        var url = "https://www.googleapis.com/youtube/v3/liveBroadcasts"
                  + "?part=snippet,status&mine=true&broadcastType=all&maxResults=10";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException(FormatForbidden("liveBroadcasts.list(mine)", body));
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException("liveBroadcasts.list(mine) failed: " + Truncate(body));

        var root = JsonNode.Parse(body);
        var items = root?["items"]?.AsArray();
        if (items is null || items.Count == 0) return null;

        // Returns the first of up to 10 owned broadcasts whose status is live or liveStarting (any
        // case) and that has a non-blank chat id; an empty status is rejected here.
        foreach (var item in items)
        {
            var info = ParseBroadcast(item);
            if (info is null) continue;
            var status = info.LifeCycleStatus;
            if (!status.Equals("live", StringComparison.OrdinalIgnoreCase) &&
                !status.Equals("liveStarting", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.IsNullOrWhiteSpace(info.LiveChatId)) return info;
        }

        return null;
    }

    /// <summary>
    /// Takes the first broadcast in API order that has a chat id and whose status is live or
    /// liveStarting, or is empty. For example, items [testing with chat, live without chat,
    /// liveStarting with chat] pick the third.
    /// </summary>
    private static YoutubeLiveBroadcastInfo? PickPreferredBroadcast(JsonArray items)
    {
        foreach (var item in items)
        {
            var info = ParseBroadcast(item);
            if (info is null || string.IsNullOrWhiteSpace(info.LiveChatId)) continue;
            var st = info.LifeCycleStatus;
            if (st.Equals("live", StringComparison.OrdinalIgnoreCase) ||
                st.Equals("liveStarting", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(st))
                return info;
        }

        return null;
    }

    /// <summary>
    /// Returns null for a null item or one with a blank id. A missing title or status becomes an
    /// empty string, a missing chat id stays null, and the final constructor argument is always
    /// null here.
    /// </summary>
    private static YoutubeLiveBroadcastInfo? ParseBroadcast(JsonNode? item)
    {
        if (item is null) return null;
        var id = item["id"]?.GetValue<string>() ?? "";
        if (string.IsNullOrWhiteSpace(id)) return null;
        return new YoutubeLiveBroadcastInfo(
            id,
            item["snippet"]?["title"]?.GetValue<string>() ?? "",
            item["snippet"]?["liveChatId"]?.GetValue<string>(),
            item["status"]?["lifeCycleStatus"]?.GetValue<string>() ?? "",
            null);
    }

    /// <summary>
    /// The reason text is matched with Contains, so the combined "reason: message" string from
    /// TryReadErrorReason still matches. Checks run in order, quota first, and the first match
    /// wins; anything else gets the generic message with the reason cut to 240 characters.
    /// </summary>
    private static string FormatForbidden(string api, string body)
    {
        var reason = TryReadErrorReason(body) ?? "forbidden";
        if (reason.Contains("quotaExceeded", StringComparison.OrdinalIgnoreCase) ||
            reason.Contains("dailyLimitExceeded", StringComparison.OrdinalIgnoreCase))
            return "YouTube hết quota API (" + api + ") — đợi reset ~14:00 giờ VN rồi Chat lại.";
        if (reason.Contains("liveStreamingNotEnabled", StringComparison.OrdinalIgnoreCase))
            return "YouTube 403 — kênh chưa bật Live Streaming (youtube.com/features). Bật xong đợi tới 24h rồi Chat lại.";
        if (reason.Contains("insufficientLivePermissions", StringComparison.OrdinalIgnoreCase))
            return "YouTube 403 — OAuth không đúng kênh đang live. Liên kết lại đúng tài khoản YouTube của stream key.";
        return "YouTube 403 — " + api + ": " + Truncate(reason);
    }

    /// <summary>
    /// Uses the first entry of error.errors for the reason and adds ": message" when there is one.
    /// With no reason it returns the message alone, which may be null.
    /// </summary>
    private static string? TryReadErrorReason(string body)
    {
        try
        {
            var root = JsonNode.Parse(body);
            var errors = root?["error"]?["errors"]?.AsArray();
            var reason = errors?.FirstOrDefault()?["reason"]?.GetValue<string>();
            var msg = root?["error"]?["message"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(reason)) return msg;
            return reason + (string.IsNullOrWhiteSpace(msg) ? "" : ": " + msg);
        }
        catch { return null; }
    }

    /// <summary>
    /// Keeps at most 240 characters and adds an ellipsis, so a 300-character body becomes 241
    /// characters; shorter strings are returned unchanged.
    /// </summary>
    private static string Truncate(string s) =>
        s.Length <= 240 ? s : s[..240] + "…";
}
