using WelroVex.Studio.Domain.Comments;

namespace WelroVex.Studio.Services;

/// <summary>
/// Reads the comments of a running Facebook live video through the backend (the page token stays
/// in the cloud) and hands each new one on as a <see cref="LiveComment"/>. Comments are paged by
/// the cursor the backend returns; the poller keeps the last cursor between polls, and also the
/// ids it has handed on, so each comment arrives once even when a page repeats its last item.
/// Events are raised on the poller's thread.
/// </summary>
public sealed class FacebookLiveCommentPoller
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(15);

    /// <summary>How many handed-on ids are remembered; older ones lie behind the cursor anyway.</summary>
    private const int SeenLimit = 2000;

    private readonly IWelroVexApiClient _api;
    private readonly string _baseUrl;
    private readonly string _accessToken;
    private readonly Guid _workspaceId;
    private readonly Guid _liveId;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _seenOrder = new();
    private CancellationTokenSource? _cts;
    private string? _after;

    public FacebookLiveCommentPoller(IWelroVexApiClient api, string baseUrl, string accessToken, Guid workspaceId, Guid liveId)
    {
        _api = api;
        _baseUrl = baseUrl;
        _accessToken = accessToken;
        _workspaceId = workspaceId;
        _liveId = liveId;
    }

    public event Action<LiveComment>? CommentReceived;

    /// <summary>Status text for the comment feed: an error while reading, "" once reading works again.</summary>
    public event Action<string>? StatusChanged;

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
                var page = await _api.FacebookGetCommentsAsync(_baseUrl, _accessToken, _workspaceId, _liveId, _after, ct)
                    .ConfigureAwait(false);
                if (ct.IsCancellationRequested)
                    return;
                foreach (var c in page.Items)
                {
                    if (string.IsNullOrWhiteSpace(c.Message) || !Remember(c.Id))
                        continue;
                    var comment = new LiveComment(
                        c.Id,
                        string.IsNullOrWhiteSpace(c.AuthorName) ? "Facebook" : c.AuthorName,
                        c.Message,
                        Source: "facebook",
                        ReceivedAt: DateTimeOffset.UtcNow,
                        AuthorId: string.IsNullOrWhiteSpace(c.AuthorId) ? null : c.AuthorId,
                        PublishedAt: c.CreatedTime);
                    try { CommentReceived?.Invoke(comment); } catch { }
                }

                // An empty cursor means no newer page yet: the next poll asks from the same place.
                if (!string.IsNullOrWhiteSpace(page.After))
                    _after = page.After;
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
            catch (Exception ex)
            {
                // Errors are reported once per failing streak and retried with a growing pause, up
                // to MaxBackoff.
                if (!failing)
                {
                    failing = true;
                    try { StatusChanged?.Invoke("Chưa đọc được bình luận Facebook: " + ex.Message); } catch { }
                }
                delay = TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, delay.Ticks * 2));
            }

            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>False for an id already handed on; a comment without an id is always new.</summary>
    private bool Remember(string? id)
    {
        if (string.IsNullOrEmpty(id))
            return true;
        if (!_seen.Add(id))
            return false;
        _seenOrder.Enqueue(id);
        if (_seenOrder.Count > SeenLimit)
            _seen.Remove(_seenOrder.Dequeue());
        return true;
    }
}
