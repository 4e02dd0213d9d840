/*
 * Runs a YouTube live chat attachment on top of an auth store, an OAuth service, a broadcast
 * resolver and an ingest source. StartAttachAsync launches a background loop that finds a
 * liveChatId (from ingest, a given video, or the active broadcast) and awaits the ingest's
 * polling. When polling returns, the loop picks a state and a growing delay from the ingest's exit
 * flags, then tries again. _gate guards state, status text and the attach token, and every visible
 * change raises StateChanged outside the lock. Separate entry points handle sign-in, sign-out,
 * viewer stats and sending chat text through the same ingest source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WelroVex.Studio.Domain.Comments.Youtube;

namespace WelroVex.Studio.Infrastructure.Comments.Youtube;

/// <summary>
/// YouTube Live Chat orchestrator: OAuth -> resolve broadcast -> poll -> emit normalized messages.
/// No UI code.
/// </summary>
public sealed class YoutubeLiveChatController : IYoutubeLiveChatController
{
    /// <summary>
    /// Upper bound on the browser sign-in in EnsureAuthorizedAsync, applied through a linked token
    /// so the caller can still cancel sooner.
    /// </summary>
    private static readonly TimeSpan InteractiveSignInTimeout = TimeSpan.FromMinutes(3);
    private readonly IYoutubeAuthStore _authStore;
    private readonly YoutubeOAuthService _oauth;
    private readonly IYoutubeBroadcastResolver _resolver;
    private readonly YoutubeLiveChatIngestSource _ingest;

    /// <summary>
    /// Guards _state, _statusText and _attachCts; _liveVideoId is read and written without it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Owns the current attach loop's cancellation; replaced in StartAttachAsync and taken out (set
    /// to null) in StopAttachAsync.
    /// </summary>
    private CancellationTokenSource? _attachCts;
    private YoutubeChatAttachState _state = YoutubeChatAttachState.Detached;
    private string _statusText = "YouTube chat: idle";
    /// <summary>
    /// Broadcast id cached between GetLiveStatsAsync calls, so the active broadcast is looked up
    /// only when the cache is empty.
    /// </summary>
    private string? _liveVideoId;

    public YoutubeLiveChatController(
        IYoutubeAuthStore authStore,
        YoutubeOAuthService oauth,
        IYoutubeBroadcastResolver resolver,
        YoutubeLiveChatIngestSource ingest)
    {
        _authStore = authStore;
        _oauth = oauth;
        _resolver = resolver;
        _ingest = ingest;

        // The ingest source calls back here for fresh access tokens, so token refresh stays in the
        // OAuth service.
        _ingest.AccessTokenRefresher = ct => _oauth.GetValidAccessTokenAsync(ct);
        _ingest.StatusChanged += text =>
        {
            bool changed;
            lock (_gate)
            {
                // The change test runs before the blank check, so blank text can still raise
                // StateChanged while keeping the old status; e.g. status "x" with text "" gives
                // changed = true and _statusText stays "x".
                changed = !string.Equals(_statusText, text, StringComparison.Ordinal);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    _statusText = text;
                }
            }

            if (!changed)
            {
                return;
            }

            try
            {
                // Raised outside the lock, so handlers never run while _gate is held.
                StateChanged?.Invoke();
            }
            catch
            {
                // Never let UI event handlers break polling
            }
        };
    }

    public YoutubeChatAttachState State
    {
        get { lock (_gate) return _state; }
    }

    public string StatusText
    {
        get { lock (_gate) return _statusText; }
    }

    /// <summary>
    /// True if a refresh token is flagged or stored tokens load; no network call is made.
    /// </summary>
    public bool IsAuthorized => _authStore.HasRefreshToken || _authStore.TryLoadTokens() is not null;

    public bool IsAttachActive
    {
        get
        {
            lock (_gate)
            {
                // The same test StartAttachAsync makes before it keeps a running loop.
                return _attachCts is { IsCancellationRequested: false }
                       && (_state == YoutubeChatAttachState.WaitingForBroadcast
                           || (_state == YoutubeChatAttachState.PollingIngest && _ingest.IsPolling));
            }
        }
    }

    public event Action? StateChanged;

    public YoutubeLiveChatIngestSource IngestSource => _ingest;

    /// <summary>
    /// Tries a silent token refresh first when a refresh token exists, then falls back to
    /// interactive sign-in, returning true on success and false with AuthRequired otherwise.
    /// </summary>
    public async Task<bool> EnsureAuthorizedAsync(CancellationToken cancellationToken = default)
    {
        var expired = false;
        if (_authStore.HasRefreshToken)
        {
            try
            {
                await _oauth.GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                SetState(YoutubeChatAttachState.Detached, "YouTube: đã liên kết tài khoản");
                return true;
            }
            catch (YoutubeReauthRequiredException)
            {
                // Only switches the status message below to the expired-link wording; the flow
                // still goes to interactive sign-in.
                expired = true;
            }
            catch
            {
                // Transient; interactive auth below may still succeed
            }
        }

        SetState(YoutubeChatAttachState.Authorizing, expired
            ? "YouTube: liên kết đã hết hạn — đăng nhập Google lại trong trình duyệt (chọn tài khoản của kênh đang live)…"
            : "YouTube: đăng nhập Google trong trình duyệt (chọn tài khoản của kênh đang live)…");

        using var signIn = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // After the timeout the linked token cancels, which the filtered catch below tells apart
        // from the caller's own cancellation.
        signIn.CancelAfter(InteractiveSignInTimeout);

        try
        {
            await _oauth.AuthorizeInteractiveAsync(signIn.Token).ConfigureAwait(false);
            SetState(YoutubeChatAttachState.Detached, "YouTube: đã liên kết tài khoản");
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            SetState(
                YoutubeChatAttachState.AuthRequired,
                "YouTube: chưa hoàn tất đăng nhập Google sau 3 phút — bấm Chat trực tuyến để thử lại.");
            return false;
        }
        catch (Exception ex)
        {
            SetState(YoutubeChatAttachState.AuthRequired, $"YouTube OAuth: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Clears stored tokens and reports Detached, but does not stop a running attach loop.
    /// </summary>
    public Task SignOutAsync()
    {
        _authStore.ClearTokens();
        SetState(YoutubeChatAttachState.Detached, "YouTube: đã đăng xuất");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns at once; the attach loop runs on the thread pool and reports progress only through
    /// State, StatusText and StateChanged.
    /// </summary>
    public Task StartAttachAsync(string? knownVideoId = null, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // A live attach is kept only if it is waiting for a broadcast, or is in PollingIngest
            // with the ingest still polling; PollingIngest with polling stopped falls through and
            // restarts.
            if (_attachCts is not null &&
                !_attachCts.IsCancellationRequested &&
                _state is YoutubeChatAttachState.WaitingForBroadcast or YoutubeChatAttachState.PollingIngest)
            {
                // Already attached — don't restart on every UI call
                if (_ingest.IsPolling || _state == YoutubeChatAttachState.WaitingForBroadcast)
                {
                    return Task.CompletedTask;
                }
            }

            // The old loop is cancelled before the new token source replaces it, so two loops do
            // not keep running on one controller.
            _attachCts?.Cancel();
            _attachCts?.Dispose();
            _attachCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }

        var cts = _attachCts!;
        // Captures the new source's token, so this loop stops only when this specific source is
        // cancelled.
        _ = Task.Run(() => AttachLoopAsync(knownVideoId, cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAttachAsync()
    {
        CancellationTokenSource? cts;
        // The source is swapped out under the lock and cancelled outside it; a concurrent
        // StartAttachAsync then sees no active attach.
        lock (_gate)
        {
            cts = _attachCts;
            _attachCts = null;
        }

        if (cts is not null)
        {
            try { cts.Cancel(); } catch { }
            try { cts.Dispose(); } catch { }
        }

        // Polling is stopped even when no attach source existed, and Detached is set after it.
        await _ingest.StopPollingAsync().ConfigureAwait(false);
        SetState(YoutubeChatAttachState.Detached, "YouTube chat: detached");
    }

    /// <summary>
    /// Returns null when there are no tokens, no live broadcast, or any failure other than
    /// cancellation, which propagates.
    /// </summary>
    public async Task<YoutubeLiveStats?> GetLiveStatsAsync(CancellationToken cancellationToken = default)
    {
        if (!_authStore.HasRefreshToken && _authStore.TryLoadTokens() is null)
        {
            return null;
        }

        try
        {
            var accessToken = await _oauth.GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            if (_liveVideoId is null)
            {
                var active = await _resolver.ResolveActiveBroadcastAsync(accessToken, cancellationToken).ConfigureAwait(false);
                _liveVideoId = active?.BroadcastId;
            }

            if (_liveVideoId is null)
            {
                return null;
            }

            var stats = await _resolver.GetLiveStatsAsync(_liveVideoId, accessToken, cancellationToken).ConfigureAwait(false);
            // A missing viewer count clears the cache, so the next call resolves the active
            // broadcast again.
            if (stats?.ConcurrentViewers is null)
            {
                // Broadcast gone — rediscover on next tick
                _liveVideoId = null;
            }

            return stats;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }

    public async Task SendTextAsync(string message, CancellationToken cancellationToken = default)
    {
        // Null and whitespace-only messages are both rejected as empty after trimming.
        var text = (message ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Tin nhắn trống.", nameof(message));
        }

        // Prefers the chat being polled now, then the last one seen, so sending works after
        // polling has stopped.
        var chatId = _ingest.ActiveLiveChatId ?? _ingest.LastKnownLiveChatId;
        if (string.IsNullOrWhiteSpace(chatId))
        {
            throw new InvalidOperationException(
                "Chưa có liveChatId — bật Chat trực tiếp khi đang Live trên YouTube.");
        }

        var tokens = _authStore.TryLoadTokens();
        // Missing tokens or a token without chat-write scope trigger interactive sign-in before
        // any send; passing State keeps the attach state and changes only the text.
        if (tokens is null || !YoutubeOAuthService.TokenHasChatWriteScope(tokens.Scope))
        {
            SetState(State, "YouTube: cần cấp quyền gửi chat (force-ssl)…");
            await _oauth.AuthorizeInteractiveAsync(cancellationToken).ConfigureAwait(false);
        }

        var accessToken = await _oauth.GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            await _ingest.PostTextAsync(chatId!, accessToken, text, cancellationToken).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException)
        {
            await _oauth.AuthorizeInteractiveAsync(cancellationToken).ConfigureAwait(false);
            accessToken = await _oauth.GetValidAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            await _ingest.PostTextAsync(chatId!, accessToken, text, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each pass resolves a chat id, polls until the ingest returns, picks a state and a delay, and
    /// waits. The delay starts at 15 s and grows by 5 s after each wait, up to 90 s.
    /// </summary>
    private async Task AttachLoopAsync(string? knownVideoId, CancellationToken token)
    {
        SetState(YoutubeChatAttachState.WaitingForBroadcast, "YouTube: chờ studio.youtube bật Live (chưa có liveChatId)…");

        var delayMs = 15_000;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Without any stored credentials the loop ends in AuthRequired rather than
                // retrying.
                if (!_authStore.HasRefreshToken && _authStore.TryLoadTokens() is null)
                {
                    SetState(YoutubeChatAttachState.AuthRequired, "YouTube chat: chưa OAuth — bỏ qua ingest");
                    break;
                }

                var accessToken = await _oauth.GetValidAccessTokenAsync(token).ConfigureAwait(false);
                string? liveChatId = null;
                var fromIngest = _ingest.LastKnownLiveChatId;
                // The ingest's last chat id is reused only when no video id was given, so an
                // explicit video always wins.
                if (!string.IsNullOrWhiteSpace(fromIngest) && string.IsNullOrWhiteSpace(knownVideoId))
                {
                    liveChatId = fromIngest;
                }

                if (string.IsNullOrWhiteSpace(liveChatId) && !string.IsNullOrWhiteSpace(knownVideoId))
                {
                    liveChatId = await _resolver.ResolveLiveChatIdByVideoAsync(knownVideoId, accessToken, token)
                        .ConfigureAwait(false);
                }

                if (string.IsNullOrWhiteSpace(liveChatId))
                {
                    var broadcast = await _resolver.ResolveActiveBroadcastAsync(accessToken, token).ConfigureAwait(false);
                    liveChatId = broadcast?.LiveChatId;
                }

                if (!string.IsNullOrWhiteSpace(liveChatId))
                {
                    SetState(YoutubeChatAttachState.PollingIngest, "YouTube chat: ingesting");
                    // Awaited until polling ends; afterwards the ingest's flags explain why.
                    await _ingest.StartPollingAsync(liveChatId, accessToken, token).ConfigureAwait(false);
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    if (_ingest.LastPollEndedBecauseLiveOver)
                    {
                        SetState(YoutubeChatAttachState.BroadcastEnded, "YouTube chat: live đã kết thúc");
                        // Assigned, not maxed, so a delay that had reached 90 s drops back to 30 s
                        // for a new broadcast.
                        delayMs = 30_000;
                    }
                    else if (string.Equals(_ingest.LastExitReason, "quota", StringComparison.OrdinalIgnoreCase) ||
                        _ingest.LastExitReason.StartsWith("quota", StringComparison.OrdinalIgnoreCase))
                    {
                        SetState(
                            YoutubeChatAttachState.AuthRequired,
                            "YouTube hết quota API — dừng chat tới khi reset (~14:00 VN)");
                        break;
                    }
                    else
                    {
                        var exitReason = _ingest.LastExitReason;
                        SetState(YoutubeChatAttachState.WaitingForBroadcast, $"YouTube chat: poll dừng ({exitReason}) — thử lại…");
                        // Math.Max keeps any longer delay already reached; e.g. 15 000 becomes 20
                        // 000, and after the wait grows to 25 000.
                        delayMs = Math.Max(delayMs, 20_000);
                    }
                }
                else
                {
                    // With no chat id, the channel's ingest check only chooses the hint text and
                    // the minimum delay.
                    var channel = await _resolver.CheckChannelIngestAsync(accessToken, token).ConfigureAwait(false);
                    if (channel is not null && !channel.AnyStreamActive)
                    {
                        var ch = channel;
                        SetState(
                            YoutubeChatAttachState.WaitingForBroadcast,
                            $"YouTube: kênh “{ch.ChannelTitle}” đã liên kết không nhận được hình từ Studio — stream key trong Studio " +
                            $"là của kênh khác. Dán stream key của kênh “{ch.ChannelTitle}” (Cài đặt → Kết nối nền tảng → YouTube) " +
                            "hoặc liên kết lại Google đúng kênh đang live.");
                        delayMs = Math.Max(delayMs, 30_000);
                    }
                    else if (channel is not null && channel.AnyStreamActive)
                    {
                        var ch = channel;
                        SetState(
                            YoutubeChatAttachState.WaitingForBroadcast,
                            $"YouTube: kênh “{ch.ChannelTitle}” đang nhận hình nhưng chưa có buổi live — mở studio.youtube và bấm Phát trực tiếp…");
                        delayMs = Math.Max(delayMs, 20_000);
                    }
                    else if (State == YoutubeChatAttachState.BroadcastEnded)
                    {
                        SetState(YoutubeChatAttachState.WaitingForBroadcast, "YouTube: chờ live mới trên studio.youtube…");
                    }
                    else
                    {
                        SetState(YoutubeChatAttachState.WaitingForBroadcast, "YouTube: chưa Live trên studio.youtube — bật Go Live cùng kênh OAuth rồi chờ…");
                        delayMs = Math.Max(delayMs, 20_000);
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (YoutubeReauthRequiredException reauth)
            {
                SetState(YoutubeChatAttachState.AuthRequired, $"{reauth.Message} Bấm Chat trực tuyến để liên kết lại.");
                break;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Quota errors stop the loop; other unauthorized errors retry with at least 30 s.
                if (ex.Message.Contains("quota", StringComparison.OrdinalIgnoreCase))
                {
                    SetState(YoutubeChatAttachState.AuthRequired, ex.Message);
                    break;
                }

                SetState(YoutubeChatAttachState.WaitingForBroadcast, $"{ex.Message} · đang thử lại…");
                delayMs = Math.Max(delayMs, 30_000);
            }
            catch (Exception ex)
            {
                SetState(YoutubeChatAttachState.WaitingForBroadcast, $"YouTube: lỗi khi tìm buổi live — {ex.Message} · đang thử lại…");
                delayMs = Math.Max(delayMs, 20_000);
            }

            try
            {
                await Task.Delay(delayMs, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends the loop without a state change.
                break;
            }

            // Example: a fixed 20 000 wait becomes 25 000, then 30 000, and so on until it is
            // capped at 90 000.
            delayMs = Math.Min(delayMs + 5_000, 90_000);
        }
    }

    /// <summary>
    /// Stores state and status together under the lock and raises StateChanged only when either one
    /// differs, after the lock is released.
    /// </summary>
    private void SetState(YoutubeChatAttachState state, string status)
    {
        bool changed;
        lock (_gate)
        {
            changed = _state != state || _statusText != status;
            _state = state;
            _statusText = status;
        }

        if (!changed)
        {
            return;
        }

        try
        {
            StateChanged?.Invoke();
        }
        catch
        {
            // Never let UI event handlers break state transitions
        }
    }
}
