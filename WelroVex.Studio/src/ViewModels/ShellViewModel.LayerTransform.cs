/*
 * Handles moving and resizing scene layers in the editor and sends the resulting geometry to the
 * broadcast host. NotifyLayerTransformLive runs on each drag step: it updates the persisted media
 * norms cheaply and queues a throttled host push without aspect enforcement. CommitLayerTransform
 * runs on release: it cancels queued live pushes, snaps grouped stickers, turns a text resize into
 * a font size, syncs frame, overlay and avatar state, persists catalog and layout, then pushes
 * with aspect enforcement. A background dragged out of full-canvas mode is demoted to a positioned
 * decor, and its host source migrates from the "decor_bg_" fill to the decor id. The drag flags
 * and the JPEG pause are shared by the live and commit paths, and the commit resets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;

namespace WelroVex.Studio.ViewModels
{
    public partial class ShellViewModel
    {
        /// <summary>
        /// Runs for each drag step and does nothing without a selection. The active-drag flag set
        /// here makes SyncPersistFieldsFromLayer skip the playlist avatar sync, and makes the nudge
        /// methods skip overlay and frame property updates until the commit clears it.
        /// </summary>
        public void NotifyLayerTransformLive()
        {
            if (SelectedSceneLayer == null)
                return;
            _liveLayerDragActive = true;
            // Só o primeiro passo do drag pode desprender o fundo e fixar o modo livre.
            if (!_liveLayerDragPrepared)
            {
                _liveLayerDragPrepared = true;
                // This is read before the demote, so the host migration starts only when this call
                // really turned a background into a decor. The migration task is not awaited.
                var wasBackground = SelectedSceneLayer.Media?.IsBackground == true;
                TryDemoteBackgroundForFreeTransform(SelectedSceneLayer);
                MarkSelectedLayerFitFree();
                if (wasBackground && SelectedSceneLayer.Media is { IsBackground: false })
                    _ = MigrateDemotedBackgroundHostAsync(SelectedSceneLayer);
            }

            // The light sync only writes media item norms, or forces a background back to 0,0,1,1.
            // It does not touch the Avatar, Overlay or text properties, which keeps the per-step
            // work small.
            SyncPersistFieldsFromLayerLiveLight(SelectedSceneLayer);
            // For the frame only X and Y are mirrored live. Width and height reach the DecorFrame
            // properties at commit.
            if (SelectedSceneLayer.IsFrame)
            {
                DecorFrameNormX = SelectedSceneLayer.NormX;
                DecorFrameNormY = SelectedSceneLayer.NormY;
            }

            MoveGroupSiblingsLive(SelectedSceneLayer);
            if (LayerRotations.Count > 0)
                RefreshLayerTurns();

            // Live pushes pass enforceAspect false. The throttle then spaces them 200 ms apart,
            // and PushLayerTransformAsync skips the aspect probe. The returned task is not
            // awaited.
            PushLayerTransformThrottledAsync(SelectedSceneLayer, enforceAspect: false);
        }

        /// <summary>
        /// The finally block clears _committingLayerTransform even if the core throws. A pending
        /// scene rebuild runs only after the core has finished. The drag flag is cleared before
        /// RebuildSceneLayers runs, so the rebuild never sees an active drag.
        /// </summary>
        public void CommitLayerTransform()
        {
            _committingLayerTransform = true;
            try
            {
                CommitLayerTransformCore();
            }
            finally
            {
                _committingLayerTransform = false;
            }

            if (!_sceneRebuildAfterDrag)
                return;
            _sceneRebuildAfterDrag = false;
            _liveLayerDragActive = false;
            RebuildSceneLayers();
        }

        /// <summary>Background decor sources already given the "contain" layout since the last commit or scene rebuild.</summary>
        private readonly HashSet<string> _containLayoutApplied = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This is the release path, and the order of its steps matters. Queued live pushes are
        /// cancelled first, then the group snap and the text-resize font are handled before the
        /// persist fields are overwritten, then state is persisted, and the final aspect-enforced
        /// push comes last.
        /// </summary>
        private void CommitLayerTransformCore()
        {
            if (SelectedSceneLayer == null)
            {
                // Largou o mouse mesmo sem layer escolhida — o estado do drag
                // (miolo do grupo) não pode vazar pro próximo drag.
                EndGroupDrag();
                _liveLayerDragActive = false;
                _liveLayerDragPrepared = false;
                ReleaseLiveDragJpegPause();
                // The pending push and the contain-layout set are also cleared here, so nothing
                // from the aborted drag carries into the next push.
                _containLayoutApplied.Clear();
                CancelPendingLayerTransformPushes();
                return;
            }

            // Cancelling bumps the throttle wake generation. A delayed wake that is already
            // sleeping then returns instead of pushing stale live geometry after the commit push.
            CancelPendingLayerTransformPushes();
            SyncPersistFieldsFromLayerLiveLight(SelectedSceneLayer);
            if (LayerRotations.Count > 0)
                RefreshLayerTurns();

            // Both values are read before EndGroupDrag, so they reflect the drag that just ended.
            // snapDrag decides whether an attached text is clamped to its sticker.
            var snapDrag = _groupDragByDelta;
            var groupedSticker = SelectedSceneLayer.HasGroup &&
                                 (IsStickerCandidate(SelectedSceneLayer) || SelectedSceneLayer.IsText);
            EndGroupDrag();
            if (SelectedSceneLayer.IsText && !snapDrag)
                ClampAttachedTextToSticker(SelectedSceneLayer);
            // "Miolo" de grupo: solta uma layer perto da outra → cola encostando,
            // sem precisar editar posições uma por uma.
            if (groupedSticker && SnapGroupedLayersNearEachOther(SelectedSceneLayer))
            {
                // After a snap, every text layer in the same group is refreshed on the host.
                // Box-fit texts other than the active one are upserted, the active box-fit text
                // gets a decor text refresh after 30 ms, and non-box texts get a plain live push.
                RequestPreviewLayerChromeRefresh?.Invoke();
                var snapGroup = GroupOf(SelectedSceneLayer.Key);
                if (snapGroup != null)
                {
                    foreach (var tl in SceneLayers.Where(l => l.IsText &&
                                 RuleFor(l.Key)?.GroupId == snapGroup.Id))
                    {
                        var doc = TextByKey(tl.Key);
                        if (doc is { IsBoxFit: true } &&
                            !string.Equals(doc.Id, _activeTextId,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            _ = UpsertTextItemBasicAsync(doc);
                        }
                        else if (doc is { IsBoxFit: true })
                        {
                            ScheduleDecorTextRefresh(30);
                        }
                        else
                        {
                            PushLayerTransformAsync(tl, enforceAspect: false);
                        }
                    }
                }
                // Only the layout is saved here. The catalog and the layout are both saved again
                // further down this method.
                PersistSceneLayout();
            }

            // This runs when the layer stops being a background, either through the demote in this
            // call or through one done during the live drag. The layer list is rebuilt and
            // searched by key, case-insensitively, instead of reusing the old reference. The layer
            // is then reselected and pushed with aspect enforcement before the drag state is
            // reset.
            void AfterDemoteMigrate()
            {
                // The key and SourceId are captured before the rebuild, so the source id chosen
                // during the migration is copied onto the rebuilt layer.
                var keepKey = SelectedSceneLayer.Key;
                var bgSid = SelectedSceneLayer.SourceId;
                RebuildSceneLayers();
                var nl = SceneLayers.FirstOrDefault(l =>
                    string.Equals(l.Key, keepKey, StringComparison.OrdinalIgnoreCase));
                if (nl != null)
                {
                    if (!string.IsNullOrWhiteSpace(bgSid))
                        nl.SourceId = bgSid;
                    SelectSceneLayer(nl);
                    PushLayerTransformAsync(nl, enforceAspect: true);
                }
                _liveLayerDragActive = false;
                _liveLayerDragPrepared = false;
                ReleaseLiveDragJpegPause();
                ScheduleLiveSceneRefresh();
            }
            // demoted is true only if this call flipped IsBackground. After a live drag the flag
            // was already flipped in NotifyLayerTransformLive, so demoted stays false here and the
            // Kind == Background check below handles that case instead.
            var demotedForFrame = SelectedSceneLayer.Media is { IsBackground: true };
            TryDemoteBackgroundForFreeTransform(SelectedSceneLayer);
            MarkSelectedLayerFitFree();
            var demoted = demotedForFrame && SelectedSceneLayer.Media is { IsBackground: false };

            // Texto redimensionado na chrome: troca autosize por tamanho fixo.
            int? fixedFontFromResize = null;
            // Box-fit text keeps its font size. It only gets a delayed text refresh further down.
            var fitBoxDrag = SelectedSceneLayer.IsText && DecorTextFitIsBox;
            // DecorTextNormH still holds the height from before the resize, because
            // SyncPersistFieldsFromLayer runs only afterwards. For example, a previous height of
            // 0.10, a new NormH of 0.15 and font 40 give ratio 1.5 and font 60. A font of 0 or
            // less counts as 42, the result is clamped to 12..200, and changes within 2% are
            // ignored.
            if (SelectedSceneLayer.IsText &&
                DecorTextNormH > 0.001 &&
                !fitBoxDrag)
            {
                // Quem aumenta o texto pelo resize é a altura (mais linhas); a fonte
                // escala pela razão entre a altura nova e a anterior.
                var ratio = SelectedSceneLayer.NormH / DecorTextNormH;
                if (Math.Abs(ratio - 1) > 0.02)
                    fixedFontFromResize = Math.Clamp(
                        (int)Math.Round((DecorTextFontSize > 0 ? DecorTextFontSize : 42) * ratio), 12, 200);
            }

            // For the active text this overwrites DecorTextNormH with the new height, so it must
            // come after the ratio is computed.
            SyncPersistFieldsFromLayer(SelectedSceneLayer);
            if (fixedFontFromResize is { } rf)
            {
                // Fonte só cresce até a linha mais larga caber na caixa real do miolo.
                if (rf > DecorTextFontSize)
                {
                    // Growth is only kept while the widest line fits the available room. Starting
                    // at 60 px, the font drops one point at a time until MeasureDecorTextWidestPx
                    // fits or 12 is reached. A shrink is accepted as it stands.
                    var room = DecorTextRoomPx();
                    for (; rf > 12 && MeasureDecorTextWidestPx(rf) > room; rf--)
                    { }
                    fixedFontFromResize = rf;
                }
                if (fixedFontFromResize is { } cf && cf != DecorTextFontSize)
                {
                    // The size is registered as a font option before DecorTextFontSize is
                    // assigned.
                    EnsureTextFontSizeOption(cf);
                    DecorTextFontSize = cf;
                }
            }
            if (fitBoxDrag) ScheduleDecorTextRefresh(delayMs: 40);

            if (SelectedSceneLayer.IsAvatar)
                SyncPlaylistSessionAvatar();

            // Persiste norm da moldura imediatamente (antes do PushHost).
            var frameCommit = SceneLayers.FirstOrDefault(l => l.IsFrame);
            // The frame is looked up among all layers, not only the selection. A size change
            // beyond 0.0005 on either axis schedules a restyle 150 ms later, but only when
            // DecorFrameNeedsRaster is set.
            if (frameCommit is not null)
            {
                var (nx, ny, nw, nh) = (frameCommit.NormX, frameCommit.NormY,
                    frameCommit.NormW, frameCommit.NormH);
                var changedAspect = Math.Abs(DecorFrameNormW - nw) > 0.0005 ||
                           Math.Abs(DecorFrameNormH - nh) > 0.0005;
                DecorFrameNormX = nx;
                DecorFrameNormY = ny;
                DecorFrameNormW = nw;
                DecorFrameNormH = nh;
                if (changedAspect && DecorFrameNeedsRaster)
                    ScheduleFrameRestyle(150);
            }

            // overlay precisa acompanhar o layer mexido.
            var overlayLayer = SelectedSceneLayer.Media is { IsBackground: false }
                ? SelectedSceneLayer
                : null;
            // Overlay position and size follow the selected layer only when it is a non-background
            // media layer.
            if (overlayLayer is not null)
            {
                OverlayNormX = overlayLayer.NormX;
                OverlayNormY = overlayLayer.NormY;
                OverlayNormW = overlayLayer.NormW;
                OverlayNormH = overlayLayer.NormH;
            }

            SyncProductSlotFrom(SelectedSceneLayer, pushHost: true);
            NotifyLayerSize();
            // For an extra frame layer, the bound pixel sizes are re-notified and a restyle is
            // scheduled.
            if (IsExtraFrameLayer(SelectedSceneLayer))
            {
                OnPropertyChanged(nameof(FrameEditWidthPx));
                OnPropertyChanged(nameof(FrameEditHeightPx));
                ScheduleExtraFrameRestyle(SelectedSceneLayer);
            }
            PersistLibraryCatalog();
            PersistSceneLayout();
            SyncLayerFitUiFromSelection();
            // After this clear, the next push of a "decor_bg_" source sends the "contain" layout
            // again.
            _containLayoutApplied.Clear();
            // The second test covers a layer that still has Background kind after its media was
            // demoted during the live drag.
            if (demoted ||
                (SelectedSceneLayer.Media is { } m &&
                 SelectedSceneLayer.Kind == SceneLayerKind.Background &&
                 !m.IsBackground))
            {
                AfterDemoteMigrate();
                return;
            }

            // The push is not awaited, so the drag flags below are reset before it finishes. A
            // layer that is still a background triggers a scene rebuild.
            PushLayerTransformAsync(SelectedSceneLayer, enforceAspect: true);
            if (SelectedSceneLayer.IsBackground)
                RebuildSceneLayers();
            _liveLayerDragActive = false;
            _liveLayerDragPrepared = false;
            ReleaseLiveDragJpegPause();
        }

        /// <summary>
        /// This undoes only the pause this drag took, guarded by _liveLayerDragJpegPaused, which is
        /// cleared first so a second call does nothing. When the shared counter drops to zero or
        /// below, the pause-start timestamp is reset to 0.
        /// </summary>
        private void ReleaseLiveDragJpegPause()
        {
            if (!_liveLayerDragJpegPaused)
                return;
            _liveLayerDragJpegPaused = false;
            if (Interlocked.Decrement(ref _jpegPausePipeline) <= 0)
                Interlocked.Exchange(ref _jpegPauseSinceUtcTicks, 0);
        }

        /// <summary>
        /// Clearing the wake-scheduled flag lets the next throttled call schedule a fresh wake
        /// straight away. The generation bump makes any older wake return when it wakes.
        /// </summary>
        private void CancelPendingLayerTransformPushes()
        {
            _pendingLayerTransform = null;
            Interlocked.Increment(ref _layerTransformThrottleWakeGen);
            Interlocked.Exchange(ref _layerTransformWakeScheduled, 0);
        }

        /// <summary>
        /// Only Background and Decor layers with media are handled. A background is pinned to
        /// 0,0,1,1 on both the layer and the item, so dragging it cannot move it. A decor copies
        /// the layer norms into the item.
        /// </summary>
        private void SyncPersistFieldsFromLayerLiveLight(SceneLayerVm layer)
        {
            switch (layer.Kind)
            {
                case SceneLayerKind.Background:
                case SceneLayerKind.Decor:
                    if (layer.Media != null)
                    {
                        if (layer.IsBackground)
                        {
                            layer.NormX = 0;
                            layer.NormY = 0;
                            layer.NormW = 1;
                            layer.NormH = 1;
                            layer.Media.Item.NormX = 0;
                            layer.Media.Item.NormY = 0;
                            layer.Media.Item.NormW = 1;
                            layer.Media.Item.NormH = 1;
                        }
                        else
                        {
                            layer.Media.Item.NormX = layer.NormX;
                            layer.Media.Item.NormY = layer.NormY;
                            layer.Media.Item.NormW = layer.NormW;
                            layer.Media.Item.NormH = layer.NormH;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// An avatar sets the layout's AvatarFitMode to "free". A media layer sets its item FitMode
        /// to "free" unless it is FitModeBox. A non-avatar layer without media is left unchanged.
        /// The comparisons ignore case, and the value is written only when it differs.
        /// </summary>
        private void MarkSelectedLayerFitFree()
        {
            var layer = SelectedSceneLayer;
            if (layer == null)
                return;

            if (layer.IsAvatar)
            {
                if (!string.Equals(_sceneLayout.AvatarFitMode, "free", StringComparison.OrdinalIgnoreCase))
                    _sceneLayout.AvatarFitMode = "free";
                return;
            }

            if (layer.Media is null)
                return;
            if (string.Equals(layer.Media.Item.FitMode, FitModeBox, StringComparison.OrdinalIgnoreCase))
                return; // box nunca vira free
            if (!string.Equals(layer.Media.Item.FitMode, "free", StringComparison.OrdinalIgnoreCase))
                layer.Media.Item.FitMode = "free";
        }

        /// <summary>
        /// Only background media is demoted. Sizes of 0.01 or less fall back to 1. A layer that
        /// still covers at least 98% of the canvas on both axes is refitted into the bottom-right
        /// corner at 42% width, using the media aspect or 1 if the aspect is missing. Otherwise
        /// only the size is corrected to the media aspect, and the position is kept.
        /// </summary>
        private void TryDemoteBackgroundForFreeTransform(SceneLayerVm layer)
        {
            if (layer.Media is null || !layer.Media.IsBackground)
                return;

            layer.Media.IsBackground = false;
            MediaAspectProbe.ApplyToItem(layer.Media.Item);
            layer.Media.Item.NormX = layer.NormX;
            layer.Media.Item.NormY = layer.NormY;
            layer.Media.Item.NormW = layer.NormW > 0.01 ? layer.NormW : 1;
            layer.Media.Item.NormH = layer.NormH > 0.01 ? layer.NormH : 1;

            // For example, a full background at 1×1 passes this test and becomes a bottom-right
            // decor 0.42 wide, with its height taken from the aspect.
            if (layer.NormW >= 0.98 && layer.NormH >= 0.98)
            {
                DecorLayoutMath.FitBottomRight(
                    layer.Media.Item,
                    layer.Media.Item.AspectRatio > 0.01 ? layer.Media.Item.AspectRatio : 1,
                    targetNormW: 0.42,
                    canvasAspect: CurrentCanvasAspect);
                layer.NormX = layer.Media.Item.NormX;
                layer.NormY = layer.Media.Item.NormY;
                layer.NormW = layer.Media.Item.NormW;
                layer.NormH = layer.Media.Item.NormH;
                return;
            }

            // EnforceMediaAspect may change the item's position too, so X and Y are written back
            // from the layer to keep the current position.
            DecorLayoutMath.EnforceMediaAspect(layer.Media.Item, true, CurrentCanvasAspect);
            layer.NormW = layer.Media.Item.NormW;
            layer.NormH = layer.Media.Item.NormH;
            layer.Media.Item.NormX = layer.NormX;
            layer.Media.Item.NormY = layer.NormY;
        }

        /// <summary>
        /// Demote fundo→moldura: faz upsert do clip como decor no host e remove o
        /// fill antigo.
        /// </summary>
        private async Task MigrateDemotedBackgroundHostAsync(SceneLayerVm layer)
        {
            // Each call increments the generation. After every await, a newer migration makes this
            // one stop, so only the latest one removes the old fill and pushes. The old id is
            // removed only if it starts with "decor_bg_" and differs from the new id. All
            // exceptions are swallowed.
            if (!_broadcast.IsConnected || layer.Media is null)
                return;

            var gen = Interlocked.Increment(ref _demoteMigrateGeneration);
            try
            {
                var oldId = layer.SourceId;
                var newId = ResolveDecorSourceId(layer.Media);
                if (string.IsNullOrWhiteSpace(newId))
                    return;

                // The layer points at the decor id before the host add is awaited.
                layer.SourceId = newId;
                await EnsureDecorSourceOnHostAsync(layer).ConfigureAwait(true);
                if (gen != _demoteMigrateGeneration)
                    return;

                if (!string.IsNullOrWhiteSpace(oldId)
                    && oldId.StartsWith("decor_bg_", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(oldId, layer.SourceId, StringComparison.OrdinalIgnoreCase))
                {
                    try { await _broadcast.RemoveSourceAsync(oldId).ConfigureAwait(true); }
                    catch { /* fill pode não existir */ }
                }

                if (gen != _demoteMigrateGeneration)
                    return;
                await PushLayerTransformAsync(layer, enforceAspect: false).ConfigureAwait(true);
            }
            catch
            {
                // opportunistic
            }
        }

        /// <summary>
        /// Moves the selected non-background media layer, or the first such layer when the
        /// selection is not one. Offsets below 0.00005 on both axes are ignored. The overlay
        /// properties follow only when no drag is active, and the host push is throttled without
        /// aspect enforcement.
        /// </summary>
        private void NudgeForegroundDecorBy(double dx, double dy, bool pushHost = true)
        {
            if (Math.Abs(dx) < 0.00005 && Math.Abs(dy) < 0.00005)
                return;
            var layer = SceneLayers.FirstOrDefault(l =>
                            l.Media is { IsBackground: false } && l == SelectedSceneLayer)
                        ?? SceneLayers.FirstOrDefault(l => l.Media is { IsBackground: false });
            if (layer?.Media == null)
                return;
            layer.NormX += dx;
            layer.NormY += dy;
            layer.Media.Item.NormX = layer.NormX;
            layer.Media.Item.NormY = layer.NormY;
            if (!_liveLayerDragActive)
            {
                OverlayNormX = layer.NormX;
                OverlayNormY = layer.NormY;
            }

            if (pushHost)
                PushLayerTransformThrottledAsync(layer, enforceAspect: false);
        }

        /// <summary>
        /// Requires an enabled frame and a frame layer. The DecorFrame X/Y properties follow only
        /// when no drag is active, as in NudgeForegroundDecorBy.
        /// </summary>
        private void NudgeFrameBy(double dx, double dy, bool pushHost = true)
        {
            if (!DecorFrameEnabled)
                return;
            if (Math.Abs(dx) < 0.00005 && Math.Abs(dy) < 0.00005)
                return;
            var layer = SceneLayers.FirstOrDefault(l => l.IsFrame);
            if (layer == null)
                return;
            layer.NormX += dx;
            layer.NormY += dy;
            if (!_liveLayerDragActive)
            {
                DecorFrameNormX = layer.NormX;
                DecorFrameNormY = layer.NormY;
            }

            if (pushHost)
                PushLayerTransformThrottledAsync(layer, enforceAspect: false);
        }

        /// <summary>
        /// Alinha geometria salva com norms clampados do preview.
        /// </summary>
        public void SyncEditorNormsAfterBoardClamp()
        {
            // All layers are synced first and the catalog and layout are persisted once, then
            // every layer is pushed with the default aspect enforcement. The pushes are not
            // awaited, so each one starts without waiting for the previous one.
            foreach (var layer in SceneLayers.ToList())
                SyncPersistFieldsFromLayer(layer);
            PersistLibraryCatalog();
            PersistSceneLayout();
            foreach (var layer in SceneLayers.ToList())
                PushLayerTransformAsync(layer);
        }

        /// <summary>
        /// The decor-specific entry points share the generic drag and commit paths.
        /// </summary>
        public void NotifyDecorLayerTransformLive() => NotifyLayerTransformLive();

        public void CommitDecorLayerTransform() => CommitLayerTransform();

        /// <summary>
        /// This is the full sync, used at commit. Unlike the light sync, it also updates the Avatar
        /// properties (with the playlist sync skipped during a drag), the Overlay properties for a
        /// decor, the text geometry and the DecorFrame properties. Other kinds are left unchanged.
        /// </summary>
        private void SyncPersistFieldsFromLayer(SceneLayerVm layer)
        {
            switch (layer.Kind)
            {
                case SceneLayerKind.Avatar:
                    AvatarNormX = layer.NormX;
                    AvatarNormY = layer.NormY;
                    AvatarNormW = layer.NormW;
                    AvatarNormH = layer.NormH;
                    if (!_liveLayerDragActive)
                        SyncPlaylistSessionAvatar();
                    break;
                case SceneLayerKind.Background:
                case SceneLayerKind.Decor:
                    if (layer.Media != null)
                    {
                        if (layer.IsBackground)
                        {
                            layer.NormX = 0;
                            layer.NormY = 0;
                            layer.NormW = 1;
                            layer.NormH = 1;
                            layer.Media.Item.NormX = 0;
                            layer.Media.Item.NormY = 0;
                            layer.Media.Item.NormW = 1;
                            layer.Media.Item.NormH = 1;
                        }
                        else
                        {
                            layer.Media.Item.NormX = layer.NormX;
                            layer.Media.Item.NormY = layer.NormY;
                            layer.Media.Item.NormW = layer.NormW;
                            layer.Media.Item.NormH = layer.NormH;
                            OverlayNormX = layer.NormX;
                            OverlayNormY = layer.NormY;
                            OverlayNormW = layer.NormW;
                            OverlayNormH = layer.NormH;
                        }
                    }
                    break;
                case SceneLayerKind.Text:
                    // The active text is kept in the DecorText properties. Any other text writes
                    // straight into its document, and nothing happens if no document matches the
                    // key.
                    if (string.Equals(layer.Key, ActiveTextKey, StringComparison.OrdinalIgnoreCase))
                    {
                        DecorTextNormX = layer.NormX;
                        DecorTextNormY = layer.NormY;
                        DecorTextNormW = layer.NormW;
                        DecorTextNormH = layer.NormH;
                    }
                    else
                    {
                        var doc = TextByKey(layer.Key);
                        if (doc != null)
                        {
                            doc.X = layer.NormX;
                            doc.Y = layer.NormY;
                            doc.W = layer.NormW;
                            doc.H = layer.NormH;
                        }
                    }
                    break;
                case SceneLayerKind.Frame:
                    DecorFrameNormX = layer.NormX;
                    DecorFrameNormY = layer.NormY;
                    DecorFrameNormW = layer.NormW;
                    DecorFrameNormH = layer.NormH;
                    break;
            }
        }

        /// <summary>
        /// Each call overwrites the pending layer, so only the newest geometry is sent. If a push
        /// is in flight or the last one was too recent, a single delayed wake is scheduled, guarded
        /// by CompareExchange. Otherwise a loop drains the pending layers. For example, a live push
        /// at 0 ms and a call at 50 ms gives 50 &lt; 200, so a wake re-enters at about 220 ms.
        /// </summary>
        private async Task PushLayerTransformThrottledAsync(SceneLayerVm layer, bool enforceAspect = true)
        {
            _pendingLayerTransform = layer;
            _pendingLayerTransformEnforceAspect = enforceAspect;
            // Commit-style pushes use a 100 ms spacing. Live pushes use 200 ms.
            var minMs = enforceAspect ? 100 : 200;
            var sinceMs = (DateTime.UtcNow - _lastLayerTransformPushUtc).TotalMilliseconds;
            if (_layerTransformPushInFlight || sinceMs < minMs)
            {
                if (Interlocked.CompareExchange(ref _layerTransformWakeScheduled, 1, 0) != 0)
                    return;
                // The generation is captured here so that CancelPendingLayerTransformPushes, which
                // increments it, can invalidate this wake.
                var gen = Interlocked.Increment(ref _layerTransformThrottleWakeGen);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(minMs + 20).ConfigureAwait(false);
                        // The flag is cleared before re-entry so the re-entered call can schedule
                        // its own wake. The finally block clears it again on the early-return and
                        // exception paths.
                        Interlocked.Exchange(ref _layerTransformWakeScheduled, 0);
                        if (gen != Volatile.Read(ref _layerTransformThrottleWakeGen))
                            return;
                        var pending = _pendingLayerTransform;
                        // While a push is in flight, the wake gives up. That push's drain loop
                        // sees the pending layer and sends it.
                        if (pending == null || _layerTransformPushInFlight)
                            return;
                        await PushLayerTransformThrottledAsync(
                            pending,
                            _pendingLayerTransformEnforceAspect).ConfigureAwait(false);
                    }
                    catch
                    {
                        // opportunistic live update
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _layerTransformWakeScheduled, 0);
                    }
                });
                return;
            }

            // The pending field is cleared before each await. Calls arriving during a push set it
            // again, and the loop then waits the interval and sends the newest value.
            _layerTransformPushInFlight = true;
            try
            {
                while (_pendingLayerTransform != null)
                {
                    var pendingLayer = _pendingLayerTransform;
                    var enforce = _pendingLayerTransformEnforceAspect;
                    _pendingLayerTransform = null;
                    await PushLayerTransformAsync(pendingLayer, enforceAspect: enforce).ConfigureAwait(false);
                    _lastLayerTransformPushUtc = DateTime.UtcNow;
                    if (_pendingLayerTransform != null)
                        await Task.Delay(enforce ? 100 : 200).ConfigureAwait(false);
                    else
                        break;
                }
            }
            finally
            {
                _layerTransformPushInFlight = false;
            }
        }

        /// <summary>
        /// Camera layers, a disconnected host and a playlist swap in progress all skip the push.
        /// enforceAspect also serves as the ConfigureAwait flag, so commit pushes resume on the
        /// captured context and live pushes do not. Errors are recorded only for commit pushes.
        /// </summary>
        private async Task PushLayerTransformAsync(SceneLayerVm layer, bool enforceAspect = true)
        {
            if (layer.IsCamera)
                return;
            if (!_broadcast.IsConnected)
                return;
            if (_playlist.IsSwapInProgress)
                return;

            // Without a loaded avatar, the scene is ensured first for every kind except
            // Background. An avatar push stops if there is still no avatar afterwards.
            if (!HasAvatarLoaded && layer.Kind != SceneLayerKind.Background)
            {
                await EnsureSceneForDecorAsync()
                    .ConfigureAwait(enforceAspect);
                if (!HasAvatarLoaded && layer.IsAvatar)
                    return;
            }

            // Durante o drag, um SourceId já atribuído não exige o host resolver toda vez.
            if (string.IsNullOrWhiteSpace(layer.SourceId) ||
                enforceAspect ||
                (layer.Media is { IsBackground: false } &&
                 layer.SourceId.StartsWith("decor_bg_", StringComparison.OrdinalIgnoreCase)))
            {
                // The source id is resolved when it is empty, on every commit push, and when a
                // demoted layer still points at a "decor_bg_" fill.
                await ResolveLiveSourceIdAsync(layer).ConfigureAwait(enforceAspect);
            }

            // A background gets only the "cover" layout and no position transform.
            if (layer.IsBackground)
            {
                try
                {
                    await ModeABroadcastOrchestrator
                        .EnsureLayoutAsync(_broadcast, layer.SourceId, "cover")
                        .ConfigureAwait(enforceAspect);
                }
                catch (Exception ex)
                {
                    if (enforceAspect)
                        LastError = ex.Message;
                }
                return;
            }

            // HashSet.Add returns false for an id already in the set, so a "decor_bg_" source used
            // as a decor gets "contain" once until the next commit or cleanup clears the set.
            if (!string.IsNullOrWhiteSpace(layer.SourceId) &&
                layer.SourceId.StartsWith("decor_bg_", StringComparison.OrdinalIgnoreCase) &&
                _containLayoutApplied.Add(layer.SourceId))
            {
                try
                {
                    await ModeABroadcastOrchestrator
                        .EnsureLayoutAsync(_broadcast, layer.SourceId, "contain")
                        .ConfigureAwait(enforceAspect);
                }
                catch { /* re-layout no add cobre */ }
            }

            // Drag: sem probe de aspecto em cada frame do mouse.
            if (enforceAspect && layer.Media != null && !layer.IsBackground)
            {
                MediaAspectProbe.ApplyToItem(layer.Media.Item);
                if (DecorLayoutMath.EnforceMediaAspect(layer.Media.Item, true,
                        CurrentCanvasAspect))
                {
                    layer.NormW = layer.Media.Item.NormW;
                    layer.NormH = layer.Media.Item.NormH;
                    SyncPersistFieldsFromLayer(layer);
                    // Aspecto enforced no release muda geometria real (resize).
                    if (enforceAspect)
                        RequestPreviewLayerChromeRefresh?.Invoke();
                }
            }
            else if (enforceAspect && layer.IsAvatar && AvatarNormW > 0.01)
            {
                var path = !string.IsNullOrWhiteSpace(AvatarPath)
                    ? AvatarPath
                    : PlaylistItems.FirstOrDefault();
                double aspect = 0;
                if (!string.IsNullOrWhiteSpace(path) &&
                    MediaAspectProbe.TryProbe(path, out var assetProbe) &&
                    assetProbe.AspectRatio > 0.01)
                {
                    aspect = assetProbe.AspectRatio;
                }
                else if (layer.NormH > 0.01)
                {
                    // With no probe result, the aspect comes from the current box. For example,
                    // NormW 0.4 and NormH 0.4 give 0.4 / 0.4 × 0.5625 = 0.5625. A temporary item
                    // then carries that aspect through EnforceMediaAspect.
                    aspect = layer.NormW / layer.NormH * 0.5625;
                }

                if (aspect > 0.01)
                {
                    var probe = new MediaLibraryItem
                    {
                        AspectRatio = aspect,
                        NormW = layer.NormW,
                        NormH = layer.NormH,
                    };
                    if (DecorLayoutMath.EnforceMediaAspect(probe, true, CurrentCanvasAspect))
                    {
                        layer.NormW = probe.NormW;
                        layer.NormH = probe.NormH;
                        AvatarNormW = layer.NormW;
                        AvatarNormH = layer.NormH;
                    }
                }
            }

            try
            {
                // The canvas size is cached for up to 5 seconds, with each dimension at least 1.
                // With 1920×1080, NormX 0.25 gives 480 px and NormW 0.42 gives 806.4 px. Width is
                // clamped to 0.05–8.0 and height to 0.04–8.0 of the canvas, and text always sends
                // a size of 0.
                int cw, ch;
                if (_cachedCanvasW > 0 && _cachedCanvasH > 0 &&
                    (DateTime.UtcNow - _cachedCanvasUtc).TotalSeconds < 5)
                {
                    cw = _cachedCanvasW; ch = _cachedCanvasH;
                }
                else
                {
                    var status = await _broadcast.GetStatusAsync().ConfigureAwait(enforceAspect);
                    cw = Math.Max(1, status.Width);
                    ch = Math.Max(1, status.Height);
                    _cachedCanvasW = cw; _cachedCanvasH = ch; _cachedCanvasUtc = DateTime.UtcNow;
                }

                var pxX = layer.NormX * cw;
                var pxY = layer.NormY * ch;
                var pxW = layer.IsText
                    ? 0
                    : Math.Clamp(layer.NormW, 0.05, 8.0) * cw;
                var pxH = layer.IsText
                    ? 0
                    : Math.Clamp(layer.NormH, 0.04, 8.0) * ch;
                await ApplyLayerTransformHostAsync(layer, pxX, pxY, pxW, pxH, enforceAspect)
                    .ConfigureAwait(enforceAspect);
            }
            catch (Exception ex)
            {
                // Failed live pushes are silent. A failed commit push retries once when more than
                // 2 seconds have passed since _lastEnsureApplyUtc: it re-ensures the source or the
                // scene, reads a fresh status bypassing the cache, and applies again. Otherwise
                // the original error is recorded.
                if (!enforceAspect)
                    return;
                if ((DateTime.UtcNow - _lastEnsureApplyUtc).TotalSeconds > 2)
                {
                    try
                    {
                        if (layer.Media != null)
                            await EnsureDecorSourceOnHostAsync(layer).ConfigureAwait(true);
                        else
                            await EnsureSceneForDecorAsync()
                                .ConfigureAwait(true);
                        var status = await _broadcast.GetStatusAsync().ConfigureAwait(true);
                        var cw = Math.Max(1, status.Width);
                        var ch = Math.Max(1, status.Height);
                        await ApplyLayerTransformHostAsync(
                            layer,
                            layer.NormX * cw, layer.NormY * ch,
                            layer.IsText
                                ? 0
                                : Math.Clamp(layer.NormW, 0.05, 8.0) * cw,
                            layer.IsText
                                ? 0
                                : Math.Clamp(layer.NormH, 0.04, 8.0) * ch,
                            enforceAspect: true).ConfigureAwait(true);
                    }
                    catch (Exception ex2) { LastError = ex2.Message; }
                }
                else
                    LastError = ex.Message;
            }
        }

        /// <summary>
        /// A layer without media only gets a default id when it is blank: "decor_frame" for the
        /// frame, the text document's id for text, and otherwise the layer key. A media layer tries
        /// its current id and then the canonical id, without duplicates and ignoring case. The
        /// first one that likely exists on the host wins.
        /// </summary>
        private async Task ResolveLiveSourceIdAsync(SceneLayerVm layer)
        {
            if (layer.Media == null)
            {
                if (string.IsNullOrWhiteSpace(layer.SourceId))
                    layer.SourceId = layer.IsFrame
                        ? "decor_frame"
                        : layer.IsText
                            ? TextLayerDocument.SourceIdFor(TextIdFromKey(layer.Key))
                            : layer.Key;
                return;
            }

            var resolved = ResolveDecorSourceId(layer.Media);
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(layer.SourceId))
                candidates.Add(layer.SourceId);
            if (!string.IsNullOrWhiteSpace(resolved) &&
                !candidates.Contains(resolved, StringComparer.OrdinalIgnoreCase))
                candidates.Add(resolved);

            // Tenta o fill primeiro.
            if (!string.IsNullOrWhiteSpace(layer.SourceId) &&
                layer.SourceId.StartsWith("decor_bg_", StringComparison.OrdinalIgnoreCase) &&
                !candidates.Contains(layer.SourceId, StringComparer.OrdinalIgnoreCase))
                candidates.Insert(0, layer.SourceId);

            foreach (var sid in candidates)
            {
                if (await SourceLikelyExistsAsync(sid))
                {
                    layer.SourceId = sid;
                    return;
                }
            }

            // Não achamos fonte viva nos candidatos: adiciona a canônica e deixa o
            // SourceId apontando pra ela.
            if (!string.IsNullOrWhiteSpace(resolved))
                layer.SourceId = resolved;
            // When no candidate exists on the host, the canonical id is used and the source is
            // added. The add may replace SourceId again.
            await EnsureDecorSourceOnHostAsync(layer).ConfigureAwait(true);
        }

        /// <summary>
        /// Garante que o SourceId exista de fato no host.
        /// </summary>
        private async Task EnsureDecorSourceOnHostAsync(SceneLayerVm layer)
        {
            if (layer.Media == null)
                return;
            var before = ResolveDecorSourceId(layer.Media);
            await AddDecorLayerLiveAsync(layer.Media).ConfigureAwait(true);
            var fresh = ResolveDecorSourceId(layer.Media) ?? before;
            if (!string.IsNullOrWhiteSpace(fresh))
                layer.SourceId = fresh;
        }
    }
}
