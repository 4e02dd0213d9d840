/*
 * Runs three background loops for the shell view model. One polls stream health every 2 s to fill
 * the live dock and to notice when the stream ends. One ticks once a second to sample CPU and RAM,
 * derive a preview fps and measure UI-thread lag. The third fetches preview frames, either as a
 * shared GPU texture or as JPEG data URLs. Each loop owns a CancellationTokenSource, and its Start
 * method first calls the matching Stop, so a restart replaces the loop rather than adding a second
 * one. The loops share counters: the preview loop adds to _previewPresentCount and the metrics
 * loop swaps it to zero each tick, and the metrics loop's fps and UI-lag averages steer the JPEG
 * width in the preview loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Controls;
using WelroVex.Studio.Diagnostics;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Preview;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    private const int HybridAvatarCoveragePercent = 30;
    private const int BounceDebounceMs = 150;
    private const int InsertVoiceMaxChars = 120;
    private const int LoopCrossfadeLengthMs = 80;
    // The media runtime (MediaRuntimeManifest.HostExe) is counted with the studio.
    private readonly ProcessMetricsSampler _processMetrics = new("WelroVex.Broadcast");
    /// <summary>
    /// Each token source belongs to its Start/Stop pair and is null while that loop is stopped.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    private CancellationTokenSource? _metricsCts;
    private CancellationTokenSource? _streamHealthCts;
    /// <summary>Preview frames presented since the last metrics tick.</summary>
    private int _previewPresentCount;
    /// <summary>
    /// Disposed and cleared only inside dispatcher callbacks. The preview loop also reads it from
    /// its background task, so each use there first checks it for null.
    /// </summary>
    private SharedTexturePresenter? _sharedPreview;
    /// <summary>
    /// Counts consecutive metrics ticks with zero presents while the playlist runs. At 12 (about 12
    /// s at the 1 s tick) the cached shared handle is dropped.
    /// </summary>
    private int _previewStallTicks;
    /// <summary>
    /// Generation of the shared texture the presenter last opened. A different nonzero generation
    /// forces a reopen.
    /// </summary>
    private ulong _lastSharedPreviewGeneration;
    /// <summary>
    /// Cached shared handle with its size and generation. Null, zero or a zero size makes the next
    /// shared pass query the broadcast again.
    /// </summary>
    private ulong? _cachedSharedHandle;
    private int _cachedSharedW;
    private int _cachedSharedH;
    private ulong _cachedSharedGen;
    /// <summary>
    /// Volatile because a dispatcher callback writes it while the preview loop task reads it.
    /// </summary>
    private volatile bool _previewUiHeavyCached;
    /// <summary>
    /// Single-slot mailbox: the newest decoded JPEG waits here, with _jpegHasPending as its flag,
    /// until the blit timer picks it up.
    /// </summary>
    private ImageSource? _jpegPending;
    private int _jpegHasPending;
    /// <summary>
    /// 0 or 1. Set by compare-exchange, so at most one GetPreviewFrameAsync call is outstanding.
    /// </summary>
    private int _jpegFetchInFlight;
    /// <summary>
    /// Exponential average and maximum of the UI-thread ping delay in ms, written by the metrics
    /// loop.
    /// </summary>
    private double _uiLagEmaMs;
    private int _uiLagMaxMs;
    private int _jpegDropCount;
    /// <summary>
    /// Painted-frame count that drives the JPEG width adaptation. This code reads and resets it but
    /// never increments it.
    /// </summary>
    private int _jpegPaintN;
    /// <summary>
    /// Last chosen JPEG width and quality, kept so the metrics loop can log them.
    /// </summary>
    private int _jpegMaxWLogged;
    private int _jpegQLogged;
    /// <summary>
    /// Current adaptive JPEG width. Zero means it is seeded from the wanted width on the next JPEG
    /// pass.
    /// </summary>
    private int _jpegAdaptiveMaxW;
    private int _jpegLastAdaptPaintN;
    /// <summary>
    /// Pause flag for the JPEG pipeline and the UTC ticks when the pause began. The preview loop
    /// force-clears a pause held longer than 2.5 s.
    /// </summary>
    private int _jpegPausePipeline;
    private long _jpegPauseSinceUtcTicks;
    private double _previewFpsEma;
    /// <summary>
    /// OnPumpFrame posts ApplyPumpFrame only when it flips this from 0 to 1.
    /// </summary>
    private int _pumpPosted;
    /// <summary>
    /// While true, the metrics loop skips its UI-lag ping.
    /// </summary>
    private bool _liveLayerDragActive;

    /// <summary>Consume engine-pushed stream health (called from StartStreamHealthLoop): the health
    /// line plus the dock's bitrate/fps/dropped/encoder readout.</summary>
    private void ApplyStreamHealth(StreamHealth h)
    {
        // Example: 4500 kbps, 29.97 fps and 3 of 1000 frames dropped give "health · 4500 kbps · 30
        // fps · dropped 3/1000". The encoder is appended only when one is reported.
        StreamHealthText = $"health · {h.BitrateKbps} kbps · {h.Fps:0.#} fps · dropped {h.DroppedFrames}/{h.TotalFrames}"
                           + (string.IsNullOrWhiteSpace(h.Encoder) ? "" : " · " + h.Encoder);

        LiveBitrateValue = FormatLiveBitrate(h.BitrateKbps);
        // Any fps below 0.05 is treated as no reading and shown as a dash.
        LiveFpsValue = h.Fps > 0.05 ? h.Fps.ToString("0.0") : "—";
        // A zero frame total skips the division and shows "0%". Example: 3 of 1000 dropped is
        // 0.3%, rated "warn" (at least 0.2 but under 1). 12 of 1000 is 1.2%, rated "danger".
        var droppedPct = h.TotalFrames > 0 ? 100.0 * h.DroppedFrames / h.TotalFrames : 0.0;
        LiveDroppedValue = h.TotalFrames > 0 ? $"{droppedPct:0.##}%" : "0%";
        LiveDroppedSeverity = droppedPct >= 1 ? "danger" : droppedPct >= 0.2 ? "warn" : "ok";

        // Strip the host's plugin prefix ("obs_x264" → "x264") and cap the length for the dock.
        var encoder = (h.Encoder ?? "").Trim();
        // An empty or null encoder shows a dash and returns before any prefix stripping.
        if (string.IsNullOrWhiteSpace(encoder))
        {
            LiveEncoderValue = "—";
            return;
        }

        // The two prefixes are stripped in order, so "obs_jim_x" becomes "x". The result is then
        // cut to at most 12 characters.
        if (encoder.StartsWith("obs_", StringComparison.OrdinalIgnoreCase)) encoder = encoder.Substring(4);
        if (encoder.StartsWith("jim_", StringComparison.OrdinalIgnoreCase)) encoder = encoder.Substring(4);
        LiveEncoderValue = encoder.Length <= 12 ? encoder : encoder.Substring(0, 12);
    }

    /// <summary>Format kbps for the dock as "#.# Mbps" or "NNN kbps".</summary>
    private static string FormatLiveBitrate(int kbps)
    {
        // Zero or negative kbps means no reading.
        if (kbps <= 0) return "—";
        // Example: 4500 gives "4.5 Mbps", 1000 gives "1 Mbps" and 999 gives "999 kbps".
        return kbps >= 1000
            ? $"{kbps / 1000.0:0.#} Mbps"
            : $"{kbps} kbps";
    }

    private void StartStreamHealthLoop()
    {
        // Stopping first keeps at most one health loop per view model.
        StopStreamHealthLoop();
        _streamHealthCts = new CancellationTokenSource();
        // The token is captured locally, so when Stop nulls the field, a running loop still sees
        // its own cancellation.
        var token = _streamHealthCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var h = await _broadcast.GetStreamHealthAsync(token).ConfigureAwait(false);
                    // Awaited, so the next poll starts only after the UI thread has applied this
                    // result.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // A result that arrives after streaming stopped is ignored, so the dock is
                        // not filled again.
                        if (!IsStreaming) return;
                        ApplyStreamHealth(h);
                        RunOnStreamHealth(h);
                        // A reconnecting state only updates the status text and does not end the
                        // stream.
                        if (h.State == "reconnecting")
                        {
                            BroadcastStatus = $"Mất kết nối tới {StreamPlatformName} — đang kết nối lại…";
                        }

                        // The engine reports that it is not streaming while the UI still thinks it
                        // is. This cancels the loop's own token from inside it, so the following 2
                        // s delay throws and the loop exits.
                        if (!h.Streaming && IsStreaming)
                        {
                            IsStreaming = false;
                            StopStreamHealthLoop();
                            ClearLiveTelemetry();
                            BroadcastStatus = "broadcast: stream ended";
                            // LastError is set only when the state is "failed". A normal end just
                            // updates the status text.
                            if (h.State == "failed")
                            {
                                LastError = DescribeStreamFailure(h);
                            }

                            ResetGoLivePolicyAfterStop();
                            _ = ResetLiveChatAfterStreamStopAsync();
                            RefreshStrings();
                        }
                    });
                }
                catch (OperationCanceledException) { break; }
                catch
                {
                    // transient get_stream_health failure — keep polling.
                }

                // The 2 s wait also runs after a failed poll, so failures retry at the same pace.
                try { await Task.Delay(2000, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }, token);
    }

    private void StopStreamHealthLoop()
    {
        // Each step is wrapped and the field is cleared, so calling Stop twice, or before any
        // Start, does nothing.
        try { _streamHealthCts?.Cancel(); } catch { }
        try { _streamHealthCts?.Dispose(); } catch { }
        _streamHealthCts = null;
    }

    private void StartMetricsLoop()
    {
        StopMetricsLoop();
        _metricsCts = new CancellationTokenSource();
        var token = _metricsCts.Token;
        _processMetrics.Sample();

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so the first readout appears about a second after
                    // start.
                    await Task.Delay(1000, token).ConfigureAwait(false);

                    var (cpuPct, wsBytes) = _processMetrics.Sample();
                    // Bytes to whole MB. Example: 157286400 bytes gives 150.
                    var ramMb = (int)Math.Round(wsBytes / 1048576.0);
                    string fpsValue = "—";
                    var cpuValue = $"{(int)Math.Round(cpuPct)}%";
                    // Reading and zeroing in one atomic step means presents is the number of
                    // frames since the last tick, which is the local fps over roughly one second.
                    var presents = Interlocked.Exchange(ref _previewPresentCount, 0);

                    // Stalls are counted only while the preview should be producing frames: studio
                    // shown, host connected, playlist running and no swap under way.
                    if (ShowStudio && _broadcast.IsConnected && _playlist.IsRunning && !_playlist.IsSwapInProgress && presents == 0)
                    {
                        _previewStallTicks++;
                        // Only drop the handle cache — never destroy the panel mid-stream.
                        if (_previewStallTicks >= 12)
                        {
                            // The counter is reset here, so the cache is cleared at most once per
                            // 12 stalled ticks.
                            _previewStallTicks = 0;
                            LogPreview("watchdog: 0 presents → clear handle cache only");
                            // Clearing the cache makes the next shared pass call
                            // GetPreviewSharedHandleAsync instead of reusing the handle.
                            _cachedSharedHandle = null;
                        }
                    }
                    else
                    {
                        _previewStallTicks = 0;
                    }

                    if (presents > 0 || IsPreviewLive)
                    {
                        if (HostFpsDiag && _broadcast.IsConnected)
                        {
                            try
                            {
                                var st = await _broadcast.GetStatusAsync(token).ConfigureAwait(false);
                                LogPreview($"host activeFps={st.ActiveFps:0.0} previewPresents={presents} " +
                                    $"gc0={GC.CollectionCount(0)} gc1={GC.CollectionCount(1)} gc2={GC.CollectionCount(2)} " +
                                    $"gcPauseMs={GC.GetTotalPauseDuration().TotalMilliseconds:0} heapMB={GC.GetTotalMemory(false) / 1048576}");
                            }
                            catch { }
                        }
                        // The first sample seeds the average, and later ones weigh 0.6. Example:
                        // previous 30 and presents 20 give 30×0.4 + 20×0.6 = 24.
                        _previewFpsEma = _previewFpsEma <= 0.01 ? presents : (_previewFpsEma * 0.4 + presents * 0.6);
                        fpsValue = $"{(int)Math.Round(_previewFpsEma)}";
                    }
                    else if (_broadcast.IsConnected)
                    {
                        // With no local frames but a connection, the host's own ActiveFps is
                        // shown. The average is zeroed so the next local frames seed it again.
                        try
                        {
                            var st = await _broadcast.GetStatusAsync(token).ConfigureAwait(false);
                            if (st.ActiveFps > 0.05)
                                fpsValue = $"{(int)Math.Round(st.ActiveFps)}";
                            else
                                fpsValue = "0";
                        }
                        catch
                        {
                            // A failed status call shows a dash instead of a stale number.
                            fpsValue = "—";
                        }

                        _previewFpsEma = 0;
                    }
                    else
                    {
                        _previewFpsEma = 0;
                    }

                    var disp = System.Windows.Application.Current?.Dispatcher;
                    // Without a dispatcher the UI steps are skipped. The next iteration still
                    // waits its second first.
                    if (disp == null) continue;
                    // While a layer is dragged the UI thread is busy with mouse-move events, so a
                    // ping queued behind them would report that lag; skip the ping while dragging.
                    if (!_liveLayerDragActive)
                    {
                        // Times an empty callback queued at Input priority, which measures how
                        // long the UI thread takes to get to it. The value is capped at 5000 ms.
                        var lagSw = System.Diagnostics.Stopwatch.StartNew();
                        await disp.InvokeAsync(() => { }, DispatcherPriority.Input);
                        var lagMs = (int)Math.Min(lagSw.ElapsedMilliseconds, 5000);
                        // This average weighs new samples 0.4. Example: previous 20 and lag 50
                        // give 20×0.6 + 50×0.4 = 32.
                        _uiLagEmaMs = _uiLagEmaMs <= 0.01 ? lagMs : (_uiLagEmaMs * 0.6 + lagMs * 0.4);
                        // The maximum is reset only by StartPreviewLoop.
                        if (lagMs > _uiLagMaxMs) _uiLagMaxMs = lagMs;
                        if (ShowStudio && (presents > 0 || IsPreviewLive))
                            LogPreview($"ui-lag ms={lagMs} ema={_uiLagEmaMs:0.0} max={_uiLagMaxMs} " +
                                       $"fps={presents} maxW={_jpegMaxWLogged}");
                    }

                    // All four metric properties are written together on the UI thread.
                    await disp.InvokeAsync(() =>
                    {
                        MetricsFpsValue = fpsValue;
                        MetricsRamValue = ramMb.ToString();
                        MetricsCpuValue = cpuValue;
                        // UI lag piggy-backed on the existing 1Hz footer line (no extra layout element).
                        FooterMetricsText = $"FPS: {fpsValue}  UI:{_uiLagEmaMs:0}ms  RAM: {ramMb}  CPU: {cpuValue}";
                    });
                }
                catch (OperationCanceledException) { break; }
                catch
                {
                    // After an unexpected failure the loop waits an extra second on top of the
                    // usual one before the next tick.
                    try { await Task.Delay(1000, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }, token);
    }

    private void StopMetricsLoop()
    {
        try { _metricsCts?.Cancel(); } catch { }
        try { _metricsCts?.Dispose(); } catch { }
        _metricsCts = null;
    }

    private void StartPreviewLoop()
    {
        // All shared preview state is reset below, so values from a previous run do not skew the
        // new run's pacing or width adaptation.
        StopPreviewLoop();
        _previewCts = new CancellationTokenSource();
        var token = _previewCts.Token;
        Interlocked.Exchange(ref _previewPresentCount, 0);
        Interlocked.Exchange(ref _jpegDropCount, 0);
        Interlocked.Exchange(ref _jpegPaintN, 0);
        Interlocked.Exchange(ref _jpegPending, null);
        Interlocked.Exchange(ref _jpegHasPending, 0);
        Interlocked.Exchange(ref _jpegFetchInFlight, 0);
        _jpegAdaptiveMaxW = 0;
        _jpegLastAdaptPaintN = 0;
        Interlocked.Exchange(ref _jpegPausePipeline, 0);
        Interlocked.Exchange(ref _jpegPauseSinceUtcTicks, 0);
        _previewFpsEma = 0;
        _uiLagEmaMs = 0;
        _uiLagMaxMs = 0;
        // The blit timer is started again by EnsureJpegBlitTimer once a JPEG frame is pending.
        StopJpegBlitTimer();

        _ = Task.Run(async () =>
        {
            // Loop-local state. previewModeTag is the last mode reported to the UI ("", "shared"
            // or "jpeg"); an empty tag forces the next report.
            var useShared = false;
            // preferJpeg is a timed fallback window, not a permanent GPU blacklist.
            var preferJpeg = DateTime.UtcNow < _previewPreferJpegUntilUtc;
            int sharedBlackStreak = 0;
            int sharedFrameN = 0;
            var previewModeTag = "";
            var failStreak = 0;
            while (!token.IsCancellationRequested)
            {
                // Measures this pass so the pacing step at the end can subtract the time already
                // spent.
                var loopSw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // Hold off while the playlist swaps videos.
                    if (_playlist.IsSwapInProgress)
                    {
                        // Polls every 30 ms until the swap ends, without fetching frames.
                        await Task.Delay(30, token).ConfigureAwait(false);
                        continue;
                    }

                    var jpegOnlyGpu = SharedTexturePresenter.PreferJpegPreview;
                    if (jpegOnlyGpu)
                    {
                        // Runs once per switch. After it the tag stays "jpeg", so the
                        // dispose-and-log step does not repeat.
                        if (!preferJpeg || previewModeTag != "jpeg")
                        {
                            preferJpeg = true;
                            useShared = false;
                            previewModeTag = "jpeg";
                            _previewPreferJpegUntilUtc = DateTime.MaxValue; // sticky for session
                            // The presenter is disposed on the UI thread, which is where it is
                            // opened and presented.
                            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                _sharedPreview?.Dispose();
                                _sharedPreview = null;
                                SetPreviewModeStatus("jpeg");
                            });
                            LogPreview("d3d9-bad GPU → jpeg-only (no shared retry thrash)");
                        }
                    }
                    else
                    if (!preferJpeg && DateTime.UtcNow < _previewPreferJpegUntilUtc)
                    {
                        preferJpeg = true;
                        useShared = false;
                        previewModeTag = "";
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            _sharedPreview?.Dispose();
                            _sharedPreview = null;
                        });
                        LogPreview("preferJpeg short window");
                    }
                    else if (!jpegOnlyGpu && preferJpeg
                             && _previewPreferJpegUntilUtc > DateTime.MinValue
                             && _previewPreferJpegUntilUtc < DateTime.MaxValue
                             && DateTime.UtcNow >= _previewPreferJpegUntilUtc)
                    {
                        // Only resets the throttle; the shared-opening pass below opens the renderer.
                        preferJpeg = false;
                        useShared = false;
                        previewModeTag = "";
                        // Resetting to MinValue keeps this branch from firing again until a new
                        // window is set.
                        _previewPreferJpegUntilUtc = DateTime.MinValue;
                        LogPreview("preferJpeg window ended → retry shared");
                    }

                    if (!jpegOnlyGpu && !preferJpeg && !useShared)
                    {
                        // Passes CancellationToken.None so an open is not cut off halfway.
                        // Cancellation is checked right after the call instead.
                        useShared = await TryEnableSharedPreviewAsync(CancellationToken.None).ConfigureAwait(false);
                        if (token.IsCancellationRequested) break;

                        // A failed open starts a 3.5 s JPEG window. Example: a failure at t=0
                        // serves JPEG until t+3.5 s; then the window branch clears it and this
                        // block tries shared again.
                        if (!useShared && !preferJpeg)
                        {
                            preferJpeg = true;
                            _previewPreferJpegUntilUtc = DateTime.UtcNow.AddSeconds(3.5);
                            LogPreview("shared unavailable → jpeg 3.5s then retry shared");
                        }

                        // The mode is reported to the UI only when it changes.
                        var tag = useShared ? "shared" : "jpeg";
                        if (previewModeTag != tag)
                        {
                            previewModeTag = tag;
                            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => SetPreviewModeStatus(tag));
                            LogPreview("preview mode → " + tag);
                        }
                    }

                    // Brings the UI and the presenter in line whenever any path set preferJpeg
                    // without reporting "jpeg" yet.
                    if (preferJpeg && previewModeTag != "jpeg")
                    {
                        previewModeTag = "jpeg";
                        useShared = false;
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            _sharedPreview?.Dispose();
                            _sharedPreview = null;
                            SetPreviewModeStatus("jpeg");
                        });
                        LogPreview("preview mode → jpeg");
                    }

                    if (useShared && !preferJpeg)
                    {
                        // Reuse the cached shared handle; re-query it every 15th frame and while a swap runs.
                        PreviewFrame frame;
                        // The cache is reused only with a valid handle and size and no swap
                        // running. sharedFrameN starts at 0, so the first pass, and every 15th one
                        // after, queries the broadcast.
                        if (_cachedSharedHandle is ulong c && c != 0 && _cachedSharedW > 0
                            && _cachedSharedH > 0 && !_playlist.IsSwapInProgress && sharedFrameN % 15 != 0)
                        {
                            frame = new PreviewFrame(true, "shared", null, _cachedSharedW, _cachedSharedH,
                                c, _cachedSharedGen, null);
                        }
                        else
                        {
                            frame = await _broadcast.GetPreviewSharedHandleAsync(CancellationToken.None).ConfigureAwait(false);
                            // Only an available frame with a nonzero handle updates the cache.
                            // Missing sizes or generation become 0.
                            if (frame.Available && frame.SharedHandle is { } h && h != 0)
                            {
                                _cachedSharedHandle = h;
                                _cachedSharedW = frame.Width ?? 0;
                                _cachedSharedH = frame.Height ?? 0;
                                _cachedSharedGen = frame.Generation ?? 0;
                            }
                        }

                        if (token.IsCancellationRequested) break;

                        // No usable handle: the cache is invalidated and the loop waits 80 ms
                        // before trying again.
                        if (!frame.Available || frame.SharedHandle is not { } hv || hv == 0)
                        {
                            _cachedSharedHandle = null;
                            await Task.Delay(80, token).ConfigureAwait(false);
                            continue;
                        }

                        var opened = false;
                        var copyOk = false;
                        double luma = -1;
                        var gen = frame.Generation ?? 0UL;
                        sharedFrameN++;
                        // Luma is sampled on every 20th frame, or on every frame once a black
                        // streak has begun. Sampling happens only when an avatar is loaded.
                        var doLuma = HasAvatarLoaded && (sharedBlackStreak > 0 || (sharedFrameN % 20) == 0);
                        // Logs a heartbeat on frames 1, 61, 121 and so on.
                        if (sharedFrameN % 60 == 1)
                            LogPreview($"heartbeat shared n={sharedFrameN} gen={gen} swap={_playlist.IsSwapInProgress} " +
                                       $"mode={_sharedPreview?.ModeName ?? "null"} presents={Volatile.Read(ref _previewPresentCount)}");
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (_sharedPreview == null) return;
                            // A reopen is needed when the handle or size differs from what the
                            // presenter holds, when a nonzero generation changed, or when the
                            // presenter is closed.
                            var needsReopen = !_sharedPreview.Matches(frame.SharedHandle.Value,
                                frame.Width ?? 0, frame.Height ?? 0)
                                || (gen != 0 && gen != _lastSharedPreviewGeneration)
                                || !_sharedPreview.IsOpen;
                            if (needsReopen)
                            {
                                var hwnd = GetPreviewHwnd();
                                if (!_sharedPreview.TryOpen(hwnd, frame.SharedHandle.Value,
                                        frame.Width ?? 0, frame.Height ?? 0))
                                {
                                    // Returning leaves opened false, and the JPEG fallback below
                                    // handles it.
                                    return;
                                }
                                // The view is bound to the presenter's image only after a
                                // successful open, together with the generation it opened.
                                PreviewFrame = _sharedPreview.ImageSource;
                                _lastSharedPreviewGeneration = gen;
                                opened = true;
                                EnsureD3d9PresentHook();
                            }
                            else
                            {
                                // No reopen needed, so opened simply mirrors the presenter's
                                // current state.
                                opened = _sharedPreview.IsOpen;
                            }
                        }, DispatcherPriority.Normal);

                        if (token.IsCancellationRequested) break;

                        // Another dispatcher callback may have disposed the presenter in the
                        // meantime. Clearing useShared sends the next pass through the open step.
                        if (_sharedPreview == null)
                        {
                            // Presenter was torn down; force a fresh open on the next pass.
                            useShared = false;
                            previewModeTag = "";
                            continue;
                        }

                        if (!opened)
                        {
                            LogPreview("shared open failed → jpeg");
                            // A failed open falls back to JPEG for 2.5 s.
                            _previewPreferJpegUntilUtc = DateTime.UtcNow.AddSeconds(2.5);
                            preferJpeg = true;
                            useShared = false;
                            previewModeTag = "";
                            continue;
                        }

                    // For d3d9 and d3d11-bitmap modes this loop does no CPU copy or present
                    // counting. It only re-runs EnsureD3d9PresentHook on frames 1, 151, 301 and so
                    // on.
                    if (_sharedPreview.ModeName == "d3d9" || _sharedPreview.ModeName == "d3d11-bitmap")
                    {
                        if (sharedFrameN % 150 == 1)
                            await System.Windows.Application.Current.Dispatcher.InvokeAsync(EnsureD3d9PresentHook);
                    }
                    else
                    {
                        // Off-UI GPU copy — 4K copies must not block the render thread.
                        var presenter = _sharedPreview;
                        // The copy runs on the thread pool and is given up to 450 ms. On timeout
                        // only this frame is skipped; there is no fallback.
                        var grabTask = Task.Run(() => presenter.TryGrabFrameToCpu(), token);
                        if (await Task.WhenAny(grabTask, Task.Delay(450, token)).ConfigureAwait(false) != grabTask)
                        {
                            LogPreview("shared grab timeout → skip frame");
                            continue;
                        }
                        // Reading Result here does not block, because WhenAny showed that the task
                        // finished.
                        if (!grabTask.Result)
                        {
                            LogPreview("shared grab failed → jpeg");
                            _previewPreferJpegUntilUtc = DateTime.UtcNow.AddSeconds(2.5);
                            preferJpeg = true;
                            useShared = false;
                            previewModeTag = "";
                            continue;
                        }

                        // The CPU frame is presented on the UI thread. Luma is sampled only when
                        // doLuma was chosen for this frame.
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (_sharedPreview == null) return;
                            copyOk = _sharedPreview.TryPresentCpuFrame();
                            if (copyOk)
                            {
                                if (doLuma)
                                    luma = _sharedPreview.SampleAverageLuma();
                                IsPreviewLive = true;
                                opened = true;
                            }
                        }, DispatcherPriority.Normal);

                        if (!copyOk)
                        {
                            LogPreview("shared present failed → jpeg");
                            _previewPreferJpegUntilUtc = DateTime.UtcNow.AddSeconds(2.5);
                            preferJpeg = true;
                            useShared = false;
                            previewModeTag = "";
                            continue;
                        }

                        // Counts this frame for the metrics loop's fps and stall watch.
                        Interlocked.Increment(ref _previewPresentCount);
                        failStreak = 0;

                        if (luma >= 0 && HasAvatarLoaded)
                        {
                            // Luma below 3 counts as black. Because sampling runs on every frame
                            // once a streak starts, 12 black samples in a row are usually 12
                            // consecutive frames; then the presenter is disposed and JPEG takes
                            // over for 2.5 s.
                            if (luma < 3)
                            {
                                if (++sharedBlackStreak >= 12)
                                {
                                    LogPreview($"shared black luma={luma:0.0} → jpeg fallback");
                                    _previewPreferJpegUntilUtc = DateTime.UtcNow.AddSeconds(2.5);
                                    preferJpeg = true;
                                    useShared = false;
                                    previewModeTag = "";
                                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                                    {
                                        _sharedPreview?.Dispose();
                                        _sharedPreview = null;
                                    });
                                }
                                // else: hold last good CPU frame
                            }
                            else
                            {
                                // One non-black sample ends the streak, and sampling returns to
                                // every 20th frame.
                                sharedBlackStreak = 0;
                            }
                        }
                    }
                    }
                    else
                    {
                        // JPEG pipe.
                        var canvasRes = ResolveCanvasPixelSize();
                        // Landscape is capped at 960 px wide, portrait uses the full canvas width.
                        // Example: a 1920-wide landscape canvas wants 960; a 1080-wide portrait
                        // canvas wants 1080.
                        var maxCap = canvasRes.Item1;
                        var wantW = IsPortraitCanvas
                            ? maxCap
                            : Math.Min(maxCap, 960);
                        // Zero means not yet chosen; it is reset to 0 at loop start.
                        if (_jpegAdaptiveMaxW <= 0) _jpegAdaptiveMaxW = wantW;
                        const int jpegFloorW = 560;
                        // The width stays between 560 and wantW. Quality is 80 at 900 px or wider
                        // and 88 below that.
                        var jpegMaxW = Math.Clamp(_jpegAdaptiveMaxW, jpegFloorW, wantW);
                        var jpegQBase = jpegMaxW >= 900 ? 80 : 88;
                        _jpegMaxWLogged = jpegMaxW;
                        _jpegQLogged = jpegQBase;

                        // While the pause is held, the loop polls every 33 ms until it clears or
                        // the 2.5 s watchdog clears it.
                        if (Volatile.Read(ref _jpegPausePipeline) > 0)
                        {
                            // Watchdog: clear a pause that has been held for more than 2.5s.
                            var pauseSince = Interlocked.Read(ref _jpegPauseSinceUtcTicks);
                            if (pauseSince > 0
                                && (DateTime.UtcNow.Ticks - pauseSince) > TimeSpan.FromSeconds(2.5).Ticks)
                            {
                                LogPreview("jpeg pause watchdog → force clear (was stuck)");
                                Interlocked.Exchange(ref _jpegPausePipeline, 0);
                                Interlocked.Exchange(ref _jpegPauseSinceUtcTicks, 0);
                            }
                            else
                            {
                                await Task.Delay(33, token).ConfigureAwait(false);
                                continue;
                            }
                        }

                        // Only one fetch may be in flight. Others retry after 4 ms.
                        if (Interlocked.CompareExchange(ref _jpegFetchInFlight, 1, 0) != 0)
                        {
                            await Task.Delay(4, token).ConfigureAwait(false);
                            continue;
                        }

                        PreviewFrame frame;
                        try
                        {
                            // The fetch is not cancellable, so it is bounded by a 500 ms wait. The
                            // finally below releases the in-flight flag on every exit, including
                            // the timeout's continue.
                            var frameTask = _broadcast.GetPreviewFrameAsync(
                                new PreviewFrameRequest(jpegMaxW, jpegQBase),
                                CancellationToken.None);
                            if (await Task.WhenAny(frameTask, Task.Delay(500, token)).ConfigureAwait(false) != frameTask)
                            {
                                LogPreview("jpeg GetPreviewFrame timeout → skip");
                                continue;
                            }
                            frame = await frameTask.ConfigureAwait(false);
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _jpegFetchInFlight, 0);
                        }

                        if (token.IsCancellationRequested) break;

                        // The image is decoded to at most jpegMaxW. An empty or unavailable frame
                        // is skipped but resets failStreak, since the call itself succeeded.
                        var img = CaldazaPreviewSurface.FromDataUrl(frame.ImageDataUrl, jpegMaxW);
                        if (img == null || !frame.Available) { failStreak = 0; continue; }

                        // Hand the latest decoded frame to the UI blit timer. Overwriting an
                        // un-blitted frame counts as a drop (_jpegDropCount).
                        if (Interlocked.Exchange(ref _jpegPending, img) != null)
                        {
                            Interlocked.Increment(ref _jpegDropCount);
                        }
                        // The flag is raised after the image is stored, so the blit side never
                        // sees the flag without a frame.
                        Interlocked.Exchange(ref _jpegHasPending, 1);
                        EnsureJpegBlitTimer();
                        failStreak = 0;

                        // Every 45 painted frames: UI lag shrinks the max width, spare fps grows it back.
                        var paintN = Volatile.Read(ref _jpegPaintN);
                        // Adapts only after 120 painted frames, at most every 45 paints, and on a
                        // multiple of 45. Example: at paintN 135 with UI lag averaging 95 ms and
                        // width 960, the width drops to 880. With fps at 22 or more and no lag, it
                        // grows by 80 up to wantW.
                        if (paintN > 120 && paintN - _jpegLastAdaptPaintN >= 45 && (paintN % 45) == 0)
                        {
                            _jpegLastAdaptPaintN = paintN;
                            var fps = _previewFpsEma;
                            if (_uiLagEmaMs >= 80 && _jpegAdaptiveMaxW > jpegFloorW)
                            {
                                _jpegAdaptiveMaxW = Math.Max(jpegFloorW, _jpegAdaptiveMaxW - 80);
                                LogPreview($"jpeg adapt ↓ maxW={_jpegAdaptiveMaxW} fpsEma={fps:0.0} uiLag={_uiLagEmaMs:0}");
                            }
                            else if (fps >= 22 && _jpegAdaptiveMaxW < wantW)
                            {
                                _jpegAdaptiveMaxW = Math.Min(wantW, _jpegAdaptiveMaxW + 80);
                                LogPreview($"jpeg adapt ↑ maxW={_jpegAdaptiveMaxW} fpsEma={fps:0.0}");
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // After 8 failures in a row, the message is shown only when the preview is not
                    // live and the host is not connected, and only if no error is already shown.
                    // The counter then restarts.
                    if (++failStreak >= 8)
                    {
                        var msg = ex.Message;
                        // Captured on this thread before dispatching, so the UI check uses the
                        // state seen when the failure was handled.
                        var connected = _broadcast.IsConnected;
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            if (!IsPreviewLive && !connected)
                            {
                                IsPreviewLoading = false;
                                if (string.IsNullOrWhiteSpace(LastError)) LastError = msg;
                            }
                        });
                        failStreak = 0;
                    }
                }

                // Adaptive pace: jpeg polls fast; shared-bitmap and other shared modes are paced
                // slower, more so while the UI is heavy.
                try
                {
                    var sharedModeForPace = _sharedPreview?.ModeName ?? "";
                    var uiHeavy = _previewUiHeavyCached;
                    // UI-heavy check is cached and refreshed every 25 frames on the UI thread.
                    if ((Math.Max(sharedFrameN, Volatile.Read(ref _jpegPaintN)) % 25) == 0)
                    {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            _previewUiHeavyCached = IsPreviewUiHeavy();
                        }));
                    }
                    // JPEG mode, or shared mode "none", waits only 1 ms; d3d11-bitmap targets 42
                    // ms (50 when the UI is heavy); other shared modes target 33 ms (40 when
                    // heavy).
                    var paceMs = preferJpeg || sharedModeForPace == "none"
                        ? 1
                        : sharedModeForPace == "d3d11-bitmap"
                            ? (uiHeavy ? 50 : 42)
                            : (uiHeavy ? 40 : 33);
                    // Only the time this pass has not used is waited. Example: a pass that took 12
                    // ms with a 33 ms target waits 21 ms; a longer pass does not wait.
                    var remain = paceMs - (int)loopSw.ElapsedMilliseconds;
                    if (remain > 0) await Task.Delay(remain, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, token);
    }

    /// <summary>Coalesce pump frames from a background thread onto the UI thread.</summary>
    private void OnPumpFrame()
    {
        // Coalesces frames: the first call sets the flag and posts at Render priority, and later
        // calls return while the flag stays 1.
        if (Interlocked.Exchange(ref _pumpPosted, 1) != 0) return;
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            (Action)ApplyPumpFrame,
            DispatcherPriority.Render);
    }
}
