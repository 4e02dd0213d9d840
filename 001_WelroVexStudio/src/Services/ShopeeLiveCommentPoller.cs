using WelroVex.Studio.Domain.Comments;

namespace WelroVex.Studio.Services;

/// <summary>
/// Reads the comments of a running Shopee live room through the backend (the Shopee token stays
/// in the cloud) and hands each new one on as a <see cref="LiveComment"/>. Comments are paged by
/// offset; the poller keeps the offset between polls, so each comment arrives once.
/// Events are raised on the poller's thread.
/// </summary>
public sealed class ShopeeLiveCommentPoller
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(15);

    /// <summary>Backend error codes meaning the live room is gone, so polling cannot continue.</summary>
    private static readonly HashSet<string> SessionGoneCodes = new(StringComparer.Ordinal)
    {
        "LIVE_SESSION_NOT_FOUND", "SHOPEE_LIVE_SESSION_NOT_FOUND", "LIVE_SESSION_ENDED",
        "SHOP_NOT_FOUND", "SHOPEE_LIVESTREAM_UNAVAILABLE",
    };

    private readonly IWelroVexApiClient _api;
    private readonly string _baseUrl;
    private readonly string _accessToken;
    private readonly Guid _workspaceId;
    private readonly Guid _liveId;
    private CancellationTokenSource? _cts;
    private int _offset;

    public ShopeeLiveCommentPoller(IWelroVexApiClient api, string baseUrl, string accessToken, Guid workspaceId, Guid liveId)
    {
        _api = api;
        _baseUrl = baseUrl;
        _accessToken = accessToken;
        _workspaceId = workspaceId;
        _liveId = liveId;
    }

    public event Action<LiveComment>? CommentReceived;

    /// <summary>Status text for the Shopee card: an error while reading, "" once reading works again.</summary>
    public event Action<string>? StatusChanged;

    /// <summary>The live room is gone on Shopee's side; carries the backend's error code. Polling has stopped.</summary>
    public event Action<string>? SessionLost;

    public void Start()
    {
        if (_cts is not null)
            return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _ = Task.Run(() => PollAsync(token), token);
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        try { _cts?.Dispose(); } catch { }
        _cts = null;
    }

    private async Task PollAsync(CancellationToken ct)
    {
        var failing = false;
        var delay = PollInterval;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var page = await _api.ShopeeGetCommentsAsync(_baseUrl, _accessToken, _workspaceId, _liveId, _offset, ct)
                    .ConfigureAwait(false);
                if (ct.IsCancellationRequested)
                    return;
                foreach (var c in page.Items)
                {
                    if (string.IsNullOrWhiteSpace(c.Content))
                        continue;
                    var comment = new LiveComment(
                        c.CommentId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        string.IsNullOrWhiteSpace(c.Username) ? "Shopee" : c.Username,
                        c.Content,
                        Source: "shopee",
                        ReceivedAt: DateTimeOffset.UtcNow,
                        AuthorId: c.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        PublishedAt: c.Timestamp);
                    try { CommentReceived?.Invoke(comment); } catch { }
                }

                // The server's offset never moves backwards, so a page is never read twice.
                _offset = Math.Max(_offset, page.NextOffset);
                if (failing)
                {
                    failing = false;
                    try { StatusChanged?.Invoke(""); } catch { }
                }
                delay = PollInterval;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (SessionGoneCodes.Contains(ex.Message))
            {
                try { SessionLost?.Invoke(ex.Message); } catch { }
                return;
            }
            catch (Exception ex)
            {
                // Transient errors are reported once per failing streak and retried with a growing
                // pause, up to MaxBackoff.
                if (!failing)
                {
                    failing = true;
                    try { StatusChanged?.Invoke("Chưa đọc được bình luận Shopee: " + ex.Message); } catch { }
                }
                delay = TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, delay.Ticks * 2));
            }

            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }
}
