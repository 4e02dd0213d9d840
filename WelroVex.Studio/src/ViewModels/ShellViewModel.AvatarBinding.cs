/*
 * Binds the avatar into the broadcast scene, builds the Mode A session snapshot from view-model
 * state, and starts and stops the live stream. ApplyAvatarBindLikeModeAAsync first tries a soft
 * playlist swap and checks whether the avatar is playing. If that fails, it rebuilds the scene in
 * this order: CreateScene, media load, layer rebuild, playback. BuildModeASession turns the
 * current avatar, decor, text, frame, chroma and layer order into a ModeASession; binding,
 * preflight, live start and visibility updates all build their own fresh copy. Going live runs
 * through ToggleStreamAsync and StartLiveCoreAsync, and stopping runs through StopLiveCoreAsync;
 * IsBusy, IsStreaming and the telemetry fields are the state these paths share.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application;
using WelroVex.Studio.Application.Streaming;
using WelroVex.Studio.Domain.Settings;
using Microsoft.Web.WebView2.Core;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Comments.Youtube;
using WelroVex.Studio.Domain.Diagnostics;
using WelroVex.Studio.Domain.Tts;
using WelroVex.Studio.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Infrastructure.Comments.Youtube;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Bind avatar như Mode A: preview đang chạy thì soft-swap playlist và chờ avatar phát lại;
    /// nếu không được thì CreateScene + load media đầy đủ.
    /// </summary>
    private async Task ApplyAvatarBindLikeModeAAsync(string reason, bool fitScreen = true)
    {
        // Building a session only to count clips still runs BuildModeASession's side effects, such
        // as syncing the avatar path, enforcing decor aspect and ensuring default avatar norms.
        LogAvatarBind(
            $"APPLY_BIND begin reason={reason} connected={_broadcast.IsConnected} " +
            $"clips={BuildModeASession().GetClips().Count} decor={DecorLibrary.Count} " +
            $"previewLive={IsPreviewLive}");

        // When offline, the method only schedules a scene refresh (argument 120) and returns
        // before IsPreviewLoading or the generation counter are touched.
        if (!_broadcast.IsConnected)
        {
            ScheduleLiveSceneRefresh(120);
            LogAvatarBind("APPLY_BIND skip — broadcast offline");
            return;
        }

        // This file only ever increments _liveSceneRefreshGeneration, always with Interlocked. The
        // bind bumps it at the start, after the scene is rebuilt, and at the end.
        Interlocked.Increment(ref _liveSceneRefreshGeneration);
        // Cleared again on the soft-swap success return and at the end of the full path.
        IsPreviewLoading = true;

        // Runs before the session is built below, so any avatar norms it sets are the ones
        // BuildModeASession reads.
        if (fitScreen)
            ApplyAvatarFitScreenDefaults();

        var clips = BuildModeASession().GetClips();
        // Soft swap needs a live preview, at least one clip, and an "avatar" source that likely
        // exists. For example, a stopped preview with three clips goes straight to the full path.
        var softSwap = IsPreviewLive && clips.Count > 0;
        if (softSwap)
            softSwap = await SourceLikelyExistsAsync("avatar").ConfigureAwait(true);

        if (softSwap)
        {
            try
            {
                // On success this already swaps the sources and starts playback, so the polling
                // loop below only checks the result.
                await SoftSwapAvatarPlaylistAsync(reason).ConfigureAwait(true);
                var armed = false;
                // Poll up to 6 times, waiting 80 ms before each check, so the
                // worst case is 6 × 80 ms before falling back to the full path
                // (500 ms gives 3 s). Playing with TimeMs >= 0 counts as armed.
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    await Task.Delay(80).ConfigureAwait(true);
                    try
                    {
                        // A failed state query is swallowed and still uses up one of the six
                        // attempts.
                        var st = await _broadcast.GetMediaStateAsync("avatar").ConfigureAwait(true);
                        if (st.Playing && st.TimeMs >= 0)
                        {
                            armed = true;
                            break;
                        }
                        // On the third check (index 2, about 240 ms in), one extra Play is sent if
                        // the avatar is not playing yet. Its errors are ignored.
                        if (attempt == 2)
                        {
                            try
                            {
                                await _broadcast.PlayAsync("avatar").ConfigureAwait(true);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // The preview can stop during polling, so it is checked again. A playing avatar
                // without a live preview still takes the full path.
                if (armed && IsPreviewLive)
                {
                    IsPreviewLoading = false;
                    ClearSceneLayerSelection();
                    Interlocked.Increment(ref _liveSceneRefreshGeneration);
                    // Swap + Play đã chạy trong SoftSwap; gọi FinishBind ở đây → thêm Play lần 2.
                    LogAvatarBind(
                        $"APPLY_BIND end reason={reason} mode=soft-swap " +
                        $"HasAvatar={HasAvatarLoaded} PreviewLive={IsPreviewLive} " +
                        $"layers={SceneLayers.Count}");
                    return;
                }

                // Falls through to the full CreateScene path below, not back into the soft swap.
                LogAvatarBind($"APPLY_BIND soft-swap weak armed={armed} PreviewLive={IsPreviewLive} → full");
            }
            catch (Exception ex)
            {
                // Reached only when SoftSwapAvatarPlaylistAsync itself throws, because the polling
                // loop swallows its own errors.
                LogAvatarBind("APPLY_BIND soft-swap fail: " + ex.Message + " → full CreateScene");
            }
        }

        try
        {
            // A CreateScene failure is only logged. Media loading, layer rebuild and playback
            // still run against whatever scene exists.
            await _broadcast.CreateSceneAsync("main").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LogAvatarBind("CreateScene fail: " + ex.Message);
        }

        Interlocked.Increment(ref _liveSceneRefreshGeneration);
        // Media is loaded first so HasAvatarLoaded reflects the new scene before the layers are
        // rebuilt and FinishAvatarBindPlaybackAsync checks it.
        await TryLoadSceneMediaAsync().ConfigureAwait(true);
        RebuildSceneLayers();
        await FinishAvatarBindPlaybackAsync().ConfigureAwait(true);

        // An already live preview loop keeps running; the loop is started only when it is not.
        if (!IsPreviewLive)
            StartPreviewLoop();

        IsPreviewLoading = false;
        ClearSceneLayerSelection();
        Interlocked.Increment(ref _liveSceneRefreshGeneration);

        LogAvatarBind(
            $"APPLY_BIND end reason={reason} mode=full " +
            $"HasAvatar={HasAvatarLoaded} PreviewLive={IsPreviewLive} " +
            $"layers={SceneLayers.Count}");
    }

    /// <summary>
    /// OBS playlist SoftSwap — khớp HardReload: Swap → Visible(Play tại runner nếu cần) → Restart avatar.
    /// Không gọi Play trước Swap (dễ "Play ignored").
    /// </summary>
    private async Task SoftSwapAvatarPlaylistAsync(string reason)
    {
        // Không đặt IsBusy — startup hot-reload phải mượt, không chặn UI.
        await _broadcast.SoftSwapAvatarMediaSourcesAsync(
            new SoftSwapMediaPlaylistRequest(
                "avatar",
                PlayOrderShuffle: SessionPlayOrderIsShuffle,
                LoopCrossfadeMs: LoopCrossfadeLengthMs,
                VideoFilters: CurrentVideoFilters));
    }

    /// <summary>Hiện + Play avatar sau bind rồi nudge overlays.</summary>
    private async Task FinishAvatarBindPlaybackAsync()
    {
        // Without a loaded avatar, visibility and Play are skipped, but the overlays are still
        // nudged at the end.
        if (HasAvatarLoaded)
        {
            var clips = BuildModeASession().GetClips();
            // Marks the first clip of a fresh session as the playing avatar. An empty playlist
            // leaves the current value unchanged.
            if (clips.Count > 0)
                SetPlayingAvatar(clips[0]);

            try
            {
                // Each broadcast call has its own swallow block, so a failed visibility change
                // does not stop Play from being sent.
                await _broadcast.SetVisibleAsync("avatar", AvatarLayerVisible).ConfigureAwait(true);
            }
            catch
            {
            }

            try
            {
                await _broadcast.PlayAsync("avatar").ConfigureAwait(true);
            }
            catch
            {
            }
        }

        await NudgeOverlaysAfterEnterAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// CreateScene + load đủ playlist avatar + decor + reload preview — chờ preview có frame.
    /// </summary>
    [Obsolete("Use ApplyAvatarBindLikeModeAAsync — HardReload freezes Preview (double DXGI dispose).")]
    private async Task HardReloadProgramSceneAsync(string reason, bool waitForPreview = true)
    {
        // Follows the same steps as the full bind path. In addition, it disposes the shared
        // preview, restarts the preview loop, and can wait for a first frame.
        LogAvatarBind(
            $"HARD_RELOAD begin reason={reason} connected={_broadcast.IsConnected} " +
            $"clips={BuildModeASession().GetClips().Count} decor={DecorLibrary.Count}");

        // Offline handling matches the bind path: schedule a refresh with argument 120 and return
        // before any state changes.
        if (!_broadcast.IsConnected)
        {
            ScheduleLiveSceneRefresh(120);
            LogAvatarBind("HARD_RELOAD skip — broadcast offline");
            return;
        }

        Interlocked.Increment(ref _liveSceneRefreshGeneration);
        IsPreviewLoading = true;
        try
        {
            await _broadcast.CreateSceneAsync("main").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LogAvatarBind("CreateScene fail: " + ex.Message);
        }

        Interlocked.Increment(ref _liveSceneRefreshGeneration);
        await TryLoadSceneMediaAsync().ConfigureAwait(true);
        RebuildSceneLayers();

        // Same playback sequence as FinishAvatarBindPlaybackAsync, repeated inline: first clip,
        // then visibility, then Play, each with its errors swallowed separately.
        if (HasAvatarLoaded)
        {
            var clips = BuildModeASession().GetClips();
            if (clips.Count > 0)
                SetPlayingAvatar(clips[0]);

            try
            {
                await _broadcast.SetVisibleAsync("avatar", AvatarLayerVisible).ConfigureAwait(true);
            }
            catch
            {
            }

            try
            {
                await _broadcast.PlayAsync("avatar").ConfigureAwait(true);
            }
            catch
            {
            }
        }

        await NudgeOverlaysAfterEnterAsync().ConfigureAwait(true);

        // Dispose shared preview trên UI trước khi StopPreviewLoop (nhả GPU resources).
        try
        {
            // InvokeAsync runs the disposal on the application's UI dispatcher. The preview
            // reference and its generation are reset together, so the restarted loop starts from
            // zero.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    _sharedPreview?.Dispose();
                }
                catch
                {
                }

                _sharedPreview = null;
                _lastSharedPreviewGeneration = 0;
            });
        }
        catch
        {
        }

        // Stop comes before start, so the loop is recreated after the shared preview has been
        // released.
        StopPreviewLoop();
        StartPreviewLoop();

        // With waitForPreview false, the loading flag is cleared at once. With true,
        // WaitForFirstPreviewFrameAsync is given 4000 as its limit.
        if (waitForPreview)
            await WaitForFirstPreviewFrameAsync(4000).ConfigureAwait(true);
        else
            IsPreviewLoading = false;

        ClearSceneLayerSelection();
        Interlocked.Increment(ref _liveSceneRefreshGeneration);

        LogAvatarBind(
            $"HARD_RELOAD end reason={reason} HasAvatar={HasAvatarLoaded} " +
            $"PreviewLive={IsPreviewLive} layers={SceneLayers.Count} wait={waitForPreview}");
    }

    /// <summary>
    /// Appends one local-time line, with milliseconds, to avatar-bind.log under
    /// LocalApplicationData\WelroVex. Every exception is swallowed.
    /// </summary>
    private static void LogAvatarBind(string msg)
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists, so running it on every
            // call is harmless.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex");
            Directory.CreateDirectory(dir);
            // Each message becomes one line prefixed by local time, for example "14:03:07.125
            // APPLY_BIND begin ...".
            LogFile.Append(
                Path.Combine(dir, "avatar-bind.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {msg}\n");
        }
        catch
        {
            // must never crash — logging only
        }
    }

    /// <summary>
    /// Copies the current avatar rectangle, visibility, audio flag, playlist, clip filter and turns
    /// into an existing session, then stores it as _playlistSession. A rectangle of 0.01 or less in
    /// width or height is first replaced by a scaled, centered fit.
    /// </summary>
    private void SyncPlaylistSessionAvatar(ModeASession session)
    {
        var x = AvatarNormX;
        var y = AvatarNormY;
        var w = AvatarNormW;
        var h = AvatarNormH;
        // Null becomes empty so the blank-or-"free" check below handles both the same way.
        var modeKeep = _sceneLayout.AvatarFitMode ?? "";
        // For example, AvatarNormW = 0 (no layout yet) triggers the fit. A 0.3 × 0.5 rectangle is
        // kept as it is.
        if (w <= 0.01 || h <= 0.01)
        {
            // Trước khi OBS probe item, MediaCardVm vẫn giữ khung cũ nhưng file mới khác aspect — ưu tiên 9:16 disk.
            var probePath = AvatarLibrary.FirstOrDefault()?.LocalPath ?? AvatarPath;
            var virtAspect = 9.0 / 16.0;
            if (!string.IsNullOrWhiteSpace(probePath) && File.Exists(probePath) &&
                MediaAspectProbe.TryProbe(probePath, out var probed) && probed.AspectRatio > 0.01)
            {
                virtAspect = probed.AspectRatio;
            }

            var scalePct = _sceneLayout.AvatarFitScalePercent;
            // A scale percent outside 10..200 falls back to 82 before the clamp.
            var fitScale = Math.Clamp(
                scalePct >= 10 && scalePct <= 200 ? _sceneLayout.AvatarFitScalePercent : 82,
                10,
                200);
            // Turns the percent into a factor, so 82 becomes 0.82.
            var s = fitScale / 100.0;
            // Produces a contain-fit rectangle for the media aspect inside the canvas aspect. This
            // is then shrunk or grown around its own center.
            MediaAspectProbe.FitCenterContain(out x, out y, out w, out h, virtAspect, CurrentCanvasAspect);
            // Worked example: with x = 0.2, w = 0.6 and s = 0.82, the center is 0.5, the new w is
            // 0.492 and the new x is 0.254. The height is scaled the same way.
            var cx = x + w * 0.5;
            var cy = y + h * 0.5;
            w = Math.Clamp(w * s, 0.04, 8.0);
            h = Math.Clamp(h * s, 0.04, 8.0);
            x = cx - w * 0.5;
            y = cy - h * 0.5;
            // Without a current application dispatcher, the layout is not pushed to the scene
            // layer, but the computed rectangle still goes into the session.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                // A blank or "free" fit mode is entered as "contain"; any other stored mode is
                // kept.
                var modeForEnter = string.IsNullOrWhiteSpace(modeKeep) || string.Equals(modeKeep, "free", StringComparison.OrdinalIgnoreCase)
                    ? "contain"
                    : modeKeep;
                // First sets the rectangle with the contain mode, then applies the chosen fit mode
                // over it. Neither step persists the layout (persist: false).
                Action apply = () =>
                {
                    SetSceneLayerNormRect(ModeAKeys.SourceAvatar, ModeAKeys.FitModeContain, x, y, w, h, fitScale, persist: false);
                    ApplyLayerFitMode(ModeAKeys.SourceAvatar, modeForEnter, x, y, w, h, fitScale, persist: false);
                };
                // On the UI thread the layout is applied right away. From any other thread it is
                // queued with BeginInvoke, is not awaited, and may run after the session fields
                // below are set.
                if (dispatcher.CheckAccess())
                    apply();
                else
                    _ = dispatcher.BeginInvoke(apply);
            }
        }

        session.AvatarX = x;
        session.AvatarY = y;
        session.AvatarW = w;
        session.AvatarH = h;
        session.AvatarVisible = AvatarLayerVisible;
        // Video audio is kept only when KeepVideoAudio is on, _holdEnterSessionAudio is off, and
        // the broadcast mode is AI.
        session.KeepVideoAudio = KeepVideoAudio && !_holdEnterSessionAudio && IsBroadcastModeAi;
        // ToList copies the playlist, so later edits to PlaylistItems do not change this session's
        // list.
        session.Playlist = PlaylistItems.ToList();
        // An empty playlist gives an empty VideoPath, not null.
        session.VideoPath = session.Playlist.FirstOrDefault() ?? "";
        session.ClipFilter = VoiceClipFilter;
        session.Turns = SnapshotTurnsBySourceId();
        // CycleReset runs before the session is stored in _playlistSession.
        CycleReset();
        _playlistSession = session;
    }

    /// <summary>
    /// Does nothing until a playlist session has been stored.
    /// </summary>
    private void SyncPlaylistSessionAvatar()
    {
        if (_playlistSession is null)
        {
            return;
        }

        SyncPlaylistSessionAvatar(_playlistSession);
    }

    private ModeASession BuildModeASession()
    {
        // Runs first so the AvatarPath fallback below sees the path synced from the playlist.
        SyncAvatarPathFromPlaylist();
        // Uses the playlist items when there are any. Otherwise it uses a single trimmed
        // AvatarPath, or an empty list when that is blank.
        var playlist = PlaylistItems.Count > 0
            ? PlaylistItems.ToList()
            : string.IsNullOrWhiteSpace(AvatarPath)
                ? []
                : [AvatarPath.Trim()];

        // Chroma prewarm happens only in auto-chroma mode, and only over the chosen playlist.
        if (ChromaEnabled && IsChromaAuto)
            ChromaKeyDetector.Prewarm(playlist);

        var decor = new List<DecorLayer>();
        foreach (var card in DecorLibrary)
        {
            // Library-only decor is left out of the scene.
            if (card.Item.IsLibraryOnly)
                continue;

            var isBg = card.IsBackground;
            if (!isBg)
            {
                // A non-background item with a blank or "free" fit mode is probed and
                // aspect-corrected in place. This happens before its norms are read into the layer
                // below.
                var itemFit = card.Item.FitMode ?? "free";
                if (string.IsNullOrWhiteSpace(itemFit) ||
                    string.Equals(itemFit, "free", StringComparison.OrdinalIgnoreCase))
                {
                    MediaAspectProbe.ApplyToItem(card.Item);
                    DecorLayoutMath.EnforceMediaAspect(card.Item, true, CurrentCanvasAspect);
                }
            }

            // A background always covers the whole canvas (0, 0, 1, 1), whatever its stored norms
            // are. The path prefers DynamicTvcPathOf over the local path, and an unresolved source
            // id becomes an empty string.
            decor.Add(new DecorLayer
            {
                Path = DynamicTvcPathOf(card) ?? card.LocalPath,
                Look = LookFor(card),
                IsVideo = card.IsVideo,
                Visible = card.Visible,
                IsBackground = isBg,
                SourceId = ResolveDecorSourceId(card) ?? "",
                X = isBg ? 0 : card.Item.NormX,
                Y = isBg ? 0 : card.Item.NormY,
                W = isBg ? 1 : card.Item.NormW,
                H = isBg ? 1 : card.Item.NormH
            });
        }

        // Must run before AvatarNormX through AvatarNormH are read into the session initializer.
        EnsureAvatarDefaultNorms();
        if (!string.IsNullOrWhiteSpace(DecorText))
        {
            // The text box is refitted only when there is text to fit.
            FitDecorTextNormsToContent();
        }

        // Defaults filled in here: font size 42 when it is 0 or less, font "Segoe UI", alignment
        // "left", and a fallback frame color. Text opacity is clamped to 0.1..1, so 0 becomes 0.1.
        // The avatar is hidden in host mode, Loop is always true, and the chroma detector and
        // profile are passed as delegates, not computed here.
        var session = new ModeASession
        {
            VideoPath = playlist.FirstOrDefault() ?? "",
            Playlist = playlist,
            ClipFilter = PrepareCycleFilter(),
            AvatarX = AvatarNormX,
            AvatarY = AvatarNormY,
            AvatarW = AvatarNormW,
            AvatarH = AvatarNormH,
            AvatarVisible = AvatarLayerVisible && !IsBroadcastModeHost,
            DecorLayers = decor,
            DecorText = string.IsNullOrWhiteSpace(DecorText) ? null : DecorText.Trim(),
            DecorTextVisible = ShowDecorText,
            DecorTextColor = EffectiveDecorTextColorHex(),
            DecorTextX = DecorTextNormX,
            DecorTextY = DecorTextNormY,
            DecorTextW = DecorTextNormW,
            DecorTextH = DecorTextNormH,
            DecorTextFontSize = DecorTextFontSize > 0 ? DecorTextFontSize : 42,
            DecorTextFont = string.IsNullOrWhiteSpace(DecorTextFont) ? "Segoe UI" : DecorTextFont.Trim(),
            DecorTextAlign = string.IsNullOrWhiteSpace(DecorTextAlign) ? "left" : DecorTextAlign.Trim(),
            DecorTextOutline = DecorTextOutline,
            DecorTextOutlineColor = DecorTextOutlineColor,
            DecorTextOutlineSize = DecorTextOutlineSize,
            TextLayers = SnapshotTextLayers(),
            DecorTextOpacity = Math.Clamp(DecorTextOpacity, 0.1, 1),
            DecorFrameEnabled = DecorFrameEnabled,
            DecorFrameVisible = ShowDecorFrame,
            DecorFrameColor = string.IsNullOrWhiteSpace(DecorFrameColor) ? "#CC111827" : DecorFrameColor.Trim(),
            DecorFrameW = DecorFrameNormW,
            DecorFrameH = DecorFrameNormH,
            DecorFrameX = DecorFrameNormX,
            DecorFrameY = DecorFrameNormY,
            DecorFrameImagePath = RenderDecorFrameImage(),
            Shuffle = SessionPlayOrderIsShuffle,
            IsSourceRuleHidden = IsHostSourceRuleHidden,
            ZOrderSourceIds = SceneLayers
                .Select(l => l.Media is not null ? ResolveDecorSourceId(l.Media) ?? l.SourceId : l.SourceId)
                .ToList(),
            Loop = true,
            KeepVideoAudio = KeepVideoAudio && !_holdEnterSessionAudio && IsBroadcastModeAi,
            ChromaEnabled = ChromaEnabled,
            ChromaColor = ChromaColor,
            ChromaSimilarity = ChromaSimilarity,
            ChromaSmoothness = ChromaSmoothness,
            ChromaSpill = ChromaSpill,
            ChromaOpacity = ChromaOpacity,
            ChromaContrast = ChromaContrast,
            ChromaBrightness = ChromaBrightness,
            ChromaGamma = ChromaGamma,
            VideoFilters = CurrentVideoFilters,
            LoopCrossfadeMs = LoopCrossfadeMs,
            DetectChromaColor = path => ChromaKeyDetector.Detect(path),
            ChromaProfileFor = ResolveChromaProfile,
            Turns = SnapshotTurnsBySourceId()
        };

        return session;
    }

    [RelayCommand]
    private async Task ApplyModeAAsync()
    {
        // A relay command that returns without any message when the broadcast is offline, a busy
        // operation is running, or the studio is hidden.
        if (!_broadcast.IsConnected || IsBusy)
        {
            return;
        }

        if (!ShowStudio)
        {
            return;
        }

        IsBusy = true;
        LastError = "";
        try
        {
            await _broadcast.CreateSceneAsync("main").ConfigureAwait(true);
            // The host-bound path map and the applied-contain set are cleared after the new scene
            // exists and before media loads, so the new scene does not reuse bindings and contain
            // layouts recorded for the old one.
            _hostBoundPathBySourceId.Clear();
            _containLayoutApplied.Clear();
            await TryLoadSceneMediaAsync().ConfigureAwait(true);

            var session = BuildModeASession();
            var clips = session.GetClips();
            var decor = session.GetValidDecorLayers();
            var hasBg = decor.Any(d => d.IsBackground);
            var nonBg = decor.Count(d => !d.IsBackground);
            var hasText = !string.IsNullOrWhiteSpace(session.DecorText);

            // Example status: "Mode A · clips=3 · bg=yes · decor=2 · text=no · frame=yes". Without
            // an avatar, only the background case is reported.
            BroadcastStatus = HasAvatarLoaded
                ? $"Mode A · clips={clips.Count} · bg={(hasBg ? "yes" : "no")} · decor={nonBg} · text={(hasText ? "yes" : "no")} · frame={(session.DecorFrameEnabled ? "yes" : "no")}"
                : hasBg
                    ? "Mode A: background only"
                    : "Mode A: nothing loaded";
            if (HasAvatarLoaded && clips.Count > 0)
            {
                SetPlayingAvatar(clips[0]);
            }
            if (!IsPreviewLive)
            {
                StartPreviewLoop();
            }

            QueueRebuildAudioMixer();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // This message substring gets a dedicated status, while LastError keeps the full
            // message.
            if (ex.Message.Contains("source.layout failed", StringComparison.OrdinalIgnoreCase))
            {
                BroadcastStatus = "Mode A: overlay layout failed";
            }
        }
        finally
        {
            IsBusy = false;
            // Runs whether the command succeeded or failed, so the busy flag is always cleared.
            RefreshStrings();
        }
    }

    [RelayCommand]
    private async Task ToggleStreamAsync()
    {
        // Ignored when offline or busy, so a second click during start or stop does nothing.
        if (!_broadcast.IsConnected || IsBusy)
            return;

        LastError = "";

        if (IsStreaming)
        {
            // With the confirmation turned on, only the primary answer stops the live; any other
            // answer returns.
            if (ConfirmStopStream)
            {
                var stop = await RequestConfirmAsync(
                    _localizer["Shell_StopLiveConfirmTitle"],
                    _localizer["Shell_StopLiveConfirmMessage"],
                    _localizer["Shell_StopLiveConfirmYes"],
                    _localizer["Shell_StopLiveConfirmNo"]).ConfigureAwait(true);
                if (stop != StudioConfirmResult.Primary)
                {
                    return;
                }
            }

            // Stops through the shared path, which shows its own busy message and waits at least
            // 1000 ms.
            await StopLiveSafelyAsync("ui-stop").ConfigureAwait(true);
            return;
        }

        // An account without live permission sees a one-button notice, and nothing is started.
        if (!CanGoLive)
        {
            await RequestConfirmAsync(
              "Không phát live được",
              "Tài khoản nhân viên của bạn không có quyền phát live. Nhờ chủ shop cấp quyền “Phát live” ở welrovex.net/tai-khoan.",
              "Đã hiểu", "", false).ConfigureAwait(true);
            return;
        }

        // Each of these checks can stop the start when the user declines. They run before IsBusy
        // is set.
        if (!await EnsureStreamCompatibleOrConfirmAsync().ConfigureAwait(true))
        {
            return;
        }

        if (!await EnsureLocalTtsReadyOrConfirmAsync().ConfigureAwait(true))
        {
            return;
        }

        IsBusy = true;
        BusyMessage = "Đang bắt đầu live…";
        // Yields at Render priority so the busy message can draw before the start work begins.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);

        try
        {
            var core = StartLiveCoreAsync();
            // The start takes at least 1100 ms even when the core finishes sooner. An exception
            // from the core still surfaces from WhenAll.
            await Task.WhenAll(core, Task.Delay(1100)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // IsStreaming turns true only at the end of StartLiveCoreAsync, so a failure before
            // that point runs this cleanup.
            if (!IsStreaming)
            {
                try
                {
                    await EnsureStreamStoppedAsync().ConfigureAwait(true);
                }
                catch
                {
                }

                ResetGoLivePolicyAfterStop();
                StopStreamHealthLoop();
                ClearLiveTelemetry();
            }
        }
        finally
        {
            IsBusy = false;
            BusyMessage = "";
            RefreshStrings();
        }
    }

    private async Task StartLiveCoreAsync()
    {
        // Stops any stream left from an earlier run before configuring a new one.
        await EnsureStreamStoppedAsync().ConfigureAwait(true);

        // Rebuilds the scene only when clips exist but no avatar is loaded yet.
        if (!HasAvatarLoaded && BuildModeASession().GetClips().Count > 0)
        {
            await _broadcast.CreateSceneAsync("main").ConfigureAwait(true);
            await TryLoadSceneMediaAsync().ConfigureAwait(true);
        }

        // Preflight takes a fresh session, so any scene loaded just above is included.
        var preflight = StreamPreflight.Evaluate(
            _broadcast.IsConnected,
            BuildModeASession(),
            HasAvatarLoaded,
            StreamServerUrl,
            StreamKey,
            BitrateKbps);
        PreflightText = preflight.Ok
            ? "preflight · " + string.Join(" · ", preflight.Checks)
            : "preflight failed · " + preflight.Error;
        if (!preflight.Ok)
        {
            throw new InvalidOperationException(preflight.Error ?? "Go Live preflight failed");
        }

        // An unparsable bitrate, or one below 200, becomes 2500 ("abc" gives
        // 2500).
        if (!int.TryParse(BitrateKbps, out var kbps) || kbps < 200)
        {
            kbps = 2500;
        }

        // An expired key stops the start before policy or output are configured, and
        // StreamKeyExpiryText becomes the error message.
        if (IsTikTokGoLive && TikTokStreamKey.IsExpired(StreamKey, DateTimeOffset.UtcNow))
        {
            throw new InvalidOperationException(StreamKeyExpiryText);
        }

        ApplyGoLivePolicy();

        // Server URL and key are trimmed here, so surrounding spaces in the fields are not sent.
        await _broadcast.ConfigureStreamAsync(
            new StreamOutputRequest(StreamServerUrl.Trim(), StreamKey.Trim(), kbps, StreamAudioBitrateKbps())).ConfigureAwait(true);
        await _broadcast.StartStreamAsync().ConfigureAwait(true);
        // IsStreaming, the saved destination and the telemetry change only after the ingest wait
        // returns.
        await WaitForIngestAsync().ConfigureAwait(true);
        IsStreaming = true;
        PersistStreamDestination(_activeStreamPlatform, kbps);
        RecordSessionLiveAsync(_activeStreamPlatform);
        BroadcastStatus = $"LIVE · {kbps} kbps";
        LiveBitrateValue = FormatLiveBitrate(kbps);
        LiveFpsValue = "—";
        LiveDroppedValue = "0%";
        LiveDroppedSeverity = "ok";
        LiveEncoderValue = "—";
        StartStreamHealthLoop();
    }

    /// <summary>
    /// Returns only when neither streaming nor connected. A live flag without a connection still
    /// runs the platform and chat cleanup.
    /// </summary>
    public async Task StopLiveSafelyAsync(string reason, bool minimumDelay = true, bool manageBusy = true)
    {
        if (!IsStreaming && !_broadcast.IsConnected)
        {
            return;
        }

        // With manageBusy false, the caller owns IsBusy and BusyMessage.
        if (manageBusy)
        {
            IsBusy = true;
            BusyMessage = "Đang tắt live…";
        }

        LastError = "";
        try
        {
            var core = StopLiveCoreAsync(reason);
            if (minimumDelay)
            {
                // The stop takes at least 1000 ms when minimumDelay is set.
                await Task.WhenAll(core, Task.Delay(1000)).ConfigureAwait(true);
            }
            else
            {
                await core.ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
        finally
        {
            if (manageBusy)
            {
                IsBusy = false;
                BusyMessage = "";
            }

            RefreshStrings();
        }
    }

    private async Task StopLiveCoreAsync(string reason)
    {
        // The health loop is stopped before StopStream, so it does not report on a stream that is
        // shutting down.
        StopStreamHealthLoop();
        if (_broadcast.IsConnected)
        {
            try
            {
                await _broadcast.StopStreamAsync().ConfigureAwait(true);
            }
            catch
            {
            }
        }

        // These stops are awaited in order after the broadcast stop, before the chat reset.
        await StopFacebookLiveAsync().ConfigureAwait(true);
        await StopShopeeLiveAsync().ConfigureAwait(true);
        await ResetLiveChatAfterStreamStopAsync().ConfigureAwait(true);
        IsStreaming = false;
        ClearLiveTelemetry();
        ResetGoLivePolicyAfterStop();
        try
        {
            if (_broadcast.IsConnected)
            {
                var status = await _broadcast.GetStatusAsync().ConfigureAwait(true);
                // Example result: "broadcast: stopped (ui-stop)" when offline or when the status
                // query fails.
                BroadcastStatus = $"broadcast: {status.Mode} · {status.State} · stopped ({reason})";
            }
            else
            {
                BroadcastStatus = $"broadcast: stopped ({reason})";
            }
        }
        catch
        {
            BroadcastStatus = $"broadcast: stopped ({reason})";
        }
    }

    /// <summary>Dừng attach chat và xoá feed khi tắt live để lần sau Attach không dính backlog.</summary>
    private async Task ResetLiveChatAfterStreamStopAsync()
    {
        // Cancels any pending chat retry and atomically zeroes the retry-scheduled flag before
        // detaching.
        _liveChatRetryCts?.Cancel();
        Interlocked.Exchange(ref _liveChatRetryScheduled, 0);
        _liveChatConnectRequested = false;
        IsLiveChatConnecting = false;
        YoutubeChatIngesting = false;

        try
        {
            await _youtubeChat.StopAttachAsync().ConfigureAwait(true);
        }
        catch
        {
            // Không chặn tiến trình tắt live.
        }

        // Clears all feed collections, the unseen count and the composer text, so the next attach
        // starts empty.
        CommentRows.Clear();
        CommentFeed.Clear();
        _youtubeFeedLines.Clear();
        YoutubeFeedText = "";
        UnseenCommentCount = 0;
        RefreshNewCommentsButton();
        _commentFeedAtTop = true;
        CommentComposerText = "";
        CommentStatusText = YoutubeChatRollout.Describe();
        YoutubeChatStatusText = _youtubeChat.IsAuthorized
            ? "YouTube: đã liên kết tài khoản"
            : YoutubeChatRollout.Describe();
        SyncLiveChatChrome();
        // Fields in the log line are tab-separated.
        AppendLiveChatLog("detach\tstream-stop\tchat-reset");
    }

    private async Task EnsureStreamStoppedAsync()
    {
        // Offline leaves IsStreaming and the telemetry untouched.
        if (!_broadcast.IsConnected)
        {
            return;
        }

        StopStreamHealthLoop();
        try
        {
            await _broadcast.StopStreamAsync().ConfigureAwait(true);
        }
        catch
        {
        }

        IsStreaming = false;
        ClearLiveTelemetry();
    }

    public void StopLiveBestEffortBlocking(TimeSpan timeout)
    {
        if (!IsStreaming && !_broadcast.IsConnected)
        {
            return;
        }

        try
        {
            // Task.Wait with a timeout returns false on expiry and does not cancel the stop, so it
            // may keep running.
            StopLiveCoreAsync("app-exit").Wait(timeout);
        }
        catch
        {
        }
        finally
        {
            // Runs even on timeout or failure, forcing a not-streaming, not-busy state.
            IsStreaming = false;
            ClearLiveTelemetry();
            IsBusy = false;
            BusyMessage = "";
        }
    }

    private void ValidateStreamDestination()
    {
        // Runs the same preflight as StartLiveCoreAsync but only throws; it does not update
        // PreflightText.
        var preflight = StreamPreflight.Evaluate(
            _broadcast.IsConnected,
            BuildModeASession(),
            HasAvatarLoaded,
            StreamServerUrl,
            StreamKey,
            BitrateKbps);
        if (!preflight.Ok)
        {
            throw new InvalidOperationException(preflight.Error ?? "Go Live preflight failed");
        }
    }

    private async Task ApplyOverlayVisibilityAsync()
    {
        await ApplyDecorVisibilityAsync().ConfigureAwait(true);
    }

    private async Task ApplyDecorVisibilityAsync()
    {
        // Nothing is sent to the broadcast until it is connected and an avatar is loaded.
        if (!_broadcast.IsConnected || !HasAvatarLoaded)
        {
            return;
        }

        try
        {
            var session = BuildModeASession();
            // Fills in the layers' source ids; a layer still without an id is skipped.
            AssignSessionDecorSourceIds(session);
            foreach (var layer in session.GetValidDecorLayers())
            {
                if (string.IsNullOrWhiteSpace(layer.SourceId))
                    continue;

                // The first failed call ends the loop, so later layers, the text and the frame are
                // not updated.
                await _broadcast.SetVisibleAsync(layer.SourceId, layer.Visible).ConfigureAwait(true);
            }

            // The text and frame layers are toggled only when text exists or the frame is enabled.
            if (!string.IsNullOrWhiteSpace(DecorText))
            {
                await _broadcast.SetVisibleAsync("decor_text", ShowDecorText).ConfigureAwait(true);
            }

            if (DecorFrameEnabled)
            {
                await _broadcast.SetVisibleAsync("decor_frame", ShowDecorFrame).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ToggleOverlayImageAsync()
    {
        // Flips the flag first, then pushes the visibility of all decor layers again.
        ShowOverlayImage = !ShowOverlayImage;
        await ApplyDecorVisibilityAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ToggleSelectedDecorVisibleAsync()
    {
        if (SelectedDecor is null)
        {
            return;
        }

        // The catalog is saved before the visibility is pushed to the scene.
        SelectedDecor.Visible = !SelectedDecor.Visible;
        PersistLibraryCatalog();
        ShowDecorLayerEditor = false;
        RefreshDecorLayerEditor();
        await ApplyDecorVisibilityAsync().ConfigureAwait(true);
    }

    private void ClearLiveTelemetry()
    {
        // Resets the values to placeholders. StartLiveCoreAsync sets dropped to "0%", not "—".
        StreamHealthText = "";
        LiveBitrateValue = "—";
        LiveFpsValue = "—";
        LiveDroppedValue = "—";
        LiveEncoderValue = "—";
        LiveDroppedSeverity = "ok";
    }
}
