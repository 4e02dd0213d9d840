/*
 * Drives the per-layer effect editor and colour look for the selected scene layer.
 * RefreshLayerAnimEditor copies a layer's stored LayerAnimationDocument into the editor
 * properties, with _loadingLayerAnimEditor set during those writes. ApplyLayerAnimEditor checks
 * the loop and shine caps, then writes the editor values back to every member of the layer's
 * group, persists the layout and pushes the result to the broadcast host. Grouped layers share one
 * effect slot keyed by the group's sticker. Host calls are skipped when the broadcast is
 * disconnected, and their failures are ignored. Bounce triggers are debounced per lead key, and
 * the colour part turns a layer rule's look and opacity into VideoFilterSettings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Trình chỉnh hiệu ứng và màu của lớp (sticker/decor/nền/text) trong ShellViewModel.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// True only while this code writes editor properties itself; each write sits in try/finally so
    /// the flag is cleared even if a setter throws.
    /// </summary>
    private bool _loadingLayerAnimEditor;
    /// <summary>
    /// Remembers the host id paused at drag start, so the release resumes that host even if the
    /// selected layer has changed since.
    /// </summary>
    private string? _animPausedHostId;
    /// <summary>
    /// Holds one pending cancellation source per bounce lead key; a new request for the same key
    /// cancels and disposes the one stored here.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _bounceDebounce = new();

    // ── Tab cấu hình ảnh ──────────────────────────────────────────────────

    public bool ImageSetupTabIsDynamic => ShowImageDynamicTab && ImageSetupTab == "dynamic";

    /// <summary>
    /// General is the fallback tab. For example, ImageSetupTab "dynamic" while ShowImageDynamicTab
    /// is false leaves all three specific flags false, so General is true.
    /// </summary>
    public bool ImageSetupTabIsGeneral => !ImageSetupTabIsAnim && !ImageSetupTabIsDynamic && !ImageSetupTabIsColor;

    [RelayCommand]
    private void SelectImageSetupTab(string tab)
    {
        // Any value other than the three known tab names becomes "general".
        ImageSetupTab = tab is "anim" or "dynamic" or "color" ? tab : "general";
    }

    // ── Hiệu ứng lớp ──────────────────────────────────────────────────────

    public bool HasLayerAnimGroupHint => !string.IsNullOrWhiteSpace(LayerAnimGroupHint);

    /// <summary>
    /// These are exact, case-sensitive comparisons, so they match only the value stored in
    /// LayerAnimEnter as written by the setters below.
    /// </summary>
    public bool LayerAnimEnterIsNone => LayerAnimEnter == "none";
    public bool LayerAnimEnterIsFade => LayerAnimEnter == "fade";
    public bool LayerAnimEnterIsSlide => LayerAnimEnter == "slide";
    public bool LayerAnimEnterIsPop => LayerAnimEnter == "pop";
    public bool LayerAnimEnterIsZoom => LayerAnimEnter == "zoom";

    public bool LayerAnimLoopIsNone => LayerAnimLoop == "none";
    public bool LayerAnimLoopIsPulse => LayerAnimLoop == "pulse";
    public bool LayerAnimLoopIsFloat => LayerAnimLoop == "float";
    public bool LayerAnimLoopIsWiggle => LayerAnimLoop == "wiggle";
    public bool LayerAnimLoopIsBlink => LayerAnimLoop == "blink";
    public bool LayerAnimLoopIsKenBurns => LayerAnimLoop == "kenburns";
    public bool LayerAnimLoopIsShine => LayerAnimLoop == "shine";

    public bool LayerAnimSpeedIsSlow => LayerAnimSpeed == "slow";
    public bool LayerAnimSpeedIsMid => LayerAnimSpeed == "mid";
    public bool LayerAnimSpeedIsFast => LayerAnimSpeed == "fast";

    /// <summary>Lớp trong nhóm dùng chung khe hiệu ứng của sticker dẫn nhóm.</summary>
    private string AnimLoopSlotKey(string key)
    {
        // A layer with no group, or in a group with no sticker key, is its own slot.
        return StickerKeyOfGroup(GroupOf(key)) ?? key;
    }

    [RelayCommand]
    private void SetLayerAnimEnter(string code)
    {
        LayerAnimEnter = LayerAnimations.NormalizeEnter(code);
    }

    [RelayCommand]
    private void SetLayerAnimLoop(string code)
    {
        var loop = LayerAnimations.NormalizeLoop(code);
        // Pattern `is ... or ...` binds tighter than &&, so this reads as "Ken Burns offered and
        // loop is one of these". When Ken Burns is offered (background media), only "none" and
        // "kenburns" survive. For example, "pulse" on a background becomes "none".
        if (LayerAnimShowKenBurns && loop is "pulse" or "float" or "wiggle" or "blink" or "shine")
        {
            loop = "none";
        }

        // Ken Burns is dropped for any layer where it isn't offered.
        if (!LayerAnimShowKenBurns && loop == "kenburns")
        {
            loop = "none";
        }

        // Shine survives only where the editor offers it.
        if (!LayerAnimShowShine && loop == "shine")
        {
            loop = "none";
        }

        LayerAnimLoop = loop;
    }

    [RelayCommand]
    private void SetLayerAnimSpeed(string code)
    {
        LayerAnimSpeed = LayerAnimations.NormalizeSpeed(code);
    }

    [RelayCommand]
    private async Task PreviewLayerAnimAsync()
    {
        if (SelectedSceneLayer is null)
        {
            return;
        }

        // Sends an "enter" trigger to the host. It goes to the group's sticker when there is one.
        await TriggerLayerAnimAsync(SelectedSceneLayer, "enter").ConfigureAwait(true);
    }

    private LayerAnimationDocument? AnimDocFor(string key)
    {
        // Case-insensitive key match that returns the first document found, or null.
        return LayerAnims.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Get-or-create: a new document is added to LayerAnims at once, so later AnimDocFor calls find
    /// it.
    /// </summary>
    private LayerAnimationDocument EnsureAnimDoc(string key)
    {
        var doc = AnimDocFor(key);
        if (doc is not null)
        {
            return doc;
        }

        doc = new LayerAnimationDocument { Key = key };
        LayerAnims.Add(doc);
        return doc;
    }

    private IReadOnlyList<string> AnimGroupMemberKeys(string key)
    {
        // An ungrouped key is its own only member. A grouped key yields every rule key carrying
        // that group id, deduplicated ignoring case.
        var group = GroupOf(key);
        if (group is null)
        {
            return [key];
        }

        return LayerRules
            .Where(r => r.GroupId == group.Id)
            .Select(r => r.Key)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void RefreshLayerAnimEditor()
    {
        var layer = SelectedSceneLayer;
        // Only decor or background layers with non-video media count as still images. Text layers
        // may animate, but ShowLayerAnimSection follows still images only.
        var isStillImage = layer is not null
            && (layer.IsDecor || layer.IsBackground)
            && layer.Media is not null
            && !layer.Media.IsVideo;
        var canAnimate = (layer is not null && layer.IsText) | isStillImage;

        ShowLayerAnimSection = isStillImage;
        if (!canAnimate || layer is null)
        {
            LayerAnimGroupHint = "";
            return;
        }

        // Ken Burns is offered for background media, shine for other still images, and count-up
        // for dynamic text layers.
        LayerAnimShowKenBurns = layer.Media?.IsBackground ?? false;
        LayerAnimShowShine = isStillImage && !LayerAnimShowKenBurns;
        LayerAnimShowCountUp = layer.IsText && DecorTextIsDynamic;

        var slotKey = AnimLoopSlotKey(layer.Key);
        // The group slot's document wins; a layer's own document is read only if the slot has
        // none.
        var doc = AnimDocFor(slotKey) ?? AnimDocFor(layer.Key);

        _loadingLayerAnimEditor = true;
        try
        {
            LayerAnimEnter = LayerAnimations.NormalizeEnter(doc?.Enter);
            LayerAnimLoop = LayerAnimations.NormalizeLoop(doc?.Loop);
            // A stored shine on a layer that can't show shine is displayed as "none".
            if (!LayerAnimShowShine && LayerAnimLoop == "shine")
            {
                LayerAnimLoop = "none";
            }

            LayerAnimSpeed = LayerAnimations.NormalizeSpeed(doc?.Speed);
            LayerAnimBounce = doc?.BounceOnChange ?? false;
            // With no document at all, exit fade shows as on whenever the normalized default enter
            // is not "none".
            LayerAnimExitFade = doc?.ExitFade == true || (doc is null && LayerAnimEnter != "none");

            // Text motion is read from the layer's own document, not the shared slot document.
            LoadTextMotionEditor(layer.IsText ? AnimDocFor(layer.Key) : null, layer.IsText);

            if (layer.IsText)
            {
                // Count-up lives on the text layer model, matched by the id taken from the layer
                // key.
                var textId = TextIdFromKey(layer.Key);
                var text = _textLayers.FirstOrDefault(x => string.Equals(x.Id, textId, StringComparison.OrdinalIgnoreCase));
                LayerAnimCountUp = text?.CountUpOnPriceChange ?? false;
            }
        }
        finally
        {
            _loadingLayerAnimEditor = false;
        }

        // Only grouped layers get the hint that edits apply to the whole group.
        LayerAnimGroupHint = layer.HasGroup
            ? "Hiệu ứng chạy theo sticker — chỉnh ở đây áp dụng cả nhóm"
            : "";
    }

    private void ApplyLayerAnimEditor()
    {
        var layer = SelectedSceneLayer;
        if (layer is null)
        {
            return;
        }

        // Only text, decor and background layers carry effect documents.
        if (!(layer.IsText || layer.IsDecor || layer.IsBackground))
        {
            return;
        }

        var loop = LayerAnimations.NormalizeLoop(LayerAnimLoop);
        if (!LayerAnimShowShine && loop == "shine")
        {
            loop = "none";
        }

        // The cap is checked before anything is written. On failure the editor loop is reset to
        // "none" under the loading flag, and nothing is stored, persisted or pushed.
        if (LayerAnimations.WouldExceedLoopCap(LayerAnims, layer.Key, loop, AnimLoopSlotKey))
        {
            LastError = "Tối đa 6 hiệu ứng lặp cùng lúc";
            _loadingLayerAnimEditor = true;
            try
            {
                LayerAnimLoop = "none";
            }
            finally
            {
                _loadingLayerAnimEditor = false;
            }

            return;
        }

        // Shine has its own, smaller cap, checked separately after the loop cap passes.
        if (LayerAnimations.WouldExceedShineCap(LayerAnims, layer.Key, loop, AnimLoopSlotKey))
        {
            LastError = "Tối đa 3 vệt sáng cùng lúc";
            _loadingLayerAnimEditor = true;
            try
            {
                LayerAnimLoop = "none";
            }
            finally
            {
                _loadingLayerAnimEditor = false;
            }

            return;
        }

        var enter = LayerAnimations.NormalizeEnter(LayerAnimEnter);
        var speed = LayerAnimations.NormalizeSpeed(LayerAnimSpeed);
        var bounce = LayerAnimBounce;
        // Exit fade is stored only when there is an enter effect to reverse.
        var exitFade = LayerAnimExitFade && enter != "none";

        // Every group member gets identical values, so any member's document can stand for the
        // group.
        foreach (var key in AnimGroupMemberKeys(layer.Key))
        {
            var doc = EnsureAnimDoc(key);
            doc.Enter = enter;
            doc.Loop = loop;
            doc.Speed = speed;
            doc.BounceOnChange = bounce;
            doc.ExitFade = exitFade;
            // A document left with no effect and no exit fade is removed instead of being kept
            // empty.
            if (!doc.HasEffect && !doc.ExitFade)
            {
                LayerAnims.RemoveAll(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Rules are re-applied and the layout saved before the host push. The push is
        // fire-and-forget and is not awaited.
        DecorateLayersWithRules();
        PersistSceneLayout();
        _ = PushLayerAnimToHostAsync(layer);

        if (layer.IsText)
        {
            var textDoc = AnimDocFor(layer.Key);
            // Text motion is pushed only for text layers whose own document still has motion.
            if (textDoc is not null && textDoc.HasTextMotion)
            {
                _ = PushTextMotionAsync(layer, false);
            }
        }
    }

    private async Task PushLayerAnimToHostAsync(SceneLayerVm layer)
    {
        if (!_broadcast.IsConnected)
        {
            return;
        }

        var slotKey = AnimLoopSlotKey(layer.Key);
        var leadDoc = AnimDocFor(slotKey) ?? AnimDocFor(layer.Key);
        var hostId = HostIdOf(layer);

        // With no effective lead document, a clearing request ("none", "none", "mid", final flag
        // true) goes to this layer. It then goes to every other scene layer whose rule has the
        // same group id.
        if (leadDoc is null || !leadDoc.HasEffect)
        {
            try
            {
                await _broadcast.AnimateAsync(
                    new SourceAnimateRequest(hostId, "none", "none", "mid", null, true),
                    CancellationToken.None).ConfigureAwait(true);
            }
            catch
            {
            }

            // Each member's failure is caught on its own, so one failing host item doesn't stop
            // the rest from being cleared.
            var clearedGroup = GroupOf(layer.Key);
            if (clearedGroup is not null)
            {
                foreach (var member in SceneLayers.Where(l => l != layer && RuleFor(l.Key)?.GroupId == clearedGroup.Id))
                {
                    try
                    {
                        await _broadcast.AnimateAsync(
                            new SourceAnimateRequest(HostIdOf(member), "none", "none", "mid", null, true),
                            CancellationToken.None).ConfigureAwait(true);
                    }
                    catch
                    {
                    }
                }
            }

            return;
        }

        // The group's sticker host id is sent with each request. It is null if the group has no
        // sticker or the sticker isn't in the scene.
        var groupLead = ResolveAnimGroupLeadHostId(layer);
        try
        {
            await _broadcast.AnimateAsync(
                new SourceAnimateRequest(hostId, leadDoc.Enter, leadDoc.Loop, leadDoc.Speed, groupLead, false),
                CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
        }

        var group = GroupOf(layer.Key);
        if (group is not null)
        {
            // Members are found through their rules' group id, and each gets the lead document's
            // values rather than its own.
            foreach (var member in SceneLayers.Where(l => l != layer && RuleFor(l.Key)?.GroupId == group.Id))
            {
                try
                {
                    await _broadcast.AnimateAsync(
                        new SourceAnimateRequest(HostIdOf(member), leadDoc.Enter, leadDoc.Loop, leadDoc.Speed, groupLead, false),
                        CancellationToken.None).ConfigureAwait(true);
                }
                catch
                {
                }
            }
        }
    }

    private string? ResolveAnimGroupLeadHostId(SceneLayerVm layer)
    {
        // Returns the sticker's host id only when the group has a sticker key and that sticker is
        // present among SceneLayers.
        var stickerKey = StickerKeyOfGroup(GroupOf(layer.Key));
        if (stickerKey is null)
        {
            return null;
        }

        var sticker = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, stickerKey, StringComparison.OrdinalIgnoreCase));
        return sticker is not null ? HostIdOf(sticker) : null;
    }

    private async Task PushAllLayerAnimsToHostAsync()
    {
        if (!_broadcast.IsConnected)
        {
            return;
        }

        // Tracks slots already pushed, so a group of three layers sharing one sticker slot is
        // pushed once, not three times.
        var seenSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var layer in SceneLayers.Where(l => l.IsText || l.IsDecor || l.IsBackground))
        {
            // Layers without their own document are skipped entirely.
            if (AnimDocFor(layer.Key) is null)
            {
                continue;
            }

            var slot = AnimLoopSlotKey(layer.Key);
            if (seenSlots.Add(slot))
            {
                // Pushes as the layer whose key is the slot; if the sticker isn't in the scene,
                // the current layer stands in.
                var lead = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, slot, StringComparison.OrdinalIgnoreCase)) ?? layer;
                await PushLayerAnimToHostAsync(lead).ConfigureAwait(true);
            }
        }

        // Text motion is sent after all loop effects, one text layer at a time.
        var textLayers = SceneLayers
            .Where(l => l.IsText && AnimDocFor(l.Key) is { HasTextMotion: true })
            .ToList();
        foreach (var text in textLayers)
        {
            await PushTextMotionAsync(text, false).ConfigureAwait(true);
        }
    }

    private async Task TriggerLayerAnimAsync(SceneLayerVm layer, string kind)
    {
        if (!_broadcast.IsConnected)
        {
            return;
        }

        // The trigger goes to the group's sticker when it is in the scene, since grouped members
        // follow that lead.
        var leadKey = StickerKeyOfGroup(GroupOf(layer.Key)) ?? layer.Key;
        var lead = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, leadKey, StringComparison.OrdinalIgnoreCase)) ?? layer;
        try
        {
            await _broadcast.TriggerAnimationAsync(HostIdOf(lead), kind, CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    private async Task PauseLayerAnimAsync(SceneLayerVm layer, bool paused)
    {
        if (!_broadcast.IsConnected)
        {
            return;
        }

        try
        {
            await _broadcast.PauseAnimationAsync(HostIdOf(layer), paused, CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    private void BeginAnimPauseForDrag(SceneLayerVm layer)
    {
        // The id is stored before the pause call, which is not awaited.
        _animPausedHostId = HostIdOf(layer);
        _ = PauseLayerAnimAsync(layer, true);
    }

    private void ReleaseAnimPauseAfterDrag()
    {
        var hostId = _animPausedHostId;
        _animPausedHostId = null;
        // The stored id is cleared first, so a second release with nothing paused does nothing.
        if (string.IsNullOrWhiteSpace(hostId) || !_broadcast.IsConnected)
        {
            return;
        }

        try
        {
            // The resume call is not awaited, so this catch only sees exceptions thrown before the
            // call returns its task.
            _ = _broadcast.PauseAnimationAsync(hostId, false, CancellationToken.None);
        }
        catch
        {
        }
    }

    private void TriggerEnterIfAnimated(SceneLayerVm layer)
    {
        // Slot document first, then the layer's own. Enter runs only when one exists and its enter
        // isn't "none", ignoring case.
        var doc = AnimDocFor(AnimLoopSlotKey(layer.Key)) ?? AnimDocFor(layer.Key);
        if (doc is null)
        {
            return;
        }

        if (string.Equals(doc.Enter, "none", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _ = TriggerLayerAnimAsync(layer, "enter");
    }

    private void TriggerBounceOnChangeForSession()
    {
        // Reveal texts restart first, then every lead key with bounce enabled gets a debounced
        // bounce request.
        RestartRevealTexts();
        foreach (var leadKey in LayerAnimations.CollectBounceLeadKeys(LayerAnims, AnimLoopSlotKey))
        {
            RequestDebouncedBounce(leadKey);
        }
    }

    private void RequestDebouncedBounce(string leadKey)
    {
        if (string.IsNullOrWhiteSpace(leadKey))
        {
            return;
        }

        // An earlier pending request for this key is cancelled. Cancel is wrapped so that Dispose
        // still runs if Cancel throws.
        if (_bounceDebounce.TryGetValue(leadKey, out var previous))
        {
            try
            {
                previous.Cancel();
            }
            catch
            {
            }

            previous.Dispose();
        }

        // Example: three requests for one key within BounceDebounceMs leave only the last source
        // alive, so a single bounce fires.
        var cts = new CancellationTokenSource();
        _bounceDebounce[leadKey] = cts;
        var token = cts.Token;
        _ = DebouncedBounceAsync(leadKey, token);
    }

    private async Task DebouncedBounceAsync(string leadKey, CancellationToken token)
    {
        try
        {
            // A cancelled delay ends this call quietly; a newer request has taken over.
            await Task.Delay(BounceDebounceMs, token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The entry is removed only if it still holds this call's source, compared by token. A
        // newer request's source must stay in place.
        if (_bounceDebounce.TryGetValue(leadKey, out var cts) && cts.Token == token)
        {
            _bounceDebounce.Remove(leadKey);
            cts.Dispose();
        }

        // Cancellation is checked again after the delay, and the host must still be connected.
        if (token.IsCancellationRequested || !_broadcast.IsConnected)
        {
            return;
        }

        // The lead is found by exact key first, then as any layer whose slot equals the key.
        var layer = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, leadKey, StringComparison.OrdinalIgnoreCase))
            ?? SceneLayers.FirstOrDefault(l => string.Equals(AnimLoopSlotKey(l.Key), leadKey, StringComparison.OrdinalIgnoreCase));
        if (layer is null)
        {
            return;
        }

        // The bounce fires only if the slot or layer document still has BounceOnChange set when
        // the delay ends.
        var doc = AnimDocFor(leadKey) ?? AnimDocFor(layer.Key);
        if (doc is null || !doc.BounceOnChange)
        {
            return;
        }

        await TriggerLayerAnimAsync(layer, "bounce").ConfigureAwait(true);
    }

    private void ApplyDefaultStickerGroupAnim(IEnumerable<string> keys, string? stickerCloudId = null)
    {
        // Keys are deduplicated ignoring case; an empty list changes nothing.
        var memberKeys = keys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (memberKeys.Count == 0)
        {
            return;
        }

        // The lead is the first key whose scene layer is a sticker candidate, otherwise the first
        // key.
        var leadKey = memberKeys.FirstOrDefault(k =>
        {
            var layer = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, k, StringComparison.OrdinalIgnoreCase));
            return layer is not null && IsStickerCandidate(layer);
        }) ?? memberKeys[0];

        var preset = StickerTextPresets.AnimFor(stickerCloudId);
        // A false result from the group default is reported as the six-loop cap error.
        if (!LayerAnimations.ApplyStickerGroupDefault(LayerAnims, memberKeys, leadKey, preset, AnimLoopSlotKey))
        {
            LastError = "Tối đa 6 hiệu ứng lặp cùng lúc";
        }
    }

    private bool HidesViaExit(SceneLayerVm layer)
    {
        // Exit-based hiding applies only while connected and when the slot or layer has a
        // document. The decision itself comes from its exit fade and enter values.
        if (_broadcast.IsConnected)
        {
            var doc = AnimDocFor(AnimLoopSlotKey(layer.Key)) ?? AnimDocFor(layer.Key);
            if (doc is not null)
            {
                return LayerAnimations.ShouldHideViaExit(doc.ExitFade, doc.Enter);
            }
        }

        return false;
    }

    private async Task HideLayerWithOptionalExitAsync(SceneLayerVm layer)
    {
        if (HidesViaExit(layer))
        {
            // The exit trigger goes to the group lead. On success the layer is not hidden directly
            // here.
            var leadKey = StickerKeyOfGroup(GroupOf(layer.Key)) ?? layer.Key;
            var lead = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, leadKey, StringComparison.OrdinalIgnoreCase)) ?? layer;
            try
            {
                await _broadcast.TriggerAnimationAsync(HostIdOf(lead), "exit", CancellationToken.None).ConfigureAwait(true);
                return;
            }
            catch
            {
                // không chạy được hiệu ứng thoát thì ẩn trực tiếp
            }
        }

        try
        {
            // Reached when no exit applies or the exit trigger threw: the layer's own host item is
            // hidden.
            await _broadcast.SetVisibleAsync(HostIdOf(layer), false, CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    // ── Màu lớp ───────────────────────────────────────────────────────────

    public IReadOnlyList<LayerColorChipVm> LayerColorPresets { get; } = new LayerColorChipVm[]
    {
        new("none", "Gốc"),
        new("bw", "Đen trắng"),
        new("sepia", "Cổ điển"),
        new("warm", "Ấm"),
        new("cool", "Lạnh"),
        new("vivid", "Rực rỡ"),
        new("soft", "Dịu"),
        new("dark", "Tối"),
        new("pink", "Hồng"),
    };

    /// <summary>
    /// The empty value stands for no tint; the other swatches pass their hex as the colour.
    /// </summary>
    public IReadOnlyList<LayerColorChipVm> LayerTintSwatches { get; } = new LayerColorChipVm[]
    {
        new("", "Không phủ màu"),
        new("#E0B080", "Nâu cổ điển", "#E0B080"),
        new("#FFD9B0", "Cam ấm", "#FFD9B0"),
        new("#C4DAFF", "Xanh lạnh", "#C4DAFF"),
        new("#FFC2D8", "Hồng", "#FFC2D8"),
    };

    public bool LayerColorHasTint => !string.IsNullOrEmpty(LayerColorTint);

    public bool ShowImageColorTab => LayerSetupIsMedia;

    public bool ImageSetupTabIsColor => ShowImageColorTab && ImageSetupTab == "color";

    private VideoFilterSettings? LookFor(MediaCardVm card)
    {
        var rule = RuleFor(DecorKey(card));
        var look = rule?.Look;
        var rawOpacity = card.Item.Opacity;
        // Opacity outside (0, 1] is treated as 1, then raised to at least 0.05. For example, 0.02
        // gives 0.05, 0 gives 1, and 1.5 gives 1.
        var opacity = Math.Clamp(rawOpacity > 0d && rawOpacity <= 1d ? card.Item.Opacity : 1d, 0.05, 1d);
        // Cover is true for any non-background layer whose rule has no frame.
        var cover = !card.IsBackground && !card.Item.IsBackground && rule?.Frame is null;

        // Null means nothing to apply: neutral or absent look, full opacity, and no cover. Because
        // plain decor always has cover, only background or framed layers can return null.
        if ((look is null || look.IsNeutral) && opacity >= 1d && !cover)
        {
            return null;
        }

        look ??= new LayerLookDocument();

        // Hue is passed through in degrees. Saturation and contrast map to -1..1, and brightness
        // maps to -0.5..0.5, so brightness 60 gives 0.3.
        return new VideoFilterSettings
        {
            HueShift = Math.Clamp(look.Hue, -180, 180),
            Saturation = Math.Clamp(look.Saturation, -100, 100) / 100d,
            Brightness = Math.Clamp(look.Brightness, -100, 100) / 200d,
            Contrast = Math.Clamp(look.Contrast, -100, 100) / 100d,
            ColorMultiply = TintMultiply(look.Tint, look.TintAmount),
            ColorAdd = look.Add ?? "",
            Opacity = opacity,
            Cover = cover
        };
    }

    /// <summary>Trộn màu tint với trắng theo cường độ (0–100) thành màu nhân #RRGGBB.</summary>
    private static string TintMultiply(string? tint, int amount)
    {
        // Without a tint or with a non-positive amount there is no multiply colour.
        if (string.IsNullOrEmpty(tint) || amount <= 0)
        {
            return "";
        }

        var hex = tint.TrimStart('#');
        // With eight hex digits, the first two are dropped and the last six are kept as RRGGBB.
        if (hex.Length == 8)
        {
            hex = hex[2..];
        }

        // Anything that isn't six valid hex digits gives no multiply colour.
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return "";
        }

        var strength = Math.Clamp(amount, 0, 100) / 100d;

        // Each channel moves from white toward the tint by strength. Math.Round rounds halves to
        // even.
        int Mix(int channel) => (int)Math.Round(255d + (channel - 255) * strength);

        // Example: tint #E0B080 at amount 50 gives 239.5→240, 215.5→216, 191.5→192, so #F0D8C0.
        // Amount 100 returns the tint itself.
        return $"#{Mix((rgb >> 16) & 255):X2}{Mix((rgb >> 8) & 255):X2}{Mix(rgb & 255):X2}";
    }

    private static string LookSignature(VideoFilterSettings? filter)
    {
        // A null or neutral filter gives an empty signature.
        if (filter is null || filter.IsNeutral)
        {
            return "";
        }

        // Every field is formatted with the invariant culture and fixed precision. Filters that
        // format the same therefore give identical strings.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{filter.HueShift:0.##}|{filter.Saturation:0.###}|{filter.Brightness:0.###}|{filter.Contrast:0.###}|{filter.ColorMultiply}|{filter.ColorAdd}|{filter.Opacity:0.###}|{filter.Cover}");
    }
}
