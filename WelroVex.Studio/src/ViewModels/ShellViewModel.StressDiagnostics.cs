/*
 * Groups the shell view model's sticker picker filtering and tile sizing, its environment-driven
 * diagnostics, the comment feed counters and test comments, and the bridge between the text editor
 * properties and the TextLayerDocument list. StartStressIfEnabled is the diagnostics entry point.
 * The stress routines wait, pick a layer, change its Norm box step by step with
 * NotifyLayerTransformLive, close with CommitLayerTransform, and report through LogPreview. The
 * text methods share _activeTextId, _textLayers and _loadingTextEditor. ActivateTextLayer saves
 * the editor into the active document before LoadTextIntoEditor overwrites the fields, and the
 * loading flag keeps setters from writing half-loaded values back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Marks as selected only the category whose Code matches _stickerCategory, ignoring case, then
    /// rebuilds the picker from _stickerCards, so it must run after _stickerCategory changes.
    /// </summary>
    private void ApplyStickerCategory()
    {
        foreach (var c in StickerCategories)
        {
            c.IsSelected = string.Equals(c.Code, _stickerCategory, StringComparison.OrdinalIgnoreCase);
        }

        LibraryPickerItems.Clear();
        foreach (var (vm, cat) in _stickerCards)
        {
            // An empty _stickerCategory means "all", so every card passes the filter.
            if (_stickerCategory.Length == 0 ||
                string.Equals(cat, _stickerCategory, StringComparison.OrdinalIgnoreCase))
            {
                LibraryPickerItems.Add(vm);
            }
        }

        // The selection resets to the first card, or to null when the filter leaves nothing.
        SelectedLibraryPickerItem = LibraryPickerItems.FirstOrDefault();
        LibraryPickerStatus = $"{LibraryPickerItems.Count} sticker";
        OnPropertyChanged(nameof(HasLibraryPickerItems));
        // Runs last because tile sizing reads the freshly filtered LibraryPickerItems.
        ApplyStickerTileSize();
    }

    /// <summary>Danh mục có sticker dài (tỉ lệ trung bình &gt; 2.5) → ô rộng gấp 3 và nạp lại
    /// thumbnail 480px cho rõ; còn lại ô vuông.</summary>
    private void ApplyStickerTileSize()
    {
        var cell = LibraryPickerStickerCellSize;
        // Items with zero width or height are dropped, so the ratio average never divides by zero.
        var shaped = LibraryPickerItems
            .Where(c => c.Item.PixelWidth > 0 && c.Item.PixelHeight > 0)
            .ToList();
        // The "all" view is never wide. Example: stickers of 1200x400, 900x300 and 600x300 give
        // ratios 3, 3 and 2, an average of 2.67 > 2.5, so tiles become cell*3 wide.
        var wide = _stickerCategory.Length > 0 && shaped.Count > 0
            && shaped.Average(c => (double)c.Item.PixelWidth / c.Item.PixelHeight) > 2.5;
        if (wide)
        {
            foreach (var card in shaped)
            {
                var p = card.Item.LocalPath;
                // Cards without an existing local file keep their current thumbnail.
                if (p is not { Length: > 0 } || !File.Exists(p)) continue;
                var hq = MediaThumbnailGenerator.LoadThumbnailImage(p, null, 480);
                if (hq is not null) card.Thumbnail = hq;
            }
        }
        LibraryPickerStickerItemHeight = cell;
        LibraryPickerStickerItemWidth = wide ? cell * 3 : cell;
    }

    /// <summary>WELROVEX_LAYER_TRACE=1: log mọi lần kích thước/vị trí layer đổi NGOÀI kéo —
    /// kèm ai ghi.</summary>
    private void InstallLayerSizeTraceIfEnabled()
    {
        // Only the exact value "1" installs the hooks; any other value leaves them untouched.
        if (!string.Equals(Environment.GetEnvironmentVariable("WELROVEX_LAYER_TRACE"), "1", StringComparison.Ordinal))
            return;
        // NormTrace is assigned on the type, so the hook covers every layer VM and captures this
        // view model.
        SceneLayerVm.NormTrace = (layer, prop, oldV, newV) =>
        {
            // Changes under 0.02 are ignored: 0.500->0.510 is not logged, 0.500->0.530 is.
            if (Math.Abs(newV - oldV) < 0.02) return;
            // Writes made while a live drag runs are skipped, so only changes outside a drag are
            // logged.
            if (_liveLayerDragActive) return;
            LogPreview($"layer-trace VM {layer.DisplayName} {prop} {oldV:0.000}->{newV:0.000} by {TraceCallers()}");
        };
        MediaLibraryItem.NormTrace = (item, prop, oldV, newV) =>
        {
            if (Math.Abs(newV - oldV) < 0.02) return;
            if (_liveLayerDragActive) return;
            LogPreview($"layer-trace ITEM {item.DisplayName} {prop} {oldV:0.000}->{newV:0.000} by {TraceCallers()}");
        };
        LogPreview("layer-trace installed");
    }

    /// <summary>Bơm bình luận giả vào pipeline THẬT (WELROVEX_DIAG_FAKE_COMMENTS = số/giây,
    /// WELROVEX_DIAG_FAKE_COMMENTS_SECS = số giây, mặc định 60): OnYoutubeCommentLight →
    /// CÙNG bộ máy như bình luận thật.</summary>
    private void StartFakeCommentsIfEnabled()
    {
        // The flag makes the generator start at most once, even though StartStressIfEnabled calls
        // this every time.
        if (_fakeCommentsStarted) return;
        // A missing, non-numeric, zero or negative rate disables the generator.
        if (!int.TryParse(Environment.GetEnvironmentVariable("WELROVEX_DIAG_FAKE_COMMENTS"), out var perSec) || perSec <= 0)
            return;
        _fakeCommentsStarted = true;
        var secs = int.TryParse(Environment.GetEnvironmentVariable("WELROVEX_DIAG_FAKE_COMMENTS_SECS"), out var s) && s > 0 ? s : 60;
        // Sets the connect-requested flag and refreshes the chat chrome before any fake comment
        // arrives.
        _liveChatConnectRequested = true;
        SyncLiveChatChrome();
        // Fire-and-forget on the thread pool, so OnYoutubeCommentLight is called from a background
        // thread, and exceptions inside are not observed by the caller.
        _ = Task.Run(async () =>
        {
            string[] authors = ["Ngọc Anh", "Minh Tuấn 🔥", "Hà Linh", "Viewer", "Trần Văn Nam", "Shop yêu thích ❤️", "Lan"];
            string[] messages = [
                "Giá bao nhiêu vậy shop?",
                "Áo này còn size M không ạ",
                "Ship về Hà Nội mất mấy ngày?",
                "❤️❤️❤️",
                "Chị ơi cho em xem mẫu màu xanh với, em muốn mua 2 cái tặng mẹ và em gái, có freeship không ạ?",
                "hello",
                "Đặt rồi nha shop 👍"];
            LogPreview($"fake comments BEGIN rate={perSec}/s secs={secs}");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var n = 0;
            // Stops on elapsed wall time, not on a comment count.
            while (sw.Elapsed.TotalSeconds < secs)
            {
                n++;
                // Author and message cycle by n modulo their array lengths, and "(#n)" keeps each
                // text distinct. For n=8 both indexes are 8%7=1.
                OnYoutubeCommentLight(new LiveComment(
                    $"fake-{n}",
                    authors[n % authors.Length],
                    $"{messages[n % messages.Length]} (#{n})",
                    "youtube",
                    DateTimeOffset.UtcNow,
                    null,
                    null,
                    DateTimeOffset.UtcNow,
                    "textMessageEvent",
                    false,
                    false,
                    false,
                    null,
                    null,
                    null));
                // The pause is integer milliseconds with a floor of 1: a rate of 4 gives 250 ms,
                // and 2000 gives 0, raised to 1. Call time adds to each pause, so the real rate is
                // lower.
                await Task.Delay(Math.Max(1, 1000 / perSec));
            }
            // Comparing sent with the row count shows how many injected comments ended up in the
            // feed.
            LogPreview($"fake comments END sent={n} rows={CommentRows.Count}");
        });
    }

    /// <summary>
    /// The three diagnostic hooks are attempted on every call. The layer trace is reassigned each
    /// time, while a stress mode starts at most once.
    /// </summary>
    private void StartStressIfEnabled()
    {
        InstallLayerSizeTraceIfEnabled();
        StartFakeCommentsIfEnabled();
        StartCommentScriptIfEnabled();
        // An unrecognized StressMode leaves _stressStarted false, so a later call can still start
        // a mode.
        if (_stressStarted) return;
        if (string.Equals(StressMode, "drag", StringComparison.OrdinalIgnoreCase))
        {
            _stressStarted = true;
            // The task is discarded, so its exceptions are not observed here.
            _ = RunDragStressAsync();
        }
        else if (string.Equals(StressMode, "resize", StringComparison.OrdinalIgnoreCase))
        {
            _stressStarted = true;
            _ = RunResizeProbeAsync();
        }
        else if (string.Equals(StressMode, "order", StringComparison.OrdinalIgnoreCase))
        {
            _stressStarted = true;
            _ = RunOrderStressAsync();
        }
    }

    /// <summary>Stress thứ tự layer: đưa 1 décor front/back/up/down liên tiếp rồi trả về
    /// chỗ cũ. WELROVEX_STRESS_CLICKS/_LAYER/_ORDER_HOME.</summary>
    private async Task RunOrderStressAsync()
    {
        await Task.Delay(20000);
        var wantName = Environment.GetEnvironmentVariable("WELROVEX_STRESS_LAYER");
        // Picks the first unlocked décor with media. When WELROVEX_STRESS_LAYER is set, the
        // display name must also start with it, ignoring case.
        var layer = SceneLayers.FirstOrDefault(l => l.IsDecor && !l.Locked
            && l.Media is not null
            && (string.IsNullOrWhiteSpace(wantName) || l.DisplayName.StartsWith(wantName, StringComparison.OrdinalIgnoreCase)));
        if (layer is null) { LogPreview("stress order: no décor"); return; }
        var key = layer.Key;
        // Without WELROVEX_STRESS_ORDER_HOME the layer's current index becomes the home to restore.
        var home = int.TryParse(Environment.GetEnvironmentVariable("WELROVEX_STRESS_ORDER_HOME"), out var h) ? h : SceneLayers.IndexOf(layer);
        SelectSceneLayer(layer);
        LogPreview($"stress order BEGIN {layer.DisplayName} idx={home}/{SceneLayers.Count}");

        var actions = new[] { "front", "back", "up", "down" };
        var sw = Stopwatch.StartNew();
        double maxClickMs = 0;
        // A missing or non-numeric value gives 40 clicks, and a negative value gives none.
        var clicks = int.TryParse(Environment.GetEnvironmentVariable("WELROVEX_STRESS_CLICKS"), out var cl) ? cl : 40;
        for (var i = 0; i < clicks; i++)
        {
            var t0 = sw.Elapsed.TotalMilliseconds;
            // Tìm lại layer theo Key trước mỗi click (VM có thể đã bị re-bind).
            var current = SceneLayers.FirstOrDefault(l => l.Key == key);
            // Reselects only when the selection is not already the current VM for the key.
            if (current is not null && !ReferenceEquals(SelectedSceneLayer, current))
                SelectSceneLayer(current);
            // Actions cycle by i%4, so i=5 sends "back".
            await ReorderSelectedLayerAsync(actions[i % 4]);
            // dt is measured before the 50 ms pause, so it covers only the reorder itself.
            var dt = sw.Elapsed.TotalMilliseconds - t0;
            if (dt > maxClickMs) maxClickMs = dt;
            await Task.Delay(50);
        }
        // sameVm reports whether the VM now at the key is still the instance picked at start.
        LogPreview($"stress order {clicks} clicks totalMs={sw.ElapsedMilliseconds} maxClickMs={maxClickMs:0.0} " +
                   $"sameVm={ReferenceEquals(SceneLayers.FirstOrDefault(l => l.Key == key), layer)}");

        // Đưa layer về đúng vị trí cũ.
        var finalIdx = SceneLayers.ToList().FindIndex(l => l.Key == key);
        // The target is clamped to the last index. A home of 12 with 8 layers moves the layer to
        // index 7.
        if (finalIdx >= 0 && finalIdx != home)
        {
            SceneLayers.Move(finalIdx, Math.Min(home, SceneLayers.Count - 1));
            // The moved order is persisted and then pushed through the coalesced z-order apply.
            PersistSceneLayout();
            await ApplyZOrderCoalescedAsync();
        }
        LogPreview($"stress order END restored idx={SceneLayers.ToList().FindIndex(l => l.Key == key)} home={home} " +
                   $"order={string.Join(", ", SceneLayers.Select(l => l.DisplayName.Length > 14 ? l.DisplayName[..14] : l.DisplayName))}");
    }

    /// <summary>WELROVEX_STRESS=resize: thu nhỏ décor/nền dưới cùng rồi trên cùng (scale 1.00
    /// → 0.50), log hộp lúc commit và sau 2s, rồi trả về kích thước ban đầu.</summary>
    private async Task RunResizeProbeAsync()
    {
        await Task.Delay(8000);
        // Candidates keep SceneLayers order, which the next log labels top→bottom, so layers[0] is
        // the top and layers[^1] the bottom.
        var layers = SceneLayers.Where(l => (l.IsDecor || l.IsBackground) && !l.Locked && l.Media is not null).ToList();
        if (layers.Count == 0) { LogPreview("stress resize: no décor"); return; }
        LogPreview("stress resize order(top→bottom): " +
                   string.Join(", ", SceneLayers.Select(l => $"{l.Kind}:{l.DisplayName}")));
        // DistinctBy on the layer drops the second pass when top and bottom are the same single
        // candidate.
        foreach (var (tag, layer) in new[] { ("bottom", layers[^1]), ("top", layers[0]) }.DistinctBy(t => t.Item2))
        {
            // Keeps the original box so it can be restored after the probe.
            var x0 = layer.NormX; var y0 = layer.NormY; var w0 = layer.NormW; var h0 = layer.NormH;
            SelectSceneLayer(layer);
            await Task.Delay(300);
            LogPreview($"stress resize {tag} BEGIN {layer.DisplayName} bg={layer.Media!.IsBackground} fit={layer.Media.Item.FitMode} box={x0:0.000},{y0:0.000} {w0:0.000}x{h0:0.000}");
            const int steps = 20;
            for (var i = 1; i <= steps; i++)
            {
                // Scale falls linearly from 0.975 at i=1 to 0.5 at i=20, with 0.75 at i=10. Only W
                // and H change; X and Y stay as they are.
                var s = 1.0 - 0.5 * i / steps;
                layer.NormW = w0 * s;
                layer.NormH = h0 * s;
                NotifyLayerTransformLive();
                await Task.Delay(16);
            }
            CommitLayerTransform();
            LogPreview($"stress resize {tag} COMMIT box={layer.NormX:0.000},{layer.NormY:0.000} {layer.NormW:0.000}x{layer.NormH:0.000} item={layer.Media.Item.NormW:0.000}x{layer.Media.Item.NormH:0.000} bg={layer.Media.IsBackground} fit={layer.Media.Item.FitMode}");
            // The two-second wait exposes anything that rewrites the box after commit.
            await Task.Delay(2000);
            // Tìm lại theo Media.Id — VM có thể đã bị thay.
            var afterLayer = SceneLayers.FirstOrDefault(l => l.Media?.Id == layer.Media.Id) ?? layer;
            LogPreview($"stress resize {tag} +2s box={afterLayer.NormX:0.000},{afterLayer.NormY:0.000} {afterLayer.NormW:0.000}x{afterLayer.NormH:0.000} item={afterLayer.Media!.Item.NormW:0.000}x{afterLayer.Media.Item.NormH:0.000} bg={afterLayer.Media.IsBackground} fit={afterLayer.Media.Item.FitMode} sameVm={ReferenceEquals(afterLayer, layer)}");
            // Trả về hộp ban đầu trên VM hiện có trong SceneLayers.
            afterLayer.NormX = x0; afterLayer.NormY = y0; afterLayer.NormW = w0; afterLayer.NormH = h0;
            // Selects the current VM, then repeats the notify-then-commit pair used while
            // shrinking to apply the restored box.
            SelectSceneLayer(afterLayer);
            NotifyLayerTransformLive();
            CommitLayerTransform();
            await Task.Delay(1500);
        }
        LogPreview("stress resize END");
    }

    /// <summary>WELROVEX_STRESS=drag: dao động layer décor quanh vị trí đầu (biên 0.12),
    /// 5 vòng × 90 bước × 16ms; log tổng ms, trung bình và max mỗi bước.</summary>
    private async Task RunDragStressAsync()
    {
        await Task.Delay(8000);
        var layer = SceneLayers.FirstOrDefault(l => l.IsDecor && !l.Locked && l.Media is not null);
        if (layer is null) { LogPreview("stress drag: no décor layer"); return; }
        var x0 = layer.NormX; var y0 = layer.NormY;
        LogPreview($"stress drag BEGIN layer={layer.SourceId} x0={x0:0.000} y0={y0:0.000}");
        SelectSceneLayer(layer);
        for (var cycle = 0; cycle < 5; cycle++)
        {
            var sw = Stopwatch.StartNew();
            double maxStepMs = 0;
            for (var i = 0; i < 90; i++)
            {
                var t0 = sw.Elapsed.TotalMilliseconds;
                // a sweeps a full turn over 90 steps. X uses sin(a)*0.12 and Y uses sin(2a)*0.06,
                // tracing a figure-eight. At i=45, a=π, so both offsets are 0.
                var a = i / 90.0 * Math.PI * 2;
                layer.NormX = x0 + 0.12 * Math.Sin(a);
                layer.NormY = y0 + 0.06 * Math.Sin(a * 2);
                NotifyLayerTransformLive();
                await Task.Delay(16); // dispatcher kịp xử lý
                // dt includes the 16 ms pause, so any step well above 16 ms shows a stall.
                var dt = sw.Elapsed.TotalMilliseconds - t0;
                if (dt > maxStepMs) maxStepMs = dt;
            }
            // Commits once per cycle, not on every step.
            CommitLayerTransform();
            // The average divides the whole cycle time by 90, pauses included.
            LogPreview($"stress drag cycle={cycle} steps=90 totalMs={sw.ElapsedMilliseconds} " +
                       $"avgStepMs={sw.Elapsed.TotalMilliseconds / 90.0:0.0} maxStepMs={maxStepMs:0}");
            await Task.Delay(1500);
        }
        // Restores the exact starting position after all five cycles.
        layer.NormX = x0; layer.NormY = y0;
        NotifyLayerTransformLive();
        CommitLayerTransform();
        LogPreview("stress drag END (restored)");
    }

    /// <summary>
    /// The count in parentheses is _commentTotal, a running tally of additions, not the current row
    /// count.
    /// </summary>
    public string CommentsHeaderLabel => $"{CommentsSectionLabel} ({_commentTotal})";

    /// <summary>
    /// The empty flags are recomputed on every change, but the total changes only on Reset (to 0)
    /// and Add. Remove, Replace and Move return early without raising the header, which is why
    /// ClearTestComments adjusts the total itself.
    /// </summary>
    private void OnCommentRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // CommentFeedEmpty = collection rỗng → XAML hiện khung rỗng.
        CommentFeedEmpty = CommentRows.Count == 0;
        ShowCommentFeedEmpty = ShowCommentFeed && CommentFeedEmpty;
        OnPropertyChanged(nameof(HasTestComments));

        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            _commentTotal = 0;
        }
        else if (e.Action == NotifyCollectionChangedAction.Add)
        {
            // A batch add of 3 items raises the total by 3.
            _commentTotal += e.NewItems?.Count ?? 0;
        }
        else
        {
            return;
        }

        OnPropertyChanged(nameof(CommentsHeaderLabel));
    }

    /// <summary>
    /// Evaluated on demand; OnCommentRowsChanged raises it on every collection change.
    /// </summary>
    public bool HasTestComments => CommentRows.Any(r => r.IsTest);

    [RelayCommand]
    private void ClearTestComments()
    {
        // The list is snapshotted first, because removing rows while enumerating the lazy Where
        // query over the same collection would fail.
        var removed = CommentRows.Where(r => r.IsTest).ToList();
        foreach (var row in removed)
        {
            CommentRows.Remove(row);
        }

        // Remove events leave _commentTotal alone, so it is reduced here. The clamp keeps it at 0
        // or above, for example after a Reset zeroed it.
        _commentTotal = Math.Max(0, _commentTotal - removed.Count);

        // Test host suggestions are removed from a snapshot in the same way.
        foreach (var sugg in HostSuggestions.Where(s => s.IsTest).ToList())
            HostSuggestions.Remove(sugg);

        OnPropertyChanged(nameof(CommentsHeaderLabel));
        OnPropertyChanged(nameof(HasHostSuggestions));
        OnPropertyChanged(nameof(HostReviewCount));
        SyncLiveChatChrome();
    }

    [RelayCommand]
    private void AddTestComment()
    {
        // Collapses the layer panel if it is the expanded one.
        if (RightPanelExpanded == "layer")
        {
            RightPanelExpanded = "";
        }
        // The localized lists are '|'-separated, and entries are trimmed with empty ones dropped.
        var qs = _localizer["Live_TestQuestions"].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var au = _localizer["Live_TestAuthors"].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // If either list is empty, nothing is added and the index does not advance.
        if (qs.Length == 0 || au.Length == 0)
        {
            return;
        }

        // Post-increment, so the first call uses 0. Each list rotates independently: with i=5, 3
        // questions, 2 authors and 4 products, the picks are qs[2], au[1] and product 1.
        var i = _testCommentIndex++;
        var product = SessionProducts.Count > 0 ? SessionProducts[i % SessionProducts.Count].Name : _localizer["Live_TestProductFallback"];
        // The question is a format template that receives the product name as {0}.
        var text = string.Format(qs[i % qs.Length], product);
        var author = au[i % au.Length];
        var row = new CommentFeedRowVm(author, text) { IsTest = true };
        // The newest row goes on top and the oldest are trimmed past 40. Those trims are Remove
        // events, so the total is not reduced by them.
        CommentRows.Insert(0, row);
        while (CommentRows.Count > 40)
        {
            CommentRows.RemoveAt(CommentRows.Count - 1);
        }

        // The new row sits at the top, so the unseen count resets and the feed scrolls up.
        UnseenCommentCount = 0;
        RefreshNewCommentsButton();
        _commentFeedAtTop = true;
        RequestScrollCommentFeedToTop?.Invoke();
        SyncLiveChatChrome();
        OnHostComment(author, text, true, row);
    }

    /// <summary>Host text của lớp đang soạn có mặt trên canvas? (theo SourceId của lớp.)</summary>
    private bool _decorTextHostPresent
    {
        // Not a stored field: it reads and writes a set keyed by ActiveTextSourceId, so changing
        // _activeTextId changes what it reports.
        get => _textHostPresent.Contains(ActiveTextSourceId);
        set
        {
            if (value)
                _textHostPresent.Add(ActiveTextSourceId);
            else
                _textHostPresent.Remove(ActiveTextSourceId);
        }
    }

    private WelroVex.Studio.Domain.Library.TextLayerDocument? ActiveText =>
        _textLayers.FirstOrDefault(t => string.Equals(t.Id, _activeTextId, StringComparison.OrdinalIgnoreCase));

    private string ActiveTextSourceId => WelroVex.Studio.Domain.Library.TextLayerDocument.SourceIdFor(_activeTextId);
    private string ActiveTextKey => WelroVex.Studio.Domain.Library.TextLayerDocument.KeyFor(_activeTextId);

    private SceneLayerVm? ActiveTextLayer => SceneLayers.FirstOrDefault(l => l.IsText
        && string.Equals(l.Key, ActiveTextKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True for "text" or any key starting with "text:", ignoring case.
    /// </summary>
    private static bool IsTextKey(string key) =>
        !string.IsNullOrEmpty(key) && (string.Equals(key, "text", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("text:", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "text:abc" gives "abc"; every other key, including "text", gives "text".
    /// </summary>
    private static string TextIdFromKey(string key) =>
        key.StartsWith("text:", StringComparison.OrdinalIgnoreCase) ? key[5..] : "text";

    private WelroVex.Studio.Domain.Library.TextLayerDocument? TextByKey(string? key) =>
        key is null ? null : _textLayers.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Ghi trường editor → layer đang chọn.</summary>
    private void SaveActiveTextFromEditor()
    {
        // While a load is in progress, setters firing would otherwise save half-loaded fields
        // back.
        if (_loadingTextEditor)
            return;
        var t = ActiveText;
        if (t is null)
        {
            // Lớp chưa tồn tại: chỉ tạo khi user đã gõ gì đó.
            if (string.IsNullOrWhiteSpace(DecorText))
                return;
            // The new document takes the current _activeTextId and is appended. No cap of 10 is
            // applied here.
            t = new WelroVex.Studio.Domain.Library.TextLayerDocument { Id = _activeTextId };
            _textLayers.Add(t);
        }
        t.Text = DecorText ?? "";
        t.Visible = ShowDecorText;
        t.X = DecorTextNormX; t.Y = DecorTextNormY; t.W = DecorTextNormW; t.H = DecorTextNormH;
        // Any VAlign other than top or bottom is saved as "center". FontSizeAuto is kept only in
        // box fit mode.
        t.Font = DecorTextFont; t.Align = DecorTextAlign; t.VAlign = DecorTextVAlign is "top" or "bottom" ? DecorTextVAlign : "center";
        t.Outline = DecorTextOutline; t.OutlineColor = DecorTextOutlineColor; t.OutlineSize = DecorTextOutlineSize;
        t.Opacity = DecorTextOpacity; t.FontSize = DecorTextFontSize; t.FontSizeAuto = DecorTextFontSizeAuto && DecorTextFitMode == FitModeBox;
        t.Color = DecorTextColor; t.Strikethrough = DecorTextStrikethrough;
        t.FitMode = DecorTextFitMode == FitModeBox ? FitModeBox : "auto";
        // A template is stored only for dynamic text; static text saves null.
        t.Template = DecorTextIsDynamic ? DecorTextTemplate : null;
        t.Source = string.IsNullOrWhiteSpace(DecorTextSource) ? "current" : DecorTextSource;
        t.WhenEmpty = DecorTextWhenEmpty == "fallback" ? "fallback" : "hide";
        t.Fallback = DecorTextFallback ?? "";
        t.PriceFormat = WelroVex.Studio.Domain.Library.DynamicPriceFormats.Normalize(DecorTextPriceFormat);
        t.CountUpOnPriceChange = LayerAnimCountUp;
    }

    /// <summary>Nạp lớp vào trường editor (chuyển layer đang soạn).</summary>
    private void LoadTextIntoEditor(WelroVex.Studio.Domain.Library.TextLayerDocument t)
    {
        _activeTextId = t.Id;
        // Both flags are set before any assignment, so property setters neither save back nor
        // refresh norms. The finally clears them even if a setter throws.
        _loadingTextEditor = true;
        _suppressTextNormRefresh = true;
        try
        {
        DecorText = t.Text; ShowDecorText = t.Visible;
        DecorTextNormX = t.X; DecorTextNormY = t.Y; DecorTextNormW = t.W; DecorTextNormH = t.H;
        // Empty values fall back to defaults, and ranges are enforced: outline size is clamped to
        // 0..20, and outline is on only when the size is above 0. Opacity outside (0,1] becomes 1,
        // and a font size outside 12..200, such as 8, becomes 42.
        DecorTextFont = string.IsNullOrWhiteSpace(t.Font) ? "Segoe UI" : t.Font;
        DecorTextAlign = string.IsNullOrWhiteSpace(t.Align) ? "left" : t.Align;
        DecorTextVAlign = t.VAlign is "top" or "bottom" ? t.VAlign! : "center";
        DecorTextOutlineColor = string.IsNullOrWhiteSpace(t.OutlineColor) ? "#FF000000" : t.OutlineColor!;
        DecorTextOutlineSize = Math.Clamp(t.OutlineSize, 0, 20);
        DecorTextOutline = t.Outline && t.OutlineSize > 0;
        DecorTextOpacity = t.Opacity is > 0 and <= 1 ? t.Opacity : 1;
        DecorTextFontSize = t.FontSize is >= 12 and <= 200 ? t.FontSize : 42;
        DecorTextFontSizeAuto = t.IsBoxFit && t.FontSizeAuto;
        DecorTextColor = string.IsNullOrWhiteSpace(t.Color) ? "#FFF5F7FB" : t.Color!;
        DecorTextStrikethrough = t.Strikethrough;
        DecorTextFitMode = t.IsBoxFit ? FitModeBox : "auto";
        // Runs after size, the auto flag and fit mode are assigned, since it syncs from that
        // state.
        SyncDecorTextFontSizeCodeFromState();
        DecorTextIsDynamic = t.IsDynamic;
        DecorTextTemplate = t.Template ?? "";
        DecorTextSource = string.IsNullOrWhiteSpace(t.Source) ? "current" : t.Source;
        DecorTextWhenEmpty = t.WhenEmpty == "fallback" ? "fallback" : "hide";
        DecorTextFallback = t.Fallback ?? "";
        DecorTextPriceFormat = WelroVex.Studio.Domain.Library.DynamicPriceFormats.Normalize(t.PriceFormat);
        LayerAnimCountUp = t.CountUpOnPriceChange;
        }
        finally
        {
            _suppressTextNormRefresh = false;
            _loadingTextEditor = false;
        }
    }

    /// <summary>Nạp layer text ĐƯỢC CLICK vào trường editor (lưu lớp đang soạn trước).</summary>
    private void ActivateTextLayer(SceneLayerVm layer)
    {
        // Clicks on non-text layers are ignored.
        if (!layer.IsText)
            return;
        var id = TextIdFromKey(layer.Key);
        // Clicking the layer already being edited skips the save and reload.
        if (string.Equals(id, _activeTextId, StringComparison.OrdinalIgnoreCase))
            return;

        // Saving first keeps unsaved edits, since the load overwrites every editor field. If no
        // document matches the id, the editor stays on the previous layer.
        SaveActiveTextFromEditor();
        var t = _textLayers.FirstOrDefault(x =>
            string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (t is not null)
            LoadTextIntoEditor(t);
    }

    private void EnsureTextLayersFromEditor()
    {
        // Seeds a single "text" document from the editor, and only when there are no documents and
        // the editor holds text.
        if (_textLayers.Count > 0 || string.IsNullOrWhiteSpace(DecorText))
            return;
        _activeTextId = "text";
        SaveActiveTextFromEditor();
    }

    /// <summary>Nạp các lớp chữ từ document (tối đa 10). Rỗng/null → tạo lớp `text` từ
    /// editor nếu đang có chữ.</summary>
    private void ApplyTextLayersFromDocument(IEnumerable<WelroVex.Studio.Domain.Library.TextLayerDocument>? items)
    {
        // Null entries and blank ids are dropped, at most the first 10 are kept, and each is
        // stored through Clone() rather than as the incoming instance.
        var list = items?.Where(t => t is not null && !string.IsNullOrWhiteSpace(t.Id))
            .Take(10)
            .Select(t => t.Clone())
            .ToList() ?? [];
        if (list.Count == 0)
        {
            _textLayers.Clear();
            EnsureTextLayersFromEditor();
            return;
        }
        _textLayers.Clear();
        _textLayers.AddRange(list);
        // The first document becomes active. Unlike ActivateTextLayer, current editor content is
        // not saved first.
        LoadTextIntoEditor(_textLayers[0]);
    }
}
