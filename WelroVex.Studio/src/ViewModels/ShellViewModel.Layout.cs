/*
 * Fits the selected scene layer (avatar, decor media, background or frame) into the canvas as a
 * normalized box, and drives the text and frame overlay lists, colour presets, text alignment
 * toggles and pixel size fields bound to the editor. ApplySelectedLayerFit picks a path by layer
 * kind and mode. Frames go to ApplyFrameFitMode, and a background set to cover is filled in place.
 * Every other case computes a box and hands it to ApplyNormsToSelectedLayer, which writes it into
 * the layer, its library item and the mirrored avatar or overlay properties, then persists and
 * refreshes. _fitBackgroundCleared carries state from the first method to the second, and
 * _suppressFitScaleSync is raised only while the fit scale property is written from here.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;
using WelroVex.Studio.Controls;
using WelroVex.Studio.Domain;
using System.Windows.Threading;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Set when a non-cover fit strips the background flags from a layer. ApplyNormsToSelectedLayer
    /// reads it and resets it, so it still sees that the layer used to be a background even though
    /// the flags are already false.
    /// </summary>
    private bool _fitBackgroundCleared;
    /// <summary>
    /// Mode is matched case-insensitively against "cover" and "original"; any other mode goes to
    /// ComputeFitBox. A preset button always uses 100 %, whatever scalePercent says.
    /// </summary>
    private void ApplySelectedLayerFit(string mode, int scalePercent = 100, bool fromPresetButton = true)
    {
        var layer = SelectedSceneLayer;
        if (layer is null)
            return;

        if (!layer.IsAvatar && !layer.IsDecor && !layer.IsBackground && !layer.IsFrame)
            return;

        // For example, a preset press gives 100, a slider value of 250 gives 200, and 5 gives 10.
        var scale = Math.Clamp(fromPresetButton ? 100 : scalePercent, 10, 200);
        _suppressFitScaleSync = true;
        try
        {
            // When the value is unchanged, the notification is still raised so a bound slider
            // snaps back to the stored scale.
            if (LayerFitScalePercent != scale)
                LayerFitScalePercent = scale;
            else
                OnPropertyChanged(nameof(LayerFitScalePercent));
        }
        finally
        {
            _suppressFitScaleSync = false;
        }

        // The avatar already has this mode and scale, so only the toggles are resynced. A width of
        // 0.01 or less counts as a collapsed box and is recomputed instead.
        if (layer.IsAvatar
            && string.Equals(_sceneLayout.AvatarFitMode, mode, StringComparison.OrdinalIgnoreCase)
            && _sceneLayout.AvatarFitScalePercent == scale
            && AvatarNormW > 0.01)
        {
            SyncLayerFitUiFromSelection();
            return;
        }

        // Same shortcut for media layers. Backgrounds are excluded because changing their mode
        // also has to flip their background flags below.
        if (layer.Media is not null
            && !layer.IsBackground
            && string.Equals(layer.Media.Item.FitMode, mode, StringComparison.OrdinalIgnoreCase)
            && layer.Media.Item.FitScalePercent == scale
            && layer.NormW > 0.01)
        {
            SyncLayerFitUiFromSelection();
            return;
        }

        // Frames keep their box in the DecorFrame properties rather than in a media item, so they
        // take their own path.
        if (layer.IsFrame)
        {
            ApplyFrameFitMode(mode, scale);
            return;
        }

        if (layer.IsBackground && layer.Media is not null)
        {
            // Cover keeps the layer a background and pins both the item and the layer to the full
            // canvas (0,0,1,1). This path persists directly and never reaches
            // ApplyNormsToSelectedLayer, so no layer rebuild happens.
            if (string.Equals(mode, "cover", StringComparison.OrdinalIgnoreCase))
            {
                layer.Media.IsBackground = true;
                layer.Media.Item.IsBackground = true;
                layer.Media.Item.FitMode = "cover";
                layer.Media.Item.FitScalePercent = scale;
                layer.Media.Item.NormX = 0;
                layer.Media.Item.NormY = 0;
                layer.Media.Item.NormW = 1;
                layer.Media.Item.NormH = 1;
                layer.NormX = 0;
                layer.NormY = 0;
                layer.NormW = 1;
                layer.NormH = 1;
                SchedulePersistSceneLayout();
                RequestPreviewLayerChromeRefresh?.Invoke();
                PushLayerTransformThrottledAsync(layer);
                SyncLayerFitUiFromSelection();
                return;
            }

            // Any other mode demotes the background to ordinary media. Whether it was a background
            // is remembered first, because the flags are cleared on the next lines.
            _fitBackgroundCleared = layer.Media.IsBackground || layer.Media.Item.IsBackground;
            layer.Media.IsBackground = false;
            layer.Media.Item.IsBackground = false;
        }

        double x;
        double y;
        double w;
        double h;
        if (string.Equals(mode, "original", StringComparison.OrdinalIgnoreCase))
        {
            // An avatar takes its path from the selected avatar and falls back to AvatarPath;
            // other layers use their media file.
            var path = layer.IsAvatar
                ? (SelectedAvatar?.LocalPath ?? AvatarPath)
                : layer.Media?.LocalPath;
            if (!TryComputeOriginalBox(
                    path,
                    out x,
                    out y,
                    out w,
                    out h))
            {
                // If no original-size box can be computed, the media is centred and contained
                // using its aspect, or the canvas aspect when that is unknown.
                if (!TryResolveSelectedMediaAspect(layer, out var originalAr))
                    originalAr = CurrentCanvasAspect;
                MediaAspectProbe.FitCenterContain(
                    out x,
                    out y,
                    out w,
                    out h,
                    originalAr,
                    CurrentCanvasAspect);
            }

            // Scaling is done about the box centre. For example, x=0.2 and w=0.6 at 150 % gives
            // cx=0.5, w=0.9 and x=0.05. Each side is kept within 0.04 to 8.
            if (Math.Abs(scale - 100) > 0)
            {
                var factor = scale / 100.0;
                var cx = x + w / 2;
                var cy = y + h / 2;
                w = Math.Clamp(w * factor, 0.04, 8);
                h = Math.Clamp(h * factor, 0.04, 8);
                x = cx - w / 2;
                y = cy - h / 2;
            }

            ApplyNormsToSelectedLayer(layer, x, y, w, h, "original", scale);
            return;
        }

        if (!TryResolveSelectedMediaAspect(layer, out var aspect))
            aspect = CurrentCanvasAspect;

        // The percentage becomes a factor, for example 120 → 1.2.
        var s = scale / 100.0;
        ComputeFitBox(mode, aspect, s, out x, out y, out w, out h);

        ApplyNormsToSelectedLayer(layer, x, y, w, h, mode, scale);
    }

    /// <summary>
    /// Cover fills the canvas. Original keeps the current frame size, clamped to 0.1–1, or uses 0.5
    /// when a side is 0.01 or less, and centres it. Every other mode uses a centred 0.86 square.
    /// </summary>
    private void ApplyFrameFitMode(string mode, int presetScale)
    {
        double nx;
        double ny;
        double nw;
        double nh;
        if (string.Equals(mode, "cover", StringComparison.OrdinalIgnoreCase))
        {
            nx = 0;
            ny = 0;
            nw = 1;
            nh = 1;
        }
        else if (string.Equals(mode, "original", StringComparison.OrdinalIgnoreCase))
        {
            // For example, DecorFrameNormW 0.3 stays 0.3 with nx=0.35, while 0.005 becomes 0.5
            // with nx=0.25.
            nw = Math.Clamp(DecorFrameNormW > 0.01 ? DecorFrameNormW : 0.5, 0.1, 1);
            nh = Math.Clamp(DecorFrameNormH > 0.01 ? DecorFrameNormH : 0.5, 0.1, 1);
            nx = (1 - nw) / 2;
            ny = (1 - nh) / 2;
        }
        else
        {
            // 0.86 is the size that SyncLayerFitUiFromSelection recognises as contain, giving nx =
            // ny = 0.07.
            nw = 0.86;
            nh = 0.86;
            nx = (1 - nw) / 2;
            ny = (1 - nh) / 2;
        }

        DecorFrameNormX = nx;
        DecorFrameNormY = ny;
        DecorFrameNormW = nw;
        DecorFrameNormH = nh;
        // The box is mirrored into the layer only when the frame is the current selection.
        var selected = SelectedSceneLayer;
        if (selected is not null && selected.IsFrame)
        {
            selected.NormX = nx;
            selected.NormY = ny;
            selected.NormW = nw;
            selected.NormH = nh;
        }

        SchedulePersistSceneLayout();
        RequestPreviewLayerChromeRefresh?.Invoke();
        SyncLayerFitUiFromSelection();
        if (SelectedSceneLayer is not null)
            PushLayerTransformThrottledAsync(SelectedSceneLayer);
    }

    /// <summary>
    /// Returns false only for an avatar whose file is missing or unprobeable, or for a layer
    /// without media. In both cases aspect is left at the canvas aspect.
    /// </summary>
    private bool TryResolveSelectedMediaAspect(SceneLayerVm layer, out double aspect)
    {
        aspect = CurrentCanvasAspect;
        if (layer.IsAvatar)
        {
            var avatarPath = SelectedAvatar?.LocalPath ?? AvatarPath;
            if (!string.IsNullOrWhiteSpace(avatarPath)
                && File.Exists(avatarPath)
                && MediaAspectProbe.TryProbe(avatarPath, out var probe)
                && probe.AspectRatio > 0.01)
            {
                aspect = probe.AspectRatio;
                return true;
            }

            return false;
        }

        if (layer.Media is not { } media)
            return false;

        // ApplyToItem is expected to fill in the item's AspectRatio. When that is still 0.01 or
        // less, video falls back to 9:16 and anything else to square.
        MediaAspectProbe.ApplyToItem(media.Item);
        aspect = media.Item.AspectRatio > 0.01
            ? media.Item.AspectRatio
            : (media.IsVideo ? 9.0 / 16.0 : 1.0);
        // Every branch above leaves a value above 0.01, so this is true for any media layer.
        return aspect > 0.01;
    }

    private void ComputeFitBox(
        string mode,
        double mediaAspect,
        double scale,
        out double x,
        out double y,
        out double w,
        out double h)
    {
        // When TryComputeFitBox does not handle the mode, the box falls back to a centred cover
        // fit.
        if (!TryComputeFitBox(mode, mediaAspect, CurrentCanvasAspect, scale, out x, out y, out w, out h))
        {
            MediaAspectProbe.FitCenterCover(
                out x,
                out y,
                out w,
                out h,
                mediaAspect,
                CurrentCanvasAspect);
        }
    }

    /// <summary>
    /// Writes the box everywhere the selected layer's geometry is kept. A change in background
    /// status persists at once and rebuilds the layers; otherwise persistence is scheduled and only
    /// the preview chrome is refreshed.
    /// </summary>
    private void ApplyNormsToSelectedLayer(SceneLayerVm layer, double x, double y, double w, double h, string mode, int scalePercent)
    {
        layer.NormX = x;
        layer.NormY = y;
        layer.NormW = w;
        layer.NormH = h;
        var backgroundChanged = false;
        if (layer.IsAvatar)
        {
            AvatarNormX = x;
            AvatarNormY = y;
            AvatarNormW = w;
            AvatarNormH = h;
            _sceneLayout.AvatarFitMode = mode;
            _sceneLayout.AvatarFitScalePercent = scalePercent;
        }
        else if (layer.Media is not null)
        {
            // Includes the flag left by ApplySelectedLayerFit, because by now the layer's own
            // background flags have already been cleared.
            var wasBackground = _fitBackgroundCleared || layer.Media.IsBackground || layer.Media.Item.IsBackground;
            // Reset here so the flag cannot leak into the next fit.
            _fitBackgroundCleared = false;
            layer.Media.Item.NormX = x;
            layer.Media.Item.NormY = y;
            layer.Media.Item.NormW = w;
            layer.Media.Item.NormH = h;
            layer.Media.Item.FitMode = mode;
            layer.Media.Item.FitScalePercent = scalePercent;
            OverlayNormX = x;
            OverlayNormY = y;
            OverlayNormW = w;
            OverlayNormH = h;
            var isBackground = layer.Media.IsBackground || layer.Media.Item.IsBackground;
            // After a demotion isBackground is false, so this is true exactly when the layer had
            // been a background.
            backgroundChanged = wasBackground != isBackground;
            // The library item's background flag changed, so the catalog is saved. Otherwise the
            // product slot is synced from the layer.
            if (backgroundChanged)
                PersistLibraryCatalog();
            else
                SyncProductSlotFrom(layer, true);
        }

        if (backgroundChanged)
        {
            PersistSceneLayout();
            // Layers are rebuilt from the updated flags, which can change the selection.
            RebuildSceneLayers();
        }
        else
        {
            SchedulePersistSceneLayout();
            RequestPreviewLayerChromeRefresh?.Invoke();
        }

        SyncLayerFitUiFromSelection();
        // A selected layer gets a throttled transform push; with no selection a live scene refresh
        // is scheduled instead.
        if (SelectedSceneLayer is not null)
        {
            PushLayerTransformThrottledAsync(SelectedSceneLayer);
            return;
        }

        ScheduleLiveSceneRefresh(120);
    }

    [RelayCommand]
    private void CenterSelectedLayer()
    {
        // Delegates to FitFillSelectedLayer.
        FitFillSelectedLayer();
    }

    /// <summary>
    /// All three toggles are cleared first, so at most one ends up set. An empty or unknown mode
    /// leaves none set, and a stored scale outside 10–200 shows as 100.
    /// </summary>
    private void SyncLayerFitUiFromSelection()
    {
        var layer = SelectedSceneLayer;
        _suppressFitScaleSync = true;
        try
        {
            LayerFitModeIsFill = false;
            LayerFitModeIsContain = false;
            LayerFitModeIsOriginal = false;
            string? mode;
            int scale;
            if (layer?.IsAvatar == true)
            {
                var avatarScale = _sceneLayout.AvatarFitScalePercent;
                scale = Math.Clamp(
                    avatarScale >= 10 && avatarScale <= 200
                        ? _sceneLayout.AvatarFitScalePercent
                        : 100,
                    10,
                    200);
                mode = _sceneLayout.AvatarFitMode ?? "";
            }
            else if (layer?.Media is { } media)
            {
                var presetScale = media.Item.FitScalePercent;
                scale = Math.Clamp(
                    presetScale >= 10 && presetScale <= 200
                        ? media.Item.FitScalePercent
                        : 100,
                    10,
                    200);
                mode = media.Item.FitMode ?? "";
            }
            else if (layer?.IsFrame == true)
            {
                scale = 100;
                // The frame stores no mode, so it is inferred from its size. 0.98 or more on both
                // sides reads as cover, within 0.05 of 0.86 as contain, and anything else as
                // original; for example, 0.9×0.9 shows contain and 0.5×0.5 shows original.
                if (DecorFrameNormW >= 0.98 && DecorFrameNormH >= 0.98)
                    mode = "cover";
                else if (Math.Abs(DecorFrameNormW - 0.86) < 0.05 && Math.Abs(DecorFrameNormH - 0.86) < 0.05)
                    mode = "contain";
                else
                    mode = "original";
            }
            else
            {
                // With no fittable selection the scale resets to 100 and every toggle stays
                // cleared.
                LayerFitScalePercent = 100;
                return;
            }

            LayerFitScalePercent = scale;
            // Raised even when the value is equal, so the slider rebinds to a different layer's
            // scale.
            OnPropertyChanged(nameof(LayerFitScalePercent));

            if (string.Equals(mode, "cover", StringComparison.OrdinalIgnoreCase))
                LayerFitModeIsFill = true;
            else if (string.Equals(mode, "contain", StringComparison.OrdinalIgnoreCase))
                LayerFitModeIsContain = true;
            else if (string.Equals(mode, "original", StringComparison.OrdinalIgnoreCase))
                LayerFitModeIsOriginal = true;
        }
        finally
        {
            _suppressFitScaleSync = false;
        }
    }

    /// <summary>
    /// Reads the selected layer's media, or SelectedDecor when none is selected, and defaults to
    /// fully opaque. For example, 0.456 shows as 46 and values outside 0–1 are clamped first.
    /// </summary>
    private void SyncMediaOpacityFromSelection()
    {
        var layer = SelectedSceneLayer?.Media;
        if (layer is null)
            layer = SelectedDecor;
        var raw = layer?.Opacity ?? 1.0;
        _suppressOpacityPercentSync = true;
        try
        {
            // The suppress flag marks this write as a sync from the selection rather than a user
            // edit.
            DecorMediaOpacityPercent = (int)Math.Round(Math.Clamp(raw, 0, 1) * 100);
        }
        finally
        {
            _suppressOpacityPercentSync = false;
        }
    }

    /// <summary>
    /// Rebuilds both overlay lists from scratch. Editor text is saved first, so the text list
    /// reflects what is being typed.
    /// </summary>
    private void RefreshTextFrameLists()
    {
        TextItems.Clear();
        SaveActiveTextFromEditor();
        foreach (var layer in _textLayers)
        {
            var selected = SelectedSceneLayer is { IsText: true } sl
                           && string.Equals(sl.Key, layer.Key, StringComparison.OrdinalIgnoreCase);
            // Blank text layers are hidden unless they are the selected one.
            if (string.IsNullOrWhiteSpace(layer.Text) && !selected)
                continue;

            // Lines are trimmed and joined with spaces, for example "Hi\r\n  there" → "Hi there".
            // Blank text shows a fixed placeholder label.
            var preview = string.IsNullOrWhiteSpace(layer.Text)
                ? "Văn bản (trống)"
                : string.Join(' ', layer.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Trim())).Trim();
            TextItems.Add(new OverlayListItemVm("text", preview, layer.Color)
            {
                Key = layer.Key,
                IsSelected = SelectedSceneLayer is { IsText: true } sl2
                             && string.Equals(sl2.Key, layer.Key, StringComparison.OrdinalIgnoreCase)
            });
        }

        TextListEmpty = TextItems.Count == 0;

        FrameItems.Clear();
        // The main frame item has no Key; SelectOverlayListItem maps keyless frame items to the
        // first frame layer.
        if (DecorFrameEnabled)
        {
            FrameItems.Add(new OverlayListItemVm("frame", FrameLabel, DecorFrameColor)
            {
                IsSelected = SelectedSceneLayer?.IsFrame == true
            });
        }

        foreach (var layer in SceneLayers.Where(IsExtraFrameLayer))
        {
            var rule = RuleFor(layer.Key);
            // Extra frames show their rule's border colour as the swatch.
            var stroke = rule.Frame.BorderColor;
            FrameItems.Add(new OverlayListItemVm("frame", layer.DisplayName, stroke)
            {
                Key = layer.Key,
                IsSelected = SelectedSceneLayer is { } sl
                             && string.Equals(sl.Key, layer.Key, StringComparison.OrdinalIgnoreCase)
            });
        }

        FrameListEmpty = FrameItems.Count == 0;
    }

    [RelayCommand]
    private void AddTextOverlay()
    {
        SaveActiveTextFromEditor();
        // Blank text layers are dropped before counting, so only layers with text count toward the
        // limit of 10.
        _textLayers.RemoveAll(t => string.IsNullOrWhiteSpace(t.Text));
        if (_textLayers.Count >= 10)
        {
            LastError = string.Format(_localizer["Live_TextLayerLimit"], 10);
            return;
        }

        // Held true only while the layer is added, rebuilt and persisted synchronously; finally
        // resets it even if a step throws.
        _textOverlayAddInFlight = true;
        try
        {
            var index = _textLayers.Count;
            // The first layer gets the id "text" and later ones a new id. Each new layer is
            // cascaded: index 2 sits at X 0.12, Y 0.18. Within the limit of 10 the furthest is
            // index 9 at X 0.40, Y 0.67, so the 0.6 and 0.8 caps are not reached.
            var doc = new TextLayerDocument
            {
                Id = index == 0 ? "text" : NewTextLayerId(),
                Text = "WelroVex",
                Visible = true,
                X = Math.Min(0.6, 0.04 + 0.04 * index),
                Y = Math.Min(0.8, 0.04 + 0.07 * index),
                W = 0.5,
                H = 0.1
            };
            _textLayers.Add(doc);
            LoadTextIntoEditor(doc);
            DecorToolIsText = true;
            // Drops any saved z-order entry for the new layer's key, so a reused key like "text"
            // does not inherit an old stacking position.
            _sceneLayout.ZOrderKeys?.RemoveAll(k => string.Equals(k, doc.Key, StringComparison.OrdinalIgnoreCase));
            RebuildSceneLayers();
            PersistSceneLayout();
        }
        finally
        {
            _textOverlayAddInFlight = false;
        }

        // Started without awaiting; the live upsert, bring-to-front and selection run after this
        // command returns.
        _ = AddTextOverlayLiveAsync();
    }

    private async Task AddTextOverlayLiveAsync()
    {
        await UpsertDecorTextLiveAsync(bringToFront: true);
        if (ActiveTextLayer is { } sceneLayer)
        {
            BringLayerToFront(sceneLayer.Key);
            SelectSceneLayer(sceneLayer);
        }
        else
        {
            RefreshTextFrameLists();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRemoveTextOverlay))]
    private void RemoveTextOverlay()
    {
        RemoveTextItem(ActiveTextKey);
        RefreshLayerSetupPanel();
        NotifyDeleteCommandsCanExecute();
    }

    /// <summary>
    /// True when a text layer is selected. Otherwise the editor must hold non-blank text and some
    /// text list item must be marked selected.
    /// </summary>
    private bool CanRemoveTextOverlay()
    {
        if (SelectedSceneLayer?.IsText != true)
        {
            if (string.IsNullOrWhiteSpace(DecorText))
                return false;
            return TextItems.Any(i => i.IsSelected);
        }

        return true;
    }

    [RelayCommand]
    private void AddFrameOverlay()
    {
        // Once the main frame is on, the command adds an extra frame instead.
        if (DecorFrameEnabled)
        {
            AddExtraFrame();
            return;
        }

        // A blank colour gets a default before the frame is shown.
        if (string.IsNullOrWhiteSpace(DecorFrameColor))
            DecorFrameColor = "#CC111827";
        ShowDecorFrame = true;
        DecorFrameEnabled = true;
        DecorToolIsFrame = true;
        // Clears any saved stacking position for the main frame, whose key is "frame".
        _sceneLayout.ZOrderKeys?.RemoveAll(k => string.Equals(k, "frame", StringComparison.OrdinalIgnoreCase));
        ScheduleLiveSceneRefresh(80);
        // Not awaited. It waits 150 ms, then selects the frame layer if one exists, or only
        // refreshes the lists.
        SelectFrameLayerSoonAsync();
        NotifyDeleteCommandsCanExecute();
    }

    [RelayCommand(CanExecute = nameof(CanRemoveFrameOverlay))]
    private void RemoveFrameOverlay()
    {
        // Turns off only the main frame; extra frame layers are left as they are.
        DecorFrameEnabled = false;
        ShowDecorFrame = false;
        ScheduleLiveSceneRefresh(80);
        RefreshTextFrameLists();
        RefreshLayerSetupPanel();
        NotifyDeleteCommandsCanExecute();
    }

    /// <summary>
    /// Mirrors CanRemoveTextOverlay: a selected frame layer is enough; otherwise the main frame
    /// must be enabled and a frame list item selected.
    /// </summary>
    private bool CanRemoveFrameOverlay()
    {
        if (SelectedSceneLayer?.IsFrame != true)
        {
            if (!DecorFrameEnabled)
                return false;
            return FrameItems.Any(i => i.IsSelected);
        }

        return true;
    }

    private async Task SelectTextLayerSoonAsync()
    {
        // ConfigureAwait(true) resumes on the captured UI context, where the layer collections and
        // selection are touched.
        await Task.Delay(150).ConfigureAwait(true);
        if (ActiveTextLayer is { } sceneLayer)
        {
            BringLayerToFront(sceneLayer.Key, pushHostOrder: true);
            SelectSceneLayer(sceneLayer);
        }
        else
        {
            RefreshTextFrameLists();
        }
    }

    private async Task SelectFrameLayerSoonAsync()
    {
        await Task.Delay(150).ConfigureAwait(true);
        var frame = SceneLayers.FirstOrDefault(l => l.IsFrame);
        if (frame is not null)
        {
            BringLayerToFront("frame", pushHostOrder: true);
            SelectSceneLayer(frame);
        }
        else
        {
            RefreshTextFrameLists();
        }
    }

    /// <summary>
    /// Text items match by key and fall back to the first text layer. Frame items match any layer
    /// by key, then fall back to the first frame layer, which covers the keyless main frame item.
    /// </summary>
    public void SelectOverlayListItem(OverlayListItemVm item)
    {
        if (item is null)
            return;

        if (item.Kind == "text")
        {
            var text = SceneLayers.FirstOrDefault(l => l.IsText && string.Equals(l.Key, item.Key, StringComparison.OrdinalIgnoreCase))
                       ?? SceneLayers.FirstOrDefault(l => l.IsText);
            if (text is not null)
                SelectSceneLayer(text);
        }
        else if (item.Kind == "frame")
        {
            var frame = string.IsNullOrEmpty(item.Key)
                ? null
                : SceneLayers.FirstOrDefault(l => string.Equals(l.Key, item.Key, StringComparison.OrdinalIgnoreCase));
            frame ??= SceneLayers.FirstOrDefault(l => l.IsFrame);
            if (frame is not null)
                SelectSceneLayer(frame);
        }
    }

    [RelayCommand]
    private void PickTextColorPreset(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
            return;
        DecorTextColor = color.Trim();
        IsTextColorPopupOpen = false;
        RefreshTextFrameLists();
    }

    [RelayCommand]
    private void PickFrameColorPreset(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
            return;
        // Picking a frame colour also switches the main frame on.
        DecorFrameColor = color.Trim();
        DecorFrameEnabled = true;
        IsFrameColorPopupOpen = false;
        RefreshTextFrameLists();
    }

    [RelayCommand]
    private void SetDecorTextAlign(string? align)
    {
        if (string.IsNullOrWhiteSpace(align))
            return;
        // Stored trimmed and lower-cased, so the alignment getters below see "center" rather than
        // " Center ".
        DecorTextAlign = align.Trim().ToLowerInvariant();
        ScheduleLiveSceneRefresh(120);
    }

    [RelayCommand]
    private void OpenDecorTextColorPicker()
    {
        // The text and frame colour popups are mutually exclusive: opening one closes the other.
        IsTextColorPopupOpen = !IsTextColorPopupOpen;
        if (IsTextColorPopupOpen)
            IsFrameColorPopupOpen = false;
    }

    /// <summary>
    /// An outline size of 0 or less reads as "none". Setting "none" zeroes the size but keeps the
    /// colour. Setting a colour keeps the old colour when none can be read, and turns the outline
    /// back on at size 2.
    /// </summary>
    public string DecorTextOutlineValue
    {
        get => DecorTextOutlineSize <= 0 ? "none" : DecorTextOutlineColor;
        set
        {
            if (WelroVex.Studio.Controls.ColorFill.IsNone(value))
            {
                DecorTextOutlineSize = 0;
                return;
            }

            DecorTextOutlineColor = WelroVex.Studio.Controls.ColorFill.FirstColor(value) ?? DecorTextOutlineColor;
            if (DecorTextOutlineSize <= 0)
                DecorTextOutlineSize = 2;
        }
    }

    [RelayCommand]
    private void OpenDecorFrameColorPicker()
    {
        IsFrameColorPopupOpen = !IsFrameColorPopupOpen;
        if (IsFrameColorPopupOpen)
            IsTextColorPopupOpen = false;
    }

    /// <summary>
    /// Accepts RRGGBB or AARRGGBB, with an optional leading '#'. Outputs start as opaque
    /// 245,247,251 and stay that way on failure. An invalid digit throws and is caught, but pairs
    /// parsed before it keep their values. For example, "#80FF0000" gives a=128, r=255, g=0, b=0.
    /// </summary>
    private static bool TryParseDrawingColor(string hex, out byte a, out byte r, out byte g, out byte b)
    {
        a = 255;
        r = 245;
        g = 247;
        b = 251;
        try
        {
            hex = hex.Trim();
            if (hex.StartsWith('#'))
                hex = hex[1..];
            if (hex.Length == 6)
            {
                r = Convert.ToByte(hex[..2], 16);
                g = Convert.ToByte(hex.Substring(2, 2), 16);
                b = Convert.ToByte(hex.Substring(4, 2), 16);
                return true;
            }

            if (hex.Length == 8)
            {
                a = Convert.ToByte(hex[..2], 16);
                r = Convert.ToByte(hex.Substring(2, 2), 16);
                g = Convert.ToByte(hex.Substring(4, 2), 16);
                b = Convert.ToByte(hex.Substring(6, 2), 16);
                return true;
            }
        }
        catch
        {
            // fall through
        }

        return false;
    }

    /// <summary>
    /// Gradients pass through trimmed. Solid colours are normalized, falling back to the same
    /// off-white the parser defaults to.
    /// </summary>
    public string EffectiveDecorTextColorHex()
    {
        if (WelroVex.Studio.Controls.ColorFill.IsGradient(DecorTextColor))
            return DecorTextColor.Trim();
        return WelroVex.Studio.Controls.ColorFill.NormalizeHex(DecorTextColor) ?? "#FFF5F7FB";
    }

    /// <summary>
    /// Builds 84 swatches: 12 greys, 60 saturated colours and 12 pastels.
    /// </summary>
    private static ObservableCollection<ColorPresetVm> BuildColorTable()
    {
        var table = new ObservableCollection<ColorPresetVm>();

        for (var i = 0; i < 12; i++)
        {
            // Greys run evenly from 0 to 255; for example, i=1 gives round(23.18)=23, so
            // "#FF171717".
            var v = (byte)Math.Round(i * 255d / 11d);
            table.Add(new ColorPresetVm($"#FF{v:X2}{v:X2}{v:X2}"));
        }

        double[] lightness = [0.22, 0.38, 0.52, 0.68, 0.82];
        // Twelve hues 30° apart, each at five lightness levels with saturation 0.78.
        for (var hueIndex = 0; hueIndex < 12; hueIndex++)
        {
            var hue = hueIndex * 30d;
            foreach (var l in lightness)
            {
                var (r, g, b) = HslToRgb(hue, 0.78, l);
                table.Add(new ColorPresetVm($"#FF{r:X2}{g:X2}{b:X2}"));
            }
        }

        for (var hueIndex = 0; hueIndex < 12; hueIndex++)
        {
            // A pastel row: the same twelve hues at low saturation and high lightness.
            var (r, g, b) = HslToRgb(hueIndex * 30d, 0.38, 0.86);
            table.Add(new ColorPresetVm($"#FF{r:X2}{g:X2}{b:X2}"));
        }

        return table;
    }

    /// <summary>
    /// Standard HSL to RGB conversion. For example, h=0, s=0.78, l=0.52 gives q=0.8944 and
    /// p=0.1456. Red falls in the flat q band (228), while green and blue both come out as p (37),
    /// so the result is (228, 37, 37).
    /// </summary>
    private static (byte R, byte G, byte B) HslToRgb(double h, double s, double l)
    {
        static double HueToRgb(double p, double q, double t)
        {
            if (t < 0)
                t += 1;
            if (t > 1)
                t -= 1;
            if (t < 1d / 6)
                return p + (q - p) * 6 * t;
            if (t < 1d / 2)
                return q;
            if (t < 2d / 3)
                return p + (q - p) * (2d / 3 - t) * 6;
            return p;
        }

        // Wraps the hue into 0–360, so -30 becomes 330.
        h = ((h % 360) + 360) % 360;
        s = Math.Clamp(s, 0, 1);
        l = Math.Clamp(l, 0, 1);

        // Near-zero saturation is a grey with every channel set from lightness.
        if (s <= 1e-5)
        {
            var v = (byte)Math.Round(l * 255);
            return (v, v, v);
        }

        var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
        var p = 2 * l - q;
        var hn = h / 360.0;
        var r = HueToRgb(p, q, hn + 1d / 3);
        var gG = HueToRgb(p, q, hn);
        var bb = HueToRgb(p, q, hn - 1d / 3);

        return ((byte)Math.Round(r * 255), (byte)Math.Round(gG * 255), (byte)Math.Round(bb * 255));
    }

    /// <summary>
    /// Left is the fallback for any alignment other than center or right. Setting false does not
    /// change the alignment; it only renotifies so a bound radio button reads the real state back.
    /// </summary>
    public bool DecorTextAlignLeft
    {
        get => !string.Equals(DecorTextAlign, "center", StringComparison.OrdinalIgnoreCase)
               && !string.Equals(DecorTextAlign, "right", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (value)
                DecorTextAlign = "left";
            else
                OnPropertyChanged(nameof(DecorTextAlignLeft));
        }
    }

    public bool DecorTextAlignCenter
    {
        get => string.Equals(DecorTextAlign, "center", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (value)
                DecorTextAlign = "center";
            else
                OnPropertyChanged(nameof(DecorTextAlignCenter));
        }
    }

    public bool DecorTextAlignRight
    {
        get => string.Equals(DecorTextAlign, "right", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (value)
                DecorTextAlign = "right";
            else
                OnPropertyChanged(nameof(DecorTextAlignRight));
        }
    }

    public bool DecorTextVAlignTop
    {
        get => string.Equals(DecorTextVAlign, "top", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (value)
                DecorTextVAlign = "top";
            else
                OnPropertyChanged(nameof(DecorTextVAlignTop));
        }
    }

    /// <summary>
    /// Vertical centre is the fallback for anything other than top or bottom, matching how left
    /// works horizontally.
    /// </summary>
    public bool DecorTextVAlignCenter
    {
        get => !string.Equals(DecorTextVAlign, "top", StringComparison.OrdinalIgnoreCase)
               && !string.Equals(DecorTextVAlign, "bottom", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (value)
                DecorTextVAlign = "center";
            else
                OnPropertyChanged(nameof(DecorTextVAlignCenter));
        }
    }

    public bool DecorTextVAlignBottom
    {
        get => string.Equals(DecorTextVAlign, "bottom", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (value)
                DecorTextVAlign = "bottom";
            else
                OnPropertyChanged(nameof(DecorTextVAlignBottom));
        }
    }

    /// <summary>
    /// Only media layers that are neither backgrounds nor extra frames can be sized in pixels;
    /// otherwise this is null.
    /// </summary>
    private SceneLayerVm? SizeLayer
    {
        get
        {
            var l = SelectedSceneLayer;
            if (l?.Media is null || l.IsBackground || IsExtraFrameLayer(l))
                return null;
            return l;
        }
    }

    public int LayerSizeWidthPx
    {
        get
        {
            var s = SizeLayer;
            if (s is null)
                return 0;
            // Converts the normalized width to pixels, for example 0.25 × 1920 = 480. It reads 0
            // when there is no sizable layer.
            return (int)Math.Round(s.NormW * ResolveCanvasPixelSize().Width);
        }
        set => ResizeMediaLayer(widthPx: value, heightPx: null);
    }

    public int LayerSizeHeightPx
    {
        get
        {
            var s = SizeLayer;
            if (s is null)
                return 0;
            return (int)Math.Round(s.NormH * ResolveCanvasPixelSize().Height);
        }
        set => ResizeMediaLayer(widthPx: null, heightPx: value);
    }

    /// <summary>
    /// A rule's LockRatio of null means locked; only an explicit false unlocks.
    /// </summary>
    public bool LayerSizeLockRatio
    {
        get
        {
            var s = SizeLayer;
            if (s is not null && RuleFor(s.Key)?.LockRatio is { } lr && !lr)
                return false;
            return true;
        }
        set
        {
            var s = SizeLayer;
            if (s?.Media is null)
                return;
            // Locking stores null, putting the rule back to its default, rather than storing true.
            EnsureRule(s.Key).LockRatio = value ? null : false;
            s.FrameLockAspect = value;
            // Unlocking switches the item to the free box fit mode, so its width and height can
            // change independently.
            if (!value)
                s.Media.Item.FitMode = FitModeBox;
            OnPropertyChanged(nameof(LayerSizeLockRatio));
            PersistLibraryCatalog();
            PersistSceneLayout();
        }
    }
}
