using WelroVex.Studio.Domain.Comments;

namespace WelroVex.Studio.Services;

/// <summary>
/// Polls the comments of a running live room through the backend (the platform token stays in the
/// cloud) and hands each new one on as a <see cref="LiveComment"/>. A subclass reads one page and
/// keeps its paging position between polls, so each comment arrives once. Events are raised on the
/// poller's thread.
/// </summary>
public abstract class BackendCommentPoller
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(15);

    private readonly string _platformName;
    private CancellationTokenSource? _cts;

    protected BackendCommentPoller(IWelroVexApiClient api, string baseUrl, string accessToken, Guid workspaceId, Guid liveId, string platformName)
    {
        Api = api;
        BaseUrl = baseUrl;
        AccessToken = accessToken;
        WorkspaceId = workspaceId;
        LiveId = liveId;
        _platformName = platformName;
    }

    protected IWelroVexApiClient Api { get; }
    protected string BaseUrl { get; }
    protected string AccessToken { get; }
    protected Guid WorkspaceId { get; }
    protected Guid LiveId { get; }

    public event Action<LiveComment>? CommentReceived;

    /// <summary>Status text for the comment card: an error while reading, "" once reading works again.</summary>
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

    /// <summary>Reads the next page and moves the paging position past it.</summary>
    protected abstract Task<IReadOnlyList<LiveComment>> ReadNextAsync(CancellationToken ct);

    /// <summary>True when the error means the live room is gone: polling then stops after <see cref="OnSessionGone"/>.</summary>
    protected virtual bool EndsSession(Exception ex) => false;

    protected virtual void OnSessionGone(Exception ex)
    {
    }

    private async Task PollAsync(CancellationToken ct)
    {
        var failing = false;
        var delay = PollInterval;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var comments = await ReadNextAsync(ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested)
                    return;
                foreach (var comment in comments)
                {
                    try { CommentReceived?.Invoke(comment); } catch { }
                }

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
            catch (Exception ex) when (EndsSession(ex))
            {
                OnSessionGone(ex);
                return;
            }
            catch (Exception ex)
            {
                // Errors are reported once per failing streak and retried with a growing pause,
                // up to MaxBackoff.
                if (!failing)
                {
                    failing = true;
                    try { StatusChanged?.Invoke($"Chưa đọc được bình luận {_platformName}: " + ex.Message); } catch { }
                }
                delay = TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, delay.Ticks * 2));
            }

            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }
}
