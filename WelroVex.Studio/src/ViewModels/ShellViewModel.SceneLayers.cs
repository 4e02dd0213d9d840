/*
 * Keeps the live scene preview and the layer list in step with the shell's avatar, decor, text and
 * frame state. Edits call ScheduleLiveSceneRefresh, which bumps a generation counter and starts a
 * delayed run. Only the newest run goes on; on the UI dispatcher it then reschedules itself,
 * clears the scene, soft-refreshes it or does a full push, and the clear and full-push paths
 * rebuild the layers afterwards. Layout lives in _sceneLayout: LoadSceneLayout copies it into
 * shell properties, SnapshotSceneLayoutToStore copies them back, and PersistSceneLayout or the
 * debounced SchedulePersistSceneLayout save it. RebuildSceneLayers gathers layers by key, orders
 * them by the stored z-order and then by kind, and restores the selection, which SelectSceneLayer
 * and SyncLibrarySelectionForLayer mirror into the avatar and decor libraries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Media;

namespace WelroVex.Studio.ViewModels;

/// <summary>Khung ứng dụng: nhân vật, kịch bản, clip, xem trước.</summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>Cập nhật WebView dàn vừa sửa—debounce, trừ lúc kéo layer (chỉ khung trước đuổi theo).</summary>
    void ScheduleLiveSceneRefresh(int delayMs = 280)
    {
        // Runs only when the layer trace hook is set, and logs which shell methods asked for this
        // refresh.
        if (SceneLayerVm.NormTrace != null)
        {
            // Skips this frame and lists at most six callers from WelroVex namespaces.
            var frames = new StackTrace(1, fNeedFileInfo: false).GetFrames() ?? Array.Empty<StackFrame>();
            var callers = frames
                .Select(f => f.GetMethod())
                .Where(m => m?.DeclaringType?.Namespace?.StartsWith("WelroVex", StringComparison.Ordinal) == true)
                .Take(6);
            LogPreview("layer-trace SoftRefresh scheduled by " +
                string.Join(" < ", callers.Select(m => $"{m!.DeclaringType!.Name}.{m.Name}")));
        }
        // These early returns leave the generation unchanged, so a run that is already waiting
        // still counts as the newest and goes ahead.
        if (!_broadcast.IsConnected)
            return;
        if (!ShowStudio)
            return;

        // Each call bumps the generation, so a run still in its delay sees a newer number and
        // drops out. Example with 280 ms: calls at 0 ms and 100 ms; the first run wakes at 280 ms
        // holding 1 while the counter is 2 and returns, and only the second run refreshes, at 380
        // ms.
        var gen = Interlocked.Increment(ref _liveSceneRefreshGeneration);
        // Not awaited; RunLiveSceneRefreshAsync catches its own exceptions.
        _ = RunLiveSceneRefreshAsync(gen, delayMs);
    }

    /// <summary>
    /// The dispatcher lambda sets the captured locals session, work and rescheduleMs, and the code
    /// after the lambda acts on them. A positive rescheduleMs means "try again later"; a non-null
    /// work is the refresh task to await.
    /// </summary>
    async Task RunLiveSceneRefreshAsync(int generation, int delayMs)
    {
        Domain.ModeA.ModeASession? session = null;
        Task? work = null;
        var rescheduleMs = 0;
        try
        {
            // After the delay this continues off the UI thread, so all shell state is read inside
            // the dispatcher call below.
            await Task.Delay(delayMs).ConfigureAwait(false);
            if (generation != Volatile.Read(ref _liveSceneRefreshGeneration))
                return;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no application dispatcher there is no UI to update, so the run is dropped.
            if (dispatcher == null)
                return;

            await dispatcher.InvokeAsync(() =>
            {
                // Checks the generation again because a newer schedule may have come in while this
                // callback waited in the dispatcher queue.
                if (generation != Volatile.Read(ref _liveSceneRefreshGeneration))
                    return;
                if (!_broadcast.IsConnected)
                    return;
                if (!ShowStudio)
                    return;

                // While a layer is dragged or its transform is being pushed, a full scene push is
                // skipped and the run retries in 96 ms until the drag ends.
                if (_liveLayerDragActive || _layerTransformPushInFlight)
                {
                    // Chỉ đồng bộ lớp đang kéo; xem trước theo tốc độ máy (không dàn JS tom).
                    rescheduleMs = 96;
                    return;
                }

                // Studio activation or a busy shell retries in 180 ms rather than competing with
                // that work.
                if (_studioActivateInFlight || IsBusy)
                {
                    rescheduleMs = 180;
                    return;
                }

                // Order matters: avatar sizes get their defaults before being copied onto the
                // avatar layer, text boxes are fitted, and the layout is saved. The session is
                // built only after those updates.
                EnsureAvatarDefaultNorms();
                SyncAvatarLayerNormsFromShell();
                FitDecorTextNormsToContent();
                PersistSceneLayout();
                session = BuildModeASession();

                // These flags pick one of four paths: clear, wait, soft refresh or full apply.
                var hasMedia = session.GetClips().Count > 0;
                var hasDecor = session.GetValidDecorLayers().Count > 0;
                var hasText = !string.IsNullOrWhiteSpace(session.DecorText);
                var hasFrame = session.DecorFrameEnabled;
                var libraryHasAvatar = AvatarLibrary.Count > 0;
                var libraryHasDecor = DecorLibrary.Count > 0;

                // Nothing in the session and nothing in either library means the preview is
                // emptied and the layer list rebuilt.
                if (!hasMedia && !hasDecor && !hasText && !hasFrame
                    && !libraryHasAvatar && !libraryHasDecor)
                {
                    work = ClearEmptyThenRebuildAsync();
                    return;
                }

                // Đang tải nhân vật/MP4 — chỉ cập nhật khung thủ công; không mở WebView trống.
                if (!hasMedia && !hasDecor && (libraryHasAvatar || libraryHasDecor))
                {
                    rescheduleMs = 250;
                    return;
                }

                // When an avatar is already loaded or the playlist is running, only the layer
                // frames are refreshed; the main scene stays as it is.
                if (HasAvatarLoaded || _playlist.IsRunning)
                {
                    // Chọn/kéo dàn trên Studio hoặc preview — chỉ cập nhật khung, không đổi main.
                    work = SoftRefreshLiveSceneAsync(session);
                    return;
                }

                // Studio/disarm (chưa load WebView) — đẩy lần đầu.
                work = ApplyThenRebuildAsync();
            });

            // The retry starts after the dispatcher call returns. ScheduleLiveSceneRefresh checks
            // the connection again and bumps the generation.
            if (rescheduleMs > 0)
            {
                ScheduleLiveSceneRefresh(rescheduleMs);
                return;
            }

            // The work is awaited inside the try, so its failures land in the catch blocks below
            // and never reach the user.
            if (work != null)
                await work.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Xem trước dàn: không chặn người dùng.
        }
    }

    /// <summary>
    /// This task starts inside the dispatcher callback, so ConfigureAwait(true) resumes on the UI
    /// thread before RebuildSceneLayers changes the layer collection.
    /// </summary>
    async Task ClearEmptyThenRebuildAsync()
    {
        await ClearEmptyLiveSceneAsync().ConfigureAwait(true);
        RebuildSceneLayers();
    }

    /// <summary>
    /// Uses the same UI-thread resume as ClearEmptyThenRebuildAsync, so the layers are rebuilt only
    /// after ApplyModeAAsync has finished.
    /// </summary>
    async Task ApplyThenRebuildAsync()
    {
        await ApplyModeAAsync().ConfigureAwait(true);
        RebuildSceneLayers();
    }

    /// <summary>
    /// Resets playback and avatar state, then asks the broadcast side to recreate the "main" scene.
    /// If that call throws, it removes known source ids one at a time.
    /// </summary>
    async Task ClearEmptyLiveSceneAsync()
    {
        // Does nothing while the studio is activating, so an activation that is under way is not
        // undone.
        if (_studioActivateInFlight)
            return;
        _playlist.Stop();
        _playlistSession = null;
        HasAvatarLoaded = false;
        SetPlayingAvatar(null);
        // AvatarPath is cleared only when no avatar is left in the library.
        if (AvatarLibrary.Count == 0)
            AvatarPath = "";
        PlaylistStatusText = "";

        if (!_broadcast.IsConnected)
            return;

        _textHostPresent.Clear();
        try
        {
            await _broadcast.CreateSceneAsync("main").ConfigureAwait(true);
        }
        catch
        {
            // Fallback list: three fixed ids, each layer's source id, and decor_0 to decor_15 plus
            // decor_bg_0 to decor_bg_15. Duplicates collapse in the case-insensitive set.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "avatar",
                "decor_text",
                "decor_frame"
            };
            foreach (var layer in SceneLayers)
                if (!string.IsNullOrWhiteSpace(layer.SourceId))
                    ids.Add(layer.SourceId);
            for (var i = 0; i < 16; i++)
            {
                ids.Add($"decor_{i}");
                ids.Add($"decor_bg_{i}");
            }
            foreach (var id in ids)
            {
                // Each removal has its own try, so a source that is already gone does not stop the
                // rest.
                try
                {
                    await _broadcast.RemoveSourceAsync(id).ConfigureAwait(true);
                }
                catch
                {
                    // ignored
                }
            }
        }

        PreviewFrame = null;
        // A live preview loop is stopped and started again so it picks up the cleared scene
        // instead of keeping the old frame.
        if (IsPreviewLive)
        {
            StopPreviewLoop();
            StartPreviewLoop();
        }
    }

    void LoadSceneLayout()
    {
        // Null lists from the store become empty lists, so later code can enumerate them and add
        // to them without null checks.
        _sceneLayout = _sceneLayoutStore.Load();
        _sceneLayout.ZOrderKeys ??= [];
        _sceneLayout.LockedKeys ??= [];
        _sceneLayout.AudioChannels ??= [];
        LoadAudioPrefsFromLayout(_sceneLayout.AudioChannels);
        AvatarNormX = _sceneLayout.AvatarNormX;
        AvatarNormY = _sceneLayout.AvatarNormY;
        AvatarNormW = _sceneLayout.AvatarNormW;
        AvatarNormH = _sceneLayout.AvatarNormH;
        // The avatar layer always starts visible; the stored AvatarVisible value is not read here.
        AvatarLayerVisible = true;
        // A stored text width of 0.01 or less counts as "no saved text layout", and the current
        // text settings stay. Saved values are used only when valid: height falls back to 0.1,
        // outline size is clamped to 0..12, opacity must be in (0, 1] and font size in 12..96. A
        // stored font size of 8, for example, leaves DecorTextFontSize as it was.
        if (_sceneLayout.DecorTextW > 0.01)
        {
            DecorTextNormX = _sceneLayout.DecorTextX;
            DecorTextNormY = _sceneLayout.DecorTextY;
            DecorTextNormW = _sceneLayout.DecorTextW;
            DecorTextNormH = _sceneLayout.DecorTextH > 0.01 ? _sceneLayout.DecorTextH : 0.1;
            ShowDecorText = _sceneLayout.DecorTextVisible;
            if (!string.IsNullOrWhiteSpace(_sceneLayout.DecorTextFont))
                DecorTextFont = _sceneLayout.DecorTextFont;
            if (!string.IsNullOrWhiteSpace(_sceneLayout.DecorTextAlign))
                DecorTextAlign = _sceneLayout.DecorTextAlign;
            DecorTextOutline = _sceneLayout.DecorTextOutline;
            if (!string.IsNullOrWhiteSpace(_sceneLayout.DecorTextOutlineColor))
                DecorTextOutlineColor = _sceneLayout.DecorTextOutlineColor;
            DecorTextOutlineSize = Math.Clamp(_sceneLayout.DecorTextOutlineSize, 0, 12);
            if (_sceneLayout.DecorTextOpacity is > 0d and <= 1d)
                DecorTextOpacity = _sceneLayout.DecorTextOpacity;
            if (_sceneLayout.DecorTextFontSize is >= 12 and <= 96)
                DecorTextFontSize = _sceneLayout.DecorTextFontSize;
            if (!string.IsNullOrWhiteSpace(_sceneLayout.DecorTextColor))
                DecorTextColor = _sceneLayout.DecorTextColor;
            if (!string.IsNullOrWhiteSpace(_sceneLayout.DecorText))
                DecorText = _sceneLayout.DecorText;
        }

        // Text layers are applied whether or not the single-text block above ran.
        ApplyTextLayersFromDocument(_sceneLayout.TextLayers);

        // Frame settings are restored only when the stored width is above 0.01.
        if (_sceneLayout.DecorFrameW > 0.01)
        {
            DecorFrameNormX = _sceneLayout.DecorFrameX;
            DecorFrameNormY = _sceneLayout.DecorFrameY;
            DecorFrameNormW = _sceneLayout.DecorFrameW;
            DecorFrameNormH = _sceneLayout.DecorFrameH;
            ApplyDecorFrameStyle(
                _sceneLayout.DecorFrameColor,
                _sceneLayout.DecorFrameBorderColor,
                _sceneLayout.DecorFrameBorderSize,
                _sceneLayout.DecorFrameCornerRadius,
                _sceneLayout.DecorFrameOpacity,
                _sceneLayout.DecorFrameFillTransparent,
                _sceneLayout.DecorFrameBorderGradient,
                _sceneLayout.DecorFrameBorderColor2,
                _sceneLayout.DecorFrameLockRatio);
            // The frame counts as enabled only if "frame" appears in the stored z-order. It is
            // shown only if it is enabled and was also saved as visible.
            var inZ = _sceneLayout.ZOrderKeys?.Any(k =>
                string.Equals(k, "frame", StringComparison.OrdinalIgnoreCase)) == true;
            DecorFrameEnabled = inZ;
            ShowDecorFrame = inZ && _sceneLayout.DecorFrameVisible;
        }

        // Covers an avatar size loaded as zero or near zero.
        EnsureAvatarDefaultNorms();
    }

    /// <summary>
    /// Defaults are applied only when the width or height is 0.01 or less. They leave the z-order
    /// alone, because this runs on load and before each refresh and rebuild.
    /// </summary>
    void EnsureAvatarDefaultNorms()
    {
        if (AvatarNormW > 0.01 && AvatarNormH > 0.01)
            return;
        ApplyAvatarFitScreenDefaults(promoteZOrder: false);
    }

    /// <summary>Vừa khung theo tỷ lệ MP4/PNG, căn giữa (dàn trống hoặc «Vừa khung»).</summary>
    void ApplyAvatarFitScreenDefaults(bool promoteZOrder = true)
    {
        // The first avatar in the library wins over AvatarPath. The ratio starts at portrait 9:16,
        // then takes the cached probe, or else a fresh probe; ratios of 0.01 or less are ignored.
        var path = AvatarLibrary.FirstOrDefault()?.LocalPath ?? AvatarPath;
        var ratio = 9.0 / 16.0;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            if (MediaAspectProbe.TryGetCached(path, out var cached) && cached.AspectRatio > 0.01)
                ratio = cached.AspectRatio;
            else if (MediaAspectProbe.TryProbe(path, out var probed) && probed.AspectRatio > 0.01)
                ratio = probed.AspectRatio;
        }

        // Gets a centred rectangle for that media ratio on the current canvas aspect, returned
        // through the four out parameters.
        MediaAspectProbe.FitCenterContain(
            out var fitX,
            out var fitY,
            out var fitW,
            out var fitH,
            ratio,
            CurrentCanvasAspect);

        AvatarNormX = fitX;
        AvatarNormY = fitY;
        AvatarNormW = fitW;
        AvatarNormH = fitH;
        // Records the avatar as contain-fitted at 100% scale, to match the rectangle just applied.
        _sceneLayout.AvatarFitMode = "contain";
        _sceneLayout.AvatarFitScalePercent = 100;
        SyncAvatarLayerNormsFromShell();
        // With promoteZOrder, RemoveAll and Insert leave exactly one "avatar" entry, placed first
        // in the z-order list.
        if (!promoteZOrder)
            return;
        _sceneLayout.ZOrderKeys ??= [];
        _sceneLayout.ZOrderKeys.RemoveAll(k =>
            string.Equals(k, "avatar", StringComparison.OrdinalIgnoreCase));
        _sceneLayout.ZOrderKeys.Insert(0, "avatar");
    }

    /// <summary>
    /// Copies the shell's avatar rectangle onto the first avatar layer only; the break stops after
    /// that one.
    /// </summary>
    void SyncAvatarLayerNormsFromShell()
    {
        foreach (var layer in SceneLayers)
        {
            if (!layer.IsAvatar)
                continue;
            layer.NormX = AvatarNormX;
            layer.NormY = AvatarNormY;
            layer.NormW = AvatarNormW;
            layer.NormH = AvatarNormH;
            break;
        }
    }

    /// <summary>
    /// Copies shell state into the layout, saves it to disk and starts a cloud push.
    /// </summary>
    void PersistSceneLayout() =>
        SnapshotSceneLayoutToStore(saveDisk: true, pushCloud: true);

    /// <summary>
    /// Updates the in-memory layout right away but debounces the disk and cloud write by
    /// generation. Calls 200 ms apart with the default 450 ms give a single persist, 450 ms after
    /// the last call.
    /// </summary>
    void SchedulePersistSceneLayout(int delayMs = 450)
    {
        SnapshotSceneLayoutToStore(saveDisk: false, pushCloud: false);
        var generation = Interlocked.Increment(ref _scenePersistGen);
        _ = Task.Run(async () =>
        {
            await Task.Delay(delayMs).ConfigureAwait(false);
            if (generation != Volatile.Read(ref _scenePersistGen))
                return;
            // With no dispatcher, the persist runs on the pool thread that ran the delay.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                PersistSceneLayout();
                return;
            }
            await dispatcher.InvokeAsync(() =>
            {
                // Checks again on the UI thread, because a newer call may have arrived while this
                // callback was queued.
                if (generation != Volatile.Read(ref _scenePersistGen))
                    return;
                PersistSceneLayout();
            });
        });
    }

    /// <summary>
    /// Copies the shell properties into _sceneLayout. Frame opacity is stored as a fraction, so 80%
    /// becomes 0.8.
    /// </summary>
    void SnapshotSceneLayoutToStore(bool saveDisk, bool pushCloud)
    {
        _sceneLayout.AvatarNormX = AvatarNormX;
        _sceneLayout.AvatarNormY = AvatarNormY;
        _sceneLayout.AvatarNormW = AvatarNormW;
        _sceneLayout.AvatarNormH = AvatarNormH;
        _sceneLayout.AvatarVisible = AvatarLayerVisible;
        SyncPlaylistSessionAvatar();

        _sceneLayout.TextLayers = SnapshotTextLayers();
        _sceneLayout.DecorText = DecorText ?? "";
        _sceneLayout.DecorTextX = DecorTextNormX;
        _sceneLayout.DecorTextY = DecorTextNormY;
        _sceneLayout.DecorTextW = DecorTextNormW;
        _sceneLayout.DecorTextH = DecorTextNormH;
        _sceneLayout.DecorTextVisible = ShowDecorText;
        _sceneLayout.DecorTextFont = DecorTextFont;
        _sceneLayout.DecorTextAlign = DecorTextAlign;
        _sceneLayout.DecorTextOutline = DecorTextOutline;
        _sceneLayout.DecorTextOutlineColor = DecorTextOutlineColor;
        _sceneLayout.DecorTextOutlineSize = DecorTextOutlineSize;
        _sceneLayout.DecorTextOpacity = DecorTextOpacity;
        _sceneLayout.DecorTextFontSize = DecorTextFontSize;
        _sceneLayout.DecorTextColor = DecorTextColor;

        _sceneLayout.DecorFrameX = DecorFrameNormX;
        _sceneLayout.DecorFrameY = DecorFrameNormY;
        _sceneLayout.DecorFrameW = DecorFrameNormW;
        _sceneLayout.DecorFrameH = DecorFrameNormH;
        _sceneLayout.DecorFrameVisible = ShowDecorFrame;
        _sceneLayout.DecorFrameColor = DecorFrameColor;
        _sceneLayout.DecorFrameBorderColor = DecorFrameBorderColor;
        _sceneLayout.DecorFrameBorderSize = DecorFrameBorderSize;
        _sceneLayout.DecorFrameCornerRadius = DecorFrameCornerRadius;
        _sceneLayout.DecorFrameFillTransparent = DecorFrameFillTransparent;
        _sceneLayout.DecorFrameBorderGradient = DecorFrameBorderGradient;
        _sceneLayout.DecorFrameBorderColor2 = DecorFrameBorderColor2;
        _sceneLayout.DecorFrameLockRatio = DecorFrameLockRatio;
        _sceneLayout.DecorFrameOpacity = DecorFrameOpacityPercent / 100.0;
        // The z-order and locked keys are rebuilt from the current SceneLayers order, so order
        // changes made in the layer list are what get stored.
        _sceneLayout.ZOrderKeys = SceneLayers.Select(l => l.Key).ToList();
        _sceneLayout.LockedKeys = SceneLayers.Where(l => l.Locked).Select(l => l.Key).ToList();
        // Drops rotations whose key matches no current layer. ToList takes a copy first, so
        // entries are not removed from the dictionary while it is being enumerated.
        foreach (var stale in LayerRotations.Keys.Where(k =>
                     !SceneLayers.Any(l => string.Equals(l.Key, k, StringComparison.OrdinalIgnoreCase))).ToList())
            LayerRotations.Remove(stale);
        SnapshotAudioPrefsToLayout();
        if (saveDisk)
        {
            try
            {
                // A failed save is swallowed; the in-memory layout still holds the changes.
                _sceneLayoutStore.Save(_sceneLayout);
            }
            catch
            {
                // ignored
            }
        }

        if (pushCloud)
            _ = PushStudioSessionCloudAsync();
    }

    /// <summary>Dần lớp theo trạng thái thật (xưởng, nhân vật, dàn, text, ngăn xếp) khi sẵn sàng dựng video.</summary>
    public void RebuildSceneLayers()
    {
        // Passes itself to EnsureUiThread and stops when that returns false.
        if (!EnsureUiThread(RebuildSceneLayers))
            return;

        // During a live drag, outside the commit step, the rebuild is postponed by setting
        // _sceneRebuildAfterDrag.
        if (_liveLayerDragActive && !_committingLayerTransform)
        {
            _sceneRebuildAfterDrag = true;
            return;
        }

        // Remembers the selected key so it can be selected again after rebuilding. A selected text
        // layer is tracked through ActiveTextKey instead.
        var prevKey = SelectedSceneLayer?.Key;
        if (IsTextKey(prevKey) && _textLayers.Any(t => t.Key.Equals(prevKey, StringComparison.OrdinalIgnoreCase)))
        {
            prevKey = ActiveTextKey;
        }
        EnsureAvatarDefaultNorms();

        // Case-insensitive keys: a later layer with the same key replaces an earlier one.
        var byKey = new Dictionary<string, SceneLayerVm>(StringComparer.OrdinalIgnoreCase);

        foreach (var media in DecorLibrary)
        {
            // Items marked library-only stay in the library and get no scene layer.
            if (media.Item.IsLibraryOnly)
                continue;

            var key = DecorKey(media);
            var kind = media.IsBackground ? SceneLayerKind.Background : SceneLayerKind.Decor;
            var sourceId = ResolveDecorSourceId(media) ?? key;
            double nx, ny, nw, nh;
            // Backgrounds are forced to fill the whole canvas (0, 0, 1, 1), and the item itself is
            // updated to match.
            if (media.IsBackground)
            {
                media.Item.NormX = 0;
                media.Item.NormY = 0;
                media.Item.NormW = 1;
                media.Item.NormH = 1;
                nx = 0;
                ny = 0;
                nw = 1;
                nh = 1;
            }
            else
            {
                // A blank or "free" fit mode has its aspect probed and enforced before the
                // rectangle is read. Sizes of 0.01 or less fall back to 0.28.
                var mode = media.Item.FitMode ?? "free";
                if (string.IsNullOrWhiteSpace(mode) ||
                    string.Equals(mode, "free", StringComparison.OrdinalIgnoreCase))
                {
                    MediaAspectProbe.ApplyToItem(media.Item);
                    DecorLayoutMath.EnforceMediaAspect(media.Item, true, CurrentCanvasAspect);
                }

                nx = media.Item.NormX;
                ny = media.Item.NormY;
                nw = media.Item.NormW > 0.01 ? media.Item.NormW : 0.28;
                nh = media.Item.NormH > 0.01 ? media.Item.NormH : 0.28;
            }

            var layer = new SceneLayerVm(
                key,
                sourceId,
                kind,
                TruncateOneLine(media.DisplayName),
                media)
            {
                Visible = media.Visible,
                Locked = IsLayerLocked(key),
                NormX = nx,
                NormY = ny,
                NormW = nw,
                NormH = nh
            };
            // Enforces the aspect once more after the layer is built. When EnforceMediaAspect
            // reports a change, the layer takes the item's adjusted width and height.
            if (!media.IsBackground)
            {
                MediaAspectProbe.ApplyToItem(media.Item);
                if (DecorLayoutMath.EnforceMediaAspect(media.Item, true, CurrentCanvasAspect))
                {
                    layer.NormW = media.Item.NormW;
                    layer.NormH = media.Item.NormH;
                }
            }

            byKey[key] = layer;
        }

        // The camera layer covers the whole canvas and is always locked.
        if (BroadcastModeUsesCamera)
        {
            byKey["camera"] = new SceneLayerVm(
                    "camera",
                    "camera",
                    SceneLayerKind.Camera,
                    CameraLayerDisplayName,
                    null)
            {
                Visible = true,
                Locked = true,
                NormX = 0,
                NormY = 0,
                NormW = 1,
                NormH = 1
            }
            ;
        }

        // An avatar layer exists only when the library holds an avatar and host broadcast mode is
        // off.
        if (AvatarLibrary.Count > 0 && !IsBroadcastModeHost)
        {
            byKey["avatar"] = new SceneLayerVm(
                    "avatar",
                    "avatar",
                    SceneLayerKind.Avatar,
                    AvatarLayerDisplayName,
                    null)
            {
                Visible = AvatarLayerVisible,
                Locked = IsLayerLocked("avatar"),
                NormX = AvatarNormX,
                NormY = AvatarNormY,
                NormW = AvatarNormW,
                NormH = AvatarNormH
            }
            ;
        }

        // Saves the editor's current text and makes sure the text layers exist before _textLayers
        // is read.
        SaveActiveTextFromEditor();
        EnsureTextLayersFromEditor();
        foreach (var doc in _textLayers)
        {
            // Empty text layers are left out unless one was the selection, so a freshly added
            // blank text stays selectable. Sizes of 0.01 or less fall back to 0.5 by 0.1.
            var includeEmptySelected = string.IsNullOrWhiteSpace(doc.Text)
                                       && string.Equals(doc.Key, prevKey, StringComparison.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(doc.Text) && !includeEmptySelected)
                continue;
            byKey[doc.Key] = new SceneLayerVm(
                doc.Key,
                doc.SourceId,
                SceneLayerKind.Text,
                includeEmptySelected ? "Văn bản (trống)" : TruncateOneLine(doc.Text),
                null)
            {
                Visible = doc.Visible,
                Locked = IsLayerLocked(doc.Key),
                NormX = doc.X,
                NormY = doc.Y,
                NormW = doc.W > 0.01 ? doc.W : 0.5,
                NormH = doc.H > 0.01 ? doc.H : 0.1
            };
        }

        if (DecorFrameEnabled)
            byKey["frame"] = new SceneLayerVm(
                    "frame",
                    "decor_frame",
                    SceneLayerKind.Frame,
                    "Khung",
                    null)
            {
                FrameLockAspect = DecorFrameLockRatio,
                Visible = ShowDecorFrame,
                Locked = IsLayerLocked("frame"),
                NormX = DecorFrameNormX,
                NormY = DecorFrameNormY,
                NormW = DecorFrameNormW,
                NormH = DecorFrameNormH
            }
            ;

        // Layers come first in stored z-order; stored keys with no layer are skipped. The rest
        // follow by kind: text, frame, avatar, decor, camera, background. Example: stored
        // ["avatar"] with text t1 and decor d1 gives avatar, t1, d1.
        var ordered = new List<SceneLayerVm>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in _sceneLayout.ZOrderKeys)
        {
            if (!byKey.TryGetValue(key, out var layer))
                continue;
            ordered.Add(layer);
            used.Add(key);
        }

        AppendMissing(a => a.IsText);
        AppendMissing(a => a.IsFrame);
        AppendMissing(a => a.IsAvatar);
        AppendMissing(a => a.IsDecor);
        AppendMissing(a => a.IsCamera);
        AppendMissing(a => a.IsBackground);

        // Nhóm lớp chữ luôn trên cả khung (kéo group thì khung vẫn dưới).
        foreach (var text in ordered.Where(l => l.IsText).ToList())
        {
            var g = GroupOf(text.Key);
            if (g == null)
                continue;
            var anyFrame = ordered.FirstOrDefault(l => l.IsFrame && GroupOf(l.Key)?.Id == g.Id);
            if (anyFrame == null)
                continue;
            var ti = ordered.IndexOf(text);
            var fi = ordered.IndexOf(anyFrame);
            if (ti <= fi)
                continue;
            ordered.RemoveAt(ti);
            ordered.Insert(fi, text);
        }

        // The collection is refilled in place. The decor layer editor shows only when there are
        // layers and the preview is live and done loading.
        SceneLayers.Clear();
        foreach (var l in ordered)
            SceneLayers.Add(l);
        ShowDecorLayerEditor = SceneLayers.Count > 0 && IsPreviewLive && !IsPreviewLoading;

        // Local helper. It appends the layers that match the predicate and are not yet used, and
        // marks them used.
        void AppendMissing(Func<SceneLayerVm, bool> predicate)
        {
            foreach (var kv in byKey)
            {
                if (!predicate(kv.Value) || used.Contains(kv.Key))
                    continue;
                ordered.Add(kv.Value);
                used.Add(kv.Key);
            }
        }

        // The selection is restored by key, except while the studio is activating, when it is
        // cleared instead.
        SceneLayerVm? pickedLayer = null;
        if (!_studioActivateInFlight && !string.IsNullOrWhiteSpace(prevKey))
            pickedLayer = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, prevKey, StringComparison.OrdinalIgnoreCase));

        foreach (var layer in SceneLayers)
            layer.IsSelected = false;

        if (pickedLayer != null)
        {
            pickedLayer.IsSelected = true;
            if (!ReferenceEquals(SelectedSceneLayer, pickedLayer))
                SelectedSceneLayer = pickedLayer;
            SyncLibrarySelectionForLayer(pickedLayer);
            RefreshLayerSetupPanel();
            NotifyDeleteCommandsCanExecute();
        }
        else
        {
            ClearSceneLayerSelection();
        }

        // Follow-up refreshes that read the new SceneLayers contents.
        ReapplyMultiSelection();
        QueueRebuildAudioMixer();
        RefreshTextFrameLists();
        DecorateLayersWithRules();
        RefreshLayerTurns();
    }

    /// <summary>
    /// Case-insensitive membership check; a null or empty list means nothing is locked.
    /// </summary>
    bool IsLayerLocked(string key)
    {
        var list = _sceneLayout.LockedKeys;
        return list is { Count: > 0 } && list.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Clears the selection in the layer list and in both libraries, then refreshes the setup panel
    /// and the delete commands.
    /// </summary>
    void ClearSceneLayerSelection()
    {
        foreach (var layer in SceneLayers)
            layer.IsSelected = false;
        SelectedSceneLayer = null;
        foreach (var avatar in AvatarLibrary)
            avatar.IsSelected = false;
        foreach (var decor in DecorLibrary)
            decor.IsSelected = false;
        RefreshLayerSetupPanel();
        NotifyDeleteCommandsCanExecute();
    }

    /// <summary>
    /// Decor layer keys are "decor:" plus the card id, which keeps them apart from fixed keys such
    /// as "avatar" and "frame".
    /// </summary>
    static string DecorKey(MediaCardVm card) => "decor:" + card.Id;

    /// <summary>
    /// Turns line breaks into spaces and trims; empty input becomes "Text". Longer text keeps
    /// maxChars − 1 characters plus an ellipsis, so a 40-character name with the default 36 becomes
    /// 35 characters plus "…".
    /// </summary>
    static string TruncateOneLine(string? value, int maxChars = 36)
    {
        var t = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (string.IsNullOrEmpty(t))
            return "Text";
        if (t.Length <= maxChars)
            return t;
        return t[..(maxChars - 1)] + "…";
    }

    /// <summary>Chọn lớp cảnh — đồng bộ thư viện trái và vẽ khung bao quanh.</summary>
    public void SelectSceneLayer(SceneLayerVm? layer)
    {
        // Clicking a locked layer changes nothing.
        if (layer is { Locked: true })
            return;

        // Chọn lớp khác trong lúc tải/kéo nhóm — không ép «Vừa khung» sai lớp.
        if (_animPausedHostId != null &&
            (layer == null || SelectedSceneLayer == null ||
             !string.Equals(layer.Key, SelectedSceneLayer.Key, StringComparison.OrdinalIgnoreCase)))
            EndGroupDrag();

        // Only one layer in the list is marked selected; ReapplyMultiSelection below restores any
        // multi-selection on top of that.
        foreach (var l in SceneLayers)
            l.IsSelected = false;

        // Null clears the single selection and both library selections.
        if (layer == null)
        {
            SelectedSceneLayer = null;
            ReapplyMultiSelection();
            foreach (var a in AvatarLibrary)
                a.IsSelected = false;
            foreach (var d in DecorLibrary)
                d.IsSelected = false;
            RefreshTextFrameLists();
            RefreshLayerSetupPanel();
            NotifyDeleteCommandsCanExecute();
            return;
        }

        layer.IsSelected = true;
        SelectedSceneLayer = layer;
        ReapplyMultiSelection();
        RefreshLayerSetupPanel();
        NotifyDeleteCommandsCanExecute();
        SyncLibrarySelectionForLayer(layer);
        // Selecting an avatar, background or decor layer while connected with no avatar loaded
        // starts EnsureSceneForDecorAsync, which is not awaited.
        if (layer.Kind is SceneLayerKind.Avatar or SceneLayerKind.Background or SceneLayerKind.Decor
            && _broadcast.IsConnected && !HasAvatarLoaded)
            EnsureSceneForDecorAsync(false);
    }

    /// <summary>
    /// Mirrors the chosen layer into the left-hand libraries. Avatar picks SelectedAvatar or the
    /// first avatar and updates the path fields. Decor copies its rectangle into the overlay
    /// fields. Text activates that text layer. Frame switches the tool and enables the frame.
    /// </summary>
    void SyncLibrarySelectionForLayer(SceneLayerVm layer)
    {
        switch (layer.Kind)
        {
            case SceneLayerKind.Avatar:
                if (AvatarLibrary.Count > 0)
                {
                    var pick = SelectedAvatar ?? AvatarLibrary[0];
                    foreach (var a in AvatarLibrary)
                        a.IsSelected = false;
                    foreach (var d in DecorLibrary)
                        d.IsSelected = false;
                    pick.IsSelected = true;
                    SelectedAvatar = pick;
                    SelectedPlaylistItem = pick.LocalPath;
                    AvatarPath = pick.LocalPath;
                }

                break;
            case SceneLayerKind.Background:
            case SceneLayerKind.Decor:
                if (layer.Media != null)
                {
                    foreach (var d in DecorLibrary)
                        d.IsSelected = false;
                    foreach (var a in AvatarLibrary)
                        a.IsSelected = false;
                    layer.Media.IsSelected = true;
                    SelectedDecor = layer.Media;
                    OverlayNormX = layer.Media.Item.NormX;
                    OverlayNormY = layer.Media.Item.NormY;
                    OverlayNormW = layer.Media.Item.NormW;
                    OverlayNormH = layer.Media.Item.NormH;
                    SyncLegacyDecorPaths();
                }

                break;
            case SceneLayerKind.Text:
                ActivateTextLayer(layer);
                foreach (var d in DecorLibrary)
                    d.IsSelected = false;
                foreach (var a in AvatarLibrary)
                    a.IsSelected = false;
                DecorToolIsText = true;
                break;
            case SceneLayerKind.Frame:
                foreach (var d in DecorLibrary)
                    d.IsSelected = false;
                foreach (var a in AvatarLibrary)
                    a.IsSelected = false;
                DecorToolIsFrame = true;
                DecorFrameEnabled = true;
                break;
        }

        RefreshTextFrameLists();
    }
}
