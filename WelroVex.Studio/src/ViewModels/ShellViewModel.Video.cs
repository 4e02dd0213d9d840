/*
 * Keeps each scene layer's colour look, its own rotation and the layer setup panel in step with
 * the selected layer, and pushes changes to the broadcast host. Colour sliders and presets write a
 * look into the layer's rule, persist the scene layout and schedule a debounced filter push that
 * skips signatures the host already has. Rotations live in a case-insensitive map on the scene
 * layout under a target key, which is the group's sticker layer when there is one. After every
 * change, RefreshLayerTurns rebuilds the per-source turn map, and host transforms have that turn
 * composed in. The setup panel refresh recomputes the panel's flags and then re-syncs every
 * sub-editor from the selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MahApps.Metro.IconPacks;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Per-layer colour look (hue / saturation / brightness / contrast / tint /
/// preset), the layer's own rotation ("turn") and the layer setup panel.
/// The look lives in the layer's rule and is pushed to the host as a video
/// filter; an unchanged look signature is not pushed again.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Pushes a layer's look to the host, skipping a look whose signature the
    /// host already has.
    /// </summary>
    private async Task ApplyLayerLookAsync(string sourceId, VideoFilterSettings look, bool force = false)
    {
        // Returns without pushing or recording anything when there is no source id or no host
        // connection.
        if (string.IsNullOrWhiteSpace(sourceId) || !_broadcast.IsConnected)
        {
            return;
        }
        // The signature is recorded under the lock both on the skip path and after a successful
        // push, so the map mirrors what the host last accepted for each source.
        var sig = LookSignature(look);
        lock (_hostLookBySourceId)
        {
            // Without force, the push is skipped when the recorded signature equals the new one,
            // or when nothing is recorded and the signature is empty. With force, only an empty
            // signature is skipped. For example, recorded "abc" and new "abc" returns early.
            if (force
                    ? sig.Length == 0
                    : (_hostLookBySourceId.TryGetValue(sourceId, out var current) ? current == sig : sig.Length == 0))
            {
                _hostLookBySourceId[sourceId] = sig;
                return;
            }
        }
        try
        {
            await _broadcast
                .SetVideoFiltersAsync(
                    new VideoFiltersRequest(sourceId, look ?? VideoFilterSettings.None))
                .ConfigureAwait(false);
            // The signature is recorded only after the host call finishes, so a push that is still
            // running never makes the next identical call skip.
            lock (_hostLookBySourceId)
            {
                _hostLookBySourceId[sourceId] = sig;
            }
        }
        catch
        {
            // On any failure the record is dropped, so the next call for this source is not taken
            // for a duplicate and pushes again.
            lock (_hostLookBySourceId)
            {
                _hostLookBySourceId.Remove(sourceId);
            }
        }
    }

    private void ScheduleSelectedLayerLook(int delayMs = 60)
    {
        var card = SelectedSceneLayer?.Media;
        if (card is null)
        {
            return;
        }
        // Debounced pushes can lag ~60 ms behind a clip retime or a mode change.
        // Always resolve the host-bound source id at push time instead of reusing
        // an id captured when this closure was queued.
        _layerLookCts?.Cancel();
        // Cancelling the previous token and keeping the new one makes this a debounce: within the
        // delay window, only the last scheduled push survives. A delay of 0 pushes at once on a
        // pool thread.
        var cts = _layerLookCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled wait means a newer schedule replaced this one, so this run pushes
                // nothing.
                return;
            }
            // The card is captured when the push is scheduled, but its source id and look are read
            // only when the push runs.
            await ApplyLayerLookAsync(ResolveDecorSourceId(card), LookFor(card)).ConfigureAwait(false);
        });
    }

    private void SyncLayerColorFromSelection()
    {
        var layer = SelectedSceneLayer;
        // With no media on the selection, or no rule or look for it, every slider falls back to
        // the defaults below: 0 for each adjustment, no tint, a tint amount of 50 and the preset
        // "none".
        var look = layer?.Media is { } m ? RuleFor(DecorKey(m))?.Look : null;
        // While this flag is set, WriteLayerColor returns at once, so loading the sliders from the
        // rule does not write them back into the rule.
        _loadingLayerColor = true;
        try
        {
            LayerColorHue = look?.Hue ?? 0;
            LayerColorSaturation = look?.Saturation ?? 0;
            LayerColorBrightness = look?.Brightness ?? 0;
            LayerColorContrast = look?.Contrast ?? 0;
            LayerColorTint = look?.Tint;
            LayerColorTintAmount = look?.TintAmount ?? 50;
            // A neutral look shows as "none" even if it still holds a preset name.
            LayerColorPreset = look is null || look.IsNeutral ? "none" : look.Preset;
        }
        finally
        {
            _loadingLayerColor = false;
        }
        foreach (var c in LayerColorPresets)
        {
            c.IsSelected = c.Id == LayerColorPreset;
        }
        foreach (var s in LayerTintSwatches)
        {
            // A null tint is compared as "", so no swatch is selected unless a swatch's id is
            // empty.
            s.IsSelected = string.Equals(s.Id, LayerColorTint ?? "", StringComparison.OrdinalIgnoreCase);
        }
        OnPropertyChanged(nameof(ShowImageColorTab));
        OnPropertyChanged(nameof(ImageSetupTabIsColor));
        OnPropertyChanged(nameof(ShowImageSetupTabs));
        // If the colour tab is no longer offered for this selection, the panel falls back to the
        // general tab so it never shows a hidden tab.
        if (!ShowImageColorTab && ImageSetupTab == "color")
        {
            ImageSetupTab = "general";
        }
    }

    /// <summary>
    /// The slider writer: stores the colour sliders in the selected layer's
    /// rule look; a neutral look clears it.
    /// </summary>
    private void WriteLayerColor(bool keepPreset = false)
    {
        if (_loadingLayerColor || SelectedSceneLayer?.Media is not { } card)
        {
            return;
        }
        // EnsureRule is used here, unlike RuleFor when loading, so writing a slider can create the
        // rule. The existing look object is changed in place when there is one.
        var rule = EnsureRule(DecorKey(card));
        var look = rule.Look ?? new LayerLookDocument();
        // Slider values are rounded to whole numbers. For example, 12.6 is stored as 13 and -0.4
        // as 0.
        look.Hue = (int)Math.Round(LayerColorHue);
        look.Saturation = (int)Math.Round(LayerColorSaturation);
        look.Brightness = (int)Math.Round(LayerColorBrightness);
        look.Contrast = (int)Math.Round(LayerColorContrast);
        look.Tint = string.IsNullOrEmpty(LayerColorTint) ? null : LayerColorTint;
        look.TintAmount = (int)Math.Round(LayerColorTintAmount);
        if (!keepPreset)
        {
            // A manual slider tweak leaves the named preset behind.
            look.Preset = null;
            // The extra Add value is also cleared, since only presets set it.
            look.Add = null;
            // The preset label is updated under the loading guard so that this change is not
            // written back through WriteLayerColor again.
            _loadingLayerColor = true;
            try
            {
                LayerColorPreset = look.IsNeutral ? "none" : null;
            }
            finally
            {
                _loadingLayerColor = false;
            }
        }
        // A look that has become neutral is removed from the rule rather than stored. The layout
        // is then saved, and a push is scheduled with the default 60 ms debounce.
        rule.Look = look.IsNeutral ? null : look;
        PersistSceneLayout();
        ScheduleSelectedLayerLook();
    }

    /// <summary>
    /// Tint swatch: a one-click tint pick.
    /// </summary>
    [RelayCommand]
    private void SetLayerTint(string hex)
    {
        // A blank or whitespace id selects no tint.
        LayerColorTint = string.IsNullOrWhiteSpace(hex) ? null : hex;
    }

    [RelayCommand]
    private void ApplyLayerColorPreset(string id)
    {
        if (SelectedSceneLayer?.Media is not { } card)
        {
            return;
        }
        // Each entry gives hue, saturation, brightness, contrast, tint, tint amount and an extra
        // Add value. Any id not listed, including null or "none", gets neutral values with a tint
        // amount of 50.
        var v = id switch
        {
            "bw"     => (H: 0, S: -100, B: 0, C: 10, T: (string?)null, A: 50, L: (string?)null),
            "sepia"  => (H: 0, S: -100, B: 4, C: 5, T: "#E0B080", A: 100, L: (string?)null),
            "warm"   => (H: 0, S: 10, B: 2, C: 0, T: "#FFD9B0", A: 100, L: "#140800"),
            "cool"   => (H: 0, S: 0, B: 2, C: 0, T: "#C4DAFF", A: 100, L: "#000814"),
            "vivid"  => (H: 0, S: 50, B: 0, C: 15, T: (string?)null, A: 50, L: (string?)null),
            "soft"   => (H: 0, S: -40, B: 8, C: -20, T: (string?)null, A: 50, L: (string?)null),
            "dark"   => (H: 0, S: 0, B: -20, C: 10, T: (string?)null, A: 50, L: (string?)null),
            "pink"   => (H: 0, S: 0, B: 2, C: 0, T: "#FFC2D8", A: 100, L: (string?)null),
            _        => (H: 0, S: 0, B: 0, C: 0, T: (string?)null, A: 50, L: (string?)null),
        };
        // All sliders are set under the loading guard, so none of them writes a partial look. The
        // full look is built once below.
        _loadingLayerColor = true;
        try
        {
            LayerColorHue = v.H;
            LayerColorSaturation = v.S;
            LayerColorBrightness = v.B;
            LayerColorContrast = v.C;
            LayerColorTint = v.T;
            LayerColorTintAmount = v.A;
            LayerColorPreset = string.IsNullOrEmpty(id) ? "none" : id;
        }
        finally
        {
            _loadingLayerColor = false;
        }
        var rule = EnsureRule(DecorKey(card));
        // A new look replaces the rule's look as a whole, so slider tweaks made earlier do not
        // carry over into the preset.
        var look = new LayerLookDocument
        {
            Preset = id is null or "none" ? null : id,
            Hue = v.H,
            Saturation = v.S,
            Brightness = v.B,
            Contrast = v.C,
            Tint = v.T,
            TintAmount = v.A,
            Add = v.L,
        };
        rule.Look = look.IsNeutral ? null : look;
        PersistSceneLayout();
        // A delay of 0 pushes the preset look right away instead of waiting out the slider
        // debounce.
        ScheduleSelectedLayerLook(0);
    }

    // ------------------------------------------------------------------
    // Turn: a layer's OWN rotation, kept apart from its geometry and
    // persisted in the scene layout by layer key. A layer grouped with a
    // sticker turns with that sticker's rotation, around its centre.
    // ------------------------------------------------------------------
    private Dictionary<string, double> LayerRotations
    {
        get
        {
            var layout = _sceneLayout;
            // The map is created on first use and kept on the current layout object, with keys
            // compared case-insensitively.
            return layout.LayerRotations ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Background, camera and effect layers never turn.
    /// </summary>
    private static bool LayerCanTurn(SceneLayerVm layer)
    {
        // Layers without media count as turnable unless they are the background or a camera.
        return !layer.IsBackground
               && !layer.IsCamera
               && layer.Media?.Item.IsEffect != true;
    }

    private double OwnRotation(string key)
        => LayerRotations.TryGetValue(key, out var r) ? r : 0d;

    /// <summary>
    /// The layer whose own rotation drives this one, or null when nothing
    /// composes onto it: the sticker layer of the layer's group.
    /// </summary>
    private SceneLayerVm? TurnLeadOf(SceneLayerVm layer)
    {
        // Returns null when the group has no sticker key, when this layer is the sticker itself,
        // or when no scene layer carries that key.
        var sk = StickerKeyOfGroup(GroupOf(layer.Key));
        if (sk is null
            || string.Equals(sk, layer.Key, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return SceneLayers.FirstOrDefault(l => string.Equals(l.Key, sk, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The currently authored turn at rest (null = none): a layer
    /// riding a lead turns around the lead box's centre.</summary>
    private LayerTurn? TurnOf(SceneLayerVm layer)
    {
        if (!LayerCanTurn(layer))
        {
            return null;
        }
        // A layer riding a lead ignores any rotation stored under its own key and uses the lead's
        // angle.
        if (TurnLeadOf(layer) is { } lead)
        {
            // The pivot is the centre of the lead's box in normalised coordinates. For example,
            // NormX 0.2 with NormW 0.4 gives a pivot X of 0.4.
            var deg = OwnRotation(lead.Key);
            return Math.Abs(deg) < 0.01
                ? null
                : new LayerTurn(deg, lead.NormX + lead.NormW / 2d, lead.NormY + lead.NormH / 2d);
        }
        var own = OwnRotation(layer.Key);
        // Angles under 0.01 degrees count as no turn.
        return Math.Abs(own) < 0.01 ? null : new LayerTurn(own);
    }

    /// <summary>Publish the turn map into view state, mirror it into the LIVE
    /// playlist session, and repaint chrome when a turn changed under it.</summary>
    private void RefreshLayerTurns()
    {
        // A fresh dictionary is built on each call and then swapped in, so readers holding the
        // previous map never see it change.
        var byId = new Dictionary<string, LayerTurn>(StringComparer.OrdinalIgnoreCase);
        var chromeDirty = false;
        foreach (var layer in SceneLayers)
        {
            var canTurn = LayerCanTurn(layer);
            // The chrome repaint below is requested only when some layer's turnability flipped.
            chromeDirty |= layer.CanTurn != canTurn;
            layer.CanTurn = canTurn;
            // A layer without a lead targets its own key. This key is what the slider reads and
            // writes.
            layer.TurnTargetKey = TurnLeadOf(layer)?.Key ?? layer.Key;
            var turn = TurnOf(layer);
            layer.Rotation = turn?.Degrees ?? 0d;
            // NaN pivots mark a layer with no turn.
            layer.TurnPivotX = turn?.PivotX ?? double.NaN;
            layer.TurnPivotY = turn?.PivotY ?? double.NaN;
            if (turn is null)
            {
                continue;
            }
            // Only turned layers that have a non-blank host id enter the map. A turned layer
            // without a host id still shows its rotation locally.
            var sourceId = HostIdOf(layer);
            if (!string.IsNullOrWhiteSpace(sourceId))
            {
                byId[sourceId] = turn;
            }
        }
        _turnsBySourceId = byId;
        if (_playlistSession is { } session)
        {
            // The live playlist session gets the same dictionary instance that is stored in the
            // field.
            session.Turns = byId;
        }
        if (chromeDirty)
        {
            RequestPreviewLayerChromeRefresh?.Invoke();
        }
        OnPropertyChanged(nameof(SelectedLayerRotation));
        OnPropertyChanged(nameof(SelectedLayerCanTurn));
    }

    /// <summary>
    /// The current turn map by host source id.
    /// </summary>
    private Dictionary<string, LayerTurn> SnapshotTurnsBySourceId()
    {
        // RefreshLayerTurns replaces the map instead of changing it, so the
        // current reference is a stable snapshot.
        return _turnsBySourceId;
    }

    /// <summary>Turn of the layer backing a source id, if it has one.</summary>
    private LayerTurn? TurnOfSource(string? sourceId)
        => sourceId is not null && _turnsBySourceId.TryGetValue(sourceId, out var turn) ? turn : null;

    /// <summary>
    /// Pushes a transform to the host, with the source's turn composed into it
    /// first when the source has one. Sources without a turn pass through
    /// untouched.
    /// </summary>
    private Task SetTurnedTransformAsync(
        SetTransformRequest request,
        CancellationToken cancellationToken = default)
    {
        if (TurnOfSource(request.Id) is { } turn)
        {
            // The cached canvas size is used only when both sides are positive. Otherwise it is
            // resolved again.
            var (canvasW, canvasH) = _cachedCanvasW > 0 && _cachedCanvasH > 0
                ? (_cachedCanvasW, _cachedCanvasH)
                : ResolveCanvasPixelSize();
            request = turn.ApplyTo(request, canvasW, canvasH);
        }
        return _broadcast.SetTransformAsync(request, cancellationToken);
    }

    public bool SelectedLayerCanTurn
    {
        get
        {
            var layer = SelectedSceneLayer;
            // Locked layers cannot be turned from the panel even when the layer type allows it.
            return layer is not null && layer.CanTurn && !layer.Locked;
        }
    }

    /// <summary>The slider / readout: the layer's OWN rotation, or its
    /// turn lead's while it rides one.</summary>
    public double SelectedLayerRotation
    {
        get
        {
            var layer = SelectedSceneLayer;
            if (layer is null)
            {
                return 0d;
            }
            // TurnTargetKey is set by RefreshLayerTurns. An empty value falls back to the layer's
            // own key.
            return OwnRotation(layer.TurnTargetKey.Length > 0 ? layer.TurnTargetKey : layer.Key);
        }
        set
        {
            var layer = SelectedSceneLayer;
            if (layer is null || !layer.CanTurn)
            {
                return;
            }
            // The value is normalised before it is compared, so equivalent angles from the slider
            // compare equal.
            var normalized = LayerTurn.Normalize(value);
            // TwoWay slider echo: never re-fire for a value the layer shows.
            if (Math.Abs(normalized - SelectedLayerRotation) < 0.05)
            {
                return;
            }
            // The drag is pushed live without saving. Restarting the single timer delays the
            // commit until 350 ms after the last change, and the layer being dragged is remembered
            // for that commit.
            SetLayerTurn(layer, normalized, commit: false);
            _turnSaveTimer ??= CreateTurnSaveTimer();
            _turnSaveLayer = layer;
            _turnSaveTimer.Stop();
            _turnSaveTimer.Start();
        }
    }

    /// <summary>Slider drags are LIVE media pushes; the commit and autosave land
    /// once the drag goes quiet.</summary>
    private System.Windows.Threading.DispatcherTimer CreateTurnSaveTimer()
    {
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(350),
        };
        // The timer stops itself on its first tick, so each quiet period commits once, on the
        // dispatcher thread.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_turnSaveLayer is { } layer)
            {
                CommitLayerTurn(layer);
            }
            // Clearing the layer means a later stray tick commits nothing.
            _turnSaveLayer = null;
        };
        return timer;
    }

    /// <summary>The left/right step buttons: exact ±90° from the CURRENT
    /// own rotation, any other step resets it (commit + persist + push).</summary>
    [RelayCommand]
    private void TurnSelectedLayer(string step)
    {
        var layer = SelectedSceneLayer;
        if (layer is null || !layer.CanTurn)
        {
            return;
        }
        var key = layer.TurnTargetKey.Length > 0 ? layer.TurnTargetKey : layer.Key;
        // The step adds to the angle currently stored for the target key. For example, 45 with
        // "90" gives 135 and with "-90" gives -45. Any other step returns to 0.
        var target = step switch
        {
            "-90" => OwnRotation(key) - 90d,
            "90" => OwnRotation(key) + 90d,
            _ => 0d,
        };
        SetLayerTurn(layer, target, commit: true);
    }

    /// <summary>Live push without persisting.</summary>
    public void NotifyLayerTurnLive(SceneLayerVm layer, double degrees)
    {
        SetLayerTurn(layer, degrees, commit: false);
    }

    /// <summary>Commits the layer's current turn: persist and push.</summary>
    public void CommitLayerTurn(SceneLayerVm layer)
    {
        // Re-applies the stored angle with commit set, which saves the layout and sends a full,
        // non-live push.
        SetLayerTurn(layer, OwnRotation(TurnTargetKeyOf(layer)), commit: true);
    }

    private string TurnTargetKeyOf(SceneLayerVm layer)
        => TurnLeadOf(layer)?.Key ?? layer.Key;

    private void SetLayerTurn(SceneLayerVm layer, double degrees, bool commit)
    {
        if (!LayerCanTurn(layer))
        {
            return;
        }
        // The angle is written under the target key. Turning a layer that rides a lead therefore
        // turns the lead and every layer that follows it.
        var key = TurnTargetKeyOf(layer);
        var normalized = LayerTurn.Normalize(degrees);
        // A normalised angle under 0.01 removes the entry, so an unturned layer leaves no record
        // in the saved layout.
        if (Math.Abs(normalized) < 0.01)
        {
            LayerRotations.Remove(key);
        }
        else
        {
            LayerRotations[key] = normalized;
        }
        // The turn map is rebuilt before the push, because the host transforms read their turns
        // from that map.
        SyncProductSlotFrom(layer, commit);
        RefreshLayerTurns();
        RequestPreviewLayerChromeRefresh?.Invoke();
        if (commit)
        {
            PersistSceneLayout();
            // Both pushes are fire-and-forget. Only a commit saves the layout.
            _ = PushTurnedLayersAsync(key, live: false);
        }
        else
        {
            _ = PushTurnedLayersAsync(key, live: true);
        }
    }

    private List<SceneLayerVm> LayersTurningWith(string targetKey)
        => SceneLayers
            .Where(l => string.Equals(TurnTargetKeyOf(l), targetKey, StringComparison.OrdinalIgnoreCase))
            .ToList();

    /// <summary>
    /// Push the layers a turn targets. Live pushes are single-flight and
    /// time-gated so a slider drag does not flood the host.
    /// </summary>
    private async Task PushTurnedLayersAsync(string targetKey, bool live)
    {
        if (!_broadcast.IsConnected)
        {
            return;
        }
        if (live)
        {
            // A live push is dropped when another push is still running or the last one started
            // less than 90 ms ago. The commit that follows a drag then delivers the final pose.
            // Commit pushes are never dropped.
            if (_layerTurnPushInFlight || (DateTime.UtcNow - _lastLayerTurnPushUtc).TotalMilliseconds < 90d)
            {
                return;
            }
        }
        // Commit pushes also set the flag and the timestamp, so live frames right after a commit
        // are held back.
        _layerTurnPushInFlight = true;
        _lastLayerTurnPushUtc = DateTime.UtcNow;
        try
        {
            var layers = LayersTurningWith(targetKey);
            if (!live && layers.FirstOrDefault(l => string.Equals(l.Key, targetKey, StringComparison.OrdinalIgnoreCase)) is { } target)
            {
                // On commit the target's product slot siblings are pushed too.
                layers.AddRange(ProductSlotSiblings(target));
            }
            foreach (var layer in layers)
            {
                // Layers are pushed one after another, and each continuation resumes on the
                // calling context.
                await PushLayerTransformAsync(layer, enforceAspect: false).ConfigureAwait(true);
            }
        }
        catch
        {
            // Next commit / live frame repushes the turned pose.
        }
        finally
        {
            _layerTurnPushInFlight = false;
        }
    }

    // 0..12, the range the scene layout clamps an outline to.
    public int[] TextOutlineSizeOptions { get; } = Enumerable.Range(0, 13).ToArray();

    public ObservableCollection<OverlayListItemVm> TextItems { get; } = new();

    public ObservableCollection<OverlayListItemVm> FrameItems { get; } = new();

    // The fonts the text layers name (the default and the headline font).
    public string[] TextFontOptions { get; } = { "Segoe UI", "Segoe UI Black" };

    public ObservableCollection<LayerOption> TextFontSizeOptions { get; } = BuildTextFontSizeOptions();

    private static ObservableCollection<LayerOption> BuildTextFontSizeOptions()
    {
        var options = new ObservableCollection<LayerOption>
        {
            new LayerOption("auto", "Auto"),
        };
        // The list is "auto" followed by twelve fixed sizes in ascending order.
        foreach (var size in new[] { 24, 28, 32, 36, 42, 48, 56, 64, 72, 84, 96, 120 })
        {
            options.Add(new LayerOption(size.ToString(), size.ToString()));
        }
        return options;
    }

    /// <summary>Adds a custom font size to the size list, in ascending order
    /// after the "Auto" entry.</summary>
    private void EnsureTextFontSizeOption(int size)
    {
        // Sizes below 12 are not added.
        if (size < 12)
        {
            return;
        }
        var code = size.ToString();
        // A size already in the list is not added again.
        if (TextFontSizeOptions.Any(o => o.Code == code))
        {
            return;
        }
        // The scan starts after "Auto" and stops at the first code that is not a number or not
        // smaller than the new size. For example, 30 passes 24 and 28 and is inserted before 32,
        // at index 3.
        var index = 1;
        while (index < TextFontSizeOptions.Count
               && int.TryParse(TextFontSizeOptions[index].Code, out var existing)
               && existing < size)
        {
            index++;
        }
        TextFontSizeOptions.Insert(index, new LayerOption(code, code));
    }

    public ObservableCollection<AlignOptionVm> TextAlignOptions { get; } = new()
    {
        new AlignOptionVm("left", "Trái"),
        new AlignOptionVm("center", "Giữa"),
        new AlignOptionVm("right", "Phải"),
    };

    public ObservableCollection<ColorPresetVm> ColorTablePresets { get; } = BuildColorTable();

    /// <summary>
    /// Text and frame colours share one preset collection instance.
    /// </summary>
    public ObservableCollection<ColorPresetVm> TextColorPresets => ColorTablePresets;

    public ObservableCollection<ColorPresetVm> FrameColorPresets => ColorTablePresets;

    [RelayCommand]
    private void CloseLayerSetup()
    {
        // Clearing the selection is what closes the panel.
        SelectSceneLayer(null);
    }

    private void RefreshLayerSetupPanel()
    {
        var layer = SelectedSceneLayer;
        // The comparison is case-insensitive and includes changes to or from no selection. Only a
        // real change of layer collapses an open comment panel.
        if (!string.Equals(_layerSetupShownKey, layer?.Key, StringComparison.OrdinalIgnoreCase))
        {
            _layerSetupShownKey = layer?.Key;
            if (RightPanelExpanded == "comment")
            {
                RightPanelExpanded = "";
            }
        }
        LayerSetupEmpty = layer is null;
        OnPropertyChanged(nameof(SelectedLayerCanTurn));
        OnPropertyChanged(nameof(SelectedLayerRotation));
        LayerSetupIsAvatar = layer?.IsAvatar ?? false;
        var isExtraFrame = IsExtraFrameLayer(layer);
        RefreshFrameEditTarget(layer);
        // Extra frame layers are treated as frames and never as media, even when they are decor.
        LayerSetupIsMedia = !isExtraFrame && layer is not null && (layer.IsDecor || layer.IsBackground);
        LayerSetupIsText = layer?.IsText ?? false;
        LayerSetupIsFrame = (layer?.IsFrame ?? false) | isExtraFrame;
        // A layer counts as video when its media says so, or when the file name or display name
        // has a video extension.
        var isVideo = layer?.Media?.IsVideo == true
                      || (LayerSetupIsMedia
                          && LooksLikeVideoFile(layer?.Media is not null
                              ? Path.GetFileName(layer.Media.LocalPath)
                              : layer?.DisplayName));
        LayerSetupIsImage = LayerSetupIsMedia && !isVideo;
        LayerSetupTitle = BuildLayerSetupTitle(layer);
        LayerSetupFileName = !LayerSetupIsMedia
            ? ""
            : layer?.Media is null
                ? layer?.DisplayName ?? ""
                : Path.GetFileName(layer.Media.LocalPath);
        // A file name is shown only for media that is neither an avatar nor an image, which in
        // practice means video.
        LayerSetupShowFileName = !string.IsNullOrWhiteSpace(LayerSetupFileName) && !LayerSetupIsAvatar && !LayerSetupIsImage;
        LayerSetupIconKind = layer?.TypeIconKind ?? (PackIconMaterialKind)4202;
        LayerSetupShowFitChrome = LayerSetupIsAvatar || LayerSetupIsMedia || LayerSetupIsFrame;
        // Volume is offered for the avatar and for video media, not for still images.
        LayerSetupShowVolume = LayerSetupIsAvatar || (LayerSetupIsMedia && !LayerSetupIsImage);
        if (!LayerSetupIsText)
        {
            IsTextColorPopupOpen = false;
        }
        if (!LayerSetupIsFrame)
        {
            IsFrameColorPopupOpen = false;
        }
        // The syncs below run after the flags above are set, because they read them. For example,
        // the volume sync checks LayerSetupShowVolume.
        SyncMediaOpacityFromSelection();
        SyncLayerColorFromSelection();
        LayerSetupShowSize = SizeLayer is not null;
        NotifyLayerSize();
        SyncLayerFitUiFromSelection();
        SyncLayerVolumeFromSelection();
        RefreshTextFrameLists();
        OnPropertyChanged(nameof(IsStudioBoundAvatarLayerSelected));
        RefreshLayerRuleEditor();
        RefreshStickerAttachOptions();
        RefreshLayerAnimEditor();
        RefreshDynamicEditorPreview();
    }

    public bool IsStudioBoundAvatarLayerSelected => SelectedSceneLayer?.IsAvatar ?? false;

    public void SelectAvatarSceneLayer()
    {
        // Selects the first avatar layer and does nothing when there is none.
        var avatar = SceneLayers.FirstOrDefault(l => l.IsAvatar);
        if (avatar is null)
        {
            return;
        }
        SelectSceneLayer(avatar);
    }

    private void SyncLayerVolumeFromSelection()
    {
        // The flag stays set across every return path, so loading the value does not write it back
        // as a user change.
        _suppressLayerVolumeSync = true;
        try
        {
            if (!LayerSetupShowVolume)
            {
                LayerSetupVolumePercent = 100d;
                return;
            }
            var sourceId = ResolveLayerSetupAudioSourceId();
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                LayerSetupVolumePercent = 100d;
                return;
            }
            // A stored preference takes precedence over the live channel. Its first item is the
            // volume, clamped to 0..100.
            if (_audioPrefs.TryGetValue(sourceId, out var pref))
            {
                LayerSetupVolumePercent = Math.Clamp(pref.Item1, 0d, 100d);
                return;
            }
            var channel = AudioChannels.FirstOrDefault(c => string.Equals(c.SourceId, sourceId, StringComparison.OrdinalIgnoreCase));
            // With no preference and no matching channel, the volume shows 100.
            LayerSetupVolumePercent = channel is not null ? Math.Clamp(channel.VolumePercent, 0d, 100d) : 100d;
        }
        finally
        {
            _suppressLayerVolumeSync = false;
        }
    }

    private string? ResolveLayerSetupAudioSourceId()
    {
        var layer = SelectedSceneLayer;
        if (layer is null)
        {
            return null;
        }
        if (layer.IsAvatar)
        {
            // The avatar layer always uses the fixed id "avatar" for its audio.
            return "avatar";
        }
        if (layer.Media is not null)
        {
            // For media, the decor source id is used, falling back to the layer's own source id
            // when it resolves to null.
            return ResolveDecorSourceId(layer.Media) ?? layer.SourceId;
        }
        return layer.SourceId;
    }

    private string BuildLayerSetupTitle(SceneLayerVm? layer)
    {
        if (layer is null)
        {
            return "";
        }
        // The checks run in order, so a layer flagged as both text and frame gets the text title.
        if (layer.IsText)
        {
            return "Text";
        }
        if (layer.IsFrame)
        {
            return _localizer["Live_LayerFrame"];
        }
        if (layer.IsAvatar)
        {
            return "Avatar";
        }
        var name = layer.Media is not null ? Path.GetFileName(layer.Media.LocalPath) : layer.DisplayName;
        // Media that is not detected as video gets the localised image title.
        if (!(layer.Media?.IsVideo == true || LooksLikeVideoFile(name)))
        {
            return _localizer["Live_LayerImage"];
        }
        return "Video";
    }

    private static bool LooksLikeVideoFile(string? file)
    {
        // A blank name is never a video. The extension check ignores case and covers seven
        // extensions.
        return !string.IsNullOrWhiteSpace(file)
               && (file.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
                   || file.EndsWith(".webm", StringComparison.OrdinalIgnoreCase)
                   || file.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)
                   || file.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase)
                   || file.EndsWith(".avi", StringComparison.OrdinalIgnoreCase)
                   || file.EndsWith(".m4v", StringComparison.OrdinalIgnoreCase)
                   || file.EndsWith(".wmv", StringComparison.OrdinalIgnoreCase));
    }

    [RelayCommand]
    private void FitFillSelectedLayer()
    {
        QueueSelectedLayerFitPreset("cover");
    }

    [RelayCommand]
    private void FitContainSelectedLayer()
    {
        QueueSelectedLayerFitPreset("contain");
    }

    [RelayCommand]
    private void FitOriginalSelectedLayer()
    {
        QueueSelectedLayerFitPreset("original");
    }

    private void QueueSelectedLayerFitPreset(string mode)
    {
        // The suppression flag covers the radio and scale updates made here, so they are not taken
        // as a manual scale change.
        _suppressFitScaleSync = true;
        try
        {
            LayerFitModeIsFill = string.Equals(mode, "cover", StringComparison.OrdinalIgnoreCase);
            LayerFitModeIsContain = string.Equals(mode, "contain", StringComparison.OrdinalIgnoreCase);
            LayerFitModeIsOriginal = string.Equals(mode, "original", StringComparison.OrdinalIgnoreCase);
            // The scale is reset to 100. When it is already 100, the change notification is raised
            // directly so bound controls still refresh.
            if (LayerFitScalePercent != 100)
            {
                LayerFitScalePercent = 100;
            }
            else
            {
                OnPropertyChanged(nameof(LayerFitScalePercent));
            }
        }
        finally
        {
            _suppressFitScaleSync = false;
        }
        _pendingFitPresetMode = mode;
        // Each call takes a new generation number and passes it to the queued apply, together with
        // the mode stored just above.
        var gen = Interlocked.Increment(ref _fitPresetApplyGen);
        _ = Task.Run(() => ApplyQueuedFitPresetAsync(gen));
    }
}
