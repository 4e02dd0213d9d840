/*
 * Collects live comments from registered ingest sources and runs each one through Inject, which
 * raises RawReceived, plans a reply with cached session knowledge, appends a decision record and
 * raises Planned. Source comments are forwarded only between StartAsync and StopAsync, but
 * InjectManual and direct Inject calls always run. One lock guards the source list, the running
 * flag and a 30-second knowledge cache that InvalidateKnowledgeCache clears.
 */
using WelroVex.Studio.Domain.Comments;

namespace WelroVex.Studio.Application.Comments;

/// <summary>Fan-in from multiple <see cref="ICommentIngestSource"/>; orchestration + decision ledger per comment.</summary>
public sealed class CommentIngestHub
{
    private readonly CommentReplyOrchestrator _orchestrator;
    private readonly ISessionKnowledgeStore _knowledgeStore;
    private readonly IDecisionLogStore _decisionLog;
    private readonly object _gate = new();
    private readonly List<ICommentIngestSource> _sources = [];
    private bool _running;
    /// <summary>
    /// Configure falls back to these same settings when given null.
    /// </summary>
    private HostAssistantSettings _settings = new("suggest", true);
    private SessionKnowledge? _knowledgeCache;
    /// <summary>
    /// Left at default when the cache is cleared, so the age check in GetKnowledgeCached fails and
    /// forces a reload.
    /// </summary>
    private DateTime _knowledgeCacheUtc;

    public CommentIngestHub(CommentReplyOrchestrator orchestrator, ISessionKnowledgeStore knowledgeStore, IDecisionLogStore decisionLog)
    {
        _orchestrator = orchestrator;
        _knowledgeStore = knowledgeStore;
        _decisionLog = decisionLog;
    }

    public event Action<CommentReplyPlan>? Planned;
    public event Action<LiveComment>? RawReceived;

    public void Configure(HostAssistantSettings settings)
    {
        _settings = settings ?? new HostAssistantSettings("suggest", true);
    }

    /// <summary>Flow library / site guide ghi file — lần inject sau nạp lại tri thức mới.</summary>
    public void InvalidateKnowledgeCache()
    {
        lock (_gate)
        {
            _knowledgeCache = null;
            _knowledgeCacheUtc = default;
        }
    }

    public void Register(ICommentIngestSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        lock (_gate)
        {
            // Re-registering is ignored so the handler is not attached twice, which would inject
            // every comment twice.
            if (_sources.Contains(source)) return;
            _sources.Add(source);
            source.CommentReceived += OnSourceComment;
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The flag is set before the sources start, so comments raised while they start up are
        // already forwarded.
        lock (_gate) _running = true;
        foreach (var source in SnapshotSources())
            await source.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate) _running = false;
        foreach (var source in SnapshotSources())
            await source.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Inject from any source; plans the reply and appends it to the decision log.</summary>
    public CommentReplyPlan Inject(LiveComment comment, DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(comment);
        // Subscriber exceptions are swallowed so a failing listener cannot stop planning or
        // logging.
        try { RawReceived?.Invoke(comment); } catch { /* bus/popup */ }
        var knowledge = GetKnowledgeCached();
        var plan = _orchestrator.Plan(comment, knowledge, _settings, now ?? DateTimeOffset.UtcNow);
        // The record takes the current UTC time even when a different now was passed for planning.
        _decisionLog.Append(new DecisionRecord(
            DateTimeOffset.UtcNow,
            comment.CommentId,
            comment.Author,
            comment.Message,
            plan.Draft.Intent,
            plan.Draft.Suggestion,
            plan.Reason,
            plan.Mode,
            null));
        try { Planned?.Invoke(plan); } catch { /* avatar / UI bus */ }
        return plan;
    }

    /// <summary>Host operator tự gõ bình luận giả lập (luôn thật sự chạy orchestration).</summary>
    public CommentReplyPlan InjectManual(string author, string message, string source = "manual")
    {
        var id = $"manual-{Guid.NewGuid():N}";
        var comment = new LiveComment(id, author.Trim(), message.Trim(), source, DateTimeOffset.UtcNow);
        return Inject(comment);
    }

    private void OnSourceComment(LiveComment comment)
    {
        // Inject runs outside the lock, so a slow plan does not block Register, Start or Stop.
        lock (_gate)
            if (!_running) return;
        Inject(comment);
    }

    private List<ICommentIngestSource> SnapshotSources()
    {
        // The copy lets Start and Stop await each source without holding the lock, even if
        // Register runs meanwhile.
        lock (_gate) return _sources.ToList();
    }

    private SessionKnowledge GetKnowledgeCached()
    {
        lock (_gate)
        {
            // Example: loaded at 10:00:00, a call at 10:00:29 reuses it, and one at 10:00:30
            // reloads.
            if (_knowledgeCache is not null && DateTime.UtcNow - _knowledgeCacheUtc < TimeSpan.FromSeconds(30))
                return _knowledgeCache;
        }

        // Loading happens outside the lock, so concurrent misses may each load, and the last one
        // stored wins.
        var loaded = _knowledgeStore.Load();
        lock (_gate)
        {
            _knowledgeCache = loaded;
            _knowledgeCacheUtc = DateTime.UtcNow;
            return loaded;
        }
    }
}
