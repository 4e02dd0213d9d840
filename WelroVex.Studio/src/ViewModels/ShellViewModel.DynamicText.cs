using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;
using WelroVex.Studio.ViewModels;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Diagnostics;
using WelroVex.Studio.Domain.Library;
using SysIO = System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelroVex.Studio.ViewModels;

public sealed partial class ShellViewModel
{
    private void PlaceTextOnSticker(SceneLayerVm text, string stickerKey)
    {
        var sticker = System.Linq.Enumerable.FirstOrDefault(SceneLayers, l =>
            string.Equals(l.Key, stickerKey, StringComparison.OrdinalIgnoreCase));
        if (sticker is null) return;

        // Ngay trên đầu lớp sticker: chữ đặt ngay sau (trên) sticker lớn.
        var ti = SceneLayers.IndexOf(text);
        var si = SceneLayers.IndexOf(sticker);
        // The text moves only when it sits at a later index than the sticker. Moving it to the
        // sticker's index puts it directly before the sticker, which shifts to si + 1. The Z-order
        // push is fire-and-forget.
        if (ti > si && si >= 0) { SceneLayers.Move(ti, si); _ = ApplyZOrderCoalescedAsync(); }

        // Đã nằm trong sticker thì giữ.
        double cx = text.NormX + text.NormW / 2, cy = text.NormY + text.NormH / 2;
        // If the text's centre already lies inside the sticker bounds (edges included), position
        // and size are kept. The reorder above has still been applied.
        if (cx >= sticker.NormX && cx <= sticker.NormX + sticker.NormW &&
            cy >= sticker.NormY && cy <= sticker.NormY + sticker.NormH)
            return;

        // The text may use at most 90% of the sticker width. Example: sticker NormW 0.4 gives maxW
        // 0.36; on a 1920 px canvas that is 691.2 px.
        double maxW = sticker.NormW * 0.9, w = text.NormW, h = text.NormH;
        // "Vừa khung chữ": giữ cỡ gốc, SCALE XUỐNG vừa một dòng (trừ viền/đệm),
        // không bao giờ to ra.
        if (!DecorTextFitIsBox && _cachedCanvasW > 0)
        {
            // A font size of zero or less falls back to 42.
            int fs0 = DecorTextFontSize > 0 ? DecorTextFontSize : 42;
            double maxPx = maxW * _cachedCanvasW;
            // The outline is counted on both sides. Outline size 3 adds 6 px; a negative size adds
            // nothing.
            int strokeAllow = DecorTextOutline ? Math.Max(0, DecorTextOutlineSize) * 2 : 0;
            double needPx = MeasureDecorTextWidestPx(fs0) + strokeAllow;
            if (needPx > maxPx)
            {
                // This shrinks one point at a time but never below 12, so the
                // text can still be wider than maxPx at that floor.
                int fs = fs0;
                while (fs > 12 && MeasureDecorTextWidestPx(fs) + strokeAllow > maxPx) fs--;
                // Height scales with the font size. Example: 42 shrunk to 30 gives h × 0.714.
                h *= fs / (double)fs0;// giữ tỉ lệ h ↔ cỡ chữ khi đồng bộ thanh cỡ/Tọa độ
                // This re-measures at the final size so the width below matches what will be
                // drawn.
                needPx = MeasureDecorTextWidestPx(fs) + strokeAllow;
                EnsureTextFontSizeOption(fs);
                DecorTextFontSize = fs;
            }
            // Không bao giờ to ra; nếu chữ+viền đã vừa thì giữ nguyên w.
            w = Math.Min(maxW, needPx / _cachedCanvasW);
        }
        else if (w > maxW && w > 0.001)
        {
            // In box-fit mode the box shrinks proportionally and never grows. Example: w 0.5, maxW
            // 0.36 gives h × 0.72. Widths of 0.001 or less are left alone, so there is no division
            // by a near-zero width.
            h *= maxW / w;
            w = maxW;
        }
        // The text is centred on the sticker. If h exceeds the sticker height, ny lands above the
        // sticker top.
        double nx = sticker.NormX + (sticker.NormW - w) / 2;
        double ny = sticker.NormY + (sticker.NormH - h) / 2;
        // The flag is set only while the four editor values are written. The finally clears it
        // even if a setter throws.
        _suppressTextNormRefresh = true;
        try { DecorTextNormX = nx; DecorTextNormY = ny; DecorTextNormW = w; DecorTextNormH = h; }
        finally { _suppressTextNormRefresh = false; }
        // Cập nhật chip canvas ngay (không chờ refresh vì vft đi qua đường dedupe).
        text.NormX = nx; text.NormY = ny; text.NormW = w; text.NormH = h;
        var td = TextByKey(text.Key);
        if (td != null) { td.X = nx; td.Y = ny; td.W = w; td.H = h; }
        RequestPreviewLayerChromeRefresh?.Invoke();
        ScheduleDecorTextRefresh(60);
    }
    // --- Chữ động: cờ đổi theo token ---
    public bool DecorTextWhenEmptyIsFallback => DecorTextWhenEmpty == "fallback";

    public IReadOnlyList<LayerOption> DynamicWhenEmptyOptions { get; } = new LayerOption[]
    {
        new("hide", "Ẩn lớp"),
        new("fallback", "Hiện chữ khác"),
    };

    public IReadOnlyList<LayerOption> DynamicPriceFormatOptions { get; } = new LayerOption[]
    {
        new("", DynamicPriceFormats.Options[""]),
        new(DynamicPriceFormats.Short, DynamicPriceFormats.Options[DynamicPriceFormats.Short]),
        new(DynamicPriceFormats.Full, DynamicPriceFormats.Options[DynamicPriceFormats.Full]),
    };

    public ObservableCollection<LayerOption> DynamicTextSourceOptions { get; } = new();

    public ObservableCollection<DynamicTokenRow> DynamicTokenRows { get; } = new();

    // --- Kịch bản trình chiếu: áp chữ động ---
    private bool IsHostSourceRuleHidden(string sourceId) => _ruleHiddenHostIds.Contains(sourceId);

    private DynamicProductData? OnAirProductData
    {
        get
        {
            // With no on-air id, the first playlist product stands in. The result is null for an
            // empty playlist or an id missing from _dynamicProducts.
            var id = _dynamicOnAirId ?? System.Linq.Enumerable.FirstOrDefault(PlaylistProducts)?.Id;
            return id is { } ok && _dynamicProducts.TryGetValue(ok, out var d) ? d : null;
        }
    }

    private DynamicProductData? ProductForSource(string source)
    {
        // A blank source or "current" follows the on-air product. Any other value must parse as a
        // Guid of a loaded product, otherwise the result is null.
        if (string.IsNullOrWhiteSpace(source) || source == "current") return OnAirProductData;
        return Guid.TryParse(source, out var id) && _dynamicProducts.TryGetValue(id, out var d) ? d : null;
    }

    /// <summary>Each playlist product's TVC media (images and videos), rebuilt with the dynamic products.</summary>
    private readonly Dictionary<Guid, IReadOnlyList<ApiProductTvc>> _productTvc = new();

    private void BuildDynamicProducts(IReadOnlyList<ApiWorkspaceProduct> library)
    {
        // Both maps are rebuilt from scratch, so products dropped from the playlist disappear.
        _dynamicProducts.Clear();
        _productTvc.Clear();
        // Without a session live script, no session price labels exist and PriceLabel becomes "".
        var prices = _sessionLiveScript?.ProductPrices ?? Array.Empty<RemoteLiveScriptProductPrice>();
        foreach (var row in PlaylistProducts)
        {
            var lib = library.FirstOrDefault(x => x.Id == row.Id);
            // A product missing from the library gets an empty TVC list, never null.
            _productTvc[row.Id] = lib?.Tvc ?? Array.Empty<ApiProductTvc>();
            // Nhãn ưu đãi — thứ tự ưu tiên: tiêu đề ưu đãi đầu tiên có tên → tên khuyến mãi gốc.
            var promo = lib?.Offers?.FirstOrDefault(o => !string.IsNullOrWhiteSpace(o.Title))?.Title
                ?? (string.IsNullOrWhiteSpace(lib?.Promotion) ? "" : lib!.Promotion!);
            // Fields fall back to the playlist name, "" or 0 when the product is not in the
            // library. Only the first session price row per product is used.
            _dynamicProducts[row.Id] = new DynamicProductData(
                row.Id,
                Name: lib?.Name ?? row.Name,
                LivePriceLabel: prices.FirstOrDefault(x => x.ProductId == row.Id)?.PriceLabel ?? "",
                lib?.PriceLabel ?? "",
                BaseAmount: lib?.PriceAmount ?? 0,
                Offer: promo.Trim(),
                SellingPoints: (lib?.SellingPoints ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList(),
                Attributes: lib?.Attributes is { } a ? a.ToDictionary(k => k.Key, k => k.Value) : new Dictionary<string, string>(),
                Sku: lib?.Sku ?? "");
        }
        // Source options are refreshed before texts are applied, so the editor's source list
        // matches the new products.
        RefreshDynamicTextSourceOptions();
        ApplyDynamicTexts();
        _ = RefreshDynamicTvcAsync();
        _ = PrewarmReplyBankAsync();
    }

    private void SetDynamicOnAirProduct(Guid? productId)
    {
        // A null id or the same id is ignored, so repeated notifications do not re-apply texts or
        // retrigger the bounce.
        if (productId is null || productId == _dynamicOnAirId) return;
        _dynamicOnAirId = productId;
        ApplyDynamicTexts();
        TriggerBounceOnChangeForSession();
        _ = RefreshDynamicTvcAsync();
    }

    private void RefreshDynamicTextSourceOptions()
    {
        var keep = DecorTextSource;
        DynamicTextSourceOptions.Clear();
        DynamicTextSourceOptions.Add(new LayerOption("current", "Sản phẩm đang phát (đổi theo clip)"));
        foreach (var p in _dynamicProducts.Values)
            DynamicTextSourceOptions.Add(new LayerOption(p.Id.ToString("D"), "Cố định · " + p.Name));
        // A fixed source whose product left the script stays selectable through a placeholder
        // option, so the saved selection is not lost.
        if (!string.IsNullOrWhiteSpace(keep) && keep != "current"
            && DynamicTextSourceOptions.All(o => o.Code != keep))
            DynamicTextSourceOptions.Add(new LayerOption(keep, "Cố định · (sản phẩm không còn trong kịch bản)"));
        // Cùng lúc: ô chọn sản phẩm của điều kiện hiện lớp.
        LayerShowProductOptions.Clear();
        foreach (var p in _dynamicProducts.Values)
            LayerShowProductOptions.Add(new LayerOption(p.Id.ToString("D"), p.Name));
    }

    /// <summary>Chữ công khai cho một mẫu chữ: thay token (đại diện) ⇒ rỗng? ⇒
    /// theo chính sách "Trường trống" ⇒ hide: giá trị cần ẩn lớp; fallback: dùng chữ thay thế.</summary>
    private string ShownDynamicText(string template, string source, string whenEmpty, string fallback, string priceFormat, out bool hide, out bool missing)
    {
        var shown = DynamicTextResolver.Resolve(template, ProductForSource(source), priceFormat, out missing);
        hide = false;
        if (!missing) return shown;
        // Only "fallback" with a non-blank fallback shows other text. Any other policy value hides
        // the layer.
        if (whenEmpty == "fallback" && !string.IsNullOrWhiteSpace(fallback)) return fallback.Trim();
        hide = true;
        // While hidden, the layer keeps the partly resolved text, or the raw template if that is
        // blank, so its content is never empty.
        return string.IsNullOrWhiteSpace(shown) ? template : shown;
    }

    /// <summary>Layer keys hidden because their dynamic content is empty for the product on air.</summary>
    private readonly HashSet<string> _dynamicHiddenKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Điền lại ảnh/text động theo ngữ cảnh hiện tại (phát mới, trình chiếu).
    /// Chỉ đụng mẫu chữ có token; trường nguồn rỗng ⇒ ẩn lớp ngay trên kênh (không resend content).</summary>
    private void ApplyDynamicTexts()
    {
        // This re-entry guard drops nested calls rather than queueing them.
        if (_applyingDynamicTexts) return;
        _applyingDynamicTexts = true;
        try
        {
            // Pending editor edits are saved first so this pass does not overwrite them with older
            // layer values.
            SaveActiveTextFromEditor();
            var rebuild = false;
            foreach (var t in _textLayers.ToList())
            {
                // Layers that are no longer dynamic leave the hidden set, which lets them show
                // again.
                if (!t.IsDynamic) { _dynamicHiddenKeys.Remove(t.Key); continue; }
                var shown = ShownDynamicText(t.Template, t.Source, t.WhenEmpty, t.Fallback, t.PriceFormat,
                    out var hide, out _);
                if (hide) _dynamicHiddenKeys.Add(t.Key); else _dynamicHiddenKeys.Remove(t.Key);
                if (string.Equals(t.Id, _activeTextId, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.Equals(DecorText, shown, StringComparison.Ordinal))
                    {
                        var oldShown = DecorText ?? "";
                        // Đổi chỉ giá ⇒ cuộn số ngay trên kênh (không đổi item).
                        if (t.CountUpOnPriceChange
                            && DynamicTextResolver.TryPriceOnlyChange(oldShown, shown, out var fromPrice, out var toPrice)
                            && _broadcast.IsConnected)
                        {
                            // With the flag set, OnDynamicEditorChanged returns early, so this
                            // change is not saved back as an edit; t.Text is set directly instead.
                            _loadingTextEditor = true;
                            try { DecorText = shown; } finally { _loadingTextEditor = false; }
                            t.Text = shown;
                            _ = RunPriceCountUpAsync(t, fromPrice, toPrice);
                        }
                        else
                        {
                            DecorText = shown;
                        }
                        var animDoc = AnimDocFor(t.Key);
                        if (animDoc is { BounceOnChange: true }) RequestDebouncedBounce(AnimLoopSlotKey(t.Key));
                    }
                }
                else if (!string.Equals(t.Text, shown, StringComparison.Ordinal))
                {
                    var oldText = t.Text ?? "";
                    t.Text = shown;
                    // Only non-active layers force a scene rebuild; the active layer is updated
                    // through the editor.
                    rebuild = true;
                    // Offline, only the local text changes; nothing is sent to the live output.
                    if (_broadcast.IsConnected)
                    {
                        if (t.CountUpOnPriceChange
                            && DynamicTextResolver.TryPriceOnlyChange(oldText, shown, out var fromPrice, out var toPrice))
                            _ = RunPriceCountUpAsync(t, fromPrice, toPrice);// cuộn số ở lớp không active
                        else
                            _ = UpsertTextItemBasicAsync(t);
                    }
                    var animDoc = AnimDocFor(t.Key);
                    if (animDoc is { BounceOnChange: true }) RequestDebouncedBounce(AnimLoopSlotKey(t.Key));
                }
            }
            if (rebuild)
            {
                RebuildSceneLayers();
                PersistSceneLayout();
            }
            RefreshDynamicEditorPreview();
            // Rules run after the hidden set is updated, because IsRuleHidden reads
            // _dynamicHiddenKeys.
            _ = ApplyLayerRulesAsync();
        }
        finally
        {
            _applyingDynamicTexts = false;
        }
    }

    /// <summary>Cuộn số đổi giá trên kênh cho lớp "Khi đổi giá, đổi số dần":
    /// client kênh tự cuộn vft; lỗi ⇒ resend text.</summary>
    private async Task RunPriceCountUpAsync(TextLayerDocument t, long from, long to)
    {
        if (!_broadcast.IsConnected) return;
        var speedId = AnimDocFor(t.Key)?.Speed ?? "mid";
        // Duration: slow 840, mid 600, fast 420. Any other speed id uses 600.
        double speedFactor = speedId == "slow" ? 1.4 : speedId == "fast" ? 0.7 : 1.0;
        var durationMs = (int)Math.Round(600 * speedFactor); // slow/mid/fast
        // Bám fit kênh (lớp đổi số giữ chữ): dùng cỡ CHỐT ⇒ giá ngắn hơn
        // KHÔNG nhảy cỡ; nới khung theo bề rộng giá
        // mới (chữ vẫn đổi size vừa khung).
        var rawText = (t.Text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // A font size outside 12..200 falls back to 42.
        var anchored = t.FontSize >= 12 && t.FontSize <= 200
            ? t.FontSize : 42;
        var fitText = t.IsBoxFit ? rawText : WrapDecorTextToFrame(rawText, anchored, t);
        try
        {
            await _broadcast.TextCountUpAsync(new TextCountUpRequest(
                t.SourceId, from, to, DynamicPriceFormats.Normalize(t.PriceFormat),
                durationMs, fitText)).ConfigureAwait(true);
        }
        catch
        {
            // If the count-up fails, the full text is resent; a failure of that resend is
            // swallowed.
            try { await UpsertTextItemBasicAsync(t).ConfigureAwait(true); } catch { /* best effort */ }
        }
    }

    /// <summary>UI của chữ động: sản phẩm nguồn đang xem, token quick-insert, xem trước.</summary>
    private void RefreshDynamicEditorPreview()
    {
        var pData = ProductForSource(DecorTextSource);
        DynamicTokenRows.Clear();
        foreach (var tk in DynamicTextResolver.Tokens)
            DynamicTokenRows.Add(new DynamicTokenRow(tk.Code, tk.Label,
                pData is null ? "" : DynamicTextResolver.Value(tk.Code, pData, DecorTextPriceFormat)));
        if (!DecorTextIsDynamic)
        {
            DecorTextDynamicPreview = "";
            DecorTextDynamicMissing = false;
            return;
        }
        var shown = ShownDynamicText(DecorTextTemplate, DecorTextSource,
            DecorTextWhenEmpty, DecorTextFallback, DecorTextPriceFormat,
            out var hide, out var missing);
        // When the layer would be hidden, the preview still shows the resolved template with its
        // blanks, not the raw-template fallback.
        DecorTextDynamicPreview = hide ? DynamicTextResolver.Resolve(DecorTextTemplate, pData, DecorTextPriceFormat, out _) : shown;
        DecorTextDynamicMissing = missing;
        OnPropertyChanged(nameof(DecorTextDynamicProductLabel));
        OnPropertyChanged(nameof(DecorTextDynamicMissingLabel));
    }

    public string DecorTextDynamicProductLabel
    {
        get
        {
            var p = ProductForSource(DecorTextSource);
            return p is null
                ? "Xem trước · chưa có sản phẩm (mở kịch bản có sản phẩm)"
                : "Xem trước · " + p.Name;
        }
    }

    public string DecorTextDynamicMissingLabel
    {
        get
        {
            return DecorTextWhenEmpty == "fallback" && !string.IsNullOrWhiteSpace(DecorTextFallback)
                ? "Có trường trống → hiện chữ thay thế"
                : "Có trường trống → lớp đang ẩn";
        }
    }

    /// <summary>Editor chữ thay đổi (bật/tắt "Chữ động", đổi mẫu/nguồn/... của
    /// lớp đang chọn) ⇒ lưu vào lớp trên canvas + áp ngay nếu đang phát.</summary>
    private void OnDynamicEditorChanged()
    {
        if (_loadingTextEditor) return;
        SaveActiveTextFromEditor();
        if (DecorTextIsDynamic) ApplyDynamicTexts();
        else RefreshDynamicEditorPreview();
        PersistSceneLayout();
    }

    [RelayCommand]
    private void InsertDynamicToken(DynamicTokenRow? row)
    {
        IsDynamicTokenPopupOpen = false;
        if (row is null) return;
        var t = DecorTextTemplate ?? "";
        // A space is added only when needed. Example: "Chỉ" plus "{gia_live}" gives "Chỉ
        // {gia_live}".
        DecorTextTemplate = t.Length == 0 || t.EndsWith(' ') ? t + row.Token : t + " " + row.Token;
    }

    [RelayCommand]
    private void ToggleDynamicTokenPopup() => IsDynamicTokenPopupOpen = !IsDynamicTokenPopupOpen;

    /// <summary>Thêm chữ động 1 click: chữ mặc định đã có token giá live.</summary>
    [RelayCommand] private void AddDynamicText() { IsTextAddMenuOpen = false; AddTextOverlay(); if (!LayerSetupIsText) return;
        // Dynamic defaults apply only if the new overlay became the selected text layer.
        DecorTextIsDynamic = true; DecorTextTemplate = "Chỉ {gia_live}"; }

    [RelayCommand]
    private void AddPlainText() { IsTextAddMenuOpen = false; AddTextOverlay(); }

    // --- Điều kiện hiện theo sản phẩm + Nhóm lớp ---
    private List<LayerGroupDocument> LayerGroups => _sceneLayout.LayerGroups ??= new();
    private List<LayerRuleDocument> LayerRules => _sceneLayout.LayerRules ??= new();

    private LayerRuleDocument? RuleFor(string key) =>
        LayerRules.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase));

    private LayerRuleDocument EnsureRule(string key)
    {
        var r = RuleFor(key);
        // The key is looked up case-insensitively first, so each key gets at most one rule.
        if (r is null) { LayerRules.Add(r = new LayerRuleDocument { Key = key }); }
        return r;
    }

    private LayerGroupDocument? GroupOf(string key)
    {
        var gid = RuleFor(key)?.GroupId;
        return gid is null ? null : LayerGroups.FirstOrDefault(g => g.Id == gid);
    }

    /// <summary>Lớp (hoặc nhóm) bị ẩn bởi điều kiện hiện:  ẩn lớp vẽ trực tiếp trên khung hình khi sản phẩm
    /// GẮN vào đang không hiện (vị trí hiện vẫn lưu).</summary>
    private bool IsRuleHidden(string key)
    {
        // Empty-field hiding wins. Otherwise a group's condition replaces the layer's own rule
        // entirely.
        if (_dynamicHiddenKeys.Contains(key)) return true;
        var cur = OnAirProductData;
        var g = GroupOf(key);
        if (g is { } group)
            return !LayerShowWhen.Passes(group.ShowWhen, group.ShowProductId, cur);
        var r = RuleFor(key);
        return r is not null && !LayerShowWhen.Passes(r.ShowWhen, r.ShowProductId, cur);
    }

    /// <summary>Nguồn decor của lớp (ảnh/video gốc hoặc clone play …).</summary>
    private string HostIdOf(SceneLayerVm layer) => layer.Media is null
        ? (layer.IsText ? TextLayerDocument.SourceIdFor(TextIdFromKey(layer.Key)) : layer.SourceId)
        : ResolveDecorSourceId(layer.Media) ?? layer.SourceId;

    private async Task ApplyLayerRulesAsync()
    {
        // Client phải thấy hiện/ẩn ngay ("gửi tin mới sẽ bị ẩn"): bước
        // decorate (Z + nhãn) LUÔN chạy trước check còn 2 nguồn — kịch bản
        // hay clip Live (cả lặp vòng).
        DecorateLayersWithRules();
        if (!_broadcast.IsConnected)
            return;
        foreach (var layer in SceneLayers.ToList())
        {
            if (!layer.IsText && !layer.IsDecor)
                continue;
            var hidden = IsRuleHidden(layer.Key);
            var wasHidden = _ruleHiddenKeys.Contains(layer.Key);
            // Layers never hidden by a rule are skipped, so no visibility is pushed for them.
            if (!hidden && !wasHidden)
                continue;
            try
            {
                if (hidden)
                {
                    _ruleHiddenKeys.Add(layer.Key);
                    // Rule ẩn cũng đi qua đợt OUT (nếu lớp có hiệu ứng).
                    await HideLayerWithOptionalExitAsync(layer).ConfigureAwait(true);
                }
                else
                {
                    _ruleHiddenKeys.Remove(layer.Key);
                    // The rule mark is removed either way, but the layer is shown on air only if
                    // it is locally visible.
                    if (layer.Visible)
                    {
                        await _broadcast.SetVisibleAsync(HostIdOf(layer), true).ConfigureAwait(true);
                        if (wasHidden) TriggerEnterIfAnimated(layer); // rule hiện lại ⇒ đợt vào nếu đã cài
                    }
                }
            }
            catch { /* best-effort: đồng bộ kế tiếp sẽ thử lại */ }
        }
    }

    /// <summary>Chỉ trang trí lớp trên khung hình (tên nhóm + ẩn/hiện).</summary>
    private void DecorateLayersWithRules()
    {
        // ID host đã gửi clip Live ẩn (kể cả lớp vẫn đang Visible cục bộ,
        // chờ reconcile đẩy tắt): rule của sticker phải lan sang chữ gắn nó.
        var hiddenHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in SceneLayers)
            if ((l.IsText || l.IsDecor) && IsRuleHidden(l.Key))
            {
                // Both the resolved host id and SourceId are recorded, so a hidden sticker also
                // matches layers attached by its clone.
                hiddenHosts.Add(HostIdOf(l));
                if (!string.IsNullOrEmpty(l.SourceId)) hiddenHosts.Add(l.SourceId); // clone := SourceId
            }
        // The set is replaced each pass, so hosts that are no longer hidden drop out.
        _ruleHiddenHostIds = hiddenHosts;
        foreach (var layer in SceneLayers)
        {
            var ownGroup = GroupOf(layer.Key);
            // Tag LUÔN hiện. Nhãn: Sticker = tên sticker; Nhãn = tên nhãn; lớp gắn nhãn ⇒
            // tên nhãn; gắn Sticker || lớp ĐỘC LẬP (không gắn đâu) ⇒ nhãn riêng của nó
            // (tên nhóm tự gen, hiện y nguyên); sticker bị xoá ⇒ bỏ tag.
            string? tag;
            if (ownGroup is { } og)
            {
                var sticGone = StickerOfGroupGone(og);
                var stickerKey = StickerKeyOfGroup(og);
                // Sticker name first, then no tag if the sticker is gone, else the group name.
                tag = stickerKey != null ? TagOf(stickerKey) /* đổi tên Sticker ⇒ tên mới */
                    : sticGone ? null : og.Name;// sticker bị xoá ⇒ bỏ tag; nhãn OR không gắn ⇒ tên nhãn
            }
            else tag = null;
            layer.GroupName = tag;
            var (bg, fg) = GroupTagBrushes(tag);
            layer.GroupBadgeBackground = bg; layer.GroupBadgeForeground = fg;
            // Chữ động: Studio dựng đúng mẫu ⇒ nhãn gửi CLIENT là mẫu chữ (token) —
            // bồi = hiệu ứng end→start nguyên khung.
            layer.IsDynamicText = layer.IsText && TextByKey(layer.Key) is { IsDynamic: true };
            // Ảnh/Video các phép bồi y nguyên chữ (dynamic content
            // replace đầy đủ on-air). Ảnh bồi theo TVC (ảnh TVC) hoặc ảnh riêng upload bằng
            // nút Ảnh/Bồi (custom, không nối TVC) — video chỉ qua DynamicTvc.
            layer.IsDynamicMedia = layer.IsDecor
                && ((RuleFor(layer.Key)?.DynamicTvc is DynamicTvcImage or "video") || (layer.Media is ImageSource && _imageCustomUrls.ContainsKey(layer.Key)));
            // Tỉ lệ khoá của lớp (rule.Frame.LockRatio; mặc định khoá = preview cũ).
            if (layer.IsDecor)
                layer.FrameLockAspect = RuleFor(layer.Key)?.Frame?.LockRatio ?? RuleFor(layer.Key)?.LockRatio ?? true;
            // Only text and decor layers can be rule-hidden.
            layer.RuleHidden = (layer.IsText || layer.IsDecor) && IsRuleHidden(layer.Key);
            // Chấm badge "có hiệu ứng" trên chip.
            layer.HasAnimation = AnimDocFor(layer.Key)?.HasEffect == true;
        }
        // Nhãn vừa đổi ⇒ refresh textarea panel phải nếu lớp đang chọn vừa bị đổi nhóm.
        RefreshLayerRuleEditor();
        // Danh sách sticker chọn lớp gắn (refresh khi rule/phiên đổi).
        RefreshStickerAttachOptions();
    }

    // --- Sticker-1-chiều: lớp gắn vào Nhãn đang chọn ---
    public ObservableCollection<LayerOption> LayerGroupOptions { get; } = new();
    public ObservableCollection<LayerOption> LayerShowProductOptions { get; } = new();

    public IReadOnlyList<LayerOption> LayerShowWhenOptions { get; } = LayerShowWhen.Options
        .Select(kv => new LayerOption(kv.Key, kv.Value)).ToArray();

    /// <summary>CẢ hai panel (chữ + sticker Media) đều GHIM SẴN 2 phần dưới — không còn lớp nào phải mở nút tác vụ (3D/layout/FX) để lấy chúng ra.</summary>
    public bool LayerSetupShowRules => SelectedSceneLayer is { IsText: true } or { IsDecor: true };
    /// <summary>
    /// The new-group entry is a sentinel, not a group, so it does not count as grouped.
    /// </summary>
    public bool IsLayerGrouped => !string.IsNullOrEmpty(LayerGroupCode) && LayerGroupCode != NewGroupCode;
    public bool LayerShowWhenIsProduct => LayerShowWhenCode == "product";
    public string LayerShowWhenTitle => IsLayerGrouped
        ? "Điều kiện hiện (cả sticker + chữ gắn kèm)"
        : "Điều kiện hiện";

    private void RefreshLayerRuleEditor()
    {
        OnPropertyChanged(nameof(LayerSetupShowRules));
        OnPropertyChanged(nameof(ShowRulesSection));
        var layer = SelectedSceneLayer;
        if (layer is null || (!layer.IsText && !layer.IsDecor))
            return;
        // The flag is held while editor fields load from the rule and group; the finally clears it
        // on failure too.
        _loadingRuleEditor = true;
        try
        {
            LayerGroupOptions.Clear();
            LayerGroupOptions.Add(new LayerOption("", "Không nhóm"));
            foreach (var g in LayerGroups)
                LayerGroupOptions.Add(new LayerOption(g.Id, "Nhóm · " + g.Name));
            LayerGroupOptions.Add(new LayerOption(NewGroupCode, "+ Nhóm mới"));
            var grp = GroupOf(layer.Key);
            var rule = RuleFor(layer.Key);
            LayerGroupCode = grp?.Id ?? "";
            // Theo ngữ cảnh — sticker 3D ⇢ tên mới chụp 3D
            // tag; lớp đang gắn Nhãn ⇢ Nhãn; còn lại ⇢ Nhãn riêng.
            LayerGroupName = grp?.Name ?? "";
            // 1 điều kiện+sản phẩm cho mọi lớp ở nhóm (đồng bộ khi vào nhóm); chủ nhóm
            // lưu ở cả bản ghi nhóm và lớp.
            LayerShowWhenCode = LayerShowWhen.Normalize(grp?.ShowWhen ?? rule?.ShowWhen);
            // With no product in the group or rule, the first product option is chosen, or null
            // when no products are loaded.
            LayerShowProductCode = (grp?.ShowProductId ?? rule?.ShowProductId)?.ToString("D")
                ?? LayerShowProductOptions.FirstOrDefault()?.Code;
            LayerRuleHiddenNow = IsRuleHidden(layer.Key);
        }
        finally { _loadingRuleEditor = false; }
        OnPropertyChanged(nameof(IsLayerGrouped));
        OnPropertyChanged(nameof(LayerShowWhenIsProduct));
        OnPropertyChanged(nameof(LayerShowWhenTitle));
        RefreshLayerDynamicTvcToggle();
    }
}
