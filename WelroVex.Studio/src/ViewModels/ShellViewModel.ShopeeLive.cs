/*
 * Runs a Shopee livestream alongside the broadcaster, plus the sticker category filter.
 * PrepareShopeeLiveAsync creates the Shopee session and fills StreamServerUrl and StreamKey before
 * pushing starts. AfterShopeeStartAsync then starts the session on the backend and launches
 * comment polling, a metric loop and product pinning. StopShopeeLiveAsync ends a local stop, and
 * HandleShopeeRemoteEndAsync ends a stop that Shopee initiated. _shopeeLive, the poller, the
 * metric CancellationTokenSource and an interlocked gate are shared across these paths, and most
 * backend calls first pass TryShopeeAuth and swallow their own failures so the stream keeps
 * running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Analytics;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Incremented once per received Shopee comment; its value numbers the "recv" lines in the
    /// comment pipeline log.
    /// </summary>
    private int _commentRecvCount;
    /// <summary>
    /// Shopee comments are queued here for the shared comment feed flush; OnShopeeComment keeps it
    /// at no more than 48 entries.
    /// </summary>
    private readonly ConcurrentQueue<LiveComment> _pendingYoutubeComments = new();

    /// <summary>
    /// The active Shopee session. It is non-null from a successful PrepareShopeeLiveAsync until the
    /// session is stopped or the start fails; most Shopee calls return early when it is null.
    /// </summary>
    private ApiShopeeLiveSession? _shopeeLive;
    private ShopeeLiveCommentPoller? _shopeePoller;
    private CancellationTokenSource? _shopeeMetricCts;
    /// <summary>
    /// The product last shown on the Shopee cart, so ShowShopeeItemForProductAsync skips repeat
    /// calls for the same product.
    /// </summary>
    private Guid? _shopeePinnedProductId;
    private long _shopeeLiveShopId;
    /// <summary>
    /// Counts consecutive unhealthy stream-health samples; any healthy sample, or a stop, resets it
    /// to 0.
    /// </summary>
    private int _shopeeReconnectStreak;
    /// <summary>
    /// 0 or 1, changed only with Interlocked: the first remote-end handler sets it to 1, so later
    /// triggers return at once until AfterShopeeStartAsync resets it.
    /// </summary>
    private int _shopeeRemoteEndGate;

    /// <summary>Gọi NGAY KHI bấm Start livestream: tạo phiên Shopee + nạp link đẩy luồng (nếu bật Tự động live).</summary>
    public async Task<bool> PrepareShopeeLiveAsync()
    {
        // Returning true lets the caller start streaming normally when Shopee go-live or auto live
        // is off; only Shopee failures return false.
        if (!IsShopeeGoLive || !ShopeeAutoLive) return true;
        var shop = SelectedShopeeShop;
        if (shop == null)
        {
            ShopeeStatusText = "Chọn shop Shopee để live (hoặc kết nối Shopee trước).";
            return false;
        }
        if (!shop.LivestreamReady)
        {
            ShopeeStatusText = "Shop chưa sẵn sàng Livestream — uỷ quyền lại trên portal.example/tai-khoan/ket-noi.";
            return false;
        }

        var title = (ShopeeLiveTitle ?? "").Trim();
        // An empty or whitespace title falls back to the default title.
        if (title.Length == 0) title = DefaultShopeeTitle();
        // Titles are cut to 200 characters, the limit TITLE_INVALID reports
        // in ShopeeErrorText.
        if (title.Length > 200) title = title[..200];

        // The broadcaster must be connected before a Shopee session is created, so no remote
        // session is left without a stream to receive it.
        if (!_broadcast.IsConnected)
        {
            ShopeeStatusText = "Bộ phát chưa sẵn sàng — đợi preview chạy rồi thử lại.";
            return false;
        }
        if (!TryShopeeAuth(out var token, out var ws)) return false;

        // The cover is resolved before IsShopeeBusy is set, and a null cover stops here, so no
        // remote session is created without one.
        var cover = await ResolveShopeeCoverBase64Async();
        if (cover == null)
        {
            ShopeeStatusText = "Không tạo được ảnh bìa buổi live — thử lại sau khi preview có hình.";
            return false;
        }

        IsShopeeBusy = true;
        ApiShopeeLiveSession? created = null;
        try
        {
            // Lần đầu: kéo sản phẩm Shopee vào thư viện (nền tảng Shopee) trước khi đẩy vào buổi live.
            if (shop.ProductsSyncedAt == null)
            {
                ShopeeStatusText = "Đang đồng bộ sản phẩm Shopee vào thư viện…";
                try
                {
                    await _apiClient.ShopeeSyncProductsAsync(BackendUrl!, token, ws, shop.Id);
                    await LoadShopeeShopsForGoLiveAsync();
                }
                catch { /* không chặn live nếu sync lỗi tạm */ }
            }

            ShopeeStatusText = "Đang tạo phiên live trên Shopee…";
            created = await _apiClient.ShopeeCreateLiveAsync(BackendUrl!, token, ws, shop.Id, title, null, cover, false);

            ShopeeStatusText = "Đang lấy link đẩy luồng…";
            var stream = await _apiClient.ShopeeGetStreamAsync(BackendUrl!, token, ws, created.Id);
            // A session that comes back without a push URL or key is ended at once, so no empty
            // session stays open on Shopee.
            if (string.IsNullOrWhiteSpace(stream.PushUrl) || string.IsNullOrWhiteSpace(stream.PushKey))
            {
                ShopeeStatusText = "Shopee không trả link phát — kết thúc phòng live cũ trên Seller Live rồi thử lại.";
                await EndShopeeLiveAsync(created);
                return false;
            }

            // The push URL and key go into the stream settings, which is why this method must
            // finish before the broadcaster starts pushing.
            _shopeeLive = stream.Session;
            ShopeeLiveId = stream.Session.Id;
            _shopeeLiveShopId = shop.ShopId;
            StreamServerUrl = stream.PushUrl;
            StreamKey = stream.PushKey;
            ShopeeStatusText = "";
            return true;
        }
        catch (Exception ex)
        {
            ShopeeStatusText = "Không tạo được phiên live: " + ShopeeErrorText(ex.Message);
            // created is only set once the create call has returned, so a failure before that
            // point has no remote session to end.
            if (created != null) await EndShopeeLiveAsync(created);
            // Only these two codes trigger a background reload of the shop list, which refreshes
            // the shops' readiness state.
            if (ex.Message == "SHOPEE_REAUTH_REQUIRED" || ex.Message == "SHOPEE_LIVESTREAM_UNAVAILABLE")
                _ = LoadShopeeShopsForGoLiveAsync(); // gợi ý bấm Tải lại
            return false;
        }
        finally
        {
            IsShopeeBusy = false;
        }
    }

    /// <summary>
    /// Bắt đầu bình luận Shopee + start phiên phía server.
    /// </summary>
    private async Task AfterShopeeStartAsync(bool started)
    {
        // Called after the broadcaster start attempt; when the start failed, the prepared session
        // is cleared locally first and then ended remotely.
        var live = _shopeeLive;
        if (live == null) return;
        if (!started)
        {
            _shopeeLive = null;
            ShopeeLiveId = null;
            await EndShopeeLiveAsync(live);
            return;
        }
        if (!TryShopeeAuth(out var token, out var ws)) return;

        try
        {
            // A failed backend start is only reported; comment polling and metrics below still run
            // because the stream is already pushing.
            await _apiClient.ShopeeStartLiveAsync(BackendUrl!, token, ws, live.Id, IsBroadcastModeAi);
        }
        catch (Exception ex)
        {
            ShopeeStatusText = "Đã đẩy luồng nhưng chưa start được phiên Shopee: " + ShopeeErrorText(ex.Message);
        }

        // Any earlier poller is stopped before a new one replaces it, and the streak and
        // remote-end gate are reset for this session.
        _shopeePoller?.Stop();
        _shopeeReconnectStreak = 0;
        Interlocked.Exchange(ref _shopeeRemoteEndGate, 0);
        var poller = new ShopeeLiveCommentPoller(_apiClient, BackendUrl!, token, ws, live.Id);
        poller.CommentReceived += OnShopeeComment;
        poller.StatusChanged += s => ShopeeStatusText = s;
        poller.SessionLost += OnShopeeSessionLost;
        _shopeePoller = poller;
        IsShopeeChatActive = true;
        poller.Start();

        // The metric loop, cart pinning and showing the on-air product run independently; the last
        // two are fire-and-forget.
        StartShopeeMetricLoop(token, ws, live.Id);
        // Ghim sản phẩm lên giỏ Shopee, ghim sản phẩm đang subtab
        _ = PinShopeeSessionItemsAsync(token, ws, live.Id);
        _ = ShowShopeeItemForProductAsync(OnAirProductId);
    }

    private void OnShopeeComment(LiveComment comment)
    {
        var recv = Interlocked.Increment(ref _commentRecvCount);
        AppendCommentPipelineLog($"recv\t{recv}\tshopee\t{comment.Author}\t{SanitizeLog(comment.Message)}");
        _pendingYoutubeComments.Enqueue(comment);
        // Drops the oldest comments until at most 48 remain. For example, with 50 queued, two
        // dequeues bring it back to 48.
        while (_pendingYoutubeComments.Count > 48 && _pendingYoutubeComments.TryDequeue(out _))
        {
        }

        ScheduleCommentFeedFlush();
    }

    private async Task StopShopeeLiveAsync()
    {
        // Polling and metrics are stopped even when no session exists, so a half-started state is
        // also cleared.
        _shopeePoller?.Stop();
        _shopeePoller = null;
        IsShopeeChatActive = false;
        StopShopeeMetricLoop();
        _shopeePinnedProductId = null;
        _shopeeReconnectStreak = 0;
        var live = _shopeeLive;
        if (live == null) return;
        _shopeeLive = null;
        // liveId is captured before the fields are cleared, because RefreshShopeeRunAfterEndAsync
        // runs in the background after the end call.
        var liveId = live.Id;
        ShopeeLiveId = null;
        await EndShopeeLiveAsync(live);
        StreamKey = "";
        _ = RefreshShopeeRunAfterEndAsync(liveId);
    }

    private async Task HandleShopeeRemoteEndAsync(string reason)
    {
        // The gate is taken before the checks below, so it stays at 1 even when they return early,
        // until the next AfterShopeeStartAsync.
        if (Interlocked.CompareExchange(ref _shopeeRemoteEndGate, 1, 0) != 0) return;
        if (_shopeeLive == null && !IsShopeeChatActive) return;
        if (!IsStreaming && _shopeeLive == null) return;

        ShopeeStatusText = "Shopee đã dừng phiên live (vi phạm / hết phiên / tắt từ App). Studio đã tự tắt luồng.";
        LastError = ShopeeStatusText;
        CommentStatusText = "Shopee: phiên đã kết thúc phía Shopee";
        YoutubeChatStatusText = CommentStatusText;
        BroadcastStatus = "broadcast: stopped (shopee-remote-end · " + reason + ")";
        try
        {
            // Stop failures are swallowed; the status texts above have already been set.
            await StopLiveSafelyAsync("shopee-remote-end");
        }
        catch
        {
            /* stop livestream best-effort */
        }
    }

    private void ObserveShopeeStreamHealth(StreamHealth h)
    {
        // Health samples only count while a Shopee session exists and streaming is on; otherwise
        // the streak starts over.
        if (_shopeeLive == null || !IsStreaming)
        {
            _shopeeReconnectStreak = 0;
            return;
        }

        // Treated as broken when the state is reconnecting or failed, or when the encoder reports
        // not streaming while the UI still says it is.
        var looksBroken = string.Equals(h.State, "reconnecting", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(h.State, "failed", StringComparison.OrdinalIgnoreCase)
                          || (!h.Streaming && IsStreaming);
        if (!looksBroken)
        {
            _shopeeReconnectStreak = 0;
            return;
        }

        _shopeeReconnectStreak++;
        // Remote status is checked only on the 8th, 20th and 40th consecutive bad sample. For
        // example, a streak of 41 or more triggers no further checks until a healthy sample resets
        // it.
        if (_shopeeReconnectStreak is 8 or 20 or 40)
            _ = CheckShopeeRemoteStatusAsync("rtmp-" + h.State);
    }

    private async Task CheckShopeeRemoteStatusAsync(string reason)
    {
        var live = _shopeeLive;
        if (live == null || !TryShopeeAuth(out var token, out var ws)) return;
        // Skips the backend call once a remote end has already been handled for this session.
        if (Volatile.Read(ref _shopeeRemoteEndGate) != 0) return;
        try
        {
            var status = await _apiClient.ShopeeGetLiveStatusAsync(BackendUrl!, token, ws, live.Id);
            if (string.Equals(status.Status, "ended", StringComparison.OrdinalIgnoreCase))
                await HandleShopeeRemoteEndAsync(reason + ":ended");
        }
        catch (Exception ex)
        {
            // Only these codes count as the session being gone; any other error, such as a network
            // failure, is ignored, so a later streak threshold can check again.
            if (ex.Message is "LIVE_SESSION_NOT_FOUND" or "SHOPEE_LIVE_SESSION_NOT_FOUND"
                or "LIVE_SESSION_ENDED" or "SHOP_NOT_FOUND" or "SHOPEE_LIVESTREAM_UNAVAILABLE")
            {
                await HandleShopeeRemoteEndAsync(reason + ":" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Used for every remote end in this file; when login data is missing it does nothing, and call
    /// errors are swallowed.
    /// </summary>
    private async Task EndShopeeLiveAsync(ApiShopeeLiveSession live)
    {
        if (!TryShopeeAuth(out var token, out var ws)) return;
        try { await _apiClient.ShopeeEndLiveAsync(BackendUrl!, token, ws, live.Id); }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Returns false only when there is no session or no login. A failed post still returns true,
    /// with the failure shown in CommentStatusText and LastError.
    /// </summary>
    private async Task<bool> TrySendShopeeCommentAsync(string text)
    {
        var live = _shopeeLive;
        if (live == null || !TryShopeeAuth(out var token, out var ws)) return false;
        try
        {
            await _apiClient.ShopeePostCommentAsync(BackendUrl!, token, ws, live.Id, text);
            CommentStatusText = "sent · Shopee";
        }
        catch (Exception ex)
        {
            CommentStatusText = "local · Shopee lỗi";
            LastError = "Gửi bình luận Shopee: " + ShopeeErrorText(ex.Message);
        }
        return true;
    }

    /// <summary>Ghim SP của buổi live (tối đa 50) vào giỏ Shopee ngay khi start.</summary>
    private async Task PinShopeeSessionItemsAsync(string token, Guid ws, Guid liveId)
    {
        // The list is built from session products first, then Shopee products from the library. It
        // is deduplicated by ItemId and capped at 50.
        try
        {
            var items = await ResolveShopeeItemsForSessionAsync();
            var seen = items.Select(i => i.ItemId).ToHashSet();
            // Library items only fill the remaining room. For example, 45 session items leave room
            // for 5 new library items, and duplicates are skipped.
            if (items.Count < 50)
            {
                foreach (var extra in await ResolveShopeeLibraryItemsAsync())
                {
                    if (seen.Add(extra.ItemId))
                    {
                        items.Add(extra);
                        if (items.Count >= 50) break;
                    }
                }
            }

            if (items.Count == 0) return;
            await _apiClient.ShopeeAddItemsAsync(BackendUrl!, token, ws, liveId, items.Take(50).ToList());
        }
        catch { /* ghim nỗ lực — không chặn live */ }
    }

    private async Task<List<ApiShopeeLiveItemRef>> ResolveShopeeLibraryItemsAsync()
    {
        var list = new List<ApiShopeeLiveItemRef>();
        try
        {
            // Only products whose Platform is "shopee" (ignoring case) are resolved. Each needs
            // its own lookup, and any failure returns what was collected so far.
            var products = await LoadWorkspaceProductsAsync(false);
            foreach (var p in products)
            {
                if (!string.Equals(p.Platform, "shopee", StringComparison.OrdinalIgnoreCase)) continue;
                var r = await ResolveShopeeItemAsync(p.Id);
                if (r != null) list.Add(r);
            }
        }
        catch { /* best-effort */ }
        return list;
    }

    private async Task ShowShopeeItemForProductAsync(Guid? productId)
    {
        // Skips the call when there is no session, no product, or the product is already the one
        // shown.
        if (_shopeeLive == null || productId == null || productId == _shopeePinnedProductId) return;
        if (!TryShopeeAuth(out var token, out var ws)) return;
        var item = await ResolveShopeeItemAsync(productId.Value);
        if (item == null) return;
        try
        {
            await _apiClient.ShopeeShowItemAsync(BackendUrl!, token, ws, _shopeeLive.Id, item.ShopId, item.ItemId);
            // The pinned id is recorded only after the call succeeds, so a failed call is retried
            // the next time this runs for that product.
            _shopeePinnedProductId = productId;
            RunLogSeller("ghim sản phẩm", productId,
                SessionProducts.FirstOrDefault(p => p.Id == productId)?.Name);
        }
        catch { /* best-effort — Shopee giới hạn tần suất hiển thị */ }
    }

    private async Task<List<ApiShopeeLiveItemRef>> ResolveShopeeItemsForSessionAsync()
    {
        var list = new List<ApiShopeeLiveItemRef>();
        // Different session products that resolve to the same Shopee ItemId are added only once.
        var seen = new HashSet<long>();
        foreach (var vm in SessionProducts)
        {
            var r = await ResolveShopeeItemAsync(vm.Id);
            if (r != null && seen.Add(r.ItemId)) list.Add(r);
        }
        return list;
    }

    /// <summary>
    /// The Shopee item behind a session product. The same lookup stands in
    /// ResolveLiveItemForProductAsync (the product's Shopee link, then the live shop), so this
    /// hands on to it.
    /// </summary>
    private Task<ApiShopeeLiveItemRef?> ResolveShopeeItemAsync(Guid productId) =>
        ResolveLiveItemForProductAsync(productId);

    private void StartShopeeMetricLoop(string token, Guid ws, Guid liveId)
    {
        // Any previous loop is cancelled first, so only one metric loop runs per session.
        StopShopeeMetricLoop();
        _shopeeMetricCts = new CancellationTokenSource();
        var ct = _shopeeMetricCts.Token;

        _ = Task.Run(async () =>
        {
            // Python snapshot có thể chậm (đợi listener) — không timeout quá 2s trên poll GMV.
            var metricPoll = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // 1) Metric nhanh (cache) — không poll Shopee mỗi 20s
                    var ctMetric = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Each metric call gets its own 6-second timeout, linked to the loop token so
                    // a stop also cancels it.
                    ctMetric.CancelAfter(TimeSpan.FromSeconds(6));
                    var metricRes = await _apiClient.ShopeeGetMetricAsync(BackendUrl!, token, ws, liveId, ctMetric.Token);
                    ApplyShopeeMetricSample(metricRes);

                    // 2) GMV thật từ Shopee — mỗi ~60s, timeout ngắn (server dùng cache khi snapshot chậm)
                    metricPoll++;
                    // The GMV poll runs on passes 1, 4, 7 and so on, so every third pass after an
                    // 8-second wait.
                    if (metricPoll % 3 == 1)
                    {
                        try
                        {
                            var ctGmv = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            ctGmv.CancelAfter(TimeSpan.FromSeconds(2));
                            var gmvPollTask = _apiClient.ShopeePollMetricsAsync(BackendUrl!, token, ws, liveId, ctGmv.Token);
                            // The 2.5-second delay bounds the wait even if the 2-second token is
                            // not honoured. If the delay wins, that GMV sample is skipped.
                            var winner = await Task.WhenAny(gmvPollTask, Task.Delay(2500, ct));
                            if (winner == gmvPollTask && !ct.IsCancellationRequested)
                            {
                                var pollRoot = (await gmvPollTask).RootElement;
                                JsonElement metricElem = pollRoot;
                                // When the poll result has no top-level "gmv" but does have
                                // "record", metrics are read from "record".
                                if (pollRoot.ValueKind == JsonValueKind.Object
                                    && !pollRoot.TryGetProperty("gmv", out _)
                                    && pollRoot.TryGetProperty("record", out var rec))
                                    metricElem = rec;
                                ApplyShopeeMetricSample(metricElem);
                            }
                        }
                        catch { /* GMV best-effort */ }
                    }

                    // A successful pass waits 8 seconds; any failure of the fast metric call falls
                    // through to the 15-second wait below. Cancellation ends either wait and the
                    // loop.
                    await Task.Delay(8000, ct);
                    continue;
                }
                catch { /* best-effort */ }
                try { await Task.Delay(15000, ct); } catch { /* ignore */ }
            }
        }, ct);
    }

    private void StopShopeeMetricLoop()
    {
        // Cancel is guarded because the source may already be disposed, and the field is nulled so
        // a second stop does nothing.
        try { _shopeeMetricCts?.Cancel(); } catch { /* ignore */ }
        _shopeeMetricCts?.Dispose();
        _shopeeMetricCts = null;
    }

    private void ApplyShopeeMetricSample(JsonElement root)
    {
        JsonElement d = root;
        // When "gmv" is present at the top level, fields are read there; otherwise a "response"
        // object is used if present.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("gmv", out var g)) d = root;
        else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("response", out var resp)) d = resp;

        // The live viewer count falls back to the peak count when "ccu" is missing or not a 32-bit
        // integer.
        var viewers = ReadInt(d, "ccu") ?? ReadInt(d, "peak_ccu");
        var likes = ReadLong(d, "likes");
        var orders = ReadLong(d, "orders");
        var gmv = ReadDecimal(d, "gmv");

        // The loop runs off the UI thread, so recording is posted to the dispatcher. The recorder
        // is checked there, because recording may stop in between.
        var ui = WpfApplication.Current?.Dispatcher;
        if (ui == null) return;
        ui.BeginInvoke(() =>
        {
            if (!IsRunRecording || _runRecorder == null) return;
            _runRecorder.AddMetric(new LiveRunMetric
            {
                T = (int)Math.Max(0, _runRecorder.Elapsed),
                Viewers = viewers,
                Likes = likes,
                Orders = orders,
                Gmv = gmv
            });
        });
    }

    private async Task RefreshShopeeRunAfterEndAsync(Guid liveId)
    {
        // The run id is read when this is called, so a recorder cleared later does not affect it;
        // with no recorder nothing is refreshed.
        var runId = _runRecorder?.RunId;
        if (runId == null || !TryShopeeAuth(out var token, out var ws)) return;
        try
        {
            // Một nhịp ngắn để Shopee cập nhật looker + final_record sau khi end_push
            await Task.Delay(2500);
            await _liveRunApi.RefreshShopeeAsync(BackendUrl!, token, ws, runId.Value);
        }
        catch { /* best-effort */ }
    }

    private static int? ReadInt(JsonElement o, string name)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var el)) return null;
        // A missing key, a non-object input, a non-number or an out-of-range number all give null.
        return el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v) ? v : null;
    }

    private static long? ReadLong(JsonElement o, string name)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var el)) return null;
        return el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v) ? v : null;
    }

    private static decimal? ReadDecimal(JsonElement o, string name)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(name, out var el)) return null;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var d)) return d;
        // A string value is parsed with the invariant culture, so "1234.5" gives 1234.5 whatever
        // the machine locale.
        if (el.ValueKind == JsonValueKind.String && decimal.TryParse(el.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
            return d;
        return null;
    }

    /// <summary>Ảnh bìa phiên: thumb phiên đã lưu → ảnh sản phẩm → ảnh màu đặc (Seller Center đòi &lt; 2 MB).</summary>
    private async Task<string?> ResolveShopeeCoverBase64Async()
    {
        try
        {
            var sessionId = SelectedSession?.Id;
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                var thumbPath = SessionThumbnailStore.ThumbPathFor(sessionId!);
                if (File.Exists(thumbPath))
                {
                    var bytes = await File.ReadAllBytesAsync(thumbPath);
                    // The thumbnail is accepted only between 33 bytes and 2,097,152 bytes (2 ×
                    // 1024 × 1024); otherwise the next source is tried.
                    if (bytes.Length is > 32 and <= 2 * 1024 * 1024)
                        return "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
                }
            }
        }
        catch { /* fallback */ }

        try
        {
            // Fallback: ảnh sản phẩm đầu tile
            var productUrl = SessionProducts
                .Select(p => SessionProductData(p.Id)?.ImageUrls?.FirstOrDefault())
                .FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
            if (productUrl != null &&
                Uri.TryCreate(productUrl, UriKind.Absolute, out var imgUri))
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                var bytes = await http.GetByteArrayAsync(imgUri);
                if (bytes.Length is > 32 and <= 2 * 1024 * 1024)
                    return "data:" + (productUrl.Contains(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg") +
                           ";base64," + Convert.ToBase64String(bytes);
            }
        }
        catch { /* bìa lỗi — vẫn tạo nếu không thiếu field bắt buộc */ }

        // The solid placeholder is the last resort, so this method falls back to it whenever
        // neither image qualifies.
        return MakePlaceholderCoverBase64();
    }

    private static string MakePlaceholderCoverBase64()
    {
        // 720×720 màu đặc — đủ field cover_image khi không có ảnh SP/phiên (< 2 MB)
        var wb = new WriteableBitmap(720, 720, 96, 96, PixelFormats.Bgr32, null);
        // Bgr32 uses 4 bytes per pixel, so a row is 2,880 bytes and the buffer is 2,880 × 720 =
        // 2,073,600 bytes.
        var stride = 720 * 4;
        var pixels = new byte[stride * 720];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = 50;      // B
            pixels[i + 1] = 49;  // G
            pixels[i + 2] = 217; // R — #D93132
            pixels[i + 3] = 255;
        }
        wb.WritePixels(new System.Windows.Int32Rect(0, 0, 720, 720), pixels, stride, 0);
        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
        encoder.Frames.Add(BitmapFrame.Create(wb));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
    }

    private bool TryShopeeAuth(out string token, out Guid workspaceId)
    {
        var s = _authStore.Load();
        token = s.AccessToken ?? "";
        // workspaceId is reset so callers never see a half-parsed value. A missing token, an
        // unparseable workspace id or an empty BackendUrl all fail.
        workspaceId = Guid.Empty;
        if (string.IsNullOrWhiteSpace(token) || !Guid.TryParse(s.WorkspaceId, out workspaceId) || string.IsNullOrWhiteSpace(BackendUrl))
        {
            ShopeeStatusText = "Đăng nhập tài khoản WelroVex để dùng Shopee Live.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Known backend codes map to user text; any other message is shown unchanged.
    /// </summary>
    private static string ShopeeErrorText(string code) => code switch
    {
        "SHOPEE_NOT_CONFIGURED" => "máy chủ chưa bật kết nối Shopee.",
        "SHOPEE_REAUTH_REQUIRED" => "quyền shop đã hết hạn — kết nối lại Shopee.",
        "SHOPEE_LIVESTREAM_UNAVAILABLE" => "shop chưa có chuỗi livestream — uỷ quyền lại trên web.",
        "SHOPEE_LIVE_ROOM_NOT_ACTIVE" => "phòng live của shop chưa được Shopee bật.",
        "SHOPEE_LIVE_NO_PERMISSION" => "shop không có quyền livestream.",
        "SHOPEE_LIVE_SESSION_ONGOING" => "còn phiên live trước chưa kết thúc — kết thúc trên Seller Centre rồi thử lại.",
        "SHOPEE_LIVE_SENSITIVE_CONTENT" => "tiêu đề/mô tả bị Shopee từ chối (nội dung nhạy cảm).",
        "SHOPEE_RATE_LIMITED" => "Shopee đang giới hạn tốc độ — thử lại sau ít phút.",
        "SHOPEE_LIVE_STREAM_UNAVAILABLE" => "Shopee không trả link RTMP — kết thúc phòng live cũ trên Seller Live (nếu còn) rồi thử lại.",
        "SHOPEE_UNAVAILABLE" or "SHOPEE_LIVE_ERROR" => "Shopee đang lỗi — thử lại sau ít phút.",
        "FORBIDDEN" => "chỉ thành viên workspace mới live được.",
        "SHOP_NOT_FOUND" => "shop đã bị ngắt kết nối.",
        "TITLE_INVALID" => "tiêu đề trống hoặc quá 200 ký tự.",
        "COVER_REQUIRED" or "COVER_INVALID" or "COVER_TOO_LARGE" => "ảnh bìa không hợp lệ (JPEG/PNG ≤ 2 MB).",
        "COMMENT_INVALID" => "nội dung bình luận trống hoặc quá 150 ký tự.",
        _ => code
    };

    /// <summary>Mục Mẫu: danh mục slug trong thư viện.</summary>
    public ObservableCollection<StickerCategoryChipVm> StickerCategories { get; } = new();

    public bool HasStickerCategories => StickerCategories.Count > 2; // "Tất cả" + ít nhất 2 danh mục

    public const string StickerCategoryDefault = "Badge";
    private string _stickerCategory = "";
    private readonly List<(MediaCardVm Card, string Category)> _stickerCards = new();

    /// <summary>
    /// Only the default category gets a translated label; other categories show their slug as is.
    /// </summary>
    private static string StickerCategoryLabel(string category) =>
        string.Equals(category, StickerCategoryDefault, StringComparison.OrdinalIgnoreCase) ? "Cơ bản" : category;

    private void SetStickerCards(IEnumerable<(MediaCardVm Card, string Category)> cards)
    {
        _stickerCards.Clear();
        _stickerCards.AddRange(cards);
        // The default category comes first, then the rest alphabetically, ignoring case; names
        // that differ only by case are merged.
        var ordered = _stickerCards.Select(c => c.Category)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => string.Equals(c, StickerCategoryDefault, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A selected category that no longer exists falls back to "", which is the all-categories
        // chip.
        if (_stickerCategory.Length > 0 && !ordered.Contains(_stickerCategory, StringComparer.OrdinalIgnoreCase))
            _stickerCategory = "";

        StickerCategories.Clear();
        StickerCategories.Add(new StickerCategoryChipVm("", "Tất cả"));
        foreach (var c in ordered)
            StickerCategories.Add(new StickerCategoryChipVm(c, StickerCategoryLabel(c)));
        // HasStickerCategories is computed from the collection, so its change must be raised by
        // hand after the rebuild.
        OnPropertyChanged(nameof(HasStickerCategories));

        ApplyStickerCategory();
    }

    [RelayCommand]
    private void SetStickerCategory(string? code)
    {
        // The generated SetStickerCategoryCommand passes the chip code; null is treated as the
        // all-categories filter.
        _stickerCategory = code ?? "";
        ApplyStickerCategory();
        _ = HydrateStickersThenSizeAsync();
    }

    /// <summary>Tải sticker xong mới tính cỡ ô.</summary>
    private async Task HydrateStickersThenSizeAsync()
    {
        // The finally block sizes the tiles even if loading thumbnails throws; the exception still
        // goes to the discarded task.
        try { await HydrateStickerGridThumbnailsAsync(); }
        finally { ApplyStickerTileSize(); }
    }
}
