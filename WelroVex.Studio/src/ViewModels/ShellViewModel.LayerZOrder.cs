/*
 * Keeps the scene layer list's stacking order, visibility, lock state and removal in step with a
 * connected broadcast host. SceneLayers index 0 is the front layer. Each reorder edits that
 * collection, saves the layout, then replays the order onto the host by raising every source to
 * "top" from back to front. Visibility toggles update the backing model first, then push the state
 * to the host or run an exit path. Layer positioning and default sizing for new media items also
 * live here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Diagnostics;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Infrastructure.Broadcast;
using WelroVex.Studio.Infrastructure.Library;
using WelroVex.Studio.Media;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    private const double AvatarVideoAspectTolerance = 0.04;

    /// <summary>
    /// True only while ToggleLayerVisibleState runs ApplyVisibilityFromLayer for a layer being
    /// hidden that HidesViaExit accepts; a finally block resets it, so an exception cannot leave it
    /// set.
    /// </summary>
    private bool _deferTextHideToExit;
    /// <summary>
    /// Canvas size in pixels, used to turn normalized text offsets into pixel offsets; a zero in
    /// either dimension skips that adjustment.
    /// </summary>
    private int _cachedCanvasW;
    private int _cachedCanvasH;
    /// <summary>
    /// Coalescing flags for ApplyZOrderCoalescedAsync: _zOrderApplying marks a pass in progress,
    /// _zOrderDirty records that another request arrived during it.
    /// </summary>
    private bool _zOrderApplying;
    private bool _zOrderDirty;

    /// <summary>
    /// Text layers get position only, with width and height sent as zero. Other layers go through
    /// SetTurnedTransformAsync, or through the orchestrator when aspect is enforced, and are
    /// retried once after recreating a missing media source.
    /// </summary>
    private async Task ApplyLayerTransformHostAsync(SceneLayerVm layer, double x, double y, double w, double h, bool enforceAspect)
    {
        if (layer.IsText)
        {
            var text = TextByKey(layer.Key);
            if (text != null && text.IsBoxFit && text.DrawX is double drawX && text.DrawY is double drawY
                && _cachedCanvasW > 0 && _cachedCanvasH > 0)
            {
                // For box-fit text the host position is shifted by the gap between drawn and
                // stored normalized position, e.g. DrawX 0.30, X 0.25, canvas width 1920 gives x
                // += 96.
                x += (drawX - text.X) * _cachedCanvasW;
                y += (drawY - text.Y) * _cachedCanvasH;
            }

            await SetTurnedTransformAsync(new SetTransformRequest(layer.SourceId, x, y, 0d, 0d, 0d, null, null), CancellationToken.None).ConfigureAwait(true);
            return;
        }

        if (!enforceAspect)
        {
            try
            {
                await SetTurnedTransformAsync(new SetTransformRequest(layer.SourceId, x, y, w, h, 0d, null, null), CancellationToken.None).ConfigureAwait(true);
                return;
            }
            catch (Exception ex) when (ModeABroadcastOrchestrator.IsMissingSourceError(ex))
            {
                // This retry runs even for a layer without media, where nothing was recreated; a
                // second failure propagates to the caller.
                if (layer.Media != null)
                {
                    await EnsureDecorSourceOnHostAsync(layer).ConfigureAwait(true);
                }
                await SetTurnedTransformAsync(new SetTransformRequest(layer.SourceId, x, y, w, h, 0d, null, null), CancellationToken.None).ConfigureAwait(true);
                return;
            }
        }

        try
        {
            await ModeABroadcastOrchestrator.EnsureTransformAsync(_broadcast, layer.SourceId, x, y, w, h, CancellationToken.None, TurnOfSource(layer.SourceId)).ConfigureAwait(true);
        }
        catch (Exception ex) when (ModeABroadcastOrchestrator.IsMissingSourceError(ex) && layer.Media != null)
        {
            // The filter admits only media layers, so a missing-source error on any other layer
            // propagates uncaught.
            await EnsureDecorSourceOnHostAsync(layer).ConfigureAwait(true);
            await ModeABroadcastOrchestrator.EnsureTransformAsync(_broadcast, layer.SourceId, x, y, w, h, CancellationToken.None, TurnOfSource(layer.SourceId)).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task MoveLayerUpAsync()
    {
        if (SelectedSceneLayer == null)
            return;
        int index = SceneLayers.IndexOf(SelectedSceneLayer);
        // Index 0 is the front, so "up" means toward index 0; -1 (not found) and 0 (already front)
        // are both no-ops.
        if (index <= 0)
            return;
        SceneLayers.Move(index, index - 1);
        PersistSceneLayout();
        await ApplyZOrderLiveAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task MoveLayerDownAsync()
    {
        if (SelectedSceneLayer == null)
            return;
        int index = SceneLayers.IndexOf(SelectedSceneLayer);
        // Rejects not-found and the last index, which is already the back.
        if (index < 0 || index >= SceneLayers.Count - 1)
            return;
        SceneLayers.Move(index, index + 1);
        PersistSceneLayout();
        await ApplyZOrderLiveAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Unlike MoveLayerUp/Down, locked layers are ignored here. An unknown action maps to from and
    /// returns early. Example with 5 layers and from 2: "back" gives 4, "up" gives 1.
    /// </summary>
    public async Task ReorderSelectedLayerAsync(string action)
    {
        var layer = SelectedSceneLayer;
        if (layer == null || layer.Locked)
            return;
        int from = SceneLayers.IndexOf(layer);
        if (from < 0)
            return;

        int to = action switch
        {
            "front" => 0,
            "back" => SceneLayers.Count - 1,
            "up" => Math.Max(0, from - 1),
            "down" => Math.Min(SceneLayers.Count - 1, from + 1),
            _ => from,
        };
        if (to == from)
            return;

        SceneLayers.Move(from, to);
        PersistSceneLayout();
        await ApplyZOrderLiveAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private Task SendLayerToBackAsync() => ReorderSelectedLayerAsync("back");

    private async Task ApplyZOrderCoalescedAsync()
    {
        // A call that arrives mid-pass only sets the dirty flag. The running loop then does one
        // more full pass, so several overlapping requests collapse into a single extra pass
        // instead of running concurrently.
        if (_zOrderApplying)
        {
            _zOrderDirty = true;
            return;
        }

        _zOrderApplying = true;
        try
        {
            do
            {
                _zOrderDirty = false;
                await ApplyZOrderLiveAsync().ConfigureAwait(true);
            }
            while (_zOrderDirty);
        }
        finally
        {
            _zOrderApplying = false;
        }
    }

    /// <summary>
    /// Gives target the given side and resets every other layer to 0, writing DropSide only when
    /// the value differs.
    /// </summary>
    public void SetSceneLayerDropHint(SceneLayerVm target, int side)
    {
        foreach (var layer in SceneLayers)
        {
            if (layer == target)
            {
                if (layer.DropSide != side)
                    layer.DropSide = side;
            }
            else if (layer.DropSide != 0)
            {
                layer.DropSide = 0;
            }
        }
    }

    public void ClearSceneLayerDropHints()
    {
        foreach (var layer in SceneLayers)
        {
            if (layer.DropSide != 0)
                layer.DropSide = 0;
        }
    }

    public async Task ReorderSceneLayerAsync(SceneLayerVm dragged, SceneLayerVm target, bool insertBefore = true)
    {
        if (dragged == null || target == null)
            return;
        if (dragged == target)
            return;

        int from = SceneLayers.IndexOf(dragged);
        int targetIndex = SceneLayers.IndexOf(target);
        if (from < 0 || targetIndex < 0)
            return;

        // Removing first shifts every later index down by one, hence the decrement when the
        // dragged item sat before the target. Example [A,B,C,D], drag A onto C: after removal
        // [B,C,D], targetIndex 1, insert before gives [B,A,C,D], insert after gives [B,C,A,D].
        SceneLayers.RemoveAt(from);
        if (from < targetIndex)
            targetIndex--;

        int insertAt = insertBefore ? targetIndex : targetIndex + 1;
        // Clamp keeps insertAt within 0..Count, so inserting after the last layer appends.
        insertAt = Math.Clamp(insertAt, 0, SceneLayers.Count);
        SceneLayers.Insert(insertAt, dragged);
        PersistSceneLayout();
        await ApplyZOrderLiveAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Backgrounds keep their norms and effects use their own rule. Other items get a box from
    /// their original size, or a centered contain fit, scaled so neither side exceeds two thirds of
    /// the canvas, then centered.
    /// </summary>
    private void ApplyNewLayerOriginalNorms(MediaLibraryItem item)
    {
        if (item.IsBackground)
            return;
        if (item.IsEffect)
        {
            ApplyEffectLayerNorms(item);
            return;
        }

        MediaAspectProbe.ApplyToItem(item);

        const double maxSpan = 2.0 / 3.0;
        double x, y, w, h;
        if (!TryComputeOriginalBox(item.LocalPath, out x, out y, out w, out h))
        {
            // An aspect at or below 0.01 counts as unknown; videos then assume the canvas aspect,
            // everything else is treated as square.
            double aspect = item.AspectRatio > 0.01
                ? item.AspectRatio
                : item.FileKind == MediaFileKind.Video ? CurrentCanvasAspect : 1d;
            MediaAspectProbe.FitCenterContain(out x, out y, out w, out h, aspect, CurrentCanvasAspect);
        }

        double scale = 1d;
        if (w > maxSpan)
            scale = Math.Min(scale, maxSpan / w);
        if (h > maxSpan)
            scale = Math.Min(scale, maxSpan / h);
        // One shared factor keeps the ratio. Example w 0.9, h 0.5: scale 0.741 gives w 0.667, h
        // 0.370, then NormX 0.167 and NormY 0.315.
        if (scale < 0.999)
        {
            // The 0.04 floor can raise a very thin side and so alter the ratio slightly.
            w = Math.Clamp(w * scale, 0.04, maxSpan);
            h = Math.Clamp(h * scale, 0.04, maxSpan);
        }

        item.NormW = w;
        item.NormH = h;
        item.NormX = (1d - w) * 0.5;
        item.NormY = (1d - h) * 0.5;
        item.FitMode = "original";
        item.FitScalePercent = 100;
    }

    /// <summary>
    /// Key match ignores case. The layout is saved even when the layer is already at the front. The
    /// host push is fire-and-forget, so its errors are not observed here.
    /// </summary>
    private void BringLayerToFront(string key, bool pushHostOrder = true)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;
        var layer = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase));
        if (layer == null)
            return;
        int index = SceneLayers.IndexOf(layer);
        if (index < 0)
            return;
        if (index > 0)
            SceneLayers.Move(index, 0);
        PersistSceneLayout();
        if (pushHostOrder && _broadcast.IsConnected)
            _ = ApplyZOrderLiveAsync();
    }

    /// <summary>
    /// Same move without the fire-and-forget push, so the caller can await the host reorder.
    /// </summary>
    private async Task BringLayerToFrontAsync(string key)
    {
        BringLayerToFront(key, false);
        if (_broadcast.IsConnected)
            await ApplyZOrderLiveAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private Task ToggleLayerVisibleAsync()
    {
        if (SelectedSceneLayer != null)
            ToggleLayerVisibleState(SelectedSceneLayer);
        return Task.CompletedTask;
    }

    public void ToggleLayerVisibleState(SceneLayerVm layer)
    {
        // && binds tighter than ||: a visible avatar cannot be hidden (a hidden one can be shown),
        // and camera layers never toggle here.
        if (layer.IsAvatar && layer.Visible || layer.IsCamera)
            return;

        bool wasHidden = !layer.Visible;
        layer.Visible = !layer.Visible;
        _deferTextHideToExit = !layer.Visible && HidesViaExit(layer);
        try
        {
            ApplyVisibilityFromLayer(layer);
        }
        finally
        {
            _deferTextHideToExit = false;
        }

        PersistLibraryCatalog();
        PersistSceneLayout();

        // Going from hidden to shown pushes visibility and starts any enter animation; hiding goes
        // through the exit-aware path.
        if (wasHidden && layer.Visible)
        {
            _ = PushLayerVisibilityAsync(layer);
            TriggerEnterIfAnimated(layer);
        }
        else if (!layer.Visible)
        {
            _ = HideLayerWithOptionalExitAsync(layer);
        }
        else
        {
            _ = PushLayerVisibilityAsync(layer);
        }

        // Setting false first means a recompute yielding true is a change from false rather than a
        // repeated value.
        ShowDecorLayerEditor = false;
        ShowDecorLayerEditor = SceneLayers.Count > 0 && IsPreviewLive && !IsPreviewLoading;
    }

    [RelayCommand]
    private void ToggleLayerLocked()
    {
        if (SelectedSceneLayer == null)
            return;
        ToggleLayerLockedState(SelectedSceneLayer);
    }

    public void ToggleLayerLockedState(SceneLayerVm layer)
    {
        layer.Locked = !layer.Locked;
        // Locking the selected layer drops the selection, so a locked layer is not left selected.
        if (layer.Locked && SelectedSceneLayer == layer)
            ClearSceneLayerSelection();
        PersistSceneLayout();
        ShowDecorLayerEditor = false;
        ShowDecorLayerEditor = SceneLayers.Count > 0 && IsPreviewLive && !IsPreviewLoading;
    }

    private bool CanRemoveSelectedLayer() => SelectedSceneLayer != null;

    [RelayCommand(CanExecute = nameof(CanRemoveSelectedLayer))]
    private async Task RemoveSelectedLayerAsync()
    {
        if (SelectedSceneLayer == null)
            return;
        await RemoveSceneLayerAsync(SelectedSceneLayer).ConfigureAwait(true);
    }

    public async Task RemoveSceneLayerAsync(SceneLayerVm layer)
    {
        // Avatar and camera layers return here, so neither is ever removed by this method.
        if (layer == null || layer.IsAvatar || layer.IsCamera)
            return;

        // The host source id is resolved from media before the model entries are detached below.
        string sourceId = layer.SourceId;
        if (layer.Media != null)
            sourceId = ResolveDecorSourceId(layer.Media) ?? sourceId;

        if (SelectedSceneLayer == layer)
            ClearSceneLayerSelection();

        switch (layer.Kind)
        {
            case SceneLayerKind.Avatar:
                var avatarCard = SelectedAvatar?.Item is { IsLibraryOnly: false }
                    ? SelectedAvatar
                    : AvatarLibrary.FirstOrDefault(c => !c.IsAddSlot && !c.Item.IsLibraryOnly);
                if (avatarCard != null)
                    DetachCardFromSession(avatarCard);
                break;
            case SceneLayerKind.Background:
            case SceneLayerKind.Decor:
                LayerAnims.RemoveAll(a => string.Equals(a.Key, layer.Key, StringComparison.OrdinalIgnoreCase));
                if (layer.Media != null)
                    DetachCardFromSession(layer.Media);
                break;
            case SceneLayerKind.Text:
                RemoveTextItem(layer.Key);
                break;
            case SceneLayerKind.Frame:
                DecorFrameEnabled = false;
                RebuildSceneLayers();
                break;
        }

        if (SelectedSceneLayer != null)
            ClearSceneLayerSelection();

        var rule = RuleFor(layer.Key);
        if (rule != null)
        {
            // The removed layer always leaves its group; if it was decor, every other member of
            // that group is released too, then empty groups are pruned.
            string leftGroup = rule.GroupId;
            if (leftGroup != null)
            {
                rule.GroupId = null;
                if (layer.IsDecor)
                {
                    foreach (var member in LayerRules.Where(r => r.GroupId == leftGroup))
                        member.GroupId = null;
                }
                PruneEmptyGroups();
                DecorateLayersWithRules();
            }
        }

        // Any source except the one named "avatar" is removed from the host; if removal fails it
        // is hidden instead, and a failure of that is ignored as well.
        if (_broadcast.IsConnected && !string.IsNullOrWhiteSpace(sourceId)
            && !string.Equals(sourceId, "avatar", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                await _broadcast.RemoveSourceAsync(sourceId, CancellationToken.None).ConfigureAwait(true);
            }
            catch
            {
                try
                {
                    await _broadcast.SetVisibleAsync(sourceId, false, CancellationToken.None).ConfigureAwait(true);
                }
                catch
                {
                }
            }
        }

        PersistSceneLayout();
    }

    private void ApplyVisibilityFromLayer(SceneLayerVm layer)
    {
        switch (layer.Kind)
        {
            case SceneLayerKind.Avatar:
                AvatarLayerVisible = layer.Visible;
                return;
            case SceneLayerKind.Background:
            case SceneLayerKind.Decor:
                if (layer.Media != null)
                    layer.Media.Visible = layer.Visible;
                return;
            case SceneLayerKind.Text:
                // The active text item is driven by ShowDecorText rather than by its own Visible
                // flag.
                if (string.Equals(layer.Key, ActiveTextKey, StringComparison.OrdinalIgnoreCase))
                {
                    ShowDecorText = layer.Visible;
                    return;
                }
                var text = TextByKey(layer.Key);
                if (text != null)
                    text.Visible = layer.Visible;
                return;
            case SceneLayerKind.Frame:
                ShowDecorFrame = layer.Visible;
                return;
            default:
                return;
        }
    }

    private async Task PushLayerVisibilityAsync(SceneLayerVm layer)
    {
        if (!_broadcast.IsConnected)
            return;
        try
        {
            if (layer.Media != null)
                layer.SourceId = ResolveDecorSourceId(layer.Media) ?? layer.SourceId;
            // Parsed as Visible && ((!IsText && !IsDecor) || !IsRuleHidden), so only text and
            // decor layers also honor a rule-hidden state.
            bool visible = layer.Visible && (!layer.IsText && !layer.IsDecor || !IsRuleHidden(layer.Key));
            await _broadcast.SetVisibleAsync(layer.SourceId, visible, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Failures are shown through LastError instead of being thrown to the fire-and-forget
            // callers.
            LastError = ex.Message;
        }
    }

    private async Task ApplyZOrderLiveAsync()
    {
        // Requires both a connection and a loaded avatar; otherwise the host order is left
        // untouched.
        if (!_broadcast.IsConnected || !HasAvatarLoaded)
            return;

        bool unsupported = false;
        var order = new List<string>();
        // Walks back to front and raises each source to top in turn, so the front layer ends on
        // top. Example [A,B,C] sends C, B, A, and A finishes highest. Layers without a source id
        // are skipped.
        foreach (var layer in SceneLayers.Reverse().ToList())
        {
            if (layer.Media != null)
                layer.SourceId = ResolveDecorSourceId(layer.Media) ?? layer.SourceId;
            if (!string.IsNullOrWhiteSpace(layer.SourceId))
                order.Add(layer.SourceId);
        }

        foreach (var sourceId in order)
        {
            try
            {
                // Other per-source errors are swallowed so one bad source does not stop the rest.
                // After ConfigureAwait(false) the code may no longer run on the UI thread, which
                // is why the fallback below goes through the application dispatcher.
                await _broadcast.SetOrderAsync(new SetOrderRequest(sourceId, "top"), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex.Message.Contains("unknown_method", StringComparison.OrdinalIgnoreCase))
            {
                // An unknown_method reply means the host lacks ordering, so the loop stops and the
                // whole ModeA setup is reapplied instead.
                unsupported = true;
                break;
            }
            catch
            {
            }
        }

        if (unsupported)
        {
            try
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => ApplyModeAAsync()).Task.Unwrap().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
        }
    }
}
