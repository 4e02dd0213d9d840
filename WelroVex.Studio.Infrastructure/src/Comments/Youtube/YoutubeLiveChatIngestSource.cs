/*
 * Polls a YouTube live chat over the Data API, raises each new chat message as a LiveComment
 * event, and can post plain text messages into a chat. StartPollingAsync stops any running loop
 * while keeping the read position, resets that position when the chat id changes, then runs
 * PollLoopAsync and awaits it until it exits. Each loop pass takes a snapshot of chat id, token
 * and page token under _gate, then calls FetchPageAsync. That method maps items through MapMessage
 * and turns HTTP failures into typed exceptions, which the loop uses to stop, refresh the token or
 * back off. _seenIds removes duplicates from polled messages and from messages posted by
 * PostTextAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Diagnostics;

namespace WelroVex.Studio.Infrastructure.Comments.Youtube;

/// <summary>
/// Đọc chat live YouTube qua YouTube Data API v3 liveChatMessages.list (polling).
/// </summary>
public sealed class YoutubeLiveChatIngestSource : ICommentIngestSource
{
    /// <summary>
    /// Upper bound on backlog messages emitted from the first page after the read position is set;
    /// the rest of that page is only marked as seen.
    /// </summary>
    private const int CatchupMax = 6;

    private readonly HttpClient _http;
    /// <summary>
    /// Guards every mutable field below; the loop and the public members read and write them only
    /// under this lock.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private string? _liveChatId;
    /// <summary>
    /// Survives a paused stop, so StartPollingAsync can tell that a restart targets the same chat
    /// and resume from the stored page token.
    /// </summary>
    private string? _lastChatId;
    private string? _accessToken;
    /// <summary>
    /// The nextPageToken from the last successful page; null makes the next request start without a
    /// token.
    /// </summary>
    private string? _pageToken;
    /// <summary>
    /// While false, the next page is treated as backlog: all of its ids are marked seen and only a
    /// few are emitted.
    /// </summary>
    private bool _cursorEstablished;
    /// <summary>
    /// Ids already emitted or skipped, compared ordinally; cleared only when the chat changes or on
    /// a full stop.
    /// </summary>
    private readonly HashSet<string> _seenIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only when the API reports offlineAt or a live-ended error reason.
    /// </summary>
    private bool _endedCleanly;
    private string _lastExitReason = "init";

    /// <summary>
    /// Log file under local application data; AppendPollLog creates the folder before each write.
    /// </summary>
    private static readonly string PollLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WelroVex",
        "live-chat-connect.log");

    public YoutubeLiveChatIngestSource(HttpClient? http = null)
    {
        // Without an injected client, a default one with a 30-second timeout is created; a
        // supplied client is used as given.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public string Name => "youtube";
    public event Action<LiveComment>? CommentReceived;
    public event Action<string>? StatusChanged;

    public string? ActiveLiveChatId
    {
        get { lock (_gate) { return _liveChatId; } }
    }

    public string? LastKnownLiveChatId
    {
        get { lock (_gate) { return _lastChatId; } }
    }

    public bool IsPolling
    {
        // StopPollingAsync clears _loopTask at once, so this turns false as soon as a stop begins.
        get { lock (_gate) { return _loopTask is { IsCompleted: false }; } }
    }

    /// <summary>
    /// Does nothing; polling starts only through StartPollingAsync, which needs a chat id and a
    /// token.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken cancellationToken = default) =>
        await StopPollingAsync().ConfigureAwait(false);

    /// <summary>
    /// Gửi một tin nhắn plain text vào live chat qua liveChatMessages.insert
    /// (cần scope youtube + quyền moderator trên chat).
    /// </summary>
    public async Task PostTextAsync(
        string liveChatId,
        string accessToken,
        string messageText,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(liveChatId);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        // A null message becomes empty before trimming; a 250-character message keeps its first
        // 200 characters.
        var trimmed = (messageText ?? "").Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new ArgumentException("Tin nhắn trống.", nameof(messageText));
        // YouTube ~200 ký tự / tin
        if (trimmed.Length > 200)
            trimmed = trimmed[..200];

        var body = new JsonObject
        {
            ["snippet"] = new JsonObject
            {
                ["liveChatId"] = liveChatId.Trim(),
                ["type"] = "textMessageEvent",
                ["textMessageDetails"] = new JsonObject { ["messageText"] = trimmed }
            }
        };

        const string url = "https://www.googleapis.com/youtube/v3/liveChat/messages?part=snippet";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        var respBody = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // 401 is checked first so callers can tell token expiry apart by the "401" prefix of the
        // message.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("401 token expired");
        if (!resp.IsSuccessStatusCode)
        {
            // Failures are classified in order: quota first, then 403 or permission reasons as
            // UnauthorizedAccessException, and anything else as InvalidOperationException.
            var reason = TryReadErrorReason(respBody) ?? $"HTTP {(int)resp.StatusCode}";
            if (IsQuotaExceeded(reason))
                throw new YoutubeQuotaExceededException(reason);
            if (resp.StatusCode == HttpStatusCode.Forbidden
                || reason.Contains("insufficientPermissions", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("insufficientScopes", StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("403 insufficientPermissions: " + Truncate(reason));
            }

            throw new InvalidOperationException("liveChatMessages.insert failed: " + Truncate(reason));
        }

        // Bỏ qua message echo của chính mình khi poll (tránh phản hồi lại bot)
        try
        {
            // The success body carries the inserted message id; adding it to _seenIds makes the
            // poll loop skip the echo. A parse failure is ignored because the message was already
            // sent.
            var node = JsonNode.Parse(respBody);
            var id = node?["id"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(id))
                lock (_gate) _seenIds.Add(id!);
        }
        catch { /* ignore */ }
    }

    /// <summary>Lý do poll kết thúc gần nhất (cho UI/test, ví dụ liveChatEnded).</summary>
    public string LastExitReason
    {
        get { lock (_gate) { return _lastExitReason; } }
    }

    public async Task StartPollingAsync(
        string liveChatId,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(liveChatId);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        string? previousChatId;
        // Read before StopPollingAsync, which clears _liveChatId but keeps _lastChatId when the
        // cursor is preserved.
        lock (_gate)
            previousChatId = _liveChatId ?? _lastChatId;

        // Keeps the page token, cursor flag and seen ids, so resuming the same chat does not
        // replay its backlog.
        await StopPollingAsync(preserveCursor: true).ConfigureAwait(false);

        var trimmed = liveChatId.Trim();
        // The match is an exact ordinal comparison on the trimmed id: a previous "abc" and a new "
        // abc " count as the same chat, while any other id resets the cursor.
        var sameChat = !string.IsNullOrWhiteSpace(previousChatId)
                       && string.Equals(previousChatId, trimmed, StringComparison.Ordinal);

        lock (_gate)
        {
            _liveChatId = trimmed;
            _lastChatId = trimmed;
            _accessToken = accessToken;
            _endedCleanly = false;
            _lastExitReason = "running";
            if (!sameChat)
            {
                // Live mới → cursor mới: YT đưa cả backlog lần đầu.
                _pageToken = null;
                _cursorEstablished = false;
                _seenIds.Clear();
            }
            // Linked token, so either the caller's token or StopPollingAsync can cancel the loop.
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }

        var localCts = _loopCts!;
        RaiseStatus(sameChat ? "YouTube chat: polling… (resume)" : "YouTube chat: polling…");
        AppendPollLog(sameChat
            ? $"poll-start\tresume\tchat={Truncate(trimmed)}\ttoken={(_pageToken == null ? "none" : "yes")}"
            : $"poll-start\tfresh\tchat={Truncate(trimmed)}");

        // The loop runs synchronously until its first await; the task is stored only afterwards.
        var pollTask = PollLoopAsync(localCts.Token);
        lock (_gate)
            _loopTask = pollTask;

        try
        {
            // The method completes only when the loop ends, so the returned task stays pending for
            // the whole polling session.
            await pollTask.ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                // A newer StartPollingAsync may already have replaced _loopTask; only this call's
                // own task is cleared.
                if (ReferenceEquals(_loopTask, pollTask))
                    _loopTask = null;
            }
        }
    }

    public bool LastPollEndedBecauseLiveOver
    {
        get { lock (_gate) { return _endedCleanly; } }
    }

    public Task StopPollingAsync() => StopPollingAsync(preserveCursor: false);

    /// <summary>
    /// Fields are detached under the lock, while cancel and await happen outside it, so the
    /// finishing loop can still take _gate. Exceptions from the loop task are swallowed.
    /// </summary>
    private async Task StopPollingAsync(bool preserveCursor)
    {
        CancellationTokenSource? cts;
        Task? task;
        lock (_gate)
        {
            cts = _loopCts;
            task = _loopTask;
            _loopCts = null;
            _loopTask = null;
            _liveChatId = null;
            _accessToken = null;
            // A full stop forgets the chat and its cursor; a pause keeps both for a resume.
            if (!preserveCursor)
            {
                _lastChatId = null;
                _pageToken = null;
                _cursorEstablished = false;
                _seenIds.Clear();
                _lastExitReason = "stopped";
            }
        }

        if (cts is not null)
        {
            try { cts.Cancel(); } catch { /* ignore */ }
            try { cts.Dispose(); } catch { /* ignore */ }
        }

        if (task is not null)
        {
            try { await task.ConfigureAwait(false); } catch { /* ignore */ }
        }

        // The status is raised even when no loop was running.
        RaiseStatus(preserveCursor ? "YouTube chat: paused" : "YouTube chat: stopped");
    }

    /// <summary>
    /// Cập nhật access token cho phiên polling đang chạy (OAuth 2.0).
    /// </summary>
    public void UpdateAccessToken(string accessToken)
    {
        // The loop reads the token at the start of each pass, so the new value applies from the
        // next request.
        lock (_gate)
            _accessToken = accessToken;
    }

    /// <summary>
    /// Callback làm mới access token khi 401 (refresh_token flow).
    /// Trả token mới, hoặc null nếu không refresh được.
    /// </summary>
    public Func<CancellationToken, Task<string?>>? AccessTokenRefresher { get; set; }

    /// <summary>
    /// Returns true only when the refresher yields a non-blank token that differs from the current
    /// one. Getting the same token back counts as failure, so the loop backs off instead of
    /// retrying after 1 s.
    /// </summary>
    private async Task<bool> TryRefreshAccessTokenAsync(CancellationToken token)
    {
        var refresher = AccessTokenRefresher;
        if (refresher is null)
            return false;

        try
        {
            var fresh = await refresher(token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(fresh))
                return false;

            lock (_gate)
            {
                if (string.Equals(_accessToken, fresh, StringComparison.Ordinal))
                    return false;
                _accessToken = fresh;
            }

            AppendPollLog("poll-token\trefreshed");
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppendPollLog("poll-token\trefresh-failed\t" + Truncate(ex.Message));
            return false;
        }
    }

    private async Task PollLoopAsync(CancellationToken token)
    {
        // Starts at 5000 ms, but every successful page raises the delay to at least 8000 ms.
        var delayMs = 5000;

        while (!token.IsCancellationRequested)
        {
            try
            {
                string? chatId;
                string? accessToken;
                string? pageToken;
                lock (_gate)
                {
                    chatId = _liveChatId;
                    accessToken = _accessToken;
                    pageToken = _pageToken;
                }

                // Happens after StopPollingAsync has cleared the fields, or if they were never
                // set.
                if (string.IsNullOrWhiteSpace(chatId) || string.IsNullOrWhiteSpace(accessToken))
                {
                    lock (_gate) _lastExitReason = "missing-id-or-token";
                    AppendPollLog("poll-exit\tmissing-id-or-token");
                    break;
                }

                var page = await FetchPageAsync(chatId, accessToken, pageToken, token).ConfigureAwait(false);

                // The page that carries offlineAt ends the loop, and its messages are not emitted.
                if (page.OfflineAt is not null)
                {
                    lock (_gate)
                    {
                        _endedCleanly = true;
                        _lastExitReason = "offlineAt";
                    }

                    RaiseStatus("YouTube chat: live đã kết thúc");
                    AppendPollLog("poll-exit\tofflineAt");
                    break;
                }

                // The cursor advances before emitting; a missing nextPageToken stores null.
                lock (_gate)
                    _pageToken = page.NextPageToken;

                // Clamped example: a suggested 2000 becomes 8000, 90000 becomes 60000, and 12000
                // stays as is.
                if (page.PollingIntervalMillis is { } suggested)
                    delayMs = Math.Clamp(suggested, 8_000, 60_000);

                // Without a suggestion, the delay left by earlier errors or a refresh is kept but
                // raised to at least 8000 ms; for example, 1000 after a refresh becomes 8000.
                delayMs = Math.Max(delayMs, 8_000);

                if (!_cursorEstablished)
                {
                    // Lần poll đầu: nạp nguyên backlog để giữ cursor, nhưng chỉ
                    // dán vào bình luận vài tin cuối (khởi động giữa live vẫn thấy
                    // chat gần đây). Tin mới phát sinh từ đây tiếp tục bình thường.
                    var catchup = SelectCatchup(page.Messages, CatchupMax);
                    // Every backlog id is marked seen so later pages do not emit it again.
                    lock (_gate)
                    {
                        foreach (var m in page.Messages)
                            _seenIds.Add(m.CommentId);
                        _cursorEstablished = true;
                    }

                    var emittedCatchup = 0;
                    foreach (var msg in catchup)
                    {
                        // Catchup copies are tagged with SourceMetadata "catchup"; a handler that
                        // throws is skipped and not counted.
                        try { CommentReceived?.Invoke(msg with { SourceMetadata = "catchup" }); emittedCatchup++; }
                        catch { /* ignore */ }
                    }

                    RaiseStatus($"YouTube chat: ingesting (catchup {emittedCatchup}/{page.Messages.Count})");
                    AppendPollLog($"poll-page\tcursor\titems={page.Messages.Count}\tcatchup={emittedCatchup}"
                        + $"\tnext={(page.NextPageToken == null ? "none" : "yes")}");
                }
                else
                {
                    var emitted = 0;
                    foreach (var msg in page.Messages)
                    {
                        bool added;
                        // HashSet.Add returns false for a known id, such as the echo of a posted
                        // message, which is then skipped.
                        lock (_gate) added = _seenIds.Add(msg.CommentId);
                        if (!added)
                            continue;
                        try { CommentReceived?.Invoke(msg); emitted++; }
                        catch { /* ignore per-message */ }
                    }

                    AppendPollLog($"poll-page\tlive\titems={page.Messages.Count}\temit={emitted}"
                        + $"\tnext={(page.NextPageToken == null ? "none" : "yes")}"
                        + $"\tdelay={delayMs}");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                lock (_gate) _lastExitReason = "cancelled";
                AppendPollLog("poll-exit\tcancelled");
                break;
            }
            catch (YoutubeLiveChatEndedException ex)
            {
                lock (_gate)
                {
                    _endedCleanly = true;
                    _lastExitReason = "live-ended:" + Truncate(ex.Message);
                }

                RaiseStatus("YouTube chat: live đã kết thúc (" + Truncate(ex.Message) + ")");
                AppendPollLog("poll-exit\tlive-ended\t" + Truncate(ex.Message));
                break;
            }
            catch (YoutubeQuotaExceededException ex)
            {
                lock (_gate) _lastExitReason = "quota";
                RaiseStatus("YouTube chat: hết quota API — dừng poll tới khi reset (~14:00 VN)");
                AppendPollLog("poll-exit\tquota\t" + Truncate(ex.Message));
                break;
            }
            catch (UnauthorizedAccessException ex)
            {
                // An unauthorized error whose message mentions quota stops the loop the same way a
                // quota error does.
                if (ex.Message.Contains("quota", StringComparison.OrdinalIgnoreCase))
                {
                    lock (_gate) _lastExitReason = "quota";
                    RaiseStatus("YouTube chat: hết quota API — dừng poll tới khi reset (~14:00 VN)");
                    AppendPollLog("poll-exit\tquota\t" + Truncate(ex.Message));
                    break;
                }

                AppendPollLog("poll-err\t403/401\t" + Truncate(ex.Message));

                // Only messages that start with "401" try a refresh, and a 403 never does; after a
                // successful refresh the request is retried after 1000 ms.
                if (ex.Message.StartsWith("401", StringComparison.Ordinal)
                    && await TryRefreshAccessTokenAsync(token).ConfigureAwait(false))
                {
                    RaiseStatus("YouTube chat: polling…");
                    delayMs = 1000;
                }
                else
                {
                    RaiseStatus("YouTube chat: " + Truncate(ex.Message) + " · retry");
                    // Backoff example: 8000 is raised to 15000 and doubled to 30000, then the next
                    // failure gives 60000, which is the cap.
                    delayMs = Math.Min(Math.Max(delayMs, 15000) * 2, 60000);
                }
            }
            catch (Exception ex)
            {
                RaiseStatus("YouTube chat: " + Truncate(ex.Message));
                AppendPollLog("poll-err\t" + Truncate(ex.Message));
                // Generic failures, including 429, double the delay up to 30000: 8000 becomes
                // 16000, then 30000.
                delayMs = Math.Min(delayMs * 2, 30000);
            }

            try
            {
                // Cancelling during the wait ends the loop with its own exit reason.
                await Task.Delay(delayMs, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                lock (_gate) _lastExitReason = "cancelled-delay";
                AppendPollLog("poll-exit\tcancelled-delay");
                break;
            }
        }

        // On exit the chat id and token are cleared, so ActiveLiveChatId becomes null, while
        // _lastChatId and the cursor remain for a resume. The exit reason is overwritten only if
        // no branch set one.
        lock (_gate)
        {
            _liveChatId = null;
            _accessToken = null;
            if (_lastExitReason is "running" or "init")
                _lastExitReason = token.IsCancellationRequested ? "cancelled" : "loop-end";
        }
    }

    /// <summary>
    /// One fetched page, with mapped messages, the next-page cursor, the server's suggested
    /// interval and the offline time.
    /// </summary>
    private sealed record ChatPage(
        IReadOnlyList<LiveComment> Messages,
        string? NextPageToken,
        int? PollingIntervalMillis,
        DateTimeOffset? OfflineAt);

    /// <summary>
    /// Chọn tối đa <paramref name="max"/> tin nhắn gần nhất (catchup lần poll đầu),
    /// sắp theo thời điểm publish YouTube, thiếu thì theo lúc nhận.
    /// </summary>
    private static List<LiveComment> SelectCatchup(IReadOnlyList<LiveComment> messages, int max)
    {
        // Sorts by PublishedAt, falling back to ReceivedAt, and keeps the newest max messages;
        // with 10 messages and max 6, the first 4 are skipped.
        if (messages.Count == 0 || max <= 0)
            return new List<LiveComment>();

        var ordered = messages
            .OrderBy(m => m.PublishedAt ?? m.ReceivedAt)
            .ToList();
        return ordered.Count <= max
            ? ordered
            : ordered.Skip(ordered.Count - max).ToList();
    }

    private static void AppendPollLog(string line)
    {
        // Tab-separated line prefixed with a UTC round-trip ("o") timestamp.
        var full = $"{DateTimeOffset.UtcNow:o}\t{line}\n";
        // Fire-and-forget write on the thread pool; concurrent lines may land out of order, and
        // failures are ignored.
        _ = Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PollLogPath)!);
                LogFile.Append(PollLogPath, full);
            }
            catch { /* ignore logging failure */ }
        });
    }

    private async Task<ChatPage> FetchPageAsync(
        string liveChatId,
        string accessToken,
        string? pageToken,
        CancellationToken token)
    {
        // Asks for up to 200 items and includes authorDetails, which MapMessage reads for author
        // fields.
        var url = $"https://www.googleapis.com/youtube/v3/liveChat/messages?part=snippet,authorDetails&liveChatId={Uri.EscapeDataString(liveChatId)}&maxResults=200";
        if (!string.IsNullOrWhiteSpace(pageToken))
            url += $"&pageToken={Uri.EscapeDataString(pageToken!)}";

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var resp = await _http.SendAsync(req, token).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(token).ConfigureAwait(false);

        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("401 token expired");

        if (!resp.IsSuccessStatusCode)
        {
            // Live-ended is tested before quota and before 403, so a 403 that carries a
            // liveChatEnded reason ends the loop instead of retrying.
            var reason = TryReadErrorReason(body) ?? $"HTTP {(int)resp.StatusCode}";
            if (IsLiveEndedReason(reason))
                throw new YoutubeLiveChatEndedException(reason);
            if (IsQuotaExceeded(reason))
                throw new YoutubeQuotaExceededException(reason);
            if (resp.StatusCode == HttpStatusCode.Forbidden)
                throw new UnauthorizedAccessException($"403 forbidden / insufficientPermissions: {Truncate(reason)}");
            // 429 becomes an InvalidOperationException, which the loop handles with the generic
            // backoff.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                throw new InvalidOperationException("429 rateLimitExceeded");
            throw new InvalidOperationException($"liveChatMessages.list failed: {Truncate(reason)}");
        }

        // An empty or "null" body throws; malformed JSON throws from Parse, and both reach the
        // loop's generic catch.
        var root = JsonNode.Parse(body)?.AsObject() ?? throw new InvalidOperationException("empty liveChat response");
        var nextToken = root["nextPageToken"]?.GetValue<string>();
        var pollMillis = root["pollingIntervalMillis"]?.GetValue<int>();
        DateTimeOffset? offlineAt = null;
        // A missing offlineAt passes null to TryParse, which returns false and leaves offlineAt
        // null.
        if (DateTimeOffset.TryParse(root["offlineAt"]?.GetValue<string>(), out var off))
            offlineAt = off;

        var outMsgs = new List<LiveComment>();
        var items = root["items"]?.AsArray();
        if (items is not null)
        {
            foreach (var item in items)
            {
                // Items that MapMessage rejects are dropped from the page.
                var mapped = MapMessage(item);
                if (mapped is not null)
                    outMsgs.Add(mapped);
            }
        }

        return new ChatPage(outMsgs, nextToken, pollMillis, offlineAt);
    }

    /// <summary>
    /// A message is kept only with a non-blank id and a non-blank trimmed displayMessage. Non-text
    /// events pass when they carry display text, and their type string becomes MessageType.
    /// </summary>
    private static LiveComment? MapMessage(JsonNode? item)
    {
        if (item is null)
            return null;

        var id = item["id"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(id))
            return null;

        var snippet = item["snippet"];
        var kind = snippet?["type"]?.GetValue<string>() ?? "other";
        if (!string.Equals(kind, "textMessageEvent", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(kind, "textMessageEvent", StringComparison.OrdinalIgnoreCase))
        {
            var display = snippet?["displayMessage"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(display))
                return null;
        }

        var text = snippet?["displayMessage"]?.GetValue<string>()?.Trim();
        if (string.IsNullOrWhiteSpace(text))
            return null;

        DateTimeOffset? publishedAt = null;
        var pub = snippet?["publishedAt"]?.GetValue<string>();
        if (DateTimeOffset.TryParse(pub, out var pubUtc))
            publishedAt = pubUtc;

        var author = item["authorDetails"];
        // The author name falls back to "YouTube" when authorDetails has no display name.
        var name = author?["displayName"]?.GetValue<string>()?.Trim() ?? "YouTube";
        var channelId = author?["channelId"]?.GetValue<string>();
        var thumb = author?["profileImageUrl"]?.GetValue<string>();

        var isOwner = author?["isChatOwner"]?.GetValue<bool>() ?? false;
        var isMod = author?["isChatModerator"]?.GetValue<bool>() ?? false;
        var isSponsor = author?["isChatSponsor"]?.GetValue<bool>() ?? false;

        decimal? superChatAmount = null;
        string? currency = null;

        var scd = snippet?["superChatDetails"];
        if (scd is not null)
        {
            // amountMicros is a string in millionths: "5000000" becomes 5. A present
            // superChatDetails also sets MessageType to superChatEvent.
            if (decimal.TryParse(scd["amountMicros"]?.GetValue<string>(), out var micros))
                superChatAmount = micros / 1_000_000m;
            currency = scd["currency"]?.GetValue<string>();
            kind = "superChatEvent";
        }

        // ReceivedAt is stamped at mapping time in UTC.
        return new LiveComment(
            CommentId: id!,
            Author: name,
            Message: text!,
            Source: "youtube",
            ReceivedAt: DateTimeOffset.UtcNow,
            AuthorId: channelId,
            AuthorAvatarUrl: thumb,
            PublishedAt: publishedAt,
            MessageType: kind,
            IsOwner: isOwner,
            IsModerator: isMod,
            IsMember: isSponsor,
            Amount: superChatAmount,
            Currency: currency);
    }

    /// <summary>
    /// Case-insensitive substring match against the reason text produced by TryReadErrorReason.
    /// </summary>
    private static bool IsLiveEndedReason(string? reasonOrMessage)
    {
        if (string.IsNullOrWhiteSpace(reasonOrMessage))
            return false;

        return reasonOrMessage.Contains("liveChatEnded", StringComparison.OrdinalIgnoreCase)
               || reasonOrMessage.Contains("liveChatNotFound", StringComparison.OrdinalIgnoreCase)
               || reasonOrMessage.Contains("live chat that has ended", StringComparison.OrdinalIgnoreCase)
               || reasonOrMessage.Contains("The live chat is no longer live", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsQuotaExceeded(string? reasonOrMessage)
    {
        if (string.IsNullOrWhiteSpace(reasonOrMessage))
            return false;

        return reasonOrMessage.Contains("quotaExceeded", StringComparison.OrdinalIgnoreCase)
               || reasonOrMessage.Contains("dailyLimitExceeded", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the first errors[].reason from a Google error body and appends ": message" when
    /// present, so "quotaExceeded" with message "x" gives "quotaExceeded: x". Returns null when no
    /// reason exists or parsing fails, and callers then fall back to "HTTP status".
    /// </summary>
    private static string? TryReadErrorReason(string body)
    {
        try
        {
            var err = JsonNode.Parse(body)?["error"];
            var reason = err?["errors"]?.AsArray()?.FirstOrDefault()?["reason"]?.GetValue<string>();
            var msg = JsonNode.Parse(body)?["error"]?["message"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(reason))
                return reason + (string.IsNullOrWhiteSpace(msg) ? "" : ": " + msg);
        }
        catch { /* ignore */ }
        return null;
    }

    private void RaiseStatus(string text)
    {
        // Handler exceptions are swallowed so status reporting never breaks polling or stopping.
        try { StatusChanged?.Invoke(text); } catch { /* ignore */ }
    }

    /// <summary>
    /// Keeps the first 200 characters and adds an ellipsis, so a 250-character string becomes 201
    /// characters.
    /// </summary>
    private static string Truncate(string s) =>
        s.Length <= 200 ? s : s[..200] + "…";
}
