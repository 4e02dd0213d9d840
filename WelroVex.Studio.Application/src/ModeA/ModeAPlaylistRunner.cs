using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Diagnostics;
using WelroVex.Studio.Domain.ModeA;

namespace WelroVex.Studio.Application.ModeA;

/// <summary>
/// Plays the Assets playlist into the avatar source until every clip has finished.
/// </summary>
public sealed class ModeAPlaylistRunner
{
    /// <summary>
    /// The log lives under the user's local application data folder.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WelroVex",
        "playlist.log");

    private string? _resumePath;
    private string? _preloadedPath;
    private string? _onAirHostPath;
    private DateTime? _endedSinceUtc;
    private string? _seamPath;
    private int _seamMs;
    private string? _nativeLoopPath;
    private IBroadcastEngine? _engine;
    /// <summary>
    /// The same seed feeds every Peek and Pick while one clip plays, so preload and handoff agree
    /// on the shuffled slot. It is reseeded on each clip change.
    /// </summary>
    private int _shuffleSeed = Random.Shared.Next();

    /// <summary>
    /// Next is -1 when nothing should play. ResumeIndex is set only when a queued clip is chosen.
    /// </summary>
    public readonly record struct NextClip(int Next, int? ResumeIndex, QueuedClip? Priority, bool Resumed);

    private CancellationTokenSource? _cts;
    private Task? _loop;

    public bool IsRunning
    {
        get
        {
            var t = _loop;
            // _loop is cleared by Stop, so IsRunning turns false at once.
            return t is not null && !t.IsCompleted;
        }
    }

    public bool IsSwapInProgress { get; private set; }
    public int CurrentIndex { get; private set; }
    public string? CurrentPath { get; private set; }

    public event Action<int, string>? ClipChanged;

    /// <summary>Runs before a new clip replaces the Avatar source (restore flip layout to single reference).</summary>
    public Action<ModeASession>? BeforeAdvanceClip { get; set; }

    /// <summary>Operator one-shot plays; consumed at clip handoff in Choose() (before base playlist).</summary>
    public ModeAClipQueue? PriorityQueue { get; set; }

    /// <summary>Fires when a PriorityQueue item is selected at handoff — tags Now Playing.</summary>
    public event Action<QueuedClip>? PriorityClipStarted;

    private ModeASession? _session;
    private volatile bool _advanceNow;
    private volatile bool _advanceRecords = true;

    /// <summary>Clips still to come in this pass after the one on air, queued priority clips included.</summary>
    public int Remaining => IsRunning && _session is { } s
        ? Math.Max(0, s.GetClips().Count - 1 - CurrentIndex) + (PriorityQueue?.Count ?? 0)
        : 0;

    /// <summary>
    /// Plays the next clip (a queued priority clip first) now, cutting the one on air short. With
    /// <paramref name="recordToHistory"/> false the cut clip does not count as played: the pass
    /// resumes at it.
    /// </summary>
    public void InsertNext(bool recordToHistory = true)
    {
        _advanceRecords = recordToHistory;
        _advanceNow = true;
    }

    /// <summary>After a RESUME, return to base playlist and try this slot first.</summary>
    private int? ResumeIndexIn(IReadOnlyList<string> clips)
    {
        if (_resumePath is null)
            return null;
        var i = IndexOfClip(clips, _resumePath);
        return i < 0 ? null : i;
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        try { _cts?.Dispose(); } catch { }
        _cts = null;
        _loop = null;
        IsSwapInProgress = false;
        CurrentIndex = 0;
        CurrentPath = null;
        // Start calls Stop, so this handler must be assigned after Start.
        BeforeAdvanceClip = null;
        _resumePath = null;
        _preloadedPath = null;
        _onAirHostPath = null;
        _endedSinceUtc = null;
        _advanceNow = false;
        // The seam is cleared on the engine only if one was set and the engine is still connected.
        if (_seamPath is not null)
        {
            var eng = _engine;
            if (eng is not null && eng.IsConnected)
                _ = eng.SetLoopSeamAsync("avatar", null, 0, CancellationToken.None); // fire-and-forget: not awaited, result intentionally ignored
        }
        _seamPath = null;
        _nativeLoopPath = null;
    }

    public void Start(ModeASession session, IBroadcastEngine engine, ModeABroadcastOrchestrator orchestrator)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(orchestrator);
        // Stop cancels any earlier loop and resets all handoff state before the new run.
        Stop();
        _engine = engine;
        _session = session;

        var clips = session.GetClips();
        // With no clips the loop never starts and IsRunning stays false.
        if (clips.Count == 0)
            return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            LogFile.Append(LogPath, $"{DateTime.Now:O} START clips={clips.Count} loop={session.Loop}\n");
        }
        catch { }

        CurrentIndex = 0;
        CurrentPath = clips[0];
        // Clip 0 is reported as current before the loop runs; it is not loaded here.
        try { ClipChanged?.Invoke(0, clips[0]); } catch { }

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Passing the token to Task.Run skips RunAsync entirely if Stop cancels first.
        _loop = Task.Run(() => RunAsync(session, engine, orchestrator, token), token);
    }

    /// <summary>
    /// Media may stop with state <c>stopped</c> (empty) while Ended==false before we seek back to 0.
    /// We also accept a finish after the clip nearly reached its end during playback (peak).
    /// </summary>
    public static bool IsClipFinished(MediaState state, long peakTimeMs = 0)
    {
        // Durations of 800 ms or less never count as finished, so a stale near-zero duration read
        // right after a media swap cannot end the clip.
        if (state.DurationMs <= 800)
            return false;

        // Peak must cover at least half the clip, and never less than 400 ms. For a 10000 ms clip
        // that is 5000 ms; for a 1000 ms clip it is 500 ms.
        var minGoodProgressMs = Math.Max(400, state.DurationMs / 2);
        var goodProgress = peakTimeMs >= minGoodProgressMs;

        // Still actively playing and just about to hit the end — catch it early so the
        // second clip's PREPARE runs with the engine idle, not under a live mixer.Active.
        if (state.Playing && state.TimeMs >= state.DurationMs - 650)
            return true;

        // For a 10000 ms clip, an ended state counts if time is at least 9500 ms or the peak
        // reached 5000 ms.
        if (state.Ended && (state.TimeMs >= Math.Max(400, state.DurationMs - 500) || goodProgress))
            return true;

        // Engine already reset while GetState raced ahead — peak proves we played to the end
        if (!state.Playing && !state.Ended && goodProgress &&
            (state.TimeMs >= state.DurationMs - 120 || peakTimeMs >= state.DurationMs - 500))
            return true;

        // Short clips of 2500 ms or less are accepted on Ended alone, since polling may never
        // catch their progress.
        if (state.Ended && state.DurationMs <= 2500)
            return true;
        return false;
    }

    private void Log(string msg)
    {
        try { LogFile.Append(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {msg}\n"); } catch { }
    }

    /// <summary>
    /// OBS can answer GetMediaState for a few seconds after ReplaceMedia.
    /// Until we see this clip actually playing, never treat a short duration as end-of-clip.
    /// </summary>
    private async Task RunAsync(
        ModeASession session,
        IBroadcastEngine engine,
        ModeABroadcastOrchestrator orchestrator,
        CancellationToken cancellationToken)
    {
        // Arm detection must be a real play across the whole clip, not a glance at the
        // last frame.  Some decoders cap TimeMs at DurationMs once the source goes ended,
        // so "nearly done" (TimeMs >= Duration - 650) is true at THIS clip's start.
        // Latching that on a stale isPlaying=true left the loop waiting until the cooldown
        // elapsed — which is why the playlist "didn't switch" for a long time after boot,
        // and sometimes never switched if state had gone false while the runner was blocked.
        bool armed = false;
        long peakTimeMs = 0;
        // The first 3 s of state is ignored while the host media settles.
        var coolUntil = DateTime.UtcNow.AddSeconds(3);
        var missing = 0;
        var noPlayMs = 0;

        // Single-clip soft restart of the decor videos, without touching the host media source.
        var decorCoolUntil = DateTime.UtcNow.AddSeconds(2);
        var stuckLogUntil = DateTime.UtcNow;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (!engine.IsConnected)
                {
                    Log("DISCONNECT — stopping playlist loop");
                    break;
                }

                var clips = session.GetClips();
                if (clips.Count == 0) { Log("NO_CLIPS — stopping playlist loop"); break; }
                var multi = clips.Count > 1;

                // The clip is found by path each pass, so edits to the list move CurrentIndex with
                // it.
                var i0 = IndexOfClip(clips, CurrentPath);
                if (i0 < 0)
                {
                    Log("CLIP_REMOVED path=" + Path.GetFileName(CurrentPath ?? "") + " — jump to remaining");
                    await LoadClipAsync(session, engine, orchestrator, clips, 0,
                        loop: !multi && session.Loop, cancellationToken).ConfigureAwait(false);
                    armed = false;
                    peakTimeMs = 0;
                    coolUntil = DateTime.UtcNow.AddSeconds(1.5);
                    continue;
                }
                if (i0 != CurrentIndex) CurrentIndex = i0;

                MediaState state;
                try
                {
                    state = await engine.GetMediaStateAsync("avatar", cancellationToken).ConfigureAwait(false);
                    missing = 0;
                }
                catch (Exception ex)
                {
                    missing++;
                    Log($"getState fail #{missing}: {ex.Message}");
                    // Five consecutive read failures reload the current clip. Any successful read
                    // resets the count.
                    if (missing >= 5)
                    {
                        await LoadClipAsync(session, engine, orchestrator, clips, CurrentIndex,
                            loop: !multi && session.Loop, cancellationToken).ConfigureAwait(false);
                        armed = false;
                        peakTimeMs = 0;
                        coolUntil = DateTime.UtcNow.AddSeconds(3);
                        missing = 0;
                        noPlayMs = 0;
                    }
                    await Task.Delay(400, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // During cooldown the state read only keeps the failure count fresh and is
                // otherwise ignored.
                if (DateTime.UtcNow < coolUntil)
                {
                    await Task.Delay(150, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // ── Single clip + Loop: OpenGL video-player crossfade (Looping=true) ──
                var single = !multi && session.Loop && CurrentPath is not null;
                var fadeMs = Math.Max(0, session.LoopCrossfadeMs);
                if (single && fadeMs > 0)
                {
                    // The seam is sent only when path or fade length changes. It supersedes
                    // preload and native-loop tracking, so both are cleared.
                    if (!string.Equals(_seamPath, CurrentPath, StringComparison.OrdinalIgnoreCase) || _seamMs != fadeMs)
                    {
                        await engine.SetLoopSeamAsync("avatar", CurrentPath, fadeMs, cancellationToken).ConfigureAwait(false);
                        _seamPath = CurrentPath;
                        _seamMs = fadeMs;
                        _preloadedPath = null;
                        _nativeLoopPath = null;
                        Log($"SEAM on {Path.GetFileName(CurrentPath)} fadeMs={fadeMs}");
                    }
                    if (DateTime.UtcNow >= decorCoolUntil)
                    {
                        await SoftRestartDecorVideosAsync(session, engine, cancellationToken).ConfigureAwait(false);
                        decorCoolUntil = DateTime.UtcNow.AddMilliseconds(1200);
                    }
                    armed = false;
                    peakTimeMs = 0;
                    await Task.Delay(300, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Leaving single-clip crossfade mode turns the seam off once and forces a fresh
                // arm.
                if (_seamPath is not null)
                {
                    await engine.SetLoopSeamAsync("avatar", null, 0, cancellationToken).ConfigureAwait(false);
                    Log("SEAM off");
                    _seamPath = null;
                    _preloadedPath = null;
                    armed = false;
                    peakTimeMs = 0;
                }

                if (!single)
                    _nativeLoopPath = null;
                else if (string.Equals(_nativeLoopPath, CurrentPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Native loop (fade 0): engine already restarted the source — never
                    // re-enter the arm/end gate or ReplaceMedia (same-path replace = flash+stop).
                    if (DateTime.UtcNow >= decorCoolUntil)
                    {
                        await SoftRestartDecorVideosAsync(session, engine, cancellationToken).ConfigureAwait(false);
                        decorCoolUntil = DateTime.UtcNow.AddMilliseconds(1200);
                    }
                    await Task.Delay(300, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (!armed)
                {
                    // The host path is captured while unarmed so the gate below can detect a later
                    // engine-side swap.
                    if (!string.IsNullOrEmpty(state.Path))
                        _onAirHostPath = state.Path;
                    _endedSinceUtc = null;

                    // OBS can report Playing=false and Ended=false between ReplaceMedia and the
                    // first decoded frame — treating that as a normal pause re-arms the host-swap
                    // branch and reloads the same clip for 8–20s (host "stuck"). Recover with a
                    // short Play retry; if it never plays, fall through to the human stuck-log.
                    var armLow = state.DurationMs <= 2500 ? 200 : 800;
                    // The arm window is always at least 100 ms wide. At 10000 ms it is 800–9350;
                    // at 1000 ms it is 200–350; at 900 ms it is 200–300.
                    var armHigh = Math.Max(armLow + 100, state.DurationMs - 650);
                    if (state.Playing && state.DurationMs > 800 && state.TimeMs > armLow && state.TimeMs < armHigh)
                    {
                        armed = true;
                        peakTimeMs = state.TimeMs;
                        noPlayMs = 0;
                        Log($"ARMED idx={CurrentIndex} t={state.TimeMs}/{state.DurationMs}");
                    }
                    else if (!state.Playing && !state.Ended)
                    {
                        // This counts loop passes, not measured time. Each pass waits 200 ms, so a
                        // PLAY retry fires after about 13 idle passes.
                        noPlayMs += 200;
                        if (noPlayMs >= 2500)
                        {
                            Log($"NO_PLAY retry idx={CurrentIndex}");
                            try { await engine.PlayAsync("avatar", cancellationToken).ConfigureAwait(false); } catch { }
                            noPlayMs = 0;
                        }
                    }
                    // OBS/ffmpeg can go ended=true from a glance without ever simple-reporting
                    // playing=true (thumbnail one-frame).
                    else if (state.Ended && state.DurationMs > 800)
                    {
                        armed = true;
                        // Setting peak to the full duration makes the goodProgress checks in
                        // IsClipFinished pass for this clip.
                        peakTimeMs = Math.Max(peakTimeMs, state.DurationMs);
                        Log($"ARMED-via-ENDED idx={CurrentIndex} t={state.TimeMs}/{state.DurationMs}");
                    }
                    else
                        noPlayMs = 0;
                    await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (state.TimeMs > peakTimeMs)
                    peakTimeMs = state.TimeMs;

                if (DateTime.UtcNow >= decorCoolUntil)
                {
                    await SoftRestartDecorVideosAsync(session, engine, cancellationToken).ConfigureAwait(false);
                    decorCoolUntil = DateTime.UtcNow.AddMilliseconds(1200);
                }
                // Runs every armed pass; it returns at once when the same path is already
                // preloaded.
                await PreloadNextAsync(session, engine, clips, cancellationToken).ConfigureAwait(false);

                // The gate applies only with several clips and once the on-air host path is known.
                // A path change then means the engine already swapped to the preloaded clip by
                // itself.
                var gated = multi && !string.IsNullOrEmpty(state.Path) && _onAirHostPath is not null;
                if (gated && !string.Equals(state.Path, _onAirHostPath, StringComparison.OrdinalIgnoreCase))
                {
                    // An engine-side swap is followed only if a clip was preloaded. Otherwise this
                    // pass falls through to the Ended wait below.
                    var swappedIn = _preloadedPath;
                    if (swappedIn is not null)
                    {
                        await FollowHostSwapAsync(session, engine, orchestrator, swappedIn, cancellationToken).ConfigureAwait(false);
                        armed = false;
                        peakTimeMs = 0;
                        coolUntil = DateTime.UtcNow.AddMilliseconds(400);
                        continue;
                    }
                }

                if (gated)
                {
                    if (!state.Ended)
                    {
                        _endedSinceUtc = null;
                        // Near end: poll aggressively — handoff rides on state.Ended, not duration.
                        var msRemain = state.DurationMs - state.TimeMs;
                        // Within 1500 ms of the end, polling drops to 40 ms so the Ended edge is
                        // seen quickly.
                        await Task.Delay(msRemain > 0 && msRemain < 1500 ? 40 : 200, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // Ended must hold for a full second before the runner loads the next clip
                    // itself, giving the engine's own swap time to land first.
                    _endedSinceUtc ??= DateTime.UtcNow;
                    if (DateTime.UtcNow - _endedSinceUtc.Value < TimeSpan.FromSeconds(1))
                    {
                        await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    Log($"GAPLESS fallback idx={CurrentIndex} preloaded={Path.GetFileName(_preloadedPath ?? "")}");
                }
                else if (!_advanceNow && !IsClipFinished(state, peakTimeMs))
                {
                    // Rate-limited: a stuck clip (MEDIA_STOPPED whose path never round-trips) would
                    // otherwise append ~5 lines/sec to playlist.log forever.
                    if (DateTime.UtcNow >= stuckLogUntil)
                    {
                        Log($"WAIT idx={CurrentIndex} clips={clips.Count} ended={state.Ended} playing={state.Playing} t={state.TimeMs}/{state.DurationMs} peak={peakTimeMs}");
                        stuckLogUntil = DateTime.UtcNow.AddSeconds(2);
                    }
                    await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                Log($"END idx={CurrentIndex} clips={clips.Count} ended={state.Ended} playing={state.Playing} t={state.TimeMs}/{state.DurationMs} peak={peakTimeMs}");

                try
                {
                    IsSwapInProgress = true;
                    // The list is read again because it may have changed during the awaits above.
                    clips = session.GetClips();
                    if (clips.Count == 0)
                        break;
                    multi = clips.Count > 1;
                    var i = IndexOfClip(clips, CurrentPath);
                    if (i < 0) i = 0;
                    CurrentIndex = i;

                    if (!multi)
                    {
                        if (!session.Loop) break;
                        Log("RESTART single-clip (swap to native loop)");
                        var restartIndex = 0;
                        await LoadClipAsync(session, engine, orchestrator, clips, restartIndex,
                            loop: true, cancellationToken).ConfigureAwait(false);
                        // Marks the native loop so later passes skip arm and end detection for
                        // this clip.
                        _nativeLoopPath = clips[restartIndex];
                        armed = false;
                        peakTimeMs = 0;
                        coolUntil = DateTime.UtcNow.AddSeconds(1.5);
                        continue;
                    }

                    var nextPick = PickNext(
                        clips,
                        CurrentIndex,
                        ResumeIndexIn(clips),
                        PriorityQueue,
                        session.Loop,
                        session.Shuffle ? new Random(_shuffleSeed) : null);
                    // Resume is stored as a path so it survives list edits. ResumeIndexIn resolves
                    // it again and drops it if the clip is gone.
                    _resumePath = nextPick.ResumeIndex is { } ri && ri >= 0 && ri < clips.Count ? clips[ri] : null;
                    if (nextPick.Next < 0)
                        break;
                    if (_advanceNow)
                    {
                        _advanceNow = false;
                        if (!_advanceRecords)
                            _resumePath = clips[CurrentIndex];
                    }
                    var nextIndex = nextPick.Next;
                    if (nextPick.Priority is { } pri)
                    {
                        Log($"PRIORITY {Path.GetFileName(pri.Path)} reason={pri.Reason} resume={Path.GetFileName(_resumePath)}");
                        try { PriorityClipStarted?.Invoke(pri); } catch { }
                    }
                    else if (nextPick.Resumed)
                        Log($"RESUME base idx={nextIndex}");
                    else if (nextIndex == 0)
                        Log("WRAP");
                    await LoadClipAsync(session, engine, orchestrator, clips, nextIndex,
                        loop: false, cancellationToken).ConfigureAwait(false);
                    armed = false;
                    peakTimeMs = 0;
                    coolUntil = DateTime.UtcNow.AddSeconds(1.5);
                }
                finally
                {
                    IsSwapInProgress = false;
                }
            }
            catch (OperationCanceledException)
            {
                Log("CANCEL — stopping playlist loop");
                break;
            }
            catch (Exception ex)
            {
                Log("RUN EX " + ex.Message);
                armed = false;
                // After an unexpected error the loop waits 500 ms, then polls again with detection
                // disarmed.
                try { await Task.Delay(500, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { Log("CANCEL — stopping playlist loop"); break; }
            }
        }
        Log(cancellationToken.IsCancellationRequested ? "STOP loop (cancelled)" : "STOP loop");
    }

    /// <summary>
    /// Queue always wins at the boundary after the base clip that just finished (never cut
    /// a playing clip). RESUME only fires when the queue returns null — base playlist resumes
    /// in original order. Walking 0…n after a played base is the fallback when nothing is queued.
    /// </summary>
    public static NextClip PickNext(
        IReadOnlyList<string> clips,
        int currentIndex,
        int? resumeIndex,
        ModeAClipQueue? queue,
        bool loop,
        Random? shuffle = null)
    {
        return Choose(
            clips,
            currentIndex,
            resumeIndex,
            queue?.TryDequeue(clips.ToList()),
            loop,
            shuffle);
    }

    /// <summary>What would play next without consuming the queue (for PRELOAD + handoff gate).</summary>
    public static NextClip PeekNext(
        IReadOnlyList<string> clips,
        int currentIndex,
        int? resumeIndex,
        ModeAClipQueue? queue,
        bool loop,
        Random? shuffle = null)
    {
        // Only the first queued item whose path is still in the list counts. The queue itself is
        // left untouched.
        var head = queue?.Snapshot().FirstOrDefault(q => clips.Contains(q.Path, StringComparer.OrdinalIgnoreCase));
        return Choose(clips, currentIndex, resumeIndex, head, loop, shuffle);
    }

    /// <summary>Slot that will play after the current one (for PRELOAD + handoff gate).</summary>
    public string? PeekNextClipPath(ModeASession session)
    {
        var clips = session.GetClips();
        if (clips.Count == 0) return null;
        if (clips.Count == 1)
            return session.Loop ? clips[0] : null;

        var resume = ResumeIndexIn(clips);
        var nextPick = PeekNext(clips, CurrentIndex, resume, PriorityQueue, session.Loop,
            session.Shuffle ? new Random(_shuffleSeed) : null);
        return nextPick.Next < 0 ? null : clips[nextPick.Next];
    }

    private static NextClip Choose(
        IReadOnlyList<string> clips,
        int currentIndex,
        int? resumeIndex,
        QueuedClip? priority,
        bool loop,
        Random? shuffle)
    {
        if (priority is not null)
        {
            var pi = IndexOfClip(clips, priority.Path);
            if (pi >= 0)
            {
                // Example: 5 clips, current 2, queued clip at 4, no ContinueAfter, no resume. Next
                // is 4 and resume is 3, so slot 3 plays once the queue is empty.
                var after = priority.ContinueAfter
                    ? (pi + 1) % clips.Count
                    : (resumeIndex ?? ((currentIndex + 1) % clips.Count));
                return new NextClip(pi, after, priority, false);
            }
        }

        // A resume pointing at the current slot is ignored, and normal advance applies.
        if (resumeIndex is { } ri && ri < clips.Count && ri != currentIndex)
            return new NextClip(ri, null, null, true);

        if (shuffle is not null && clips.Count > 1)
        {
            if (currentIndex < 0 || currentIndex >= clips.Count)
                return new NextClip(shuffle.Next(clips.Count), null, null, false);

            // never the current slot again
            var pick = shuffle.Next(clips.Count - 1);
            return new NextClip(pick >= currentIndex ? pick + 1 : pick, null, null, false);
        }

        var next = currentIndex + 1;
        if (next >= clips.Count)
        {
            // -1 ends the playlist; RunAsync breaks on it.
            if (!loop) return new NextClip(-1, null, null, false);
            return new NextClip(0, null, null, false);
        }
        return new NextClip(next, null, null, false);
    }

    private async Task PreloadNextAsync(
        ModeASession session,
        IBroadcastEngine engine,
        IReadOnlyList<string> clips,
        CancellationToken cancellationToken)
    {
        string? path;
        if (clips.Count > 1)
        {
            var nextPick = PeekNext(clips, CurrentIndex, ResumeIndexIn(clips), PriorityQueue, session.Loop,
                session.Shuffle ? new Random(_shuffleSeed) : null);
            path = nextPick.Next >= 0 ? clips[nextPick.Next] : null;
        }
        else
            path = session.Loop && clips.Count == 1 ? clips[0] : null;

        // _preloadedPath is set before the engine call, so a failed preload of the same path is
        // not retried until a load, swap or seam change clears it.
        if (path is null || string.Equals(path, _preloadedPath, StringComparison.OrdinalIgnoreCase))
            return;

        _preloadedPath = path;
        try
        {
            // Single-clip native-looping slots need "restart on activation" so the host
            // never goes ended.
            var nativeLoop = clips.Count == 1 && session.Loop;
            await engine.PreloadMediaAsync(
                new ReplaceMediaRequest("avatar", path,
                    nativeLoop,
                    !nativeLoop),
                cancellationToken).ConfigureAwait(false);

            // Pre-stage the twin chroma for the incoming clip while the on-air clip is still playing.
            try
            {
                // A chroma failure is only logged; the media preload still stands.
                await engine.SetChromaKeyAsync(
                    session.ChromaRequestFor("avatar", path) with { Target = "twin" },
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception chromaEx) when (chromaEx is not OperationCanceledException)
            {
                Log("PRELOAD chroma fail " + Path.GetFileName(path) + ": " + chromaEx.Message);
            }

            Log("PRELOAD " + Path.GetFileName(path));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log("PRELOAD fail " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    /// <summary>
    /// After host ReplaceMedia: follow onto preloaded clip and reset decor — no PLAY/TRIGGER
    /// (those re-ran ReplaceMedia and looped the same clip).
    /// </summary>
    private async Task FollowHostSwapAsync(
        ModeASession session,
        IBroadcastEngine engine,
        ModeABroadcastOrchestrator orchestrator,
        string swappedIn,
        CancellationToken cancellationToken)
    {
        var clips = session.GetClips();
        var plan = PeekNext(clips, CurrentIndex, ResumeIndexIn(clips), PriorityQueue, session.Loop,
            session.Shuffle ? new Random(_shuffleSeed) : null);
        // The queue is consumed only when the swap matches the plan. An unplanned swap leaves
        // queue and resume as they were.
        if (plan.Next >= 0 && string.Equals(clips[plan.Next], swappedIn, StringComparison.OrdinalIgnoreCase))
        {
            var chosen = PickNext(clips, CurrentIndex, ResumeIndexIn(clips), PriorityQueue, session.Loop,
                session.Shuffle ? new Random(_shuffleSeed) : null);
            _resumePath = chosen.ResumeIndex is { } ri && ri >= 0 && ri < clips.Count ? clips[ri] : null;
            if (chosen.Priority is { } pri)
            {
                Log($"PRIORITY {Path.GetFileName(pri.Path)} reason={pri.Reason} resume={Path.GetFileName(_resumePath)}");
                try { PriorityClipStarted?.Invoke(pri); } catch { }
            }
        }
        else
        {
            Log("HOST SWAP unplanned " + Path.GetFileName(swappedIn) +
                " plan=" + (plan.Next >= 0 ? Path.GetFileName(clips[plan.Next]) : "-"));
        }

        _preloadedPath = null;
        _onAirHostPath = null;
        _endedSinceUtc = null;
        // A new seed here gives each clip a fresh shuffle pick while peeks within one clip stay
        // consistent.
        _shuffleSeed = Random.Shared.Next();
        IsSwapInProgress = true;
        var swapIndex = IndexOfClip(clips, swappedIn);
        // A swapped-in path not in the list falls back to index 0 but stays as CurrentPath, so the
        // next pass logs CLIP_REMOVED and reloads.
        CurrentIndex = swapIndex >= 0 ? swapIndex : 0;
        CurrentPath = swappedIn;
        Log($"HOST SWAP idx={CurrentIndex} {Path.GetFileName(swappedIn)}");
        try { ClipChanged?.Invoke(CurrentIndex, swappedIn); } catch { }

        try { BeforeAdvanceClip?.Invoke(session); } catch { }
        try
        {
            await orchestrator.SettleHostSwapAsync(session, engine, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log("HOST SWAP settle fail: " + ex.Message);
        }
        IsSwapInProgress = false;
    }

    /// <summary>
    /// Matching is case-insensitive and the first match wins on duplicates. Null or blank gives -1.
    /// </summary>
    private static int IndexOfClip(IReadOnlyList<string> clips, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return -1;
        for (var i = 0; i < clips.Count; i++)
        {
            if (string.Equals(clips[i], path, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Single-clip: restart AV overlay media without touching the host Avatar
    /// (avoids picture blink + twin repaint that ReplaceMedia caused).
    /// </summary>
    private async Task SoftRestartDecorVideosAsync(
        ModeASession session,
        IBroadcastEngine engine,
        CancellationToken cancellationToken)
    {
        ModeABroadcastOrchestrator.AssignDecorSourceIds(session);
        foreach (var layer in session.GetValidDecorLayers())
        {
            if (!layer.IsVideo || string.IsNullOrWhiteSpace(layer.SourceId))
                continue;
            // Hidden sources may have no media file in the engine.
            if (!session.ShowsSource(layer.SourceId, true))
                continue;
            try
            {
                var st = await engine.GetMediaStateAsync(layer.SourceId, cancellationToken).ConfigureAwait(false);
                // Restart only layers that ended or sit stopped; leave playing ones alone.
                var stopped = !st.Playing &&
                    (st.DurationMs > 800 || (st.TimeMs <= 0 && st.DurationMs <= 0));
                if (!st.Ended && !stopped)
                    continue;

                Log($"RESTART decor {layer.SourceId} ended={st.Ended} playing={st.Playing} t={st.TimeMs}/{st.DurationMs}");
                await engine.PlayAsync(layer.SourceId, cancellationToken).ConfigureAwait(false);
                if (layer.Visible)
                {
                    try
                    {
                        await engine.SetVisibleAsync(layer.SourceId, true, cancellationToken).ConfigureAwait(false);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    private async Task LoadClipAsync(
        ModeASession session,
        IBroadcastEngine engine,
        ModeABroadcastOrchestrator orchestrator,
        IReadOnlyList<string> clips,
        int index,
        bool loop,
        CancellationToken cancellationToken)
    {
        // An out-of-range index falls back to the first clip.
        if (index < 0 || index >= clips.Count) index = 0;

        _preloadedPath = null;
        _onAirHostPath = null;
        _endedSinceUtc = null;
        // Handoff state is cleared before loading so the gate and preload start fresh for the new
        // clip.
        _shuffleSeed = Random.Shared.Next();
        IsSwapInProgress = true;

        try
        {
            try { BeforeAdvanceClip?.Invoke(session); } catch { }

            Exception? last = null;
            // Three attempts, 200 ms apart, then the last error is rethrown. RunAsync's catch
            // waits 500 ms and polls again.
            for (var a = 0; a < 3; a++)
            {
                try
                {
                    Log($"LOAD idx={index} attempt={a + 1} {Path.GetFileName(clips[index])} avatar=({session.AvatarX:0.###},{session.AvatarY:0.###},{session.AvatarW:0.###}x{session.AvatarH:0.###})");
                    await orchestrator.AdvanceAvatarClipAsync(session, engine, clips[index], loop, cancellationToken).ConfigureAwait(false);

                    // OBS often returns Playing=false in the first GetState after ReplaceMedia.
                    // A short re-poll absorbs that race; if it still looks idle, PLAY directly.
                    for (var poll = 0; poll < 2; poll++)
                    {
                        await Task.Delay(25, cancellationToken).ConfigureAwait(false);
                        try
                        {
                            var st = await engine.GetMediaStateAsync("avatar", cancellationToken).ConfigureAwait(false);
                            if (st.Playing && st.TimeMs >= 0)
                                break;
                            if (poll == 1)
                                await engine.PlayAsync("avatar", cancellationToken).ConfigureAwait(false);
                        }
                        catch { }
                    }

                    // Current index and path change only after a successful load, so a failed load
                    // leaves the previous clip current.
                    CurrentIndex = index;
                    CurrentPath = clips[index];
                    try { ClipChanged?.Invoke(CurrentIndex, CurrentPath); } catch { }
                    Log($"LOADED idx={index}");
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    last = ex;
                    Log($"LOAD fail idx={index}: {ex.Message}");
                    await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                }
            }

            if (last is not null)
                throw last;
        }
        finally
        {
            IsSwapInProgress = false;
        }
    }
}
