/*
 * Switches the live canvas between landscape and portrait and keeps every layer's placement
 * consistent with the new shape. One orientation label sets the canvas pixel size (1280x720 or
 * 720x1280) and its aspect. ApplyCanvasOrientationAsync first turns the current avatar and decor
 * boxes into fit scales, measured against the previously settled aspect. It then re-creates the
 * engine canvas, recomputes every box for the new aspect, reloads the scene sources and audio
 * levels, pushes transforms and waits for a preview frame. A counter lets a newer settle abandon
 * an older one at each await; the rest covers chat chrome and startup.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Comments.Youtube;
using WelroVex.Studio.Domain.Diagnostics;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Script;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Media;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    #region Canvas orientation

    /// <summary>
    /// Only two labels are offered, but IsPortraitCanvas treats any value other than "16:9" as
    /// portrait.
    /// </summary>
    public IReadOnlyList<string> CanvasOrientationOptions { get; } = new[] { "16:9", "9:16" };

    /// <summary>True when the canvas is not the 16:9 label.</summary>
    public bool IsPortraitCanvas
    {
        // Ordinal comparison, so only the exact text "16:9" is landscape; null, empty or "9:16"
        // all count as portrait.
        get => !string.Equals(CanvasOrientation, "16:9", StringComparison.Ordinal);
    }

    /// <summary>
    /// CurrentCanvasAspect and TryComputeOriginalBox both derive from this size, so the aspect
    /// ratio and the pixel-based boxes always agree.
    /// </summary>
    private (int Width, int Height) ResolveCanvasPixelSize()
    {
        if (!IsPortraitCanvas)
        {
            return (1280, 720);
        }

        return (720, 1280);
    }

    /// <summary>
    /// Applies the same "16:9 or portrait" rule to any label, so the aspect of the orientation
    /// being left can be computed even though CanvasOrientation already holds the new one.
    /// </summary>
    private static double AspectForOrientationLabel(string orient)
    {
        if (!string.Equals(orient, "16:9", StringComparison.Ordinal))
        {
            return 9.0 / 16.0;
        }

        return 16.0 / 9.0;
    }

    /// <summary>Live program/preview frame aspect · must match
    /// <see cref="ResolveCanvasPixelSize"/>.</summary>
    public double CurrentCanvasAspect
    {
        get
        {
            var (w, h) = ResolveCanvasPixelSize();
            // Yields 1280/720 ≈ 1.778 for landscape and 720/1280 = 0.5625 for portrait.
            return w / (double)h;
        }
    }

    /// <summary>
    /// Runs one orientation settle end to end. Each call takes a fresh gate number, and after every
    /// await it stops if a newer call has taken a higher one. The settled orientation advances only
    /// after a settle completes, so an abandoned settle leaves the next one measuring against the
    /// last completed layout.
    /// </summary>
    private async Task ApplyCanvasOrientationAsync()
    {
        // With no engine connection there is no canvas to resize, so the label is recorded as
        // settled and no layout work happens here.
        if (!_broadcast.IsConnected)
        {
            _lastSettledCanvasOrientation = CanvasOrientation;
            return;
        }

        // Only the latest orientation settle runs.
        var orientApplyGate = Interlocked.Increment(ref _canvasOrientationApplyGate);

        // Records a UTC deadline 2.5 seconds from now in _previewPreferJpegUntilUtc.
        _previewPreferJpegUntilUtc = DateTime.UtcNow.AddSeconds(2.5);

        // The aspect of the orientation being left, not the new one: the capture methods measure
        // the current boxes against the canvas they were laid out for. Moving from a settled
        // landscape to portrait gives 16/9 here.
        var targetAspect = AspectForOrientationLabel(_lastSettledCanvasOrientation);
        bool tookBusy = false;
        // If nothing holds the busy overlay, this settle claims it and records its gate number so
        // that only it later releases the overlay.
        if (!IsBusy)
        {
            IsBusy = true;
            tookBusy = true;
            _canvasOrientBusyGate = orientApplyGate;
        }
        else if (_canvasOrientBusyGate != 0)
        {
            // A newer settle supersedes a settle that still owns the busy overlay.
            tookBusy = true;
            // Busy is held by an earlier settle (nonzero gate), so ownership moves here and the
            // older settle's finally block will not clear it. If busy belongs to other work (gate
            // 0), tookBusy stays false and the progress fields are left alone.
            _canvasOrientBusyGate = orientApplyGate;
        }

        try
        {
            // Progress text and values are written only by the settle that owns the overlay.
            if (tookBusy)
            {
                BusyMessage = _localizer["Shell_CanvasOrientBusy"];
                BusyIsIndeterminate = false;
                BusyProgress = 0.05;
                BusyProgressText = _localizer["Shell_CanvasOrientStepPrepare"];
            }

            // The preview is blanked and marked loading whether or not this settle owns the busy
            // overlay.
            IsPreviewLoading = true;
            PreviewLoadingText = _localizer["Shell_CanvasOrientBusy"];
            PreviewFrame = null;
            IsPreviewLive = false;

            // Capture scale from LIVE NormW/NormH BEFORE touching _lastSettledCanvasOrientation.
            try
            {
                // A failure here only skips the scale capture; the resize still proceeds with the
                // existing fit settings.
                CaptureAvatarFitScaleFromLiveBox(targetAspect);
            }
            catch
            {
                // best-effort
            }

            try
            {
                CaptureDecorFitScalesFromLiveBoxes(targetAspect);
            }
            catch
            {
                // best-effort
            }

            if (tookBusy)
            {
                BusyProgress = 0.2;
                BusyProgressText = _localizer["Shell_CanvasOrientStepCanvas"];
            }

            // From here on the size comes from the new orientation.
            var (w, h) = ResolveCanvasPixelSize();

            // Zeroing the cached size keeps the old dimensions from being reused; the cache is
            // refilled only once the engine reports the new size below.
            _cachedCanvasW = 0;
            _cachedCanvasH = 0;
            // The new canvas is requested at the resolved pixel size and 30 fps.
            await _broadcast.InitializeAsync(new InitializeCanvasRequest(
                w, h, 30));

            // A newer settle started during the await, so this one stops; its finally block then
            // skips the UI cleanup because the gate no longer matches.
            if (orientApplyGate != Volatile.Read(in _canvasOrientationApplyGate))
            {
                return;
            }

            // Wait briefly for the engine to report the new output size.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    // Polls at most 10 times, 40 ms apart. On a match the size and a timestamp are
                    // cached. If the engine never reports the new size, the cache stays at zero
                    // and the settle continues anyway.
                    var engine = await _broadcast.GetStatusAsync().ConfigureAwait(true);
                    if (engine.Width == w && engine.Height == h)
                    {
                        _cachedCanvasW = engine.Width;
                        _cachedCanvasH = engine.Height;
                        _cachedCanvasUtc = DateTime.UtcNow;
                        break;
                    }
                }
                catch
                {
                    // best-effort
                }

                await Task.Delay(40).ConfigureAwait(true);
                // Rechecked after each pause so a superseded settle stops polling early.
                if (orientApplyGate != Volatile.Read(in _canvasOrientationApplyGate))
                {
                    return;
                }
            }

            if (tookBusy)
            {
                BusyProgress = 0.45;
                BusyProgressText = _localizer["Shell_CanvasOrientStepLayout"];
            }

            // Passing false makes relayout only schedule a persist and skip transform pushes; the
            // pushes happen later, once the sources have been loaded again.
            RelayoutLayersForCurrentCanvasAspect(false);

            if (orientApplyGate != Volatile.Read(in _canvasOrientationApplyGate))
            {
                return;
            }

            SyncLayerFitUiFromSelection();

            if (tookBusy)
            {
                BusyProgress = 0.65;
                BusyProgressText = _localizer["Shell_CanvasOrientStepSources"];
            }

            // InitializeAsync reset the canvas, so no source (mic, avatar, decor, frame, text) is on
            // the host any more: the host-present state is cleared and the scene is loaded again
            // the way entering the session does.
            _textHostPresent.Clear();
            _hostBoundPathBySourceId.Clear();
            _containLayoutApplied.Clear();
            await EnsureMicSourceAsync().ConfigureAwait(true);
            // The session is built before loading so the fallback below can use it if loading
            // throws.
            var applySession = BuildModeASession();
            var ensureFailed = false;
            try
            {
                await TryLoadSceneMediaAsync().ConfigureAwait(true);
            }
            catch
            {
                // Any exception from the scene load is swallowed and only switches on the
                // soft-refresh fallback.
                ensureFailed = true;
            }
            // Fallback when the scene could not be loaded; the settle still continues to the
            // transform push.
            if (ensureFailed)
            {
                try
                {
                    // Its own failure is ignored as well, so the settle still reaches the audio
                    // and transform steps.
                    await SoftRefreshLiveSceneAsync(applySession).ConfigureAwait(true);
                }
                catch
                {
                    // best-effort
                }
            }
            // The sources added again (the mic muted at volume 0) start from their add-time levels;
            // pushing every channel reapplies the saved ones, as entering the session does.
            foreach (var ch in AudioChannels.ToList())
                PushAudioChannelAsync(ch);

            // Checked again because the scene load above awaited several times.
            if (orientApplyGate != Volatile.Read(in _canvasOrientationApplyGate))
            {
                return;
            }

            if (tookBusy)
            {
                BusyProgress = 0.8;
                BusyProgressText = _localizer["Shell_CanvasOrientStepTransforms"];
            }

            // A fixed 160 ms pause before the transform push, followed by another gate check.
            await Task.Delay(160);

            if (orientApplyGate != Volatile.Read(in _canvasOrientationApplyGate))
            {
                return;
            }

            // Pushes run one at a time and are awaited here, unlike the fire-and-forget pushes in
            // RelayoutLayersForCurrentCanvasAspect.
            await PushAllLayerTransformsAfterOrientAsync();

            // Resets the shared-handle cache and its size and generation so nothing recorded
            // before the resize is reused.
            _cachedSharedHandle = null;
            _cachedSharedW = 0;
            _cachedSharedH = 0;
            _cachedSharedGen = 0;
            try
            {
                var status = await _broadcast.GetStatusAsync();
                // For example: "broadcast: <mode> · <state> · 720x1280@30" after switching to
                // portrait.
                BroadcastStatus = $"broadcast: {status.Mode} · {status.State} · {status.Width}x{status.Height}@{status.Fps}";
            }
            catch
            {
                // best-effort
            }

            if (tookBusy)
            {
                BusyProgress = 0.92;
                BusyProgressText = _localizer["Shell_CanvasOrientStepPreview"];
            }

            // Hold the busy overlay until the preview has filled with a frame
            // for the new aspect (up to 5s).
            await WaitForFirstPreviewFrameAsync(5000);

            if (orientApplyGate != Volatile.Read(in _canvasOrientationApplyGate))
            {
                return;
            }

            if (tookBusy)
            {
                BusyProgress = 1.0;
                BusyProgressText = "";
            }

            // Reached only when every gate check passed and nothing threw, so early returns and
            // exceptions keep the previous settled label.
            _lastSettledCanvasOrientation = CanvasOrientation;

            // Clears the locked avatar scale 1.5 s later unless a newer settle has started. While
            // the lock is set, a quick second switch reuses that scale instead of measuring again.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1500).ConfigureAwait(false);
                    if (orientApplyGate != Volatile.Read(in _canvasOrientationApplyGate))
                    {
                        return;
                    }

                    _lockedAvatarFitScaleForOrient = null;
                }
                catch
                {
                    // ignore
                }
            });
        }
        catch (Exception ex)
        {
            // Exceptions are reported through LastError; the finally block still restores the
            // preview and busy state.
            LastError = ex.Message;
        }
        finally
        {
            // Only the newest settle restores the preview; a superseded one leaves the UI to the
            // settle that replaced it.
            if (orientApplyGate == Volatile.Read(in _canvasOrientationApplyGate))
            {
                IsPreviewLoading = false;
                PreviewLoadingText = _localizer["Shell_PreviewLoading"];
                // The overlay is released only by its current owner; resetting the gate to 0 marks
                // it unowned, so a later settle can tell it apart from busy work started
                // elsewhere.
                if (tookBusy && _canvasOrientBusyGate == orientApplyGate)
                {
                    _canvasOrientBusyGate = 0;
                    IsBusy = false;
                    BusyMessage = "";
                    BusyProgress = 0.0;
                    BusyIsIndeterminate = true;
                    BusyProgressText = "";
                }
            }
        }
    }

    /// <summary>After every orientation resize, resync all live layers
    /// (avatar + decors + background + frame/text) to the engine.</summary>
    private async Task PushAllLayerTransformsAfterOrientAsync()
    {
        // Iterates over a copy because SceneLayers may change during the awaits, and changing a
        // list while it is enumerated throws.
        foreach (var layer in SceneLayers.ToList())
        {
            // Only these five layer kinds are sent; any other layer is left out.
            if (layer.IsAvatar || layer.IsDecor || layer.IsBackground || layer.IsFrame || layer.IsText)
            {
                try
                {
                    // One failing layer is skipped while the remaining layers are still pushed.
                    await PushLayerTransformAsync(layer, false);
                }
                catch
                {
                    // best-effort — one layer failing must not abort the rest of the orient resync.
                }
            }
        }
    }

    /// <summary>
    /// Turns each free-placed decor box into a "contain" fit with a scale percent measured against
    /// canvasAspect, so relayout can rebuild an equivalent box for the new aspect.
    /// </summary>
    private void CaptureDecorFitScalesFromLiveBoxes(double canvasAspect)
    {
        foreach (var layer in DecorLibrary)
        {
            // Backgrounds are always forced to full-canvas cover later, and library-only items are
            // not placed, so neither needs a scale.
            if (layer.IsBackground || layer.Item.IsLibraryOnly)
            {
                continue;
            }

            var fitMode = layer.Item.FitMode ?? "free";
            // A decor that already has a non-free fit mode keeps its own scale; blank counts as
            // free.
            if (!string.Equals(fitMode, "free", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(fitMode))
            {
                continue;
            }

            // Boxes 0.01 wide or high or smaller are treated as unset and skipped.
            if (layer.Item.NormW <= 0.01 || layer.Item.NormH <= 0.01)
            {
                continue;
            }

            MediaAspectProbe.ApplyToItem(layer.Item);
            // If no usable aspect was found, video falls back to 0.5625 and other media to square.
            var mediaAspect = layer.Item.AspectRatio > 0.01 ? layer.Item.AspectRatio : (layer.IsVideo ? 0.5625 : 1.0);
            MediaAspectProbe.FitCenterContain(out _, out _, out var fitW, out var fitH, mediaAspect, canvasAspect);
            if (fitW < 0.01 || fitH < 0.01)
            {
                continue;
            }

            // Uses the tighter of the two ratios. For example, with NormW/fitW = 0.5 and
            // NormH/fitH = 0.6 the scale is 0.5; results are kept within 0.1..2.0.
            var scale = Math.Clamp(Math.Min(layer.Item.NormW / fitW, layer.Item.NormH / fitH), 0.1, 2.0);
            layer.Item.FitMode = "contain";
            // Stored as a rounded whole percent: 0.333 becomes 33 and 0.5 becomes 50.
            layer.Item.FitScalePercent = (int)Math.Round(scale * 100);
        }
    }

    /// <summary>Bakes the settled avatar fit into a scale while
    /// <c>_lastSettledCanvasOrientation</c> still holds the OLD orientation's aspect.</summary>
    private void CaptureAvatarFitScaleFromLiveBox(double canvasAspect)
    {
        // A scale locked by a recent settle is reused as is, so flipping back and forth does not
        // measure again or drift through rounding.
        if (_lockedAvatarFitScaleForOrient is { } locked)
        {
            _sceneLayout.AvatarFitScalePercent = (int)Math.Round(Math.Clamp(locked, 0.1, 2.0) * 100);
            // Only a free or blank mode is turned into contain; an explicit cover or original mode
            // is kept.
            if (string.IsNullOrWhiteSpace(_sceneLayout.AvatarFitMode)
                || string.Equals(_sceneLayout.AvatarFitMode, "free", StringComparison.OrdinalIgnoreCase))
            {
                _sceneLayout.AvatarFitMode = "contain";
            }

            return;
        }

        // An avatar box that is too small has no meaningful scale, so the fit settings stay
        // unchanged.
        if (AvatarNormW <= 0.01 || AvatarNormH <= 0.01)
        {
            return;
        }

        // The first avatar library entry wins; AvatarPath is used only when the library is empty
        // or its first path is null.
        var path = AvatarLibrary.FirstOrDefault()?.LocalPath ?? AvatarPath;
        // Portrait 9:16 is assumed unless the file exists and the probe gives a usable aspect.
        var mediaAspect = 0.5625;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)
            && MediaAspectProbe.TryProbe(path, out var probe) && probe.AspectRatio > 0.01)
        {
            mediaAspect = probe.AspectRatio;
        }

        // Free and blank both become contain here, but this is only stored if a scale is
        // successfully captured below.
        var mode = _sceneLayout.AvatarFitMode ?? "contain";
        if (string.Equals(mode, "free", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(mode))
        {
            mode = "contain";
        }

        double normX, normY, normW, normH;
        if (string.Equals(mode, "cover", StringComparison.OrdinalIgnoreCase))
        {
            MediaAspectProbe.FitCenterCover(out normX, out normY, out normW, out normH, mediaAspect, canvasAspect);
        }
        else if (string.Equals(mode, "original", StringComparison.OrdinalIgnoreCase))
        {
            // Original mode is sized from the media's pixel size, not a fit box, so no scale is
            // captured or locked.
            return;
        }
        else
        {
            MediaAspectProbe.FitCenterContain(out normX, out normY, out normW, out normH, mediaAspect, canvasAspect);
        }

        if (normW < 0.01 || normH < 0.01)
        {
            return;
        }

        // For example, ratios of 0.8 (width) and 0.9 (height) give 0.8, stored as 80 and locked
        // for later settles.
        var haveFitScale = Math.Clamp(Math.Min(AvatarNormW / normW, AvatarNormH / normH), 0.1, 2.0);
        _lockedAvatarFitScaleForOrient = haveFitScale;
        _sceneLayout.AvatarFitMode = mode;
        _sceneLayout.AvatarFitScalePercent = (int)Math.Round(haveFitScale * 100);
    }

    /// <summary>
    /// Recomputes the avatar, decor, text and frame boxes for CurrentCanvasAspect and copies them
    /// into SceneLayers. It then either schedules a persist, or persists now and pushes or rebuilds
    /// the layers.
    /// </summary>
    private void RelayoutLayersForCurrentCanvasAspect(bool pushLiveTransforms = true)
    {
        var canvasAspect = CurrentCanvasAspect;

        // An avatar box of zero size is left as it is.
        if (AvatarNormW > 0.01 && AvatarNormH > 0.01)
        {
            var path = AvatarLibrary.FirstOrDefault()?.LocalPath ?? AvatarPath;
            var mediaAspect = 0.5625;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                if (MediaAspectProbe.TryProbe(path, out var probe) && probe.AspectRatio > 0.01)
                {
                    mediaAspect = probe.AspectRatio;
                }
            }

            var fitMode = _sceneLayout.AvatarFitMode ?? "free";
            var scale = 1.0;

            // Auto-contain only when the avatar was left unfitted (full-canvas free box).
            if ((string.Equals(fitMode, "free", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(fitMode))
                && AvatarNormW <= 1.01 && AvatarNormH <= 1.01
                && AvatarNormX >= -0.02 && AvatarNormY >= -0.02
                && AvatarNormX + AvatarNormW <= 1.02 && AvatarNormY + AvatarNormH <= 1.02)
            {
                // The ±0.02 tolerance treats a box that roughly fits the canvas as an unfitted one
                // and turns it into a contain fit. A free box larger than that stays free and goes
                // through RelayoutNormBox below.
                MediaAspectProbe.FitCenterContain(out _, out _, out var fitW, out var fitH,
                    mediaAspect, canvasAspect);
                double ratioW = fitW > 0.01 ? AvatarNormW / fitW : 1.0;
                double ratioH = fitH > 0.01 ? AvatarNormH / fitH : 1.0;
                scale = Math.Clamp(Math.Min(ratioW, ratioH), 0.1, 2.0);
                fitMode = "contain";
                _sceneLayout.AvatarFitMode = "contain";
                _sceneLayout.AvatarFitScalePercent = (int)Math.Round(scale * 100);
            }

            var percent = _sceneLayout.AvatarFitScalePercent;
            // Percentages outside 10..200 fall back to 100. For example, 5 becomes
            // scale 1.0 and 150 becomes 1.5, provided it is within that bound.
            scale = Math.Clamp(percent >= 10 && percent <= 200 ? percent : 100, 10, 200) / 100.0;

            double boxX, boxY, boxW, boxH;
            // If the pixel-size probe fails, this falls through to TryComputeFitBox, which rejects
            // "original", so the box ends up in the RelayoutNormBox branch.
            if (string.Equals(fitMode, "original", StringComparison.OrdinalIgnoreCase)
                && TryComputeOriginalBox(path, out boxX, out boxY, out boxW, out boxH))
            {
                if (Math.Abs(scale - 1.0) > 0.001)
                {
                    var centerX = boxX + boxW * 0.5;
                    var centerY = boxY + boxH * 0.5;
                    // The scaled size may grow to 8 canvas widths here, while
                    // TryComputeOriginalBox itself limits the unscaled size to 4.
                    boxW = Math.Clamp(boxW * scale, 0.04, 8.0);
                    boxH = Math.Clamp(boxH * scale, 0.04, 8.0);
                    boxX = centerX - boxW * 0.5;
                    boxY = centerY - boxH * 0.5;
                }

                AvatarNormX = boxX;
                AvatarNormY = boxY;
                AvatarNormW = boxW;
                AvatarNormH = boxH;
            }
            else if (TryComputeFitBox(fitMode, mediaAspect, canvasAspect, scale, out boxX, out boxY, out boxW, out boxH))
            {
                AvatarNormX = boxX;
                AvatarNormY = boxY;
                AvatarNormW = boxW;
                AvatarNormH = boxH;
            }
            else
            {
                // Free mode, or a mode that produced no box: the box keeps its center and width,
                // and its height is fitted to the media aspect.
                boxX = AvatarNormX;
                boxY = AvatarNormY;
                boxW = AvatarNormW;
                boxH = AvatarNormH;
                RelayoutNormBox(ref boxX, ref boxY, ref boxW, ref boxH, mediaAspect, canvasAspect);
                AvatarNormX = boxX;
                AvatarNormY = boxY;
                AvatarNormW = boxW;
                AvatarNormH = boxH;
            }
        }

        foreach (var layer in DecorLibrary)
        {
            // The background is forced to cover the whole canvas on every relayout, whatever box
            // or mode it had.
            if (layer.IsBackground)
            {
                layer.Item.NormX = 0;
                layer.Item.NormY = 0;
                layer.Item.NormW = 1;
                layer.Item.NormH = 1;
                layer.Item.FitMode = "cover";
            }
            else
            {
                MediaAspectProbe.ApplyToItem(layer.Item);
                // If no usable aspect was found, video falls back to 0.5625 and other media to
                // square.
                var mediaAspect = layer.Item.AspectRatio > 0.01 ? layer.Item.AspectRatio : (layer.IsVideo ? 0.5625 : 1.0);

                var fitMode = layer.Item.FitMode ?? "free";

                // The same auto-contain rule as for the avatar, except that the mode changes only
                // when the contain box is not degenerate; otherwise the decor stays free.
                if ((string.Equals(fitMode, "free", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(fitMode))
                    && layer.Item.NormW <= 1.01 && layer.Item.NormH <= 1.01
                    && layer.Item.NormX >= -0.02 && layer.Item.NormY >= -0.02
                    && layer.Item.NormX + layer.Item.NormW <= 1.02
                    && layer.Item.NormY + layer.Item.NormH <= 1.02)
                {
                    MediaAspectProbe.FitCenterContain(out _, out _, out var fitW, out var fitH,
                        mediaAspect, canvasAspect);
                    if (fitW > 0.01 && fitH > 0.01)
                    {
                        var seed = Math.Clamp(Math.Min(layer.Item.NormW / fitW, layer.Item.NormH / fitH), 0.1, 2.0);
                        fitMode = "contain";
                        layer.Item.FitMode = "contain";
                        layer.Item.FitScalePercent = (int)Math.Round(seed * 100);
                    }
                }

                var percent = layer.Item.FitScalePercent;
                var scale = Math.Clamp(percent >= 10 && percent <= 200 ? percent : 100, 10, 200) / 100.0;

                double boxX, boxY, boxW, boxH;
                if (string.Equals(fitMode, "original", StringComparison.OrdinalIgnoreCase)
                    && TryComputeOriginalBox(layer.LocalPath, out boxX, out boxY, out boxW, out boxH))
                {
                    if (Math.Abs(scale - 1.0) > 0.001)
                    {
                        var centerX = boxX + boxW * 0.5;
                        var centerY = boxY + boxH * 0.5;
                        boxW = Math.Clamp(boxW * scale, 0.04, 8.0);
                        boxH = Math.Clamp(boxH * scale, 0.04, 8.0);
                        boxX = centerX - boxW * 0.5;
                        boxY = centerY - boxH * 0.5;
                    }

                    layer.Item.NormX = boxX;
                    layer.Item.NormY = boxY;
                    layer.Item.NormW = boxW;
                    layer.Item.NormH = boxH;
                }
                else if (TryComputeFitBox(fitMode, mediaAspect, canvasAspect, scale, out boxX, out boxY, out boxW, out boxH))
                {
                    layer.Item.NormX = boxX;
                    layer.Item.NormY = boxY;
                    layer.Item.NormW = boxW;
                    layer.Item.NormH = boxH;
                }
                else
                {
                    boxX = layer.Item.NormX;
                    boxY = layer.Item.NormY;
                    boxW = layer.Item.NormW;
                    boxH = layer.Item.NormH;
                    RelayoutNormBox(ref boxX, ref boxY, ref boxW, ref boxH, mediaAspect, canvasAspect);
                    layer.Item.NormX = boxX;
                    layer.Item.NormY = boxY;
                    layer.Item.NormW = boxW;
                    layer.Item.NormH = boxH;
                }

                // Stores the aspect actually used, including a fallback value, on the item.
                layer.Item.AspectRatio = mediaAspect;
            }
        }

        var textX = DecorTextNormX;
        var textY = DecorTextNormY;
        var textW = DecorTextNormW;
        var textH = DecorTextNormH;
        // Text and frame boxes are not fitted to any media aspect; they are only limited in size
        // and moved back inside the canvas around their center.
        RelayoutLooseBox(ref textX, ref textY, ref textW, ref textH);
        DecorTextNormX = textX;
        DecorTextNormY = textY;
        DecorTextNormW = textW;
        DecorTextNormH = textH;

        var frameX = DecorFrameNormX;
        var frameY = DecorFrameNormY;
        var frameW = DecorFrameNormW;
        var frameH = DecorFrameNormH;
        RelayoutLooseBox(ref frameX, ref frameY, ref frameW, ref frameH);
        DecorFrameNormX = frameX;
        DecorFrameNormY = frameY;
        DecorFrameNormW = frameW;
        DecorFrameNormH = frameH;

        SyncAvatarLayerNormsFromShell();

        // Copies the recomputed boxes onto the scene layer view models that the push and rebuild
        // steps use.
        foreach (var layer in SceneLayers)
        {
            if (layer.Media is not null)
            {
                layer.NormX = layer.Media.Item.NormX;
                layer.NormY = layer.Media.Item.NormY;
                layer.NormW = layer.Media.Item.NormW;
                layer.NormH = layer.Media.Item.NormH;
            }
            else if (layer.IsFrame)
            {
                layer.NormX = DecorFrameNormX;
                layer.NormY = DecorFrameNormY;
                layer.NormW = DecorFrameNormW;
                layer.NormH = DecorFrameNormH;
            }
            else if (layer.IsText)
            {
                // Only the active text uses the DecorText fields; other texts take their box from
                // their stored document, and a text with no document keeps its current box.
                if (string.Equals(layer.Key, ActiveTextKey, StringComparison.OrdinalIgnoreCase))
                {
                    layer.NormX = DecorTextNormX;
                    layer.NormY = DecorTextNormY;
                    layer.NormW = DecorTextNormW;
                    layer.NormH = DecorTextNormH;
                }
                else
                {
                    var doc = TextByKey(layer.Key);
                    if (doc is not null)
                    {
                        layer.NormX = doc.X;
                        layer.NormY = doc.Y;
                        layer.NormW = doc.W;
                        layer.NormH = doc.H;
                    }
                }
            }
        }

        // During an orientation settle only a delayed layout persist is scheduled; the library
        // catalog is not written here.
        if (!pushLiveTransforms)
        {
            SchedulePersistSceneLayout(900);
            return;
        }

        PersistLibraryCatalog();
        PersistSceneLayout();
        // Pushes are started without being awaited; when the studio is hidden or the engine is
        // disconnected, the layers are rebuilt instead.
        if (ShowStudio && _broadcast.IsConnected)
        {
            foreach (var layer in SceneLayers)
            {
                if (layer.IsAvatar || layer.IsDecor || layer.IsBackground || layer.IsFrame || layer.IsText)
                {
                    _ = PushLayerTransformAsync(layer, false);
                }
            }
        }
        else
        {
            RebuildSceneLayers();
        }
    }

    /// <summary>Centered box at the media's native pixel size relative to the canvas.</summary>
    private bool TryComputeOriginalBox(string path, out double x, out double y, out double w, out double h)
    {
        // All outputs are zero whenever the method returns false.
        x = y = w = h = 0;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        if (!MediaAspectProbe.TryProbe(path, out var probe) || probe.PixelWidth < 1 || probe.PixelHeight < 1)
        {
            return false;
        }

        var (canvasW, canvasH) = ResolveCanvasPixelSize();
        if (canvasW < 1 || canvasH < 1)
        {
            return false;
        }

        // A 640x360 image on a 1280x720 canvas gives w = h = 0.5 and x = y = 0.25. On 720x1280 it
        // gives w ≈ 0.889, h ≈ 0.281, x ≈ 0.056 and y ≈ 0.359.
        w = Math.Clamp(probe.PixelWidth / (double)canvasW, 0.04, 4.0);
        h = Math.Clamp(probe.PixelHeight / (double)canvasH, 0.04, 4.0);
        x = (1.0 - w) * 0.5;
        y = (1.0 - h) * 0.5;
        return true;
    }

    /// <summary>Contain/cover box for the media, scaled about its center.</summary>
    private static bool TryComputeFitBox(string mode, double mediaAspect, double canvasAspect, double scale,
        out double x, out double y, out double w, out double h)
    {
        x = y = w = h = 0;
        // Only "contain" and "cover" (any case) produce a box; any other mode returns false with
        // zero outputs.
        if (string.Equals(mode, "contain", StringComparison.OrdinalIgnoreCase))
        {
            MediaAspectProbe.FitCenterContain(out x, out y, out w, out h, mediaAspect, canvasAspect);
        }
        else if (string.Equals(mode, "cover", StringComparison.OrdinalIgnoreCase))
        {
            MediaAspectProbe.FitCenterCover(out x, out y, out w, out h, mediaAspect, canvasAspect);
        }
        else
        {
            return false;
        }

        // A scale within 0.001 of 1 keeps the plain fit box unchanged.
        if (Math.Abs(scale - 1.0) < 0.001)
        {
            return true;
        }

        // Scales about the center. For example, x = 0.2 and w = 0.6 with scale 0.5 give center
        // 0.5, w = 0.3 and x = 0.35.
        var centerX = x + w * 0.5;
        var centerY = y + h * 0.5;
        w = Math.Clamp(w * scale, 0.04, 8.0);
        h = Math.Clamp(h * scale, 0.04, 8.0);
        x = centerX - w * 0.5;
        y = centerY - h * 0.5;
        return true;
    }

    /// <summary>
    /// Keeps the box center and width and derives the height from the media and canvas aspects,
    /// then moves the box inside the canvas. A box that is oversized or off the canvas is replaced
    /// by a cover fit.
    /// </summary>
    private static void RelayoutNormBox(ref double normX, ref double normY, ref double normW, ref double normH,
        double mediaAspect, double canvasAspect)
    {
        // An unknown media aspect takes the canvas aspect, and an unknown canvas aspect becomes
        // 0.5625.
        if (mediaAspect < 0.01)
        {
            mediaAspect = canvasAspect;
        }

        if (canvasAspect < 0.01)
        {
            canvasAspect = 0.5625;
        }

        // Thresholds are slightly past the canvas edges so small overshoots still go through the
        // center-preserving path below.
        if (normW > 1.02 || normH > 1.02 || normX < -0.01 || normY < -0.01)
        {
            MediaAspectProbe.FitCenterCover(out normX, out normY, out normW, out normH, mediaAspect, canvasAspect);
            return;
        }

        var centerX = normX + normW * 0.5;
        var centerY = normY + normH * 0.5;
        // A near-zero width starts at 0.28; all widths are kept within 0.04..1.
        var w = Math.Clamp(normW > 0.01 ? normW : 0.28, 0.04, 1.0);
        // Matches the media shape on the canvas. For example, w = 0.3 on a 16:9 canvas with 0.5625
        // media gives h ≈ 0.948, while on a 9:16 canvas h = 0.3.
        var h = w * canvasAspect / mediaAspect;
        if (h > 1.0)
        {
            // Too tall: height is capped at 1 and the width shrinks to match. On a 16:9 canvas
            // with 0.5625 media, w becomes ≈ 0.316.
            h = 1.0;
            w = h * mediaAspect / canvasAspect;
        }
        else if (h < 0.04)
        {
            h = 0.04;
            w = h * mediaAspect / canvasAspect;
        }

        w = Math.Clamp(w, 0.04, 1.0);
        h = Math.Clamp(h, 0.04, 1.0);
        normW = w;
        normH = h;
        // Clamping keeps the whole box inside the canvas even when the original center was near an
        // edge.
        normX = Math.Clamp(centerX - w * 0.5, 0.0, 1.0 - w);
        normY = Math.Clamp(centerY - h * 0.5, 0.0, 1.0 - h);
    }

    /// <summary>
    /// Limits the size to 0.04..1 and moves the box inside the canvas around its center, with no
    /// aspect change. Boxes under 0.01 in either direction are left untouched.
    /// </summary>
    private static void RelayoutLooseBox(ref double x, ref double y, ref double w, ref double h)
    {
        if (w < 0.01 || h < 0.01)
        {
            return;
        }

        var centerX = x + w * 0.5;
        var centerY = y + h * 0.5;
        w = Math.Clamp(w, 0.04, 1.0);
        h = Math.Clamp(h, 0.04, 1.0);
        // For example, center 0.95 with w = 0.2 gives 0.85, which is clamped to 0.8 so the right
        // edge stays at 1.
        x = Math.Clamp(centerX - w * 0.5, 0.0, 1.0 - w);
        y = Math.Clamp(centerY - h * 0.5, 0.0, 1.0 - h);
    }
    #endregion

    // T311: the toolbar progress banner mirrors the global busy overlay.
    public bool ShowBusyOverlay => IsBusy && !string.IsNullOrWhiteSpace(BusyMessage);

    // The dim preview overlay (loading message) is suppressed while busy so the
    // toolbar banner is the single source of truth.
    public bool ShowPreviewLoading => IsPreviewLoading && !ShowBusyOverlay;

    /// <summary>
    /// Whether the chroma color holds the automatic marker, as decided by ChromaAutoKey.
    /// </summary>
    public bool IsChromaAuto => ChromaAutoKey.IsAuto(ChromaColor);

    /// <summary>
    /// Shows fixed descriptive text when the color is automatic; otherwise shows the raw color
    /// value.
    /// </summary>
    public string ChromaColorLabel => IsChromaAuto
        ? "Tự nhận màu nền theo từng video"
        : ChromaColor;

    /// <summary>
    /// These collections are get-only, so the instances never change and bound controls stay
    /// attached while their contents change in place.
    /// </summary>
    public ObservableCollection<ScriptPart> ScriptParts { get; } = new();

    public ObservableCollection<CommentItemVm> CommentFeed { get; } = new();

    /// <summary>Row cells of the comment feed. Summary / Copy stay on
    /// <see cref="CommentItemVm"/>.</summary>
    public ObservableCollection<CommentFeedRowVm> CommentRows { get; } = new();

    /// <summary>Scrolls the comments ItemsControl to the top (newest on top).</summary>
    public Action? RequestScrollCommentFeedToTop { get; set; }

    public ObservableCollection<string> PlaylistItems { get; } = new();

    /// <summary>
    /// Startup order: settings are loaded first because culture and theme are read from them. The
    /// saved layout is loaded before the scene layers are rebuilt from it. Comment ingestion and
    /// the engine connection are started without being awaited, so this returns before either
    /// finishes.
    /// </summary>
    public void Initialize()
    {
        _settings.Load();
        SelectedCulture = _settings.Current.Culture;
        SelectedThemeName = _themePresenter.Current.ToString();
        LoadPersistedStreamDestination();
        LoadAiApiKeys();
        ApplyLoadedUiPreferences();
        LoadScript();
        LoadKnowledge();
        LoadMediaLibrary();
        LoadSceneLayout();
        RebuildSceneLayers();
        // Legacy seeding runs only when the avatar library is empty and the stored avatar path
        // points to an existing file.
        if (AvatarLibrary.Count == 0 && !string.IsNullOrWhiteSpace(AvatarPath) && File.Exists(AvatarPath))
        {
            SeedLibraryFromLegacyPaths();
        }
        ApplyCommentSettings();
        _comments.StartAsync();
        StartMetricsLoop();
        HookMediaLibraryVisibility();
        BootstrapAuth();
        RefreshStrings();
        // Boot events are logged only when the lag probe is turned on.
        if (LagProbe.IsEnabled)
        {
            LagProbe.Event("boot", "lag-probe-on", null, LagProbe.LogPath);
            LagProbe.Event("boot", YoutubeChatRollout.Describe());
        }

        CommentStatusText = YoutubeChatRollout.Describe();
        // Not awaited and started with manageBusy false, so the busy overlay is not claimed during
        // startup.
        EnsureRuntimeAndConnectAsync(false, manageBusy: false);
    }

    private void SyncLiveChatChrome()
    {
        // The connect button appears only while streaming to YouTube with no connect request
        // pending, no connection in progress, and neither Facebook nor Shopee chat active.
        ShowLiveChatConnectButton = IsStreaming
            && _activeStreamPlatform == StreamPlatform.Youtube
            && !_liveChatConnectRequested
            && !IsLiveChatConnecting
            && !IsFacebookChatActive
            && !IsShopeeChatActive;
        ShowLiveChatHint = !IsStreaming && !_liveChatConnectRequested;
        var chatSurfaceActive = _liveChatConnectRequested
            || YoutubeChatIngesting
            || IsFacebookChatActive
            || IsShopeeChatActive;
        // When not streaming the feed and composer are always shown; while streaming they appear
        // only once some chat source is active and not still connecting.
        ShowCommentFeed = !IsStreaming || (chatSurfaceActive && !IsLiveChatConnecting);
        ShowCommentComposer = !IsStreaming || (chatSurfaceActive && !IsLiveChatConnecting);
        CommentFeedEmpty = CommentRows.Count == 0;
        // The empty placeholder shows only when the feed itself is visible and has no rows.
        ShowCommentFeedEmpty = ShowCommentFeed && CommentFeedEmpty;
        ShowCommentFeedList = ShowCommentFeed;
        // Badge while attached or while FB/Shopee own the feed.
        ShowLiveChatBadge = _youtubeChat.State == YoutubeChatAttachState.PollingIngest
            || IsFacebookChatActive
            || IsShopeeChatActive;
    }

    private void SyncPreviewChrome()
    {
        // Idle-only title; hidden once Live so the badge does not stack.
        ShowPreviewIdleTitle = !IsStreaming;
        // There is a single active platform, so at most one brand flag is true while streaming.
        ShowLiveOnAir = IsStreaming;
        ShowLiveBrandYoutube = IsStreaming && _activeStreamPlatform == StreamPlatform.Youtube;
        ShowLiveBrandTikTok = IsStreaming && _activeStreamPlatform == StreamPlatform.TikTok;
        ShowLiveBrandShopee = IsStreaming && _activeStreamPlatform == StreamPlatform.Shopee;
        ShowLiveBrandFacebook = IsStreaming && _activeStreamPlatform == StreamPlatform.Facebook;
    }

    /// <summary>Attaches the YouTube chat a few seconds after session start.</summary>
    private async Task DeferYoutubeChatAttachAsync()
    {
        // Waits four seconds; if the wait fails, the method ends without attaching.
        try
        {
            await Task.Delay(4000).ConfigureAwait(true);
        }
        catch
        {
            return;
        }

        // Attaching needs both the rollout switch and an authorized chat client.
        if (!YoutubeChatRollout.AllowAttachPoll || !_youtubeChat.IsAuthorized)
        {
            return;
        }

        var st = _youtubeChat.State;
        // A client that is already polling or waiting for a broadcast is not attached a second
        // time.
        if (st is YoutubeChatAttachState.PollingIngest or YoutubeChatAttachState.WaitingForBroadcast)
        {
            return;
        }

        BeginYoutubeChatAttach();
        // The ingesting flag is set as soon as the attach begins, before its outcome is known, so
        // the chat chrome shows the feed right away.
        YoutubeChatIngesting = true;
        YoutubeChatStatusText = _youtubeChat.StatusText;
        SyncLiveChatChrome();
    }
}
