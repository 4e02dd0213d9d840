using System.Text.Json;
using WelroVex.Studio.Domain.Analytics;

namespace WelroVex.Studio.Services;

/// <summary>
/// Records one live run (events and metric snapshots) on disk while it is on air, and hands it to
/// the analytics upload in numbered batches. Each run lives in its own folder under the runs root:
/// run.json holds the run and its upload progress, log.jsonl one event or metric per line. A run
/// left behind by an earlier start is picked up again with <see cref="LoadPending"/>; once it is
/// ended and fully uploaded its folder is removed.
/// </summary>
public sealed class LiveRunRecorder
{
    private const int MaxBatchItems = 500;
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();
    private readonly string _dir;
    private readonly List<LiveRunEvent> _events = new();
    private readonly List<LiveRunMetric> _metrics = new();
    private int _sentEvents;
    private int _sentMetrics;
    private int _sentSeq;
    private (int Seq, int Events, int Metrics)? _pendingBatch;
    private int _avgBitrateKbps;
    private double _droppedFramesPct;

    private LiveRunRecorder(string dir, Guid runId, string workspaceId, string sessionId, string sessionTitle,
        string platform, DateTimeOffset startedUtc, string? configJson)
    {
        _dir = dir;
        RunId = runId;
        WorkspaceId = workspaceId;
        SessionId = sessionId;
        SessionTitle = sessionTitle;
        Platform = platform;
        StartedUtc = startedUtc;
        ConfigJson = configJson;
    }

    public Guid RunId { get; }
    public string WorkspaceId { get; }
    public string SessionId { get; }
    public string SessionTitle { get; }
    public string Platform { get; }
    public DateTimeOffset StartedUtc { get; }
    public string? ConfigJson { get; }
    public DateTimeOffset? EndedUtc { get; private set; }
    public bool StartSent { get; private set; }
    public bool EndSent { get; private set; }

    public bool IsEnded => EndedUtc is not null;

    /// <summary>Ended, and the start, every event and metric, and the end have reached the server.</summary>
    public bool IsDone
    {
        get
        {
            lock (_gate)
                return IsEnded && StartSent && EndSent
                       && _sentEvents == _events.Count && _sentMetrics == _metrics.Count;
        }
    }

    /// <summary>Seconds since the start; stops counting at the end.</summary>
    public double Elapsed => Math.Max(0, ((EndedUtc ?? DateTimeOffset.UtcNow) - StartedUtc).TotalSeconds);

    /// <summary>Starts a new run and writes it to disk (IO errors reach the caller).</summary>
    public static LiveRunRecorder Start(string root, Guid runId, string workspaceId, string sessionId,
        string sessionTitle, string platform, DateTimeOffset startedUtc, string? configJson)
    {
        var dir = Path.Combine(root, runId.ToString("N"));
        Directory.CreateDirectory(dir);
        var run = new LiveRunRecorder(dir, runId, workspaceId ?? "", sessionId ?? "", sessionTitle ?? "",
            platform ?? "", startedUtc, configJson);
        run.SaveMeta(throwOnError: true);
        return run;
    }

    /// <summary>
    /// Runs under <paramref name="root"/> started within the last <paramref name="maxAgeDays"/> days
    /// that still owe the server something. Unreadable folders are skipped.
    /// </summary>
    public static IReadOnlyList<LiveRunRecorder> LoadPending(string root, int maxAgeDays)
    {
        var list = new List<LiveRunRecorder>();
        if (!Directory.Exists(root)) return list;
        var oldest = DateTimeOffset.UtcNow.AddDays(-maxAgeDays);
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            LiveRunRecorder? run;
            try { run = Load(dir); }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { continue; }
            if (run is null || run.StartedUtc < oldest || run.IsDone) continue;
            list.Add(run);
        }
        return list.OrderBy(r => r.StartedUtc).ToList();
    }

    /// <summary>Adds an event stamped at the current second of the run (unless it carries its own); ignored after the end.</summary>
    public void Log(LiveRunEvent e)
    {
        lock (_gate)
        {
            if (IsEnded) return;
            if (e.T == 0) e = e with { T = Math.Round(Elapsed, 1) };
            _events.Add(e);
            Append("e", e);
        }
    }

    /// <summary>Adds a metric snapshot stamped at the current whole second (unless it carries its own); ignored after the end.</summary>
    public void AddMetric(LiveRunMetric m)
    {
        lock (_gate)
        {
            if (IsEnded) return;
            if (m.T == 0) m = m with { T = (int)Elapsed };
            _metrics.Add(m);
            Append("m", m);
        }
    }

    /// <summary>Viewer comments logged in the last <paramref name="seconds"/> seconds of the run.</summary>
    public int CommentsInLastSeconds(int seconds)
    {
        lock (_gate)
        {
            var from = Elapsed - seconds;
            return _events.Count(e => e.Type == "comment" && e.T >= from);
        }
    }

    /// <summary>Stream quality so far: average bitrate and the share of dropped frames in %.</summary>
    public void SetStreamQuality(int avgBitrateKbps, double droppedFramesPct)
    {
        lock (_gate)
        {
            _avgBitrateKbps = avgBitrateKbps;
            _droppedFramesPct = droppedFramesPct;
        }
    }

    public void End(DateTimeOffset endedUtc)
    {
        lock (_gate)
        {
            if (IsEnded) return;
            EndedUtc = endedUtc;
            SaveMeta(throwOnError: false);
        }
    }

    /// <summary>
    /// The next batch of events and metrics not yet sent (at most 500 of each), numbered one past the
    /// last batch sent, with the summary so far; null when nothing is left.
    /// </summary>
    public LiveRunBatch? NextBatch()
    {
        lock (_gate)
        {
            if (_sentEvents == _events.Count && _sentMetrics == _metrics.Count)
            {
                _pendingBatch = null;
                return null;
            }
            var events = _events.Skip(_sentEvents).Take(MaxBatchItems).ToList();
            var metrics = _metrics.Skip(_sentMetrics).Take(MaxBatchItems).ToList();
            var seq = _sentSeq + 1;
            _pendingBatch = (seq, _sentEvents + events.Count, _sentMetrics + metrics.Count);
            return new LiveRunBatch(seq, events, metrics, BuildSummary());
        }
    }

    /// <summary>Records that the batch numbered <paramref name="seq"/> from <see cref="NextBatch"/> reached the server.</summary>
    public void MarkBatchSent(int seq)
    {
        lock (_gate)
        {
            if (_pendingBatch is not { } b || b.Seq != seq) return;
            _sentEvents = b.Events;
            _sentMetrics = b.Metrics;
            _sentSeq = seq;
            _pendingBatch = null;
            SaveMeta(throwOnError: false);
        }
    }

    public void MarkStartSent()
    {
        lock (_gate)
        {
            StartSent = true;
            SaveMeta(throwOnError: false);
        }
    }

    public void MarkEndSent()
    {
        lock (_gate)
        {
            EndSent = true;
            SaveMeta(throwOnError: false);
        }
        if (IsDone)
        {
            try { Directory.Delete(_dir, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Totals of the run so far, as the run card and the end call show them.</summary>
    public LiveRunSummary Summary
    {
        get { lock (_gate) return BuildSummary(); }
    }

    private LiveRunSummary BuildSummary()
    {
        var replies = _events.Where(e => e.Type == "reply").ToList();
        var latencies = replies.Where(e => e.LatencyMs is not null).Select(e => (double)e.LatencyMs!.Value).ToList();
        var clips = _events.Where(e => e.Type == "clip").ToList();
        var viewers = _metrics.Where(m => m.Viewers is not null).Select(m => m.Viewers!.Value).ToList();
        var likes = _metrics.Where(m => m.Likes is not null).Select(m => m.Likes!.Value).ToList();
        return new LiveRunSummary
        {
            Comments = _events.Count(e => e.Type == "comment"),
            Questions = _events.Count(e => e.Type == "comment" && e.Question == true),
            VoiceReplies = replies.Count(e => e.Mode is "voice" or "assistant"),
            TextReplies = replies.Count(e => e.Mode == "text"),
            HeldReplies = replies.Count(e => e.Mode == "held"),
            TopicClipReplies = replies.Count(e => e.Mode is "topic-clip" or "reply-clip"),
            ClipPlays = clips.Count,
            Credits = _events.Sum(e => e.Credits ?? 0),
            AvgReplyLatencyMs = latencies.Count == 0 ? 0 : (int)latencies.Average(),
            Reconnects = _events.Count(e => e.Type == "stream" && e.Reason == "reconnected"),
            DroppedFramesPct = _droppedFramesPct,
            AvgBitrateKbps = _avgBitrateKbps,
            PeakViewers = viewers.Count == 0 ? null : viewers.Max(),
            AvgViewers = viewers.Count == 0 ? null : (int)Math.Round(viewers.Average()),
            Likes = likes.Count == 0 ? null : likes.Max(),
            ClipsByRole = clips.Where(e => !string.IsNullOrWhiteSpace(e.Role))
                .GroupBy(e => e.Role!)
                .ToDictionary(g => g.Key, g => g.Count()),
        };
    }

    // ── disk ────────────────────────────────────────────────────────────────

    private string MetaPath => Path.Combine(_dir, "run.json");
    private string LogPath => Path.Combine(_dir, "log.jsonl");

    private sealed record Meta(
        Guid RunId, string? WorkspaceId, string? SessionId, string? SessionTitle, string? Platform,
        DateTimeOffset StartedUtc, string? ConfigJson, DateTimeOffset? EndedUtc,
        bool StartSent, bool EndSent, int SentSeq, int SentEvents, int SentMetrics,
        int AvgBitrateKbps, double DroppedFramesPct);

    private void SaveMeta(bool throwOnError)
    {
        var meta = new Meta(RunId, WorkspaceId, SessionId, SessionTitle, Platform, StartedUtc, ConfigJson, EndedUtc,
            StartSent, EndSent, _sentSeq, _sentEvents, _sentMetrics, _avgBitrateKbps, _droppedFramesPct);
        try
        {
            var tmp = MetaPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(meta, JsonOpts));
            File.Move(tmp, MetaPath, overwrite: true);
        }
        catch (Exception ex) when (!throwOnError && ex is IOException or UnauthorizedAccessException) { }
    }

    private void Append<T>(string kind, T item)
    {
        try
        {
            var line = JsonSerializer.Serialize(new Dictionary<string, T> { [kind] = item }, JsonOpts);
            File.AppendAllText(LogPath, line + "\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static LiveRunRecorder? Load(string dir)
    {
        var metaPath = Path.Combine(dir, "run.json");
        if (!File.Exists(metaPath)) return null;
        var meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(metaPath), JsonOpts);
        if (meta is null) return null;
        var run = new LiveRunRecorder(dir, meta.RunId, meta.WorkspaceId ?? "", meta.SessionId ?? "",
            meta.SessionTitle ?? "", meta.Platform ?? "", meta.StartedUtc, meta.ConfigJson)
        {
            EndedUtc = meta.EndedUtc,
            StartSent = meta.StartSent,
            EndSent = meta.EndSent,
        };
        run._sentSeq = meta.SentSeq;
        run._avgBitrateKbps = meta.AvgBitrateKbps;
        run._droppedFramesPct = meta.DroppedFramesPct;
        var logPath = Path.Combine(dir, "log.jsonl");
        if (File.Exists(logPath))
        {
            foreach (var line in File.ReadLines(logPath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    if (doc.RootElement.TryGetProperty("e", out var e)
                        && e.Deserialize<LiveRunEvent>(JsonOpts) is { } ev)
                        run._events.Add(ev);
                    else if (doc.RootElement.TryGetProperty("m", out var m)
                             && m.Deserialize<LiveRunMetric>(JsonOpts) is { } mv)
                        run._metrics.Add(mv);
                }
                catch (JsonException) { /* a line cut off by a crash */ }
            }
        }
        run._sentEvents = Math.Min(meta.SentEvents, run._events.Count);
        run._sentMetrics = Math.Min(meta.SentMetrics, run._metrics.Count);
        return run;
    }
}
