/*
 * Provides the editing panel and PNG rendering for extra decor frame layers, and drives the
 * Facebook auto-live flow. Each frame property reads and writes the selected frame's
 * FrameStyleDocument when one is being edited, otherwise the Decor* defaults. Size and style edits
 * schedule a debounced re-render that draws the frame to a new PNG, copies it over the layer's
 * media file and reloads it. On the Facebook side, pages are loaded and connected through a
 * browser login plus polling. A live session is created before broadcasting to obtain the server
 * URL and stream key, a comment poller runs after start, and the session is ended on stop. The
 * session and poller are held in _facebookLive and _facebookPoller.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Controls;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Infrastructure.Comments;
using WelroVex.Studio.Infrastructure.Settings;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    // ── Khung: panel chỉnh sửa cho khung bổ sung (decor) đang chọn ──────────
    // Không có khung bổ sung đang chọn ⇒ panel ghi vào các giá trị decor mặc định.

    public bool FrameEditFillTransparent
    {
        // Getter and setter test the same FrameEditStyle null case, so the panel reads from the
        // same place it writes to; the selected-frame path hands the change to EditExtra together
        // with the property name.
        get => FrameEditStyle?.FillTransparent ?? DecorFrameFillTransparent;
        set
        {
            if (FrameEditStyle == null) { DecorFrameFillTransparent = value; return; }
            EditExtra(s => s.FillTransparent = value, nameof(FrameEditFillTransparent));
        }
    }

    public string FrameEditBorderColor
    {
        get => FrameEditStyle?.BorderColor ?? DecorFrameBorderColor;
        set
        {
            if (FrameEditStyle == null) { DecorFrameBorderColor = value; return; }
            EditExtra(s => s.BorderColor = value, nameof(FrameEditBorderColor));
        }
    }

    public bool FrameEditBorderGradient
    {
        get => FrameEditStyle?.BorderGradient ?? DecorFrameBorderGradient;
        set
        {
            if (FrameEditStyle == null) { DecorFrameBorderGradient = value; return; }
            EditExtra(s => s.BorderGradient = value, nameof(FrameEditBorderGradient));
        }
    }

    public string FrameEditBorderColor2
    {
        get => FrameEditStyle?.BorderColor2 ?? DecorFrameBorderColor2;
        set
        {
            if (FrameEditStyle == null) { DecorFrameBorderColor2 = value; return; }
            EditExtra(s => s.BorderColor2 = value, nameof(FrameEditBorderColor2));
        }
    }

    public int FrameEditBorderSize
    {
        get => FrameEditStyle?.BorderSize ?? DecorFrameBorderSize;
        set
        {
            if (FrameEditStyle == null) { DecorFrameBorderSize = value; return; }
            // The 0 to 64 clamp applies only on the selected-frame path; the decor-default path
            // stores the value as given.
            EditExtra(s => s.BorderSize = Math.Clamp(value, 0, 64), nameof(FrameEditBorderSize));
        }
    }

    /// <summary>Fill value cho ColorFillField: "none" hoặc màu thường.</summary>
    public string FrameEditFillValue
    {
        // Transparency wins over color: with FillTransparent set, the field shows "none" whatever
        // FrameEditColor holds.
        get => FrameEditFillTransparent ? "none" : FrameEditColor;
        set
        {
            // A real color is written first and transparency cleared second, each through its own
            // setter, so both the selected style and the defaults path are covered.
            if (ColorFill.IsNone(value)) FrameEditFillTransparent = true;
            else { FrameEditColor = value; FrameEditFillTransparent = false; }
            // Raised explicitly so bindings to this combined value re-read after the underlying
            // properties change.
            OnPropertyChanged(nameof(FrameEditFillValue));
        }
    }

    /// <summary>Border value cho ColorFillField: "none" khi viền dày 0.</summary>
    public string FrameEditBorderValue
    {
        // Example: size 6, gradient on, colors A and B gives ColorFill.Linear(45, A, B); size 0
        // gives "none" regardless of the stored colors.
        get => FrameEditBorderSize > 0
            ? (FrameEditBorderGradient
                ? ColorFill.Linear(45, FrameEditBorderColor, FrameEditBorderColor2)
                : FrameEditBorderColor)
            : "none";
        set
        {
            if (ColorFill.IsNone(value))
            {
                // "none" is expressed only as zero thickness, so the stored border colors survive
                // and come back when a color is picked again.
                FrameEditBorderSize = 0;
            }
            else
            {
                // Picking a plain color turns off the two-color gradient, otherwise the getter
                // would keep returning the Linear value.
                if (FrameEditBorderGradient) FrameEditBorderGradient = false;
                FrameEditBorderColor = value;
                // A hidden border gets 6 px so the chosen color becomes visible; AddExtraFrame
                // uses the same 6 px fallback.
                if (FrameEditBorderSize <= 0) FrameEditBorderSize = 6;
            }
            OnPropertyChanged(nameof(FrameEditBorderValue));
        }
    }

    // ── Render khung PNG: một lần dựng brush/pen ──────────────────────────
    private static Brush FrameFillBrush(bool transparent, string color) =>
        transparent
            ? Brushes.Transparent
            : ColorFill.ToBrush(color, Color.FromArgb(0xCC, 0x11, 0x18, 0x27), null);

    /// <summary>Viền: giá trị gradient dùng thẳng; còn lại là màu trơn hoặc gradient chéo 2 màu.</summary>
    private static Brush FrameStrokeBrush(string color, bool legacyGradient, string color2)
    {
        // A value that is already a gradient string is turned into a brush as is; legacyGradient
        // and color2 are ignored in that case, and White is only the fallback.
        if (ColorFill.IsGradient(color))
            return ColorFill.ToBrush(color, Colors.White, null);
        Color c = ColorFill.ToColor(color, Colors.White);
        // Without a gradient string, the legacy flag builds a diagonal gradient from the top-left
        // to the bottom-right corner in relative coordinates, with HotPink as the fallback second
        // color.
        Brush b = legacyGradient
            ? new LinearGradientBrush(
                c,
                ColorFill.ToColor(color2, Colors.HotPink),
                new Point(0, 0),
                new Point(1, 1))
            : new SolidColorBrush(c);
        // Freezing makes the brush immutable before it is wrapped in a pen that RenderFramePng
        // also freezes.
        b.Freeze();
        return b;
    }

    public int FrameEditOpacityPercent
    {
        // Opacity is clamped to 10 to 100 here and again at render time, so a rendered frame is
        // never below 10 percent.
        get => FrameEditStyle?.OpacityPercent ?? DecorFrameOpacityPercent;
        set
        {
            if (FrameEditStyle == null) { DecorFrameOpacityPercent = value; return; }
            EditExtra(s => s.OpacityPercent = Math.Clamp(value, 10, 100), nameof(FrameEditOpacityPercent));
        }
    }

    public int FrameEditCornerRadius
    {
        get => FrameEditStyle?.CornerRadius ?? DecorFrameCornerRadius;
        set
        {
            if (FrameEditStyle == null) { DecorFrameCornerRadius = value; return; }
            // Only a floor of 0 is applied here; RenderFramePng caps the radius at half the
            // shorter side.
            EditExtra(s => s.CornerRadius = Math.Max(0, value), nameof(FrameEditCornerRadius));
        }
    }

    public bool FrameEditLockRatio
    {
        get => FrameEditStyle?.LockRatio ?? DecorFrameLockRatio;
        set
        {
            if (FrameEditStyle == null) { DecorFrameLockRatio = value; return; }
            // The lock is stored on the style and mirrored to the layer's FrameLockAspect; only
            // the layout is persisted, because the shape does not change and no re-render is
            // scheduled.
            FrameEditStyle.LockRatio = value;
            var l = FrameEditLayer;
            if (l != null) l.FrameLockAspect = value;
            OnPropertyChanged(nameof(FrameEditLockRatio));
            PersistSceneLayout();
        }
    }

    public int FrameEditWidthPx
    {
        // Pixels come from the normalized size times the current canvas size, e.g. NormW 0.32 on a
        // 1920 wide canvas rounds to 614.
        get => FrameEditLayer is { } l
            ? (int)Math.Round(l.NormW * ResolveCanvasPixelSize().Item1)
            : DecorFrameWidthPx;
        set
        {
            if (FrameEditLayer is not { } l) { DecorFrameWidthPx = value; return; }
            var (cw, ch) = ResolveCanvasPixelSize();
            // Example on 1920x1080 with NormW 0.32 and NormH 0.18, locked: 960 gives w 0.5, height
            // 194.4 * 1.5625 = 303.75 px, so h 0.28125. The 0.0001 guard keeps a near-zero width
            // out of the divisor.
            double w = Math.Clamp(value, 8, cw) / (double)cw;
            double h = FrameEditLockRatio && l.NormW > 0.0001
                ? Math.Clamp(l.NormH * ch * (w / l.NormW), 8d, ch) / ch
                : l.NormH;
            ResizeExtraFrame(l, w, h);
        }
    }

    public int FrameEditHeightPx
    {
        get => FrameEditLayer is { } l
            ? (int)Math.Round(l.NormH * ResolveCanvasPixelSize().Item2)
            : DecorFrameHeightPx;
        set
        {
            if (FrameEditLayer is not { } l) { DecorFrameHeightPx = value; return; }
            var (cw, ch) = ResolveCanvasPixelSize();
            // Mirror of the width setter: the value is clamped to 8 px up to the canvas height,
            // and width scales by the same factor when the ratio is locked.
            double h = Math.Clamp(value, 8, ch) / (double)ch;
            double w = FrameEditLockRatio && l.NormH > 0.0001
                ? Math.Clamp(l.NormW * cw * (h / l.NormH), 8d, cw) / cw
                : l.NormW;
            ResizeExtraFrame(l, w, h);
        }
    }

    /// <summary>Ghi kích thước khung bổ sung và vẽ lại ngay (panel sửa trực tiếp).</summary>
    private void ResizeExtraFrame(SceneLayerVm l, double w, double h)
    {
        // The size goes to both the scene layer and its library item, so the catalog and scene
        // layout persisted below agree.
        l.NormW = w;
        l.NormH = h;
        if (l.Media is { } m) { m.Item.NormW = w; m.Item.NormH = h; }
        OnPropertyChanged(nameof(FrameEditWidthPx));
        OnPropertyChanged(nameof(FrameEditHeightPx));
        // The chrome refresh is an optional delegate, invoked only when something has subscribed.
        RequestPreviewLayerChromeRefresh?.Invoke();
        PersistLibraryCatalog();
        PersistSceneLayout();
        ScheduleExtraFrameRestyle();   // đổi form ⇒ render lại PNG theo khung mới
    }

    /// <summary>Tạo khung bổ sung cho bài mới: style mặc định + lưu vào kho.</summary>
    private void AddExtraFrame()
    {
        // New frames copy the current decor defaults; a zero default border becomes 6 so the frame
        // is visible at creation.
        var st = new FrameStyleDocument
        {
            Color = DecorFrameColor,
            FillTransparent = DecorFrameFillTransparent,
            BorderColor = DecorFrameBorderColor,
            BorderGradient = DecorFrameBorderGradient,
            BorderColor2 = DecorFrameBorderColor2,
            BorderSize = DecorFrameBorderSize > 0 ? DecorFrameBorderSize : 6,
            OpacityPercent = DecorFrameOpacityPercent,
            CornerRadius = DecorFrameCornerRadius,
            LockRatio = DecorFrameLockRatio,
        };
        var (cw, ch) = ResolveCanvasPixelSize();
        // The first PNG is drawn at 32% by 18% of the canvas, the same normalized size set on the
        // item below, e.g. 614x194 on 1920x1080.
        string? png = RenderFramePng(st, (int)Math.Round(0.32 * cw), (int)Math.Round(0.18 * ch));
        // Render or import failure abandons creation with no message.
        if (png == null) return;
        var card = ImportIntoLibrary(MediaRole.Decor, png);
        if (card == null) return;
        // The number is 2 plus the count of rules that carry a frame, so the first extra frame is
        // named "Khung 2".
        int frames = 2 + LayerRules.Count(r => r.Frame != null);
        card.Item.DisplayName = "Khung " + frames;
        // These values center the frame: 0.34 + 0.32/2 = 0.5 across and 0.4 + 0.18/2 = 0.49 down.
        card.Item.NormX = 0.34;
        card.Item.NormY = 0.4;
        card.Item.NormW = 0.32;
        card.Item.NormH = 0.18;
        card.Item.FitMode = "free";
        string key = DecorKey(card);
        // The style is registered under the decor key after import, so RestyleExtraFrameAsync can
        // find it later through RuleFor(layer.Key).
        EnsureRule(key).Frame = st;
        PersistLibraryCatalog();
        PersistSceneLayout();
        // Layers are rebuilt before the lookup so the new layer exists; the key is matched
        // case-insensitively.
        RebuildSceneLayers();
        var created = SceneLayers.FirstOrDefault(l =>
            string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase));
        if (created != null)
        {
            created.FrameLockAspect = st.LockRatio;
            SelectSceneLayer(created);
            PushLayerTransformAsync(created, false);
        }
        RefreshTextFrameLists();
    }

    /// <summary>Đặt lịch dựng lại PNG khung sau khi sửa viền/màu/góc… (debounce 200ms).</summary>
    private void ScheduleExtraFrameRestyle(SceneLayerVm? layer = null, int delayMs = 200)
    {
        // Defaults to the layer being edited; layers that are not extra frames are ignored.
        layer ??= FrameEditLayer;
        if (layer is not { } l || !IsExtraFrameLayer(l)) return;
        // Each call takes a new generation number. Only the newest pending task renders, so a
        // burst of edits, e.g. generations 5, 6 and 7 within the delay, produces a single render
        // for 7.
        int gen = Interlocked.Increment(ref _extraFrameRestyleGen);
        // Fire-and-forget; the task handles its own failures.
        _ = RestyleExtraFrameAsync(l, gen, delayMs);
    }

    /// <summary>
    /// Waits out the delay, re-checks the generation, renders at the layer's current pixel size and
    /// replaces the media file in place.
    /// </summary>
    private async Task RestyleExtraFrameAsync(SceneLayerVm layer, int gen, int delayMs)
    {
        // Resumes on the captured context, so the view-model and thumbnail work below run where
        // the call began.
        await Task.Delay(delayMs).ConfigureAwait(true);
        if (gen != _extraFrameRestyleGen) return;
        if (layer.Media is not { } m) return;
        // A layer without a frame style in its rule is left as it is.
        FrameStyleDocument? st = RuleFor(layer.Key)?.Frame;
        if (st == null) return;
        var (cw, ch) = ResolveCanvasPixelSize();
        string? png = RenderFramePng(
            st,
            (int)Math.Round(layer.NormW * cw),
            (int)Math.Round(layer.NormH * ch));
        if (png == null || string.IsNullOrWhiteSpace(m.Item.LocalPath)) return;
        // The new PNG overwrites the item's existing file rather than repointing the item; a copy
        // failure is logged and stops the update.
        try { File.Copy(png, m.Item.LocalPath, true); }
        catch (Exception ex) { LogPreview("extra frame write failed: " + ex.Message); return; }
        // Aspect probing and thumbnail reload errors are swallowed, since the file is already
        // written.
        try { MediaAspectProbe.ApplyToItem(m.Item); m.ReloadThumbnailFromItem(); } catch { }
        // When the broadcaster is connected, the updated image is pushed to the live output as
        // well.
        if (_broadcast.IsConnected) await AddDecorLayerLiveAsync(m, m.Item.LocalPath);
        RefreshTextFrameLists();
    }

    /// <summary>Kéo đổi kích thước trên canvas: cập nhật panel rồi dựng lại PNG theo form mới.</summary>
    private void OnExtraFrameResized(SceneLayerVm layer, double oldW, double oldH)
    {
        // Called after a canvas drag-resize; moves smaller than 0.0005 normalized on both axes,
        // under 1 px on a 1920 wide canvas, do nothing.
        if (!IsExtraFrameLayer(layer)) return;
        if (Math.Abs(oldW - layer.NormW) < 0.0005
            && Math.Abs(oldH - layer.NormH) < 0.0005) return;
        OnPropertyChanged(nameof(FrameEditWidthPx));
        OnPropertyChanged(nameof(FrameEditHeightPx));
        // Dragging uses 150 ms instead of the 200 ms panel delay.
        ScheduleExtraFrameRestyle(layer, 150);
    }

    /// <summary>Dựng khung PNG từ style: nền đục/trong + viền trơn/gradient, viền thu vào trong.</summary>
    private static string? RenderFramePng(FrameStyleDocument st, int w, int h)
    {
        // Any exception in rendering or saving returns null, and callers treat null as stop.
        try
        {
            // Size is clamped to 8 to 4096 px, and border and radius are limited to half the
            // shorter side.
            w = Math.Clamp(w, 8, 4096);
            h = Math.Clamp(h, 8, 4096);
            int border = Math.Clamp(st.BorderSize, 0, Math.Min(w, h) / 2);
            int radius = Math.Clamp(st.CornerRadius, 0, Math.Min(w, h) / 2);
            Brush fill = FrameFillBrush(st.FillTransparent, st.Color);
            Pen? pen = border > 0
                ? new Pen(FrameStrokeBrush(st.BorderColor, st.BorderGradient, st.BorderColor2), border)
                : null;
            pen?.Freeze();
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // One opacity push wraps the whole drawing, so fill and border fade together.
                dc.PushOpacity(Math.Clamp(st.OpacityPercent, 10, 100) / 100d);
                double half = border / 2.0;
                // Viền nằm trọn trong khung: chữ nhật thu vào half, bán kính trừ half và kẹp ≥0
                double cr = Math.Max(0, radius - half);
                dc.DrawRoundedRectangle(fill, pen,
                    new Rect(half, half, w - border, h - border), cr, cr);
                dc.Pop();
            }
            // At 96 DPI one drawing unit is one pixel; Pbgra32 keeps the alpha needed for a
            // transparent fill.
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelroVex", "frames");
            Directory.CreateDirectory(dir);
            // Every render writes a new uniquely named file, using 10 hex characters of a GUID,
            // under the local app data frames folder.
            string path = Path.Combine(dir, "extra_" + Guid.NewGuid().ToString("N")[..10] + ".png");
            using (var fs = File.Create(path)) enc.Save(fs);
            return path;
        }
        catch { return null; }
    }

    /// <summary>Các Trang Facebook đã kết nối, đổ vào ô chọn Trang để live.</summary>
    public ObservableCollection<ApiFacebookPage> FacebookPages { get; } = new();

    /// <summary>
    /// The page picker shows only for Facebook with auto-live on; the connect hint shows only when
    /// no pages are loaded.
    /// </summary>
    public bool ShowFacebookPageFields => IsFacebookGoLive && FacebookAutoLive;
    public bool ShowFacebookConnectHint => ShowFacebookPageFields && !HasFacebookPages;
    public bool FacebookManualLive => !FacebookAutoLive;

    /// <summary>
    /// Also refreshes the Shopee visibility flags, so one call updates every platform-dependent
    /// field.
    /// </summary>
    private void NotifyFacebookFields()
    {
        OnPropertyChanged(nameof(ShowStreamKeyFields));
        OnPropertyChanged(nameof(ShowFacebookPageFields));
        OnPropertyChanged(nameof(ShowFacebookConnectHint));
        OnPropertyChanged(nameof(FacebookManualLive));
        OnPropertyChanged(nameof(ShowShopeeShopFields));
        OnPropertyChanged(nameof(ShowShopeeConnectHint));
        OnPropertyChanged(nameof(ShopeeManualLive));
    }

    [RelayCommand]
    private void SetFacebookAutoLive(string? mode)
    {
        // Any value other than "manual", null included, selects auto-live.
        FacebookAutoLive = mode != "manual";
    }

    /// <summary>Đánh dấu đang lên Facebook; nạp Trang ngầm để đổ vào ô chọn.</summary>
    private void PrepareFacebookGoLive(StreamPlatform platform)
    {
        // The flag is set for every platform; non-Facebook platforms clear it and stop here. The
        // title is filled only when blank, and pages load in the background.
        IsFacebookGoLive = platform == StreamPlatform.Facebook;
        if (!IsFacebookGoLive) return;
        if (string.IsNullOrWhiteSpace(FacebookLiveTitle)) FacebookLiveTitle = DefaultFacebookTitle();
        _ = LoadFacebookPagesAsync();
    }

    /// <summary>
    /// Uses local time as day/month hour:minute.
    /// </summary>
    private static string DefaultFacebookTitle() =>
        $"Live {DateTime.Now:dd/MM HH:mm}";

    /// <summary>The Facebook connection / live creation status line shown to the seller.</summary>
    [ObservableProperty] private string _facebookStatusText = "";

    /// <summary>The Facebook live created for the current stream; null when none is open.</summary>
    private ApiFacebookLiveSession? _facebookLive;

    [RelayCommand]
    private Task RefreshFacebookPagesAsync() => LoadFacebookPagesAsync();

    /// <summary>
    /// Returns false when auth is missing or the request fails, with the reason in
    /// FacebookStatusText.
    /// </summary>
    private async Task<bool> LoadFacebookPagesAsync()
    {
        if (!TryFacebookAuth(out string token, out Guid wsId)) return false;
        try
        {
            var res = await _apiClient.FacebookListPagesAsync(BackendUrl, token, wsId);
            // The selection is kept by id across the reload; otherwise it falls to the first page
            // that can live, then to the first page.
            Guid? keep = SelectedFacebookPage?.Id;
            FacebookPages.Clear();
            foreach (var p in res.Pages) FacebookPages.Add(p);
            FacebookConfigured = res.Configured;
            HasFacebookPages = FacebookPages.Count > 0;
            var pick = FacebookPages.FirstOrDefault(p => keep == p.Id)
                       ?? FacebookPages.FirstOrDefault(p => p.CanLive)
                       ?? FacebookPages.FirstOrDefault();
            SelectedFacebookPage = pick;
            // Precedence: server not configured, then no pages connected, otherwise an empty
            // status.
            FacebookStatusText = !res.Configured
                ? "Máy chủ chưa bật kết nối Facebook — dùng “Dán stream key”."
                : (HasFacebookPages
                    ? ""
                    : "Chưa kết nối Trang nào — bấm “Kết nối Facebook”.");
            return true;
        }
        catch (Exception ex)
        {
            FacebookStatusText = "Không tải được danh sách Trang: " + FacebookErrorText(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Opens the backend's login URL in the browser, then polls every 3 seconds until the page set
    /// changes or the FacebookConnectWait timeout cancels the token.
    /// </summary>
    [RelayCommand]
    private async Task ConnectFacebookAsync()
    {
        if (IsFacebookBusy || !TryFacebookAuth(out string token, out Guid wsId)) return;
        IsFacebookBusy = true;
        // Any earlier wait is cancelled, and the new source cancels itself after
        // FacebookConnectWait.
        _facebookConnectCts?.Cancel();
        _facebookConnectCts = new CancellationTokenSource(FacebookConnectWait);
        var ct = _facebookConnectCts.Token;
        try
        {
            string url = await _apiClient.FacebookConnectAsync(BackendUrl, token, wsId, ct);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            FacebookStatusText = "Đăng nhập Facebook trong trình duyệt, chọn Trang và cấp quyền, rồi quay lại đây…";
            // Id plus status is compared, so a status change on an already known page counts as a
            // change as well as a new page.
            var before = FacebookPages.Select(p => p.Id.ToString() + p.Status).ToHashSet();
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(3000, ct);
                var res = await _apiClient.FacebookListPagesAsync(BackendUrl, token, wsId, ct);
                var nowSet = res.Pages.Select(p => p.Id.ToString() + p.Status).ToHashSet();
                // An empty result never ends the wait, even when it differs from the snapshot.
                if (!nowSet.SetEquals(before) && res.Pages.Count > 0)
                {
                    // Reloads through LoadFacebookPagesAsync so the selection rules and status
                    // apply; its result is not checked.
                    await LoadFacebookPagesAsync();
                    FacebookStatusText = $"Đã kết nối {FacebookPages.Count} Trang.";
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the wait expires, through Task.Delay or the list call observing the
            // token.
            FacebookStatusText = "Chưa thấy kết nối sau 3 phút — bấm “Kết nối Facebook” để thử lại.";
        }
        catch (Exception ex)
        {
            FacebookStatusText = "Kết nối Facebook: " + FacebookErrorText(ex.Message);
        }
        finally { IsFacebookBusy = false; }
    }

    /// <summary>Trước khi phát: tạo buổi live trên Facebook, lấy S/K gắn vào đường phát.</summary>
    /// <returns>false nếu người dùng hủy hoặc không lên được.</returns>
    public async Task<bool> PrepareFacebookLiveAsync()
    {
        // Returns true when there is nothing to prepare, i.e. not Facebook or manual mode; false
        // tells the caller not to broadcast. All local checks run before any network call.
        if (!IsFacebookGoLive || !FacebookAutoLive) return true;
        var page = SelectedFacebookPage;
        if (page == null)
        {
            FacebookStatusText = "Chọn Trang Facebook để live (hoặc kết nối Facebook trước).";
            return false;
        }
        if (!page.CanLive)
        {
            FacebookStatusText = "Tài khoản đã kết nối không có quyền tạo nội dung trên Trang này.";
            return false;
        }
        string title = (FacebookLiveTitle ?? "").Trim();
        if (title.Length == 0) title = DefaultFacebookTitle();
        // Trimmed, defaulted and cut to 255 characters, the same limit named in the TITLE_INVALID
        // message.
        if (title.Length > 255) title = title[..255];
        if (!_broadcast.IsConnected)
        {
            FacebookStatusText = "Bộ phát chưa sẵn sàng — đợi preview chạy rồi thử lại.";
            return false;
        }
        if (!TryFacebookAuth(out string token, out Guid wsId)) return false;
        IsFacebookBusy = true;
        FacebookStatusText = "Đang tạo buổi live trên Facebook…";
        try
        {
            var live = await _apiClient.FacebookCreateLiveAsync(
                BackendUrl, token, wsId, page.Id, title, null);
            // A live returned without ingest details is ended at once, so no open session is kept.
            if (string.IsNullOrWhiteSpace(live.ServerUrl) || string.IsNullOrWhiteSpace(live.StreamKey))
            {
                FacebookStatusText = "Facebook không trả link phát — thử lại sau ít phút.";
                await EndFacebookLiveAsync(live.Session);
                return false;
            }
            // The session is kept for AfterFacebookStartAsync, StopFacebookLiveAsync and comment
            // sending; the server URL and key replace the current stream target.
            _facebookLive = live.Session;
            StreamServerUrl = live.ServerUrl;
            StreamKey = live.StreamKey;
            FacebookStatusText = "";
            return true;
        }
        catch (Exception ex)
        {
            FacebookStatusText = "Không tạo được buổi live: " + FacebookErrorText(ex.Message);
            // On a reauth error the pages are reloaded in the background so their state shown in
            // the picker is refreshed.
            if (ex.Message == "FACEBOOK_REAUTH_REQUIRED") _ = LoadFacebookPagesAsync();
            return false;
        }
        finally { IsFacebookBusy = false; }
    }

    /// <summary>
    /// A failed start ends the prepared session; a successful one replaces any running poller with
    /// one for this live.
    /// </summary>
    private async Task AfterFacebookStartAsync(bool started)
    {
        var live = _facebookLive;
        if (live == null) return;
        if (!started)
        {
            _facebookLive = null;
            await EndFacebookLiveAsync(live);
            return;
        }
        // Without auth the session stays open but no poller is started.
        if (!TryFacebookAuth(out string token, out Guid wsId)) return;
        _facebookPoller?.Stop();
        var poller = new FacebookLiveCommentPoller(_apiClient, BackendUrl, token, wsId, live.Id);
        poller.CommentReceived += OnFacebookComment;
        // Status updates are marshalled to the UI through RunOnUi; comments go straight to
        // OnFacebookComment.
        poller.StatusChanged += text => RunOnUi(() => CommentStatusText = text);
        _facebookPoller = poller;
        IsFacebookChatActive = true;
        poller.Start();
    }

    private void OnFacebookComment(LiveComment comment)
    {
        // The sequence number only tags the pipeline log line.
        int seq = Interlocked.Increment(ref _commentRecvCount);
        AppendCommentPipelineLog($"recv\t{seq}\tfacebook\t{comment.Author}\t{SanitizeLog(comment.Message)}");
        // Facebook comments share the pending queue with YouTube; the queue is trimmed from the
        // front until at most 48 remain, so a 49th comment drops one.
        _pendingYoutubeComments.Enqueue(comment);
        while (_pendingYoutubeComments.Count > 48
               && _pendingYoutubeComments.TryDequeue(out _))
        {
        }
        // The feed is flushed on a schedule rather than per comment.
        ScheduleCommentFeedFlush();
    }

    /// <summary>
    /// The poller stops first. _facebookLive is cleared before the await, so a second call finds
    /// null and does not end the session twice; the stream key is cleared last.
    /// </summary>
    private async Task StopFacebookLiveAsync()
    {
        _facebookPoller?.Stop();
        _facebookPoller = null;
        IsFacebookChatActive = false;
        var live = _facebookLive;
        if (live == null) return;
        _facebookLive = null;
        await EndFacebookLiveAsync(live);
        StreamKey = "";
    }

    /// <summary>
    /// Ending is best effort: missing auth returns quietly and request errors are swallowed.
    /// </summary>
    private async Task EndFacebookLiveAsync(ApiFacebookLiveSession live)
    {
        if (!TryFacebookAuth(out string token, out Guid wsId)) return;
        try { await _apiClient.FacebookEndLiveAsync(BackendUrl, token, wsId, live.Id); }
        catch { }
    }

    /// <summary>
    /// Returns false only when there is no Facebook live or no auth; true means the Facebook path
    /// handled the text even if the post failed, with the failure shown in status and LastError.
    /// </summary>
    private async Task<bool> TrySendFacebookCommentAsync(string text)
    {
        var live = _facebookLive;
        if (live == null || !TryFacebookAuth(out string token, out Guid wsId)) return false;
        try
        {
            await _apiClient.FacebookPostCommentAsync(BackendUrl, token, wsId, live.Id, text);
            CommentStatusText = "sent · Facebook";
        }
        catch (Exception ex)
        {
            CommentStatusText = "local · Facebook lỗi";
            LastError = "Gửi bình luận Facebook: " + FacebookErrorText(ex.Message);
        }
        return true;
    }

    /// <summary>
    /// Loads the stored session on every call. Both out values are set on all paths, and success
    /// needs a token, a workspace id that parses as a Guid and a backend URL.
    /// </summary>
    private bool TryFacebookAuth(out string token, out Guid workspaceId)
    {
        AuthSessionState st = _authStore.Load();
        token = st.AccessToken ?? "";
        workspaceId = Guid.Empty;
        if (string.IsNullOrWhiteSpace(token) ||
            !Guid.TryParse(st.WorkspaceId, out workspaceId) ||
            string.IsNullOrWhiteSpace(BackendUrl))
        {
            FacebookStatusText = "Đăng nhập tài khoản WelroVex để dùng Facebook Live.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Maps backend error codes to messages for the status line; any other text, such as a plain
    /// exception message, is shown unchanged.
    /// </summary>
    private static string FacebookErrorText(string code) => code switch
    {
        "FACEBOOK_NOT_CONFIGURED" => "máy chủ chưa bật kết nối Facebook.",
        "FACEBOOK_REAUTH_REQUIRED" => "quyền truy cập Trang đã hết hạn hoặc bị thu hồi — bấm “Kết nối Facebook” lại.",
        "FACEBOOK_PERMISSION_DENIED" => "Facebook từ chối quyền (thiếu quyền live/bình luận trên Trang, hoặc app chưa được duyệt).",
        "FACEBOOK_PAGE_CANNOT_LIVE" => "tài khoản không có quyền tạo nội dung trên Trang này.",
        "FACEBOOK_RATE_LIMITED" => "Facebook đang giới hạn tốc độ — thử lại sau ít phút.",
        "FACEBOOK_BLOCKED" => "Facebook chặn thao tác này theo chính sách của họ.",
        "FACEBOOK_UNAVAILABLE" or "FACEBOOK_ERROR" => "Facebook đang lỗi — thử lại sau ít phút.",
        "FORBIDDEN" => "chỉ chủ hoặc quản trị workspace mới kết nối được Facebook.",
        "PAGE_NOT_FOUND" => "Trang đã bị ngắt kết nối.",
        "TITLE_INVALID" => "tiêu đề trống hoặc quá 255 ký tự.",
        _ => code
    };

    /// <summary>Tùy chọn bề dày viền khung (px) nạp vào ComboBox XAML.</summary>
    public int[] FrameBorderSizeOptions { get; } = [0, 2, 4, 6, 8, 10, 12, 16, 20, 24];
}
