/*
 * Reconciles the broadcast host's live scene with a ModeA session and the editor. Stale decor
 * sources are removed, missing image and video layers are added or have their media replaced, and
 * overlays, z-order, avatar playback, text layers, audio preferences and layer animations are
 * re-asserted. SoftRefreshLiveSceneAsync drives the pass and calls two text upserts: one for the
 * text bound to the editor and one for each other text document. Both upserts use
 * DrawnTextSizeAsync to read a settled size back from the host. The map of host-bound paths and
 * the set of text sources present on the host persist between passes, so later passes only add,
 * replace or re-bind what is missing or changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Session used by the playlist; each soft refresh replaces its decor layers and z-order list
    /// with those of a freshly built session, so the playlist follows the current editor layout.
    /// </summary>
    private ModeASession _playlistSession = new();

    /// <summary>
    /// Media path last bound to each host decor source, keyed case-insensitively. A layer whose
    /// path differs from its entry has its media replaced rather than re-added; entries are dropped
    /// whenever the source is removed, so a later pass binds it again from scratch.
    /// </summary>
    private readonly Dictionary<string, string> _hostBoundPathBySourceId = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised only while the box-fit branch writes DecorTextNormY and DecorTextNormH, and reset in
    /// a finally block so an exception cannot leave it set.
    /// </summary>
    private bool _suppressTextNormRefresh;

    // Text and font size last sent to the host.
    private string _decorTextLastSent = "";
    private int _decorTextLastSentSize;

    // Id of the text layer currently bound to the editor.
    private string? _activeTextId;

    // Text-layer source ids that currently exist on the host.
    private readonly HashSet<string> _textHostPresent = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs one reconciliation pass for the given session. Order matters: stale sources are removed
    /// before layers are added, overlays and z-order are asserted after the decor layers exist,
    /// text is upserted after the editor text is saved, and animations are pushed last so they
    /// reach sources that now exist. An exception not caught by an inner step ends the pass and is
    /// shown through LastError.
    /// </summary>
    private async Task SoftRefreshLiveSceneAsync(ModeASession session)
    {
        try
        {
            // Source ids are reassigned only when no live layer drag is in progress; during a drag
            // the session keeps the ids it already has.
            if (!_liveLayerDragActive)
            {
                AssignSessionDecorSourceIds(session);
            }

            // Ids the session still needs, with blanks excluded. Together with the ids still held
            // by editor layers, these are the ids the sweeps below leave in place.
            var wanted = new HashSet<string>(
                session.GetValidDecorLayers().Select(l => l.SourceId!).Where(id => !string.IsNullOrWhiteSpace(id)),
                StringComparer.OrdinalIgnoreCase);
            var inUseByEditor = new HashSet<string>(
                SceneLayers.Select(l => l.SourceId).Where(id => !string.IsNullOrWhiteSpace(id)),
                StringComparer.OrdinalIgnoreCase);

            // Background slots are swept only when the session has no background layer; slots 0 to
            // 15 are tried, and an id held by the session or the editor is kept.
            if (session.GetValidDecorLayers().Count(l => l.IsBackground) == 0)
            {
                for (int bgIndex = 0; bgIndex < 16; bgIndex++)
                {
                    string bgId = $"decor_bg_{bgIndex}";
                    if (!wanted.Contains(bgId) && !inUseByEditor.Contains(bgId))
                    {
                        // Removal failures are ignored, so a slot that is absent from the host
                        // does not stop the sweep.
                        try { await _broadcast.RemoveSourceAsync(bgId).ConfigureAwait(true); } catch { }
                    }
                }
            }
            // Regular decor slots 0 to 31 are swept only outside a drag; each removed slot also
            // loses its recorded path so a later pass treats it as new.
            if (!_liveLayerDragActive)
            {
                for (int i = 0; i < 32; i++)
                {
                    string id = $"decor_{i}";
                    if (!wanted.Contains(id) && !inUseByEditor.Contains(id))
                    {
                        try { await _broadcast.RemoveSourceAsync(id).ConfigureAwait(true); } catch { }
                        _hostBoundPathBySourceId.Remove(id);
                    }
                }
            }

            foreach (var layer in session.GetValidDecorLayers())
            {
                if (string.IsNullOrWhiteSpace(layer.SourceId)) continue;
                // pathMismatch is true only when a path was recorded for this id, the layer has a
                // path, and the two differ ignoring case, e.g. recorded a.mp4 against layer b.mp4.
                bool exists = await SourceLikelyExistsAsync(layer.SourceId).ConfigureAwait(true);
                bool pathMismatch = _hostBoundPathBySourceId.TryGetValue(layer.SourceId, out string? boundPath)
                                    && !string.IsNullOrWhiteSpace(layer.Path)
                                    && !string.Equals(boundPath, layer.Path, StringComparison.OrdinalIgnoreCase);
                if (!exists)
                {
                    // Unlike most host calls in this pass, the add calls are not wrapped, so a
                    // failing add ends the whole refresh through the outer catch. Videos are added
                    // looping with the normal decode profile, then muted and started.
                    if (layer.IsVideo)
                    {
                        await _broadcast.AddVideoAsync(
                            new AddVideoRequest(layer.SourceId, layer.Path, Loop: true, DecodeProfile: "normal")).ConfigureAwait(true);
                        try
                        {
                            await _broadcast.SetMutedAsync(layer.SourceId, true).ConfigureAwait(true);
                        }
                        catch { }
                        // Explicitly start playback so visibility changes and the
                        // host's restart handling have a valid play state to work with.
                        try { await _broadcast.PlayAsync(layer.SourceId).ConfigureAwait(true); } catch { }
                    }
                    else
                    {
                        await _broadcast.AddImageAsync(new AddImageRequest(layer.SourceId, layer.Path, true)).ConfigureAwait(true);
                    }
                    // Recording the path lets the next pass compare against it and skip a needless
                    // replace.
                    if (!string.IsNullOrWhiteSpace(layer.Path))
                    {
                        _hostBoundPathBySourceId[layer.SourceId] = layer.Path;
                    }
                }

                // The look is forced onto a source that was just created and applied normally to
                // one that already existed.
                await ApplyLayerLookAsync(layer.SourceId, layer.Look, force: !exists).ConfigureAwait(true);

                // Only an existing source bound to a different file gets its media swapped in
                // place; a source created above is already bound to the current path.
                if (exists && pathMismatch && !string.IsNullOrWhiteSpace(layer.Path))
                {
                    int repairState = 0;
                    try
                    {
                        await _broadcast.ReplaceMediaAsync(new ReplaceMediaRequest(layer.SourceId, layer.Path, layer.IsVideo)).ConfigureAwait(true);
                        _hostBoundPathBySourceId[layer.SourceId] = layer.Path;
                        if (layer.IsVideo)
                        {
                            try { await _broadcast.SetMutedAsync(layer.SourceId, true).ConfigureAwait(true); } catch { }
                            // Replace resets playback; re-start explicitly.
                            try { await _broadcast.PlayAsync(layer.SourceId).ConfigureAwait(true); } catch { }
                        }
                    }
                    catch
                    {
                        // A failed replace marks the layer for the removal step below.
                        repairState = 1;
                    }

                    // The failed source is removed and forgotten, and another refresh is scheduled
                    // with 120, so that pass finds it missing and adds it fresh with the current
                    // path.
                    if (repairState == 1)
                    {
                        try { await _broadcast.RemoveSourceAsync(layer.SourceId).ConfigureAwait(true); } catch { }
                        _hostBoundPathBySourceId.Remove(layer.SourceId);
                        ScheduleLiveSceneRefresh(120);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(layer.Path))
                {
                    // Otherwise the current path is recorded, which also covers an existing source
                    // seen for the first time.
                    _hostBoundPathBySourceId[layer.SourceId] = layer.Path;
                }

                // Ensure video playback is running, then re-apply visibility.
                if (layer.IsVideo && !string.IsNullOrWhiteSpace(layer.SourceId))
                {
                    try
                    {
                        // A video that has ended or is not playing is restarted; errors reading
                        // the media state are ignored.
                        var state = await _broadcast.GetMediaStateAsync(layer.SourceId).ConfigureAwait(true);
                        if (state.Ended || !state.Playing)
                        {
                            await _broadcast.PlayAsync(layer.SourceId).ConfigureAwait(true);
                        }
                    }
                    catch
                    {
                    }

                    try 
                    { 
                        // Visibility combines the layer's own flag with the host source rule, so a
                        // rule-hidden layer stays hidden even when marked visible.
                        await _broadcast.SetVisibleAsync(layer.SourceId, layer.Visible && !IsHostSourceRuleHidden(layer.SourceId)).ConfigureAwait(true); 
                    }
                    catch 
                    { 
                    }
                }
            }

            // The frame source is added only when enabled and not already on the host; an existing
            // frame is left untouched.
            if (session.DecorFrameEnabled
                && !await SourceLikelyExistsAsync("decor_frame").ConfigureAwait(true))
            {
                await ModeABroadcastOrchestrator.AddDecorFrameSourceAsync(session, _broadcast).ConfigureAwait(true);
            }

            if (!string.IsNullOrWhiteSpace(session.DecorText))
            {
                // The fitted text box is copied into the session before the overlay step, so the
                // session passed to it carries the current box.
                FitDecorTextNormsToContent();
                session.DecorTextX = DecorTextNormX;
                session.DecorTextY = DecorTextNormY;
                session.DecorTextW = DecorTextNormW;
                session.DecorTextH = DecorTextNormH;
            }

            // Z-order is always re-asserted; the avatar is re-asserted only when the playlist is
            // not running and no avatar is loaded.
            await ModeABroadcastOrchestrator.EnsureOverlaysAsync(
                    session,
                    _broadcast,
                    CancellationToken.None,
                    reassertZOrder: true,
                    reassertAvatar: !_playlist.IsRunning && !HasAvatarLoaded)
                .ConfigureAwait(true);

            try
            {
                await ApplyZOrderLiveAsync().ConfigureAwait(true);
            }
            catch
            {
            }
            // Avatar handling applies only when the session shows the avatar and has at least one
            // clip.
            if (session.AvatarVisible && session.GetClips().Count > 0)
            {
                try { await _broadcast.SetVisibleAsync("avatar", true).ConfigureAwait(true); } catch { }

                // Resume playback only when nothing else is driving the avatar —
                // the playlist owns avatar playback during a run, so re-asserting
                // PlayAsync here would fight with the runner.
                if (!_playlist.IsRunning)
                {
                    try
                    {
                        var state = await _broadcast.GetMediaStateAsync("avatar").ConfigureAwait(true);
                        if (!state.Playing)
                        {
                            await _broadcast.PlayAsync("avatar").ConfigureAwait(true);
                        }
                    }
                    catch
                    {
                    }
                }

                // While the enter-session audio is held, keep the avatar muted and silent.
                if (_holdEnterSessionAudio)
                {
                    try { await _broadcast.SetMutedAsync("avatar", true).ConfigureAwait(true); } catch { }
                    try { await _broadcast.SetVolumeAsync("avatar", 0.0).ConfigureAwait(true); } catch { }
                }
            }

                // Called before the loop below, which reads the text layers and the active text
                // id.
                SaveActiveTextFromEditor();
                // Iterates a snapshot because the upserts await host calls. Empty, hidden and
                // already-present layers are skipped; a failed upsert removes its id from the
                // present set, so it is retried on the next pass.
                foreach (var t in _textLayers.ToList())
                {
                    if (string.IsNullOrWhiteSpace(t.Text) || !t.Visible) { continue; }
                    if (_textHostPresent.Contains(t.SourceId)) { continue; }  // already live

                    if (string.Equals(t.Id, _activeTextId, StringComparison.OrdinalIgnoreCase))
                    {
                        // The active layer goes through the editor-bound upsert without bringing
                        // it to the top, leaving the z-order asserted above intact.
                        await UpsertDecorTextLiveAsync(false).ConfigureAwait(true);
                    }
                    else
                    {
                        await UpsertTextItemBasicAsync(t).ConfigureAwait(true);
                    }
                }

                // With no text layers and no session text, the decor_text source is removed and
                // unmarked.
                if (_textLayers.Count == 0 && string.IsNullOrWhiteSpace(session.DecorText))
                {
                    try { await _broadcast.RemoveSourceAsync("decor_text").ConfigureAwait(true); }
                    catch { /* no host source */ }
                    _textHostPresent.Remove("decor_text");
                }
     
            // Audio preferences are re-applied after sources may have been re-created: for each
            // video decor layer, then the avatar and the mic.
            foreach (var ve in session.GetValidDecorLayers().Where(l => l.IsVideo))
            {
                if (string.IsNullOrWhiteSpace(ve.SourceId)) continue;
                await ReapplyAudioPrefsAsync(ve.SourceId).ConfigureAwait(true);
            }
            await ReapplyAudioPrefsAsync("avatar").ConfigureAwait(true);
            await ReapplyAudioPrefsAsync("mic").ConfigureAwait(true);

            SyncPlaylistSessionAvatar();
            // The playlist session takes the decor layers of a fresh build, gets source ids
            // assigned for them, then takes the fresh z-order list.
            if (_playlistSession is not null)
            {
                var fresh = BuildModeASession();
                _playlistSession.DecorLayers = fresh.DecorLayers;
                AssignSessionDecorSourceIds(_playlistSession);
                _playlistSession.ZOrderSourceIds = fresh.ZOrderSourceIds;
            }

            QueueRebuildAudioMixer();

            // Single sweep: stale editor bindings resync to the session/library binding.
            foreach (var layerVm in SceneLayers.ToList())
            {
                // A layer view model is rebound when its media resolves to an id; during a drag
                // only unbound layers and background-slot layers are rebound, so other bound
                // layers keep their ids.
                if (layerVm.Media != null)
                {
                    string? newSourceId = ResolveDecorSourceId(layerVm.Media);
                    if (!string.IsNullOrWhiteSpace(newSourceId)
                        && (!_liveLayerDragActive
                            || string.IsNullOrWhiteSpace(layerVm.SourceId)
                            || layerVm.SourceId.StartsWith("decor_bg_", StringComparison.OrdinalIgnoreCase)))
                    {
                        layerVm.SourceId = newSourceId;
                        // Non-background layers also take their position and size from the media
                        // item; background layers keep theirs.
                        if (!layerVm.IsBackground)
                        {
                            layerVm.NormX = layerVm.Media.Item.NormX;
                            layerVm.NormY = layerVm.Media.Item.NormY;
                            layerVm.NormW = layerVm.Media.Item.NormW;
                            layerVm.NormH = layerVm.Media.Item.NormH;
                        }
                    }
                }
            }
            RequestPreviewLayerChromeRefresh?.Invoke();

            // Animations are pushed last so they reach the sources created or rebound above.
            await PushAllLayerAnimsToHostAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any failure not caught by an inner step ends the pass and is surfaced as a sanitized
            // message.
            LastError = SanitizeUiError(ex.Message);
        }
    }

    /// <summary>
    /// Binds the editor's active text to its host source. The text is normalised, fitted or
    /// wrapped, sent with AddTextAsync, then placed, shown and optionally brought to the top. In
    /// box-fit mode the editor box height is resized to the drawn text height. Any exception
    /// unmarks the source so the next soft refresh retries it, and the message goes to LastError.
    /// </summary>
    private async Task UpsertDecorTextLiveAsync(bool bringToFront = true)
    {
        if (!_broadcast.IsConnected) { return; }
        // Captured once so every step below acts on the same source and key across the awaits.
        string sourceId = ActiveTextSourceId;
        string textKey = ActiveTextKey;
        try
        {
            bool boxFit = DecorTextFitIsBox;
            // Without box fit, the norms are fitted to content only before the first bind; later
            // calls keep the current box.
            if (!_decorTextHostPresent && !boxFit)
            {
                FitDecorTextNormsToContent();
            }
            PersistSceneLayout();
            
            // Line endings are unified to LF and outer whitespace trimmed; empty text or hidden
            // decor text removes the source and ends the call.
            string text = (DecorText ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            if (string.IsNullOrEmpty(text) || !ShowDecorText)
            {
                try { await _broadcast.RemoveSourceAsync(sourceId).ConfigureAwait(true); }
                catch { /* nothing bound */ }
                _textHostPresent.Remove(sourceId);
                return;
            }

            // Box-fit: fit BEFORE the source is bound, because AddTextAsync sizes the
            // host text box from the current properties.
            // Auto size starts from the maximum (200); the fit below shrinks it.
            int fontSize = boxFit && DecorTextFontSizeAuto ? 200 :
                 (DecorTextFontSize > 0 ? DecorTextFontSize : 42);
            (double W, double H) boxText = (0d, 0d);
            EngineStatus? boxStatus = boxFit
                ? await _broadcast.GetStatusAsync().ConfigureAwait(true)
                : null;
            // Height is left unbounded so only the box width limits the font; the box height is
            // adjusted afterwards from the drawn size. If box fit is on but no status came back,
            // the text is wrapped as in the non-box path.
            if (boxFit && boxStatus is not null)
            {
                // Box-fit: fit the font to the box width and keep the measured text size.
                (int f, double bw, double bh) = FitTextFontToBox(text, fontSize, DecorTextFont,
                    boxW: DecorTextNormW * Math.Max(1, boxStatus.Width),
                    boxH: double.MaxValue,
                    outline: DecorTextOutline ? DecorTextOutlineSize : 0);
                fontSize = f;
                boxText = (bw, bh);             // measured text size (canvas px)
            }
            else
            {
                text = WrapDecorTextToFrame(text, fontSize, null);
            }
            _decorTextLastSent = text;
            _decorTextLastSentSize = fontSize;
            // Whether the source was bound before this call decides the one-time nudge further
            // down.
            bool wasPresent = _textHostPresent.Contains(sourceId);
            // The outline is enabled only when its flag is set and its size is positive.
            await _broadcast.AddTextAsync(new AddTextRequest(sourceId, text, fontSize, EffectiveDecorTextColorHex(),
                DecorTextFont, DecorTextAlign, DecorTextOutline && DecorTextOutlineSize > 0, DecorTextOpacity, DecorTextOutlineColor, DecorTextOutlineSize, DecorTextStrikethrough)).ConfigureAwait(true);
            _textHostPresent.Add(sourceId);

            EngineStatus status = await _broadcast.GetStatusAsync().ConfigureAwait(true);
            // Canvas size is floored at 1 so the divisions below never divide by zero.
            int cw = Math.Max(1, status.Width);
            int ch = Math.Max(1, status.Height);
            double px = DecorTextNormX * cw;
            double py = DecorTextNormY * ch;
            if (boxFit)
            {
                // Box-fit: resize the editor box to the drawn text height, anchored
                // by the vertical alignment, then place the drawn text inside the box.
                if ((await DrawnTextSizeAsync(sourceId).ConfigureAwait(true)) is { } d) boxText = d;
                // A stable drawn size replaces the fit measurement; its height as a canvas
                // fraction is clamped to 0.005..1, and the box is resized only when it differs
                // from the current height by more than 0.002.
                var drawnH = Math.Clamp(boxText.H / ch, 0.005, 1.0);
                if (boxText.H > 0 && Math.Abs(DecorTextNormH - drawnH) > 0.002)
                {
                    // For a box at Y 0.4 with H 0.2 and a drawn height of 0.1: top keeps 0.4,
                    // bottom gives 0.5 and centre gives 0.45; the result is then clamped so the
                    // box stays on the canvas.
                    double newY = DecorTextVAlign switch
                    {
                        "top" => DecorTextNormY,
                        "bottom" => DecorTextNormY + DecorTextNormH - drawnH,
                        _ => DecorTextNormY + (DecorTextNormH - drawnH) / 2d
                    };
                    newY = Math.Clamp(newY, 0d, Math.Max(0d, 1d - drawnH));
                    _suppressTextNormRefresh = true;
                    try
                    {
                        DecorTextNormY = newY;
                        DecorTextNormH = drawnH;
                    }
                    finally
                    {
                        _suppressTextNormRefresh = false;
                    }
                    // Mirror the resized box into the scene layer and the text document.
                    var vm = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, textKey, StringComparison.OrdinalIgnoreCase));
                    if (vm is not null) { vm.NormY = newY; vm.NormH = drawnH; }
                    var active = TextByKey(textKey);
                    if (active is not null) { active.Y = newY; active.H = drawnH; }
                    // py is recomputed from the new Y before the text origin is placed inside the
                    // box.
                    py = DecorTextNormY * ch;
                    RequestPreviewLayerChromeRefresh?.Invoke();
                    PersistSceneLayout();
                }
                (px, py) = BoxTextOrigin(px, py, DecorTextNormW * cw, DecorTextNormH * ch,
                    boxText.W, boxText.H, DecorTextAlign, DecorTextVAlign);
            }
            // Record the drawn origin and size for box-fit text; clear them otherwise.
            var active2 = TextByKey(textKey);
            if (active2 is not null)
            {
                // Draw fields are stored as canvas fractions for box fit and cleared otherwise.
                active2.DrawX = boxFit ? px / cw : null;
                active2.DrawY = boxFit ? py / ch : null;
                active2.DrawFontSize = boxFit ? (int?)fontSize : null;
            }
            double topX = px;
            double topY = py;
            try
            {
                // A failed transform is retried once after 40 ms.
                await SetTurnedTransformAsync(new SetTransformRequest(sourceId, topX, topY)).ConfigureAwait(true);
            }
            catch
            {
                await Task.Delay(40).ConfigureAwait(true);
                try
                {
                    await SetTurnedTransformAsync(
                        new SetTransformRequest(sourceId, topX, topY)).ConfigureAwait(true);
                }
                catch { /* transient host miss — next refresh re-applies */ }
            }
            // Visibility here depends only on the text rule, not on a layer flag.
            try { await _broadcast.SetVisibleAsync(sourceId, !IsRuleHidden(textKey)).ConfigureAwait(true); }
            catch { /* handled via visibility push */ }

            if (bringToFront)
            {
                try { await _broadcast.SetOrderAsync(new SetOrderRequest(sourceId, "top")).ConfigureAwait(true); }
                catch { /* best-effort */ }
            }

            // Nudge the transform once on the first bind of the host source.
            if (!wasPresent)
            {
                // Not awaited, so this method continues without waiting for the nudge.
                NudgeDecorTextTransformAsync(sourceId, topX, topY);
            }

            // Rechecks the active source id, which can change during the awaits above; the box is
            // synced only while this source is still active.
            if (!boxFit && string.Equals(sourceId, ActiveTextSourceId, StringComparison.OrdinalIgnoreCase))
            {
                // Non-box: auto-size + grow box to content.
                await SyncDecorTextBoxToHostAsync(cw, ch).ConfigureAwait(true);
            }

            // Re-push the layer animation now that the source exists.
            var liveVm = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, textKey, StringComparison.OrdinalIgnoreCase));
            if (liveVm is not null)
            {
                await PushLayerAnimToHostAsync(liveVm).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // Unmarking the source makes the next soft refresh upsert it again.
            _textHostPresent.Remove(sourceId);
            LastError = ex.Message;
        }
    }

    /// <summary>
    /// Binds a text document that is not the active one to its host source using only the
    /// document's own properties, with the same box-fit placement as the active text. It writes Y,
    /// H and the draw fields back to the document and the matching scene layer. Any failure is
    /// swallowed after unmarking the source, so the next soft refresh retries it.
    /// </summary>
    private async Task UpsertTextItemBasicAsync(TextLayerDocument t)
    {
        if (!_broadcast.IsConnected || string.IsNullOrWhiteSpace(t.Text)) { return; }
        try
        {
            // Box-fit: grow-fit font FIRST, so the source is bound with the final fit size.
            int fontSize = t.IsBoxFit && t.FontSizeAuto ? 200 :
                 (t.FontSize >= 12 && t.FontSize <= 200 ? t.FontSize : 42);
            // Font size is 200 for auto box fit, otherwise the stored size when it lies in
            // 12..200, else 42; a stored 8 gives 42. Line endings are unified as for the active
            // text.
            string raw = t.Text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            // Status is read before the bind because the box fit needs the canvas width.
            EngineStatus status = await _broadcast.GetStatusAsync().ConfigureAwait(true);
            int cw0 = Math.Max(1, status.Width);
            int ch0 = Math.Max(1, status.Height);
            double px = t.X * cw0;
            double py = t.Y * ch0;
            string bound;
            if (t.IsBoxFit)
            {
                (int f, double bw, double bh) = FitTextFontToBox(raw, fontSize, t.Font,
                    boxW: t.W * cw0,
                    boxH: double.MaxValue,
                    outline: t.Outline ? t.OutlineSize : 0);
                fontSize = f;
                bound = raw;                    // box-fit: no server-side wrap
                // The origin uses the fit measurement here and is refined from the drawn size
                // after the bind.
                var (ox, oy) = BoxTextOrigin(px, py, t.W * cw0, t.H * ch0, bw, bh, t.Align, t.VAlign);
                px = ox;
                py = oy;
            }
            else
            {
                bound = WrapDecorTextToFrame(raw, fontSize, t);
            }
            // Opacity outside (0, 1] is sent as 1.0, so a stored 0 becomes fully opaque.
            await _broadcast.AddTextAsync(new AddTextRequest(t.SourceId, bound, fontSize,
                t.Color, t.Font, t.Align, t.Outline && t.OutlineSize > 0, t.Opacity > 0 && t.Opacity <= 1 ? t.Opacity : 1.0,
                t.OutlineColor, t.OutlineSize, t.Strikethrough)).ConfigureAwait(true);
            _textHostPresent.Add(t.SourceId);
            if (t.IsBoxFit)
            {
                // Box-fit: adopt the drawn text size once it is stable, refine the box
                // height, and apply the align/vertical-align placement like the active text.
                if ((await DrawnTextSizeAsync(t.SourceId).ConfigureAwait(true)) is { } drawnText)
                {
                    // Same resize rule as the active text: clamped drawn height, a 0.002
                    // tolerance, and Y anchored by VAlign and kept on canvas. If no stable size
                    // was read, the origin from the fit measurement stays.
                    var dh = Math.Clamp(drawnText.Height / ch0, 0.005, 1.0);
                    if (Math.Abs(t.H - dh) > 0.002)
                    {
                        t.Y = Math.Clamp(t.VAlign switch
                        {
                            "top" => t.Y,
                            "bottom" => t.Y + t.H - dh,
                            _ => t.Y + (t.H - dh) / 2d
                        }, 0d, Math.Max(0d, 1d - dh));
                        t.H = dh;
                        var vm = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, t.Key, StringComparison.OrdinalIgnoreCase));
                        if (vm is not null) { vm.NormY = t.Y; vm.NormH = dh; }
                    }
                    var (tx, ty) = BoxTextOrigin(t.X * cw0, t.Y * ch0, t.W * cw0, t.H * ch0,
                        drawnText.Width, drawnText.Height, t.Align, t.VAlign);
                    px = tx;
                    py = ty;
                }
                t.DrawX = px / cw0;
                t.DrawY = py / ch0;
                t.DrawFontSize = fontSize;
            }
            else
            {
                t.DrawX = t.DrawY = null;
                t.DrawFontSize = null;
            }
            // Unlike the active text path, the transform is not retried; a failure goes to the
            // catch below.
            await SetTurnedTransformAsync(
                new SetTransformRequest(t.SourceId, px, py)).ConfigureAwait(true);
            await _broadcast.SetVisibleAsync(t.SourceId, t.Visible && !IsRuleHidden(t.Key)).ConfigureAwait(true);
            var liveVm = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, t.Key, StringComparison.OrdinalIgnoreCase));
            if (liveVm is not null)
            {
                await PushLayerAnimToHostAsync(liveVm).ConfigureAwait(true);
            }
            if (!t.IsBoxFit)
            {
                // Non-box text has its box fitted to the host's drawn text after placement.
                await FitAutoTextBoxToHostAsync(t, cw0, ch0).ConfigureAwait(true);
            }
        }
        catch
        {
            // Unmarking the source lets the next soft refresh retry this document.
            _textHostPresent.Remove(t.SourceId);
        }
    }
    /// <summary>
    /// Polls the host up to 8 times, 30 ms apart, and returns the size as soon as two consecutive
    /// reads are equal and positive; reads of 0x0, 310x52, 312x56 and 312x56 return 312x56 on the
    /// fourth. Any host error returns null at once.
    /// </summary>
    private async Task<(double Width, double Height)?> DrawnTextSizeAsync(string sourceId)
    {
        (int width, int height) last = (0, 0);
        for (int i = 0; i < 8; i++)
        {
            try             {
                var size = await _broadcast.GetSourceSizeAsync(sourceId).ConfigureAwait(true);
                if (size.Width > 0 && size.Height > 0)
                {
                    // The initial (0, 0) can never match because zero sizes are rejected first, so
                    // at least two positive reads are needed.
                    if (size == last) return (size.Width, size.Height);
                }
                last = size;

                await Task.Delay(30).ConfigureAwait(true);
            }
            catch { return null; }
        }
        // After 8 unsettled reads the last size is returned if positive, otherwise null.
        return last.width <= 0 || last.height <= 0 ? null : (last.width, last.height);
    }
}
