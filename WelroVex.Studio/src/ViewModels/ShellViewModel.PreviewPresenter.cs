/*
 * Moves preview frames from the broadcast backend onto the WPF preview surface, and keeps the
 * related status text and localized labels current. TryEnableSharedPreviewAsync fetches a shared
 * texture handle and opens a SharedTexturePresenter on the UI thread. EnsureD3d9PresentHook then
 * chooses the driver: in "d3d11-bitmap" mode a frame pump hands frames to ApplyPumpFrame, and in
 * "d3d9" mode a 15 ms DispatcherTimer polls the presenter. The JPEG path is separate: a pending
 * frame is parked in _jpegPending and shown on the next blit timer tick. Every present path checks
 * _previewCts, which StopPreviewLoop clears before tearing the presenter down. Counters are summed
 * over 2 s windows and written to preview.log under LocalApplicationData\WelroVex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Comments.Youtube;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Preview;
using WelroVex.Studio.Infrastructure;

namespace WelroVex.Studio.ViewModels;
public partial class ShellViewModel : ObservableObject
    {
        /// <summary>
        /// Resets _pumpPosted before any early return, so the flag is cleared even when nothing
        /// gets presented. Frames are presented only while a preview loop is active (_previewCts
        /// set) and the presenter is in d3d11-bitmap mode.
        /// </summary>
        private void ApplyPumpFrame() {
            Interlocked.Exchange(ref _pumpPosted, 0);
            var sp = _sharedPreview;
            if (_previewCts == null || sp?.ModeName != "d3d11-bitmap")
                return;
            // A false result leaves the shown image and every counter untouched.
            if (!sp.PresentPumpFrame())
                return;
            PreviewFrame = sp.ImageSource;
            IsPreviewLive = true;
            Interlocked.Increment(ref _previewPresentCount);
            // Gap between presents in ms is the tick difference × 1000 / Frequency. With Frequency
            // 10,000,000 and presents 500,000 ticks apart, gap = 50 ms, which raises the max and
            // counts as a hitch because it exceeds 45.
            var pn = Stopwatch.GetTimestamp();
            // Counts presents in the current window; the timer hook uses the same field for its
            // own count.
            _d3d9StatInvalidates++;
            // A zero _lastPresentTicks marks the first present, for which no gap can be measured.
            if (_lastPresentTicks != 0) {
                var gap = (pn - _lastPresentTicks) * 1000.0 / Stopwatch.Frequency;
                if (gap > _statMaxGapMs)
                    _statMaxGapMs = gap;
                if (gap > 45)
                    _statHitches++;
            }
            _lastPresentTicks = pn;
            // The window start is set lazily on the first counted frame.
            if (_d3d9StatSinceTicks == 0)
                _d3d9StatSinceTicks = pn;
            // Once 2 s of Stopwatch ticks have passed, one summary line is logged and all window
            // counters and maxima are reset. PumpDupFrames is read and zeroed in one atomic step
            // inside the log expression.
            if (pn - _d3d9StatSinceTicks >= Stopwatch.Frequency * 2) {
                LogPreview($"pump 2s: presents={_d3d9StatInvalidates} maxGapMs={_statMaxGapMs:0} hitches45={_statHitches} " +
                    $"maxWaitMs={sp.PumpMaxWaitMs:0} maxMapMs={sp.PumpMaxMapMs:0} dup={Interlocked.Exchange(ref sp.PumpDupFrames, 0)}{sp.DrainRegionStats()}");
                sp.PumpMaxWaitMs = 0;
                sp.PumpMaxMapMs = 0;
                _d3d9StatSinceTicks = pn;
                _d3d9StatInvalidates = 0;
                _statMaxGapMs = 0;
                _statHitches = 0;
            }
        }

        private void EnsureD3d9PresentHook() {
            // Keyed-mutex mode: an event-driven pump thread posts frames
            // here. No DispatcherTimer.
            var presenter = _sharedPreview;
            if (presenter != null && presenter.ModeName == "d3d11-bitmap") {
                // Starts the pump once, unless WELROVEX_PREVIEW_OFF is exactly "1". This branch
                // always returns, so every other mode falls through to the timer hook.
                if (!presenter.IsPumping && !string.Equals(Environment.GetEnvironmentVariable("WELROVEX_PREVIEW_OFF"), "1", StringComparison.Ordinal)) {
                    presenter.StartFramePump(OnPumpFrame);
                    LogPreview("shared preview pump started (keyed-mutex driven)");
                    StartStressIfEnabled();
                }
                return;
            }
            // A non-null hook means the timer is already attached, so a repeated call does
            // nothing.
            if (_d3d9RenderingHook != null)
                return;
            // A null presenter gives a null mode and returns here, so the timer is only created
            // for a presenter in a known mode.
            var mode = _sharedPreview?.ModeName;
            if (mode != "d3d9" && mode != "d3d11-bitmap")
                return;

            // The tick handler detaches itself once the presenter is gone, has changed mode, or
            // the loop is cancelled. It stops the timer and clears both fields so a later
            // EnsureD3d9PresentHook call can attach a new one.
            _d3d9RenderingHook = (_, _) => {
                var sp = _sharedPreview;
                if (sp == null || (sp.ModeName != "d3d9" && sp.ModeName != "d3d11-bitmap") || _previewCts == null) {
                    _sharedPresentTimer?.Stop();
                    _sharedPresentTimer = null;
                    _d3d9RenderingHook = null;
                    return;
                }
                var t = Stopwatch.GetTimestamp();
                _d3d9StatTicks++;
                if (_d3d9StatSinceTicks == 0)
                    _d3d9StatSinceTicks = t;
                // Uses the same 2 s window scheme as ApplyPumpFrame, logging render ticks,
                // presents, the worst call time, a content fingerprint and the average luma.
                if (t - _d3d9StatSinceTicks >= Stopwatch.Frequency * 2) {
                    LogPreview($"d3d9 hook 2s: renderTicks={_d3d9StatTicks} invalidates={_d3d9StatInvalidates} " +
                        $"maxLockMs={_d3d9StatMaxLockMs:0.0} fp={sp.SampleContentFingerprint():X8} " +
                        $"shown={PreviewFrame?.GetType().Name ?? "null"} live={PreviewFrame == sp.ImageSource} " +
                        $"showStudio={ShowStudio} luma={sp.SampleAverageLuma():0.0}");
                    // Dumps once per run. The window counter advances only while no dump has
                    // happened, whether or not WELROVEX_PREVIEW_DUMP is set. With 2 s windows the
                    // earliest dump comes after about 20 s. _previewDumped is set before the
                    // write, so a failed dump is not retried.
                    if (!_previewDumped && ++_previewDumpWindows >= 10 && string.Equals(Environment.GetEnvironmentVariable("WELROVEX_PREVIEW_DUMP"), "1", StringComparison.Ordinal) && sp.ImageSource is System.Windows.Media.Imaging.BitmapSource srcBmp) {
                        _previewDumped = true;
                        try {
                            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(srcBmp.Clone()));
                            // The LogPreview call just above has already created the WelroVex
                            // folder that File.Create needs.
                            using (var fs = File.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "preview-ring.png"))) {
                                enc.Save(fs);
                                LogPreview("preview-ring.png dumped");

                                // Also dump the backend's own preview frame.
                                _ = Task.Run(async () => {
                                    // Runs on the thread pool after the ring dump. Because the
                                    // task is not awaited, anything it throws stays in the task
                                    // and never reaches the catch below.
                                    var hostFrame = await _broadcast.GetPreviewFrameAsync(new PreviewFrameRequest(MaxWidth: 720, Quality: 90), CancellationToken.None);

                                    if (hostFrame.Available) {
                                        var hostDataUrl = hostFrame.ImageDataUrl;
                                        // The host image arrives as a data URL, and only the
                                        // base64 payload after the first comma is decoded. A
                                        // missing comma gives -1 and nothing is written.
                                        var comma = hostDataUrl?.IndexOf(',') ?? -1;

                                        if (comma > 0) {
                                            var hostBytes = Convert.FromBase64String(hostDataUrl![(comma + 1)..]);
                                            var hostPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "preview-host.jpg");
                                            File.WriteAllBytes(hostPath, hostBytes);
                                            LogPreview("preview-host.jpg dumped");
                                        }
                                    }
                                });
                            }
                        }
                        catch (Exception ex) {
                            LogPreview("preview dump fail " + ex.Message);
                        }
                    }
                    _d3d9StatSinceTicks = t;
                    _d3d9StatTicks = 0;
                    _d3d9StatInvalidates = 0;
                    _d3d9StatMaxLockMs = 0;
                }
                // Throttles presents to at least 25 ms apart; the integer ms difference is
                // compared. With 15 ms ticks at 0, 15, 30, 45 and 60 ms, presents happen at 0, 30
                // and 60, so about 33 Hz. The field starts at 0, so the first tick passes.
                if ((t - _d3d9LastInvalidateTicks) * 1000 / Stopwatch.Frequency < 25) // ~30 Hz
                    return;
                _d3d9LastInvalidateTicks = t;
                // The throttle stamp has already advanced, so in this diagnostic mode the
                // statistics keep running but nothing is presented.
                if (D3d9NoInvalidateDiag)
                    return;
                // d3d9 mode invalidates the presenter's image; the other mode presents a ring
                // frame instead.
                var invalidated = sp.ModeName == "d3d9"
                    ? sp.TryInvalidate(sampleLuma: false, out _)
                    : sp.TryPresentRingFrame();
                // Times only the present call, keeping the worst value for the current window.
                var lockMs = (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
                if (lockMs > _d3d9StatMaxLockMs)
                    _d3d9StatMaxLockMs = lockMs;
                if (!invalidated)
                    return;
                _d3d9StatInvalidates++;
                // Reassigns PreviewFrame only when it points elsewhere, for example after the JPEG
                // path replaced it.
                if (PreviewFrame != sp.ImageSource)
                    PreviewFrame = sp.ImageSource;
                IsPreviewLive = true;
                Interlocked.Increment(ref _previewPresentCount);
            };
            // The 15 ms interval, combined with the 25 ms throttle above, sets the effective
            // present rate.
            _sharedPresentTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal) {
                Interval = TimeSpan.FromMilliseconds(15)
            };
            _sharedPresentTimer.Tick += _d3d9RenderingHook;
            _sharedPresentTimer.Start();
            StartStressIfEnabled();
            // RenderCapability.Tier keeps the rendering tier in its high word, so shifting by 16
            // yields 0, 1 or 2.
            LogPreview($"shared present hook attached mode={_sharedPreview.ModeName} (vsync ~30Hz) " +
                $"wpfTier={RenderCapability.Tier >> 16} frontBuffer={_sharedPreview.D3DImage.IsFrontBufferAvailable}");
        }

        /// <summary>
        /// Starts the JPEG blit timer on the UI thread, inline when already there and queued
        /// otherwise. Without an application dispatcher it does nothing.
        /// </summary>
        private void EnsureJpegBlitTimer() {
            var dispatcher = App.Current?.Dispatcher;
            if (dispatcher is null)
                return;
            if (dispatcher.CheckAccess()) {
                StartJpegBlitTimerCore();
                return;
            }
            dispatcher.BeginInvoke(new Action(StartJpegBlitTimerCore));
        }

        /// <summary>
        /// With no dispatcher the timer core cannot run, so only the pending frame and its flag are
        /// cleared.
        /// </summary>
        private void StopJpegBlitTimer() {
            var dispatcher = App.Current?.Dispatcher;
            if (dispatcher is null) {
                Interlocked.Exchange(ref _jpegPending, null);
                Interlocked.Exchange(ref _jpegHasPending, 0);
                return;
            }
            if (dispatcher.CheckAccess()) {
                StopJpegBlitTimerCore();
                return;
            }
            // Queued without awaiting, so the timer may still tick once before it stops.
            _ = dispatcher.InvokeAsync(StopJpegBlitTimerCore);
        }

        /// <summary>
        /// Atomically takes whatever frame is pending at tick time and leaves the slot empty, so
        /// each stored frame is shown at most once. The pending flag is cleared only after a frame
        /// has actually been taken.
        /// </summary>
        private void OnJpegBlitTimerTick(object? sender, EventArgs e) {
            var taken = Interlocked.Exchange(ref _jpegPending, null);
            if (taken is null)
                return;
            Interlocked.Exchange(ref _jpegHasPending, 0);
            PreviewFrame = taken;
            if (!IsPreviewLive)
                IsPreviewLive = true;
            Interlocked.Increment(ref _previewPresentCount);
            var n = Interlocked.Increment(ref _jpegPaintN);
            // Logs a heartbeat on paints 1, 16, 31 and so on, one line per 15 painted frames.
            if (n % 15 == 1) {
                var drop = Volatile.Read(ref _jpegDropCount);
                LogPreview($"heartbeat jpeg n={n} maxW={_jpegMaxWLogged} q={_jpegQLogged} skips={drop} " +
                    $"uiLagEma={_uiLagEmaMs:0} uiLagMax={_uiLagMaxMs}");
            }
        }

        /// <summary>
        /// Polls every 100 ms until the preview is live, the backend disconnects, or the deadline
        /// passes. timeoutMs is clamped to 1,000–60,000, so the default of 12,000 allows up to 120
        /// polls. IsPreviewLoading is false on every exit path.
        /// </summary>
        private async Task WaitForFirstPreviewFrameAsync(int timeoutMs = 12_000) {
            if (IsPreviewLive) {
                IsPreviewLoading = false;
                return;
            }
            if (!_broadcast.IsConnected) {
                IsPreviewLoading = false;
                return;
            }

            IsPreviewLoading = true;
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Clamp(timeoutMs, 1_000, 60_000));
            while (DateTime.UtcNow < deadline) {
                if (IsPreviewLive) {
                    IsPreviewLoading = false;
                    return;
                }
                if (!_broadcast.IsConnected)
                    break;
                // ConfigureAwait(true) resumes on the captured context, so the property updates
                // stay on the caller's (UI) thread.
                await Task.Delay(100).ConfigureAwait(true);
            }

            IsPreviewLoading = false;
            // The placeholder text is raised as an error only after a disconnect and only when no
            // other error is already shown.
            if (!IsPreviewLive && !_broadcast.IsConnected && string.IsNullOrWhiteSpace(LastError))
                LastError = _localizer["Shell_PreviewPlaceholder"];
        }

        /// <summary>
        /// Appends a timestamped line to preview.log, creating the folder on every call. Any
        /// failure is swallowed so logging can never break the preview.
        /// </summary>
        private static void LogPreview(string msg) {
            try {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "WelroVex");
                Directory.CreateDirectory(dir);
                WelroVex.Studio.Domain.Diagnostics.LogFile.Append(Path.Combine(dir, "preview.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} {msg}\n");
            }
            catch { /* diagnostics only */ }
        }

        /// <summary>
        /// Overwrites preview-dump.jpg with the decoded payload of a data URL. Empty input or a
        /// missing comma returns silently; decode and write errors are only logged.
        /// </summary>
        private static void TryDumpPreviewJpeg(string? dataUrl) {
            try {
                if (string.IsNullOrWhiteSpace(dataUrl))
                    return;
                var comma = dataUrl.IndexOf(',');
                if (comma < 0)
                    return;
                var bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "WelroVex", "preview-dump.jpg");
                File.WriteAllBytes(path, bytes);
                LogPreview($"dumped jpeg bytes={bytes.Length} → {path}");
            }
            catch (Exception ex) {
                LogPreview("jpeg dump fail: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the previous jpeg or shared preview suffix and appends the new one. Example:
        /// "Online · preview: jpeg" with mode "shared" is first stripped to "Online", then becomes
        /// "Online · preview: shared". TrimEnd also removes a dangling separator.
        /// </summary>
        private void SetPreviewModeStatus(string mode) {
            var baseLine = BroadcastStatus ?? "";
            baseLine = baseLine.Replace(" · preview: jpeg", "", StringComparison.Ordinal);
            baseLine = baseLine.Replace(" · preview: shared", "", StringComparison.Ordinal);
            while (baseLine.Contains(" · preview: shared", StringComparison.Ordinal))
                baseLine = baseLine.Replace(" · preview: shared", "", StringComparison.Ordinal);
            BroadcastStatus = baseLine.TrimEnd(' ', '·') + $" · preview: {mode}";
        }

        /// <summary>
        /// Returns false for an unusable handle (null or 0 handle, or a width or height that is
        /// null or not positive), for a failed open, or on any exception. After
        /// ConfigureAwait(false) the code may be on a pool thread, which is why all presenter work
        /// goes through the dispatcher.
        /// </summary>
        private async Task<bool> TryEnableSharedPreviewAsync(CancellationToken token) {
            try {
                PreviewFrame shared = await _broadcast.GetPreviewSharedHandleAsync(token).ConfigureAwait(false);
                if (!shared.Available || shared.SharedHandle is null or 0 || shared.Width is null or <= 0 || shared.Height is null or <= 0)
                    return false;

                var opened = false;
                var mode = "none";
                ulong openedGen = 0;
                // The existing presenter is disposed before the new one is tried, so a failed open
                // leaves no presenter at all. opened, mode and openedGen are written inside the
                // lambda and read after the await.
                await App.Current.Dispatcher.InvokeAsync(() => {
                    _sharedPreview?.Dispose();
                    _sharedPreview = new SharedTexturePresenter();
                    var hwnd = GetPreviewHwnd();
                    opened = _sharedPreview.TryOpen(hwnd, shared.SharedHandle!.Value, shared.Width!.Value, shared.Height!.Value);
                    if (opened) {
                        PreviewFrame = _sharedPreview.ImageSource;
                        IsPreviewLive = true;
                        mode = _sharedPreview.ModeName;
                        EnsureD3d9PresentHook();
                        // Records the generation of the handle just opened; a null generation is
                        // stored as 0.
                        openedGen = shared.Generation ?? 0;
                        _lastSharedPreviewGeneration = openedGen;
                    }
                    else {
                        _sharedPreview.Dispose();
                        _sharedPreview = null;
                    }
                });
                LogPreview($"TryEnableShared open={opened} mode={mode} handle={shared.SharedHandle} {shared.Width}x{shared.Height} gen={shared.Generation}");

                // One-time side sample of the JPEG fallback for comparison.
                if (!_previewJpegDumped) {
                    try {
                        var sample = await _broadcast.GetPreviewFrameAsync(
                            new PreviewFrameRequest(MaxWidth: 480, Quality: 72), token).ConfigureAwait(false);
                        _previewJpegDumped = true;
                        TryDumpPreviewJpeg(sample.ImageDataUrl);
                        LogPreview($"side jpeg available={sample.Available} len={sample.ImageDataUrl?.Length ?? 0}");
                    }
                    catch (Exception ex) {
                        LogPreview("side jpeg fail: " + ex.Message);
                    }
                }

                return opened;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// EnsureHandle creates the native window handle if it does not exist yet. Without a main
        /// window, zero is returned.
        /// </summary>
        private static nint GetPreviewHwnd() {
            var window = System.Windows.Application.Current?.MainWindow;
            if (window is null)
                return nint.Zero;
            return new WindowInteropHelper(window).EnsureHandle();
        }

        /// <summary>
        /// Treats the window as heavy when it is maximized or covers at least 88% of the work area
        /// in both directions. Example: a 1920×1040 work area needs at least 1689.6 px of width and
        /// 915.2 px of height.
        /// </summary>
        private static bool IsPreviewUiHeavy() {
            var window = System.Windows.Application.Current?.MainWindow;
            if (window is null)
                return false;
            if (window.WindowState == WindowState.Maximized)
                return true;
            var wa = SystemParameters.WorkArea;
            return window.ActualWidth >= wa.Width * 0.88 && window.ActualHeight >= wa.Height * 0.88;
        }

        /// <summary>
        /// _previewCts is cancelled and cleared first, on the calling thread; every present path
        /// checks it and stops presenting. The presenter teardown runs on the UI thread, inline
        /// when possible and queued otherwise.
        /// </summary>
        private void StopPreviewLoop() {
            try {
                _previewCts?.Cancel();
                _previewCts?.Dispose();
            }
            catch { /* ignore */ }
            _previewCts = null;
            void CleanupPreview() {
                StopJpegBlitTimer();
                _sharedPreview?.Dispose();
                _sharedPreview = null;
                // Clearing the generation and the cached handle data means the next enable starts
                // from a fresh handle.
                _lastSharedPreviewGeneration = 0;
                _cachedSharedHandle = null;
                _cachedSharedW = 0;
                _cachedSharedH = 0;
                _cachedSharedGen = 0;
            }
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
                CleanupPreview();
            else
                _ = dispatcher.InvokeAsync(CleanupPreview);
        }

        /// <summary>
        /// Reassigns every label from _localizer and refreshes the panels that build their own
        /// text, then reconciles the broadcast status with the connection state.
        /// </summary>
        private void RefreshStrings() {
            NotifySessionScriptUi();
            if (SessionClipRows.Count > 0)
                RebuildSessionClipRows();
            Title = _localizer["App_Title"];
            Subtitle = _localizer["Shell_Subtitle"];
            ThemeLabel = _localizer["Shell_Theme"];
            RefreshThemeIcon();
            LanguageLabel = _localizer["Shell_Language"];
            StatusText = _localizer["Shell_StatusReady"];
            TokensNote = _localizer["Shell_TokensNote"];
            NextStep = _localizer["Shell_NextStep"];
            LangViLabel = _localizer["Shell_LangVi"];
            LangEnLabel = _localizer["Shell_LangEn"];
            PreviewPlaceholder = _localizer["Shell_PreviewPlaceholder"];
            PreviewLoadingText = _localizer["Shell_PreviewLoading"];
            PreviewTitleLabel = _localizer["Shell_PreviewTitle"];
            CanvasOrientationTooltip = _localizer["Shell_CanvasOrientationTooltip"];
            LiveOnAirLabel = _localizer["Shell_LiveOnAir"];
            LiveBitrateHeader = _localizer["Shell_LiveMetricBitrate"];
            LiveFpsHeader = _localizer["Shell_LiveMetricFps"];
            LiveDroppedHeader = _localizer["Shell_LiveMetricDropped"];
            LiveEncoderHeader = _localizer["Shell_LiveMetricEncoder"];
            SyncPreviewChrome();
            FitToWindowLabel = _localizer["Shell_FitToWindow"];
            StreamServerLabel = _localizer["Shell_StreamServer"];
            StreamKeyLabel = _localizer["Shell_StreamKey"];
            BitrateLabel = _localizer["Shell_Bitrate"];
            // The live button text depends on the current streaming state, so it is recomputed
            // here as well as translated.
            GoLiveLabel = IsStreaming ? _localizer["Shell_StopLive"] : _localizer["Shell_GoLive"];
            GoLiveYoutubeLabel = _localizer["Shell_PlatformYoutube"];
            GoLiveTikTokLabel = _localizer["Shell_PlatformTikTok"];
            GoLiveShopeeLabel = _localizer["Shell_PlatformShopee"];
            GoLiveFacebookLabel = _localizer["Shell_PlatformFacebook"];
            StartStreamingLabel = _localizer["Shell_StartStreaming"];
            GoLiveConfigSubtitle = _localizer["Shell_GoLiveConfigSubtitle"];
            AvatarSectionLabel = _localizer["Shell_AvatarSection"];
            ModeASectionLabel = _localizer["Shell_ModeASection"];
            ChromaSectionLabel = _localizer["Shell_ChromaSection"];
            BrowseAvatarLabel = _localizer["Shell_BrowseAvatar"];
            BrowseBgLabel = _localizer["Shell_BrowseBg"];
            BrowseOverlayLabel = _localizer["Shell_BrowseOverlay"];
            ShowOverlayLabel = _localizer["Shell_ShowOverlay"];
            DecorSectionLabel = _localizer["Shell_DecorSection"];
            DecorTextLabel = _localizer["Shell_DecorText"];
            ShowDecorTextLabel = _localizer["Shell_ShowDecorText"];
            DecorFrameLabel = _localizer["Shell_DecorFrame"];
            ShowDecorFrameLabel = _localizer["Shell_ShowDecorFrame"];
            TextPresetsLabel = _localizer["Shell_TextPresets"];
            FramePresetsLabel = _localizer["Shell_FramePresets"];
            FrameLabel = _localizer["Shell_Frame"];
            LayerSetupLabel = _localizer["Shell_LayerSetup"];
            LayerSetupHint = _localizer["Shell_LayerSetupHint"];
            EmptyListLabel = _localizer["Shell_EmptyList"];
            FontLabel = _localizer["Shell_Font"];
            FontSizeLabel = _localizer["Shell_FontSize"];
            AlignLabel = _localizer["Shell_Align"];
            OutlineLabel = _localizer["Shell_Outline"];
            OpacityLabel = _localizer["Shell_Opacity"];
            RefreshHomeStrings();
            RefreshLayerSetupPanel();
            LoadSceneLabel = _localizer["Shell_LoadScene"];
            ApplyModeALabel = _localizer["Shell_ApplyModeA"];
            KeepVideoAudioLabel = _localizer["Shell_KeepVideoAudio"];
            PlaylistLabel = _localizer["Shell_Playlist"];
            AddClipsLabel = _localizer["Shell_AddClips"];
            RemoveClipLabel = _localizer["Shell_RemoveClip"];
            RemoveLayerLabel = _localizer["Shell_RemoveLayer"];
            ExpandMediaLabel = _localizer["Shell_ExpandMedia"];
            CollapseMediaLabel = _localizer["Shell_CollapseMedia"];
            UpdateMediaExpandLabels();
            ApplyChromaLabel = _localizer["Shell_ApplyChroma"];
            ChromaEnabledLabel = _localizer["Shell_ChromaEnabled"];
            SimilarityLabel = _localizer["Shell_Similarity"];
            SmoothnessLabel = _localizer["Shell_Smoothness"];
            SpillLabel = _localizer["Shell_Spill"];
            LibraryLabel = _localizer["Shell_Library"];
            SettingsLabel = _localizer["Shell_Settings"];
            SettingsTitle = _localizer["Shell_SettingsTitle"];
            CloseSettingsLabel = _localizer["Shell_CloseSettings"];
            RefreshSettingsStrings();
            GoLiveSectionLabel = _localizer["Shell_GoLiveSection"];
            ColorLabel = _localizer["Shell_Color"];
            FrameSizeLabel = _localizer["Shell_FrameSize"];
            OverlaySizeLabel = _localizer["Shell_OverlaySize"];
            DecorMediaLabel = _localizer["Shell_DecorMedia"];
            AddDecorLabel = _localizer["Shell_AddDecor"];
            StickerLabel = _localizer["Shell_Sticker"];
            SetAsBackgroundLabel = _localizer["Shell_SetAsBackground"];
            ShowDecorMediaLabel = _localizer["Shell_ShowDecorMedia"];
            SourcesLabel = _localizer["Shell_Sources"];
            SourcesHintLabel = _localizer["Shell_SourcesHint"];
            AddSourceLabel = _localizer["Shell_AddSource"];
            ChangeAvatarLabel = _localizer["Shell_ChangeAvatar"];
            LayerVisibilityLabel = _localizer["Shell_LayerVisibility"];
            LayerLockLabel = _localizer["Shell_LayerLock"];
            AudioMixerLabel = _localizer["Shell_AudioMixer"];
            AudioMuteLabel = _localizer["Shell_AudioMute"];
            AudioUnmuteLabel = _localizer["Shell_AudioUnmute"];
            MoveUpLabel = _localizer["Shell_MoveUp"];
            MoveDownLabel = _localizer["Shell_MoveDown"];
            MoveLeftLabel = _localizer["Shell_MoveLeft"];
            MoveRightLabel = _localizer["Shell_MoveRight"];
            CenterLayerLabel = _localizer["Shell_CenterLayer"];
            FitFillLabel = _localizer["Shell_FitFill"];
            FitFillTip = _localizer["Shell_FitFillTip"];
            FitContainLabel = _localizer["Shell_FitContain"];
            FitContainTip = _localizer["Shell_FitContainTip"];
            FitOriginalLabel = _localizer["Shell_FitOriginal"];
            FitOriginalTip = _localizer["Shell_FitOriginalTip"];
            FitScaleLabel = _localizer["Shell_FitScale"];
            FitScaleTip = _localizer["Shell_FitScaleTip"];
            LayerVolumeLabel = _localizer["Shell_LayerVolume"];
            TtsSectionLabel = _localizer["Shell_TtsSection"];
            TtsPreviewLabel = _localizer["Shell_TtsPreview"];
            SpeakTtsLabel = _localizer["Shell_SpeakTts"];
            ScriptSectionLabel = _localizer["Shell_ScriptSection"];
            RunScriptLabel = _scriptRunner.IsRunning ? _localizer["Shell_StopScript"] : _localizer["Shell_RunScript"];
            StopScriptLabel = _localizer["Shell_StopScript"];
            SaveScriptLabel = _localizer["Shell_SaveScript"];
            AddPartLabel = _localizer["Shell_AddPart"];
            CommentsSectionLabel = _localizer["Shell_CommentsSection"];
            ConnectYoutubeLabel = _localizer["Shell_ConnectYoutube"];
            DisconnectYoutubeLabel = _localizer["Shell_DisconnectYoutube"];
            LiveChatConnectLabel = _localizer["Shell_LiveChatConnect"];
            LiveChatHintLabel = _localizer["Shell_LiveChatHint"];
            LiveChatConnectedLabel = _localizer["Shell_LiveChatConnected"];
            LiveChatConnectingLabel = _localizer["Shell_LiveChatConnecting"];
            LiveChatEmptyLabel = _localizer["Shell_LiveChatEmpty"];
            ReplyWithAiLabel = _localizer["Shell_ReplyWithAi"];
            SendCommentLabel = _localizer["Shell_SendComment"];
            SyncLiveChatChrome();
            // Replaces the YouTube chat status only when it is empty or still a rollout stage
            // message; any other status is kept.
            if (string.IsNullOrWhiteSpace(YoutubeChatStatusText) ||
                YoutubeChatStatusText.StartsWith("YT chat stage", StringComparison.Ordinal))
                YoutubeChatStatusText = YoutubeChatRollout.Describe();
            YoutubeLinked = YoutubeChatRollout.AllowOauth && _youtubeChat.IsAuthorized;
            ApproveReplyLabel = _localizer["Shell_ApproveReply"];
            RejectReplyLabel = _localizer["Shell_RejectReply"];
            KnowledgeSectionLabel = _localizer["Shell_KnowledgeSection"];
            SaveKnowledgeLabel = _localizer["Shell_SaveKnowledge"];
            RefreshAboutDiagnosticsLabels();
            ConnectLabel = _localizer["Shell_Connect"];
            // While disconnected, Offline is set only when no error is shown and no connection
            // attempt is in progress. While connected, only an empty, Offline or Connecting status
            // is upgraded to Online.
            if (!_broadcast.IsConnected) {
                if (string.IsNullOrEmpty(LastError)
                    && !string.Equals(BroadcastStatus, _localizer["Shell_BroadcastConnecting"], StringComparison.Ordinal))
                    BroadcastStatus = _localizer["Shell_BroadcastOffline"];
            }
            else if (string.IsNullOrWhiteSpace(BroadcastStatus)
                || BroadcastStatus == _localizer["Shell_BroadcastOffline"]
                || BroadcastStatus == _localizer["Shell_BroadcastConnecting"])
                BroadcastStatus = _localizer["Shell_BroadcastOnline"];
            SelectedCulture = _settings.Current.Culture;
        }

        public bool ShowDetailView => DetailView is not null;
        /// <summary>
        /// The home steps show when the user can manage sessions or holds the sessions-layout
        /// permission.
        /// </summary>
        public bool ShowHomeSteps => CanManageSessions || Can(PermSessionsLayout);

        [RelayCommand] private void CloseDetailView() => DetailView = null;

        /// <summary>
        /// Users who may edit products get the editor and everyone else gets the read-only detail
        /// view; a null row is ignored.
        /// </summary>
        [RelayCommand]
        private async Task OpenLibraryProductAsync(LibraryProductRowVm? row) {
            if (row is null)
                return;
            if (CanEditProducts) {
                await OpenProductEditorAsync(row.Product).ConfigureAwait(true);
                return;
            }

            OpenProductDetail(row.Product);
        }

        /// <summary>
        /// Mirrors the product command: users who may edit scripts get the script editor, others
        /// get the detail view, and a null row is ignored.
        /// </summary>
        [RelayCommand]
        private async Task OpenLibraryScriptAsync(LibraryLiveScriptRowVm? row) {
            if (row is null)
                return;
            if (CanEditScripts) {
                await LibraryEditLiveScriptAsync(row).ConfigureAwait(true);
                return;
            }

            await OpenScriptDetailAsync(row).ConfigureAwait(true);
        }
    }
