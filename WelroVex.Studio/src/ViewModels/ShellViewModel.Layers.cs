using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;
using Microsoft.Win32;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    private void SaveLayerShowRule()
    {
        // While _loadingRuleEditor is set, nothing is written back.
        if (_loadingRuleEditor) return;
        var layer = SelectedSceneLayer;
        if (layer is null) return;
        // An unparsable product code stores null, meaning no product condition.
        var showWhen = LayerShowWhen.Normalize(LayerShowWhenCode);
        Guid? showProduct = Guid.TryParse(LayerShowProductCode, out var guid) ? guid : null;

        // For a grouped layer the rule is stored on the group, so it applies to every member. The
        // layer's own rule is left unchanged.
        var group = GroupOf(layer.Key);
        if (group is not null)
        {
            group.ShowWhen = showWhen;
            group.ShowProductId = showProduct;
        }
        else
        {
            var rule = EnsureRule(layer.Key);
            rule.ShowWhen = showWhen;
            rule.ShowProductId = showProduct;
        }

        var anchor = ProductSlotSiblings(layer).FirstOrDefault();
        // The catalog is persisted and chrome refreshed only when alignment actually changed
        // something.
        if (anchor is not null && AlignProductSlots(anchor.Key))
        {
            RequestPreviewLayerChromeRefresh?.Invoke();
            PersistLibraryCatalog();
        }

        PersistSceneLayout();
        // This runs without being awaited.
        _ = ApplyLayerRulesAsync();
    }

    private void PruneEmptyGroups()
    {
        // Iterate over a copy because groups are removed inside the loop.
        foreach (var group in LayerGroups.ToList())
        {
            var members = LayerRules.Where(r => r.GroupId == group.Id).ToList();
            // A group with zero or one member is dissolved, and any remaining member is ungrouped.
            if (members.Count <= 1)
            {
                foreach (var member in members) member.GroupId = null;
                LayerGroups.Remove(group);
            }
        }
    }

    /// <summary>
    /// Bắt đầu kéo/zoom: ghi lại vị trí các layer cùng nhóm.
    /// Zoom sticker: lưu toạ độ tương đối của sibling so với sticker.
    /// Kéo: lưu toạ độ tuyệt đối ban đầu để dời cả nhóm theo delta.
    /// </summary>
    public void BeginGroupDragCapture(SceneLayerVm? moving = null, bool isResize = false)
    {
        moving ??= SelectedSceneLayer;
        // Clear all capture state first so an earlier drag's data can't apply if this method
        // returns early.
        _groupDragRel = null;
        _groupDragKey = null;
        _groupDragByDelta = false;
        _groupDragAbs = null;
        // Tạm dừng anim của layer trong lúc kéo.
        if (moving is not null) BeginAnimPauseForDrag(moving);
        // Mọi layer kéo (chữ / ảnh / TVC / sản phẩm): các layer bám theo cũng được ghi lại.
        BeginFollowerCapture(moving, isResize);
        if (moving is null) return;
        var group = GroupOf(moving.Key);
        if (group is null) return;

        var siblings = SceneLayers
            .Where(l => l != moving && RuleFor(l.Key)?.GroupId == group.Id && !l.Locked)
            .ToList();
        if (siblings.Count == 0) return;

        // Resizing a grouped layer that isn't a sticker captures nothing, so its siblings stay
        // put.
        if (isResize && IsStickerCandidate(moving))
        {
            // The 0.001 floor avoids dividing by a zero size. Offsets are stored as fractions of
            // the sticker size. Example: sticker X 0.2, W 0.5 and sibling X 0.3 give RelX 0.2.
            var sw = Math.Max(0.001, moving.NormW);   // tránh chia cho 0
            var sh = Math.Max(0.001, moving.NormH);
            _groupDragKey = moving.Key;
            _groupDragRel = siblings.ToDictionary(
                s => s.Key,
                s => ((s.NormX - moving.NormX) / sw,
                      (s.NormY - moving.NormY) / sh,
                      s.NormW / sw,
                      s.NormH / sh),
                StringComparer.OrdinalIgnoreCase);
            return;
        }
        if (isResize) return;

        _groupDragKey = moving.Key;
        _groupDragByDelta = true;
        _groupDragOriginX = moving.NormX;
        _groupDragOriginY = moving.NormY;
        _groupDragAbs = siblings.ToDictionary(
            s => s.Key,
            s => (s.NormX, s.NormY, s.NormW, s.NormH),
            StringComparer.OrdinalIgnoreCase);
    }

    private void MoveGroupSiblingsLive(SceneLayerVm moving)
    {
        if (GroupOf(moving.Key) is null) return;

        // Sticker zoom: giữ tương đối của các sibling.
        if (_groupDragRel is not null && IsStickerCandidate(moving))
        {
            ApplyGroupRelatives(moving);
            return;
        }
        // Kéo: đồng bộ tài liệu của các layer nhóm theo toạ độ Norm hiện tại.
        if (_groupDragByDelta)
        {
            SyncGroupedSiblingDocsFromNorms(moving);
            return;
        }
        if (moving.IsText) ClampAttachedTextToSticker(moving);
    }

    /// <summary>
    /// Đồng bộ LIVE tài liệu của các layer trong nhóm theo toạ độ Norm hiện tại.
    /// Với chữ, độ dời (Norm - toạ độ cũ) được cộng vào DrawX/DrawY để giữ tương đối với sticker.
    /// </summary>
    private void SyncGroupedSiblingDocsFromNorms(SceneLayerVm moving)
    {
        var group = GroupOf(moving.Key);
        if (group is null) return;
        // Đẩy chữ lên host tối đa mỗi 80 ms khi đang live.
        var push = _broadcast.IsConnected && (DateTime.UtcNow - _groupTextPushUtc).TotalMilliseconds >= 80;
        if (push) _groupTextPushUtc = DateTime.UtcNow;
        foreach (var layer in SceneLayers.Where(x => RuleFor(x.Key)?.GroupId == group.Id))
        {
            if (layer.IsText)
            {
                var text = TextByKey(layer.Key);
                if (text is not null)
                {
                    // Giữ tương đối chữ ↔ sticker: cộng độ dời vào DrawX/DrawY đã bake.
                    if (text.DrawX is { } dx) text.DrawX = dx + (layer.NormX - text.X);
                    if (text.DrawY is { } dy) text.DrawY = dy + (layer.NormY - text.Y);
                    // The dragged layer and layers without a SourceId are never pushed here. The
                    // push is not awaited.
                    if (push && !ReferenceEquals(layer, moving) && !string.IsNullOrEmpty(layer.SourceId))
                        _ = PushGroupTextNowAsync(layer);
                    text.X = layer.NormX;
                    text.Y = layer.NormY;
                    text.W = layer.NormW;
                    text.H = layer.NormH;
                    if (string.Equals(text.Id, _activeTextId, StringComparison.OrdinalIgnoreCase))
                    {
                        // This flag is held while the DecorTextNorm fields are set from the layer.
                        // The finally block resets it even if a setter throws.
                        _suppressTextNormRefresh = true;
                        try
                        {
                            DecorTextNormX = layer.NormX;
                            DecorTextNormY = layer.NormY;
                            DecorTextNormW = layer.NormW;
                            DecorTextNormH = layer.NormH;
                        }
                        finally { _suppressTextNormRefresh = false; }
                    }
                    // A text with a document skips the Media update. A text layer without a
                    // document falls through to it.
                    continue;
                }
            }
            // Lá sticker / media: cập nhật toạ độ của mục Media.
            if (layer.Media is not null)
            {
                layer.Media.Item.NormX = layer.NormX;
                layer.Media.Item.NormY = layer.NormY;
                layer.Media.Item.NormW = layer.NormW;
                layer.Media.Item.NormH = layer.NormH;
            }
        }
    }

    /// <summary>
    /// Đẩy ngay vị trí của một chữ trong nhóm lên host (dùng DrawX/DrawY đã bake nếu chữ box-fit).
    /// </summary>
    private async Task PushGroupTextNowAsync(SceneLayerVm text)
    {
        try
        {
            // When the canvas size isn't cached yet, 1080×1920 is assumed. Example: NormX 0.5
            // becomes x 540.
            var cw = _cachedCanvasW > 0 ? _cachedCanvasW : 1080;
            var ch = _cachedCanvasH > 0 ? _cachedCanvasH : 1920;
            double x = text.NormX * cw, y = text.NormY * ch;
            var doc = TextByKey(text.Key);
            // Baked coordinates are used only when the text is box-fit and both DrawX and DrawY
            // are set.
            if (doc is { IsBoxFit: true, DrawX: { } dx, DrawY: { } dy }) { x = dx * cw; y = dy * ch; }
            await SetTurnedTransformAsync(new(text.SourceId!, x, y, 0, 0, 0, null, null)).ConfigureAwait(true);
        }
        catch { }
    }

    /// <summary>Zoom sticker: các sibling giữ vị trí và kích thước tương đối với sticker.</summary>
    private void ApplyGroupRelatives(SceneLayerVm sticker)
    {
        // Relatives only apply when the captured key matches the layer being resized.
        if (_groupDragRel is null || _groupDragKey != sticker.Key) return;
        foreach (var layer in SceneLayers.Where(l => _groupDragRel.ContainsKey(l.Key)))
        {
            if (!_groupDragRel.TryGetValue(layer.Key, out var rel)) continue;
            // The minimum sizes 0.02 × 0.015 match the floors used by the clamp and placement
            // code.
            double w = Math.Max(0.02, rel.RatioW * sticker.NormW);
            double h = Math.Max(0.015, rel.RatioH * sticker.NormH);
            var (x, y) = (sticker.NormX + rel.RelX * sticker.NormW,
                          sticker.NormY + rel.RelY * sticker.NormH);
            MoveLayerBox(layer, x, y, w, h);
        }
    }

    /// <summary>Kéo: dời các layer còn lại của nhóm theo delta của layer đang kéo.</summary>
    private void ApplyGroupDelta(SceneLayerVm text)
    {
        if (!_groupDragByDelta || _groupDragAbs is null || _groupDragKey != text.Key) return;
        double dx = text.NormX - _groupDragOriginX;
        double dy = text.NormY - _groupDragOriginY;
        foreach (var layer in SceneLayers.Where(l => _groupDragAbs.ContainsKey(l.Key)))
        {
            if (!_groupDragAbs.TryGetValue(layer.Key, out var abs)) continue;
            MoveLayerBox(layer, abs.X + dx, abs.Y + dy, abs.W, abs.H);
        }
    }

    /// <summary>Mỗi khung preview khi kéo: các layer trong nhóm dời theo real-time.</summary>
    public void NotifyGroupDragFrame()
    {
        if (SelectedSceneLayer is null) return;
        FollowersLive(SelectedSceneLayer);
        // Followers move every frame even when no group capture is active.
        if (_groupDragRel is null && _groupDragAbs is null) return;
        // Chỉ đồng bộ nhẹ Norm → model; commit lên host một lần lúc thả (EndGroupDrag).
        SyncPersistFieldsFromLayerLiveLight(SelectedSceneLayer);
        MoveGroupSiblingsLive(SelectedSceneLayer);
    }

    private void EndGroupDrag()
    {
        EndFollowerDrag(SelectedSceneLayer);
        if (_groupDragRel is not null || _groupDragAbs is not null)
        {
            var sticker = SelectedSceneLayer;
            // Áp dụng lần cuối theo khung cuối cùng rồi commit.
            if (sticker is not null && _groupDragKey == sticker.Key)
            {
                if (_groupDragRel is not null && IsStickerCandidate(sticker)) ApplyGroupRelatives(sticker);
                else if (_groupDragByDelta) SyncGroupedSiblingDocsFromNorms(sticker);
            }
            // Collect the keys from both capture modes before clearing them. The pushes below
            // depend on this list, not on the cleared fields.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_groupDragRel is not null) foreach (var k in _groupDragRel.Keys) keys.Add(k);
            if (_groupDragAbs is not null) foreach (var k in _groupDragAbs.Keys) keys.Add(k);
            var movedLayers = SceneLayers.Where(l => keys.Contains(l.Key)).ToList();
            _groupDragRel = null;
            _groupDragAbs = null;
            _groupDragKey = null;
            _groupDragByDelta = false;
            foreach (var layer in movedLayers)
            {
                if (layer.IsText)
                {
                    var text = TextByKey(layer.Key);
                    // A box-fit text that isn't open in the editor is upserted whole. The one
                    // being edited gets a decor refresh instead. Neither goes through the plain
                    // transform push.
                    if (text is { IsBoxFit: true } && !string.Equals(text.Id, _activeTextId, StringComparison.OrdinalIgnoreCase))
                    {
                        UpsertTextItemBasicAsync(text);
                        continue;
                    }
                    // Chữ box-fit đang chỉnh trên panel: làm mới chữ trang trí.
                    if (text is { IsBoxFit: true })
                    {
                        ScheduleDecorTextRefresh(30);
                        continue;
                    }
                }
                PushLayerTransformAsync(layer, false);
            }
            PersistLibraryCatalog();   // lưu DrawX/DrawY bền, để đóng-mở app KHÔNG mất.
            PersistSceneLayout();
        }
        else
        {
            _groupDragRel = null;
            _groupDragAbs = null;
            _groupDragKey = null;
            _groupDragByDelta = false;
        }
        // Kéo/zoom xong: trả anim về.
        ReleaseAnimPauseAfterDrag();
    }

    /// <summary>
    /// Giữ chữ trong khung sticker của nhóm: thu kích thước về tối đa bằng sticker và kẹp vị trí vào trong.
    /// </summary>
    public bool ClampAttachedTextToSticker(SceneLayerVm textLayer)
    {
        if (!textLayer.IsText) return false;
        var stickerKey = StickerKeyOfGroup(GroupOf(textLayer.Key));
        if (stickerKey is null) return false;
        var sticker = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, stickerKey, StringComparison.OrdinalIgnoreCase));
        if (sticker is null) return false;

        double w = Math.Max(0.02, textLayer.NormW);
        double h = Math.Max(0.015, textLayer.NormH);
        // Text is shrunk to the sticker size but never below the minimum, so it can still overhang
        // a very small sticker.
        if (w > sticker.NormW) w = Math.Max(0.02, sticker.NormW);
        if (h > sticker.NormH) h = Math.Max(0.015, sticker.NormH);

        double maxX = sticker.NormX + sticker.NormW - w;
        double maxY = sticker.NormY + sticker.NormH - h;
        // The Math.Max keeps the upper bound at or above the lower one, because Math.Clamp throws
        // when max < min. That case happens when the text stays wider than a sticker narrower than
        // the 0.02 minimum.
        double x = Math.Clamp(textLayer.NormX, sticker.NormX, Math.Max(sticker.NormX, maxX));
        double y = Math.Clamp(textLayer.NormY, sticker.NormY, Math.Max(sticker.NormY, maxY));

        // Returns false when nothing moved by at least 1e-5, so callers can skip redundant
        // updates.
        if (Math.Abs(x - textLayer.NormX) < 0.00001 && Math.Abs(y - textLayer.NormY) < 0.00001 &&
            Math.Abs(w - textLayer.NormW) < 0.00001 && Math.Abs(h - textLayer.NormH) < 0.00001) return false;

        MoveLayerBox(textLayer, x, y, w, h);
        return true;
    }

    /// <summary>Chữ trong nhóm sticker: nằm ngoài sticker thì đưa về giữa; đang chồng lên thì kẹp vào trong.</summary>
    public bool SnapGroupedLayersNearEachOther(SceneLayerVm moved)
    {
        if (moved is null || GroupOf(moved.Key) is not { } group) return false;
        var stickerKey = StickerKeyOfGroup(group);
        if (stickerKey is null) return false;
        var sticker = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, stickerKey, StringComparison.OrdinalIgnoreCase));
        if (sticker is null) return false;

        bool changed = false;
        foreach (var text in SceneLayers.Where(l => l.IsText && !l.Locked && RuleFor(l.Key)?.GroupId == group.Id))
        {
            // Text is kept no larger than the sticker. Text that doesn't touch the sticker is
            // re-centred on it. Overlapping text is only clamped.
            double w = Math.Max(0.02, Math.Min(text.NormW, sticker.NormW));
            double h = Math.Max(0.015, Math.Min(text.NormH, sticker.NormH));
            bool overlap = BoxesOverlap(text.NormX, text.NormY, text.NormW, text.NormH,
                                        sticker.NormX, sticker.NormY, sticker.NormW, sticker.NormH);
            if (!overlap)
            {
                double x = sticker.NormX + (sticker.NormW - w) / 2;
                double y = sticker.NormY + (sticker.NormH - h) / 2;
                MoveLayerBox(text, x, y, w, h);
                changed = true;
            }
            else if (ClampAttachedTextToSticker(text))
                changed = true;
        }
        return changed;
    }

    /// <summary>
    /// The comparisons are strict, so boxes that only share an edge don't count as overlapping.
    /// </summary>
    private static bool BoxesOverlap(double ax, double ay, double aw, double ah, double bx, double by, double bw, double bh) =>
        ax < bx + bw && ax + aw > bx && ay < by + bh && ay + ah > by;

    /// <summary>Đặt toạ độ mới, giữ kích thước.</summary>
    private void MoveLayerTo(SceneLayerVm layer, double x, double y) => MoveLayerBox(layer, x, y, layer.NormW, layer.NormH);

    private void MoveLayerBox(SceneLayerVm layer, double x, double y, double w, double h)
    {
        layer.NormX = x; layer.NormY = y; layer.NormW = w; layer.NormH = h;
        if (layer.Media is not null)
        {
            layer.Media.Item.NormX = x; layer.Media.Item.NormY = y; layer.Media.Item.NormW = w; layer.Media.Item.NormH = h;
        }
        else if (layer.IsText)
        {
            var topic = TextByKey(layer.Key);
            if (topic is not null)
            {
                topic.X = x; topic.Y = y; topic.W = w; topic.H = h;
                // Chữ đang chỉnh: panel không nghe PropertyChanged của SceneLayerVm — đồng bộ form.
                if (string.Equals(topic.Id, _activeTextId, StringComparison.OrdinalIgnoreCase))
                {
                    _suppressTextNormRefresh = true;
                    try
                    {
                        DecorTextNormX = x;
                        DecorTextNormY = y;
                        DecorTextNormW = w;
                        DecorTextNormH = h;
                    }
                    finally { _suppressTextNormRefresh = false; }
                }
            }
        }
    }

    /// <summary>Context menu (layer đang chọn): bỏ gắn chữ khỏi sticker.</summary>
    [RelayCommand]
    private async Task UnlinkTextFromStickerAsync(SceneLayerVm? layer)
    {
        if (layer is null || !layer.IsText || !layer.HasGroup) return;
        var stickerName = layer.GroupName ?? "sticker";
        var answer = await RequestConfirmAsync(
            "Bỏ gắn sticker?",
            $"Chữ sẽ không còn đi cùng “{stickerName}”. Bạn vẫn có thể gắn lại ở tab Gắn sticker.",
            "Bỏ gắn", "Hủy");
        if (answer != StudioConfirmResult.Primary) return;
        EnsureRule(layer.Key).GroupId = null;
        // Unlinking can leave the sticker as the only member, and pruning then dissolves that
        // group.
        PruneEmptyGroups();
        PersistSceneLayout();
        DecorateLayersWithRules();
        if (SelectedSceneLayer == layer) RefreshStickerAttachOptions();
        await ApplyLayerRulesAsync();
    }

    /// <summary>Mở/đóng menu thêm chữ.</summary>
    [RelayCommand]
    private void ToggleTextAddMenu()
    {
        IsTextAddMenuOpen = !IsTextAddMenuOpen;
    }

    private async Task BindStickerWithTextAsync(MediaCardVm card, string? stickerId = null)
    {
        // Card không chỉ nằm trong Thư viện: nhân bản cho phiên hiện tại.
        if (!card.Item.IsLibraryOnly)
            card = DuplicateDecorCardForSession(card);
        // Card chỉ nằm trong Thư viện: đưa lên phiên và đặt toạ độ ban đầu.
        else
        {
            card.Item.IsLibraryOnly = false;
            ApplyNewLayerOriginalNorms(card.Item);
        }
        SaveActiveTextFromEditor();
        // Blank non-dynamic texts are dropped before the 10-text limit is checked, so they don't
        // use up slots.
        _textLayers.RemoveAll(t => string.IsNullOrWhiteSpace(t.Text) && !t.IsDynamic);
        // Mỗi sticker mẫu 1 bộ chữ đặt ĐÚNG slot thiết kế (giá/nút…) — theo StickerTextPresets.
        var presets = WelroVex.Studio.Services.StickerTextPresets.For(stickerId ?? card.Item.CloudAssetId);
        // This fallback guarantees at least one preset, so added[0] below always exists when the
        // limit allows.
        if (presets.Count == 0)
            presets = new WelroVex.Studio.Services.StickerTextPresets.Entry[]
            {
                new() { Text = "Nhập chữ", X = 0.15, Y = 0.25, W = 0.7, H = 0.5, Outline = true },
            };
        var added = new List<TextLayerDocument>();
        // When the limit would be exceeded, no group or text is created, but the persist and
        // rebuild steps below still run.
        if (_textLayers.Count + presets.Count <= 10)
        {
            // The group id is "g" plus 8 hex characters from a new Guid.
            var group = new LayerGroupDocument { Id = "g" + Guid.NewGuid().ToString("N")[..8], Name = TagOf(DecorKey(card)) };
            LayerGroups.Add(group);
            EnsureRule(DecorKey(card)).GroupId = group.Id;

            foreach (var preset in presets)
            {
                bool dyn = DynamicTextResolver.HasTokens(preset.Text);
                var text = new TextLayerDocument
                {
                    Id = _textLayers.Count == 0 ? "text" : NewTextLayerId(),
                    Text = preset.Text, Visible = true, FitMode = FitModeBox, FontSizeAuto = true, FontSize = 160, Align = "center",
                    Color = preset.Color, Outline = preset.Outline, OutlineColor = preset.OutlineColor, OutlineSize = preset.Outline ? 2 : 0,
                    Template = dyn ? preset.Text : null, Source = "current" /* luôn theo sp đang lên sóng */, WhenEmpty = "hide", PriceFormat = "k",
                };
                if (dyn)
                {
                    text.Text = ShownDynamicText(preset.Text, text.Source, text.WhenEmpty, text.Fallback, text.PriceFormat,
                        out _, out _);
                }
                _textLayers.Add(text);
                EnsureRule(text.Key).GroupId = group.Id;
                // New texts are removed from the saved z-order so they take a default position
                // instead of a stale one.
                _sceneLayout.ZOrderKeys?.RemoveAll(k => string.Equals(k, text.Key, StringComparison.OrdinalIgnoreCase));
                added.Add(text);
            }
            PlaceStickerTexts(card, added, presets);
            LoadTextIntoEditor(added[0]);
            DecorToolIsText = true;
            // Anim mặc định cho cả nhóm: sticker + các chữ vừa thêm.
            var members = new List<string>{ DecorKey(card) };
            members.AddRange(added.Select(t => t.Key));
            ApplyDefaultStickerGroupAnim(members, stickerId ?? card.Item.Id);
        }
        else
            LastError = string.Format(_localizer["Live_TextLayerLimit"], 10);
        PersistLibraryCatalog();
        RebuildSceneLayers();
        RefreshDecorLibraryVisible();
        PersistSceneLayout();   // DrawX/DrawY + ZOrderKeys xuống disk.

        if (_broadcast.IsConnected)
        {
            // Live: lá sticker TRƯỚC, chữ SAU cùng lượt.
            await BindDecorIntoLiveHostAsync(card);
            // Kích thước sticker trên live có thể đổi sau khi gắn: đặt lại chữ nếu cần.
            if (added.Count > 0 && PlaceStickerTexts(card, added, presets))
                LoadTextIntoEditor(added[0]);
            // Starts at 1 because added[0] is loaded in the editor and sent by
            // AddTextOverlayLiveAsync.
            for (int i = 1; i < added.Count; i++)
                await UpsertTextItemBasicAsync(added[i]);
            if (added.Count > 0) await AddTextOverlayLiveAsync();
            // Skip the first text, which has already been added through the overlay path.
            foreach (var t in added.Skip(1)) BringLayerToFront(t.Key, true);
            await PushAllLayerAnimsToHostAsync(); // chữ mới gắn → đồng bộ Anim trên live
        }
        else
        {
            if (!card.IsBackground) BringLayerToFront(DecorKey(card), true);
            ScheduleLiveSceneRefresh(120);
        }
        // Chữ động: áp dụng giá trị động; ngược lại đồng bộ luật layer.
        if (added.Any(t => t.IsDynamic)) ApplyDynamicTexts();
        else await ApplyLayerRulesAsync();
    }

    /// <summary>Đặt các chữ vào khung sticker theo preset; trả về true nếu có thay đổi.</summary>
    private bool PlaceStickerTexts(MediaCardVm card, IReadOnlyList<TextLayerDocument> texts,
        IReadOnlyList<WelroVex.Studio.Services.StickerTextPresets.Entry> presets)
    {
        var m = card.Item;
        bool changed = false;
        for (int i = 0; i < texts.Count && i < presets.Count; i++)
        {
            var text = texts[i];
            var p = presets[i];
            // Preset fractions are relative to the sticker box. Example: sticker X 0.1, W 0.4 with
            // preset X 0.15, W 0.7 gives w 0.28 and x 0.16.
            double w = Math.Max(0.02, m.NormW * p.W), h = Math.Max(0.015, m.NormH * p.H);
            // Capping w and h at the sticker size keeps the Clamp bounds ordered.
            if (w > m.NormW) w = m.NormW;
            if (h > m.NormH) h = m.NormH;
            double x = m.NormX + m.NormW * p.X, y = m.NormY + m.NormH * p.Y;
            x = Math.Clamp(x, m.NormX, m.NormX + m.NormW - w);
            y = Math.Clamp(y, m.NormY, m.NormY + m.NormH - h);
            // Any combined change above 0.0005 counts as changed. That result tells the caller
            // whether to reload the editor.
            changed |= Math.Abs(text.X - x) + Math.Abs(text.Y - y) + Math.Abs(text.W - w) + Math.Abs(text.H - h) > 0.0005;
            text.X = x; text.Y = y; text.W = w; text.H = h;
            // The font size is raised to at least 160 and never lowered.
            if (text.FontSize < 160) text.FontSize = 160;
        }
        return changed;
    }

    /// <summary>Thư mục cache các file TVC đã tải về.</summary>
    private static string TvcCacheDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "tvc-cache");

    /// <summary>Menu ⊕ trong Media layer: tải ảnh/video local, hoặc gắn TVC từ API.</summary>
    [RelayCommand]
    private void ToggleMediaAddMenu() => IsMediaAddMenuOpen = !IsMediaAddMenuOpen;

    [RelayCommand]
    private void ImportDecorFromMenu()
    {
        IsMediaAddMenuOpen = false;
        if (ImportDecorCommand.CanExecute(null))
            ((System.Windows.Input.ICommand)ImportDecorCommand).Execute(null);
    }

    // ---- Sticker TVC động: mỗi sticker TVC gắn dài hạn NGOÀI Thư viện (link tvc → file cache). ----

    /// <summary>"image"/"video" nếu card đang gắn TVC động, ngược lại null.</summary>
    private string? DynamicTvcKindOf(MediaCardVm card)
    {
        var tag = RuleFor(DecorKey(card))?.DynamicTvc;
        // Only the image tag or "video" counts. Any other tag reads as not dynamic.
        return tag is DynamicTvcImage or "video" ? tag : null;
    }

    /// <summary>File cache hiện tại của sticker TVC động (null nếu chưa tải / không phải TVC).</summary>
    private string? DynamicTvcPathOf(MediaCardVm card)
        => DynamicTvcKindOf(card) is not null && _tvcLayers.TryGetValue(card.Id, out var st) ? st.Path : null;

    /// <summary>
    /// Sản phẩm nguồn của sticker TVC: đang lên sóng (đồng bộ bởi <see cref="ApplyDynamicTvcForProductAsync"/>);
    /// chưa lên sóng → sản phẩm đầu playlist làm khởi điểm.
    /// </summary>
    private Guid? TvcProductOnAir
        => _dynamicOnAirId ?? PlaylistProducts.FirstOrDefault()?.Id;

    /// <summary>Danh sách URL ứng với một trạng thái TVC động (ảnh mẫu chỉ lấy cái đầu).</summary>
    private List<string> DynamicUrlsOf(MediaCardVm card, Guid? product, string kind)
    {
        var urls = TvcOf(product, kind).Select(t => t.Url).ToList();
        // Ảnh với nguồn "mẫu": chỉ lấy URL đầu tiên.
        if (kind == DynamicTvcImage && RuleFor(DecorKey(card))?.DynamicImageSource == DynamicImageSample)
            return urls.Take(1).ToList();
        return urls;
    }
}
