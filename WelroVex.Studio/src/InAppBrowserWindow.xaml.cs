using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using WelroVex.Studio.ViewModels;
using WpfApplication = System.Windows.Application;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace WelroVex.Studio;

/// <summary>
/// In-app browser (WebView2) đọc trang sản phẩm. Hầu hết chạy ẩn (cửa sổ đẩy ra ngoài màn hình),
/// dùng cookie profile riêng ở %LOCALAPPDATA%\WelroVex\webview2; hiện ra khi người dùng cần đăng nhập.
/// </summary>
public partial class InAppBrowserWindow : Window, IInAppPageReader
{
    private const int MaxPageTextChars = 30_000;
    private bool _webReady;
    private bool _allowClose;                       // chỉ khi owner đóng mới đóng thật
    private TaskCompletionSource<bool>? _login;
    private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(9);

    /// <summary>
    /// Returns at most 24 absolute http(s) image URLs, largest on-screen area first. The og:image
    /// gets score 1e9, so it always leads. Images outside a 1:2 to 2:1 aspect ratio are skipped,
    /// and a srcset is replaced by its largest descriptor.
    /// </summary>
    private const string ProbeScript = """
        (() => {
          const out = [], seen = new Set();
          const bad = /(logo|icon|avatar|sprite|badge|banner|emoji|flag|placeholder|loading|qrcode|payment|shipping|voucher)/i;
          const add = (u, score) => {
            if (!u || u.startsWith('data:') || /\.(svg|gif)(\?|$)/i.test(u) || bad.test(u)) return;
            try { u = new URL(u, location.href).href; } catch { return; }
            if (!/^https?:/.test(u) || seen.has(u)) return;
            seen.add(u); out.push({ u, score });
          };
          const og = document.querySelector('meta[property="og:image"],meta[name="og:image"]');
          if (og) add(og.content, 1e9);
          for (const img of document.images) {
            const r = img.getBoundingClientRect();
            const w = img.naturalWidth || r.width, h = img.naturalHeight || r.height;
            if (w < 200 || h < 200) {
              // gallery thumbnails are small on screen but point to the full image
              if (!(r.width >= 40 && r.height >= 40 && Math.abs(r.width - r.height) < 12)) continue;
            }
            const ratio = w / Math.max(h, 1);
            if (ratio < 0.5 || ratio > 2) continue;
            let src = img.currentSrc || img.src;
            if (img.srcset) {
              const best = img.srcset.split(',').map(s => s.trim().split(/\s+/))
                .map(([url, d]) => ({ url, n: parseFloat(d) || 1 })).sort((a, b) => b.n - a.n)[0];
              if (best && best.url) src = best.url;
            }
            add(src, r.width * r.height);
          }
          return out.sort((a, b) => b.score - a.score).slice(0, 24).map(x => x.u);
        })()
        """;

    public InAppBrowserWindow(Window owner)
    {
        InitializeComponent();
        Owner = owner;
        // Đóng cửa sổ chủ (đóng app) thì cho phép đóng luôn trình duyệt nền.
        if (owner is not null)
        {
            // Without this flag, OnClosing would cancel the app's shutdown and keep the hidden
            // browser window alive.
            owner.Closing += (_, _) => { _allowClose = true; };
        }
        MoveOffScreen();
        Closing += OnClosing;
    }

    // Cửa sổ thường không khung, đặt ở bên trái workspace ảo (tổng các màn, có thể có toạ độ âm).
    private void MoveOffScreen()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Width = 1366;
        Height = 900;
        // This leaves a 400 px gap past the leftmost monitor. For example, with VirtualScreenLeft
        // 0 and width 1366, Left is -1766.
        Left = SystemParameters.VirtualScreenLeft - Width - 400;
        Top = SystemParameters.VirtualScreenTop;
        LoginBar.Visibility = Visibility.Collapsed;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose) { return; }
        // A user close only hides the window again, so the WebView2 and its login session survive.
        e.Cancel = true;
        HideLogin();
    }

    /// <summary>Puts the shown page away again (a user close, or the room's page bar closing).</summary>
    public void HideLogin()
    {
        MoveOffScreen();
        // Người dùng đóng cửa sổ đăng nhập → coi như chưa đăng nhập xong.
        _login?.TrySetResult(false);
    }

    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        MoveOffScreen();
        // TrySetResult is used because the Closing handler may complete the same login; whichever
        // comes second is ignored.
        _login?.TrySetResult(true);
    }

    private async Task EnsureWebAsync()
    {
        // Show runs on every call, but the window stays off-screen unless ShowForLoginAsync has
        // moved it.
        if (!IsVisible) { Show(); }
        if (_webReady) { return; }
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "webview2");
        Directory.CreateDirectory(root);
        var env = await CoreWebView2Environment.CreateAsync(userDataFolder: root);
        await Web.EnsureCoreWebView2Async(env);
        // Chống mở mã nguồn trang vì profile chứa phiên đăng nhập.
        Web.CoreWebView2.Settings.AreDevToolsEnabled = false;
        Web.CoreWebView2.SourceChanged += (_, _) => UrlText.Text = Web.CoreWebView2.Source;
        // Link mở tab mới (target=_blank): nạp vào cửa sổ này.
        Web.CoreWebView2.NewWindowRequested += (_, a) =>
        {
            a.Handled = true;
            if (Uri.TryCreate(a.Uri, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http"))
            {
                Web.CoreWebView2.Navigate(u.ToString());
            }
        };
        // This is set only after setup succeeds, so a failed initialization is attempted again on
        // the next call.
        _webReady = true;
    }

    public async Task<InAppPage> LoadAndReadAsync(string url, CancellationToken ct = default)
    {
        await EnsureWebAsync();

        var loaded = await NavigateAsync(url, ct);
        // A wall gets one 2.5 s pause and one reload. A page still walled after that is returned
        // as is, still marked Loaded.
        if (loaded && await WaitForWallAsync(ct))
        {
            // Gặp tường: nghỉ rồi tải lại 1 lần.
            await Task.Delay(2500, ct);
            loaded = await NavigateAsync(url, ct);
            if (loaded && await WaitForWallAsync(ct))
            {
                return await ReadCurrentPageAsync();   // vẫn còn tường — trả luôn trang tường
            }
        }
        // NavigateAsync returns instead of throwing on cancellation, so the cancellation surfaces
        // here before any reading.
        ct.ThrowIfCancellationRequested();
        // Trang không tải nổi (mạng/DNS): trả trang hiện tại, đánh dấu chưa tải.
        if (!loaded)
        {
            return await ReadCurrentPageAsync() with { Loaded = false };
        }
        await WaitForContentAsync(ct);

        // Lướt nhẹ 1 lượt: xuống ~80% rồi lên đầu để ảnh lazy-load kịp nạp.
        await Web.CoreWebView2.ExecuteScriptAsync("window.scrollBy(0, Math.round(window.innerHeight * 0.8))");
        await Task.Delay(700, ct);
        await Web.CoreWebView2.ExecuteScriptAsync("window.scrollTo(0, 0)");
        await Task.Delay(300, ct);

        return await ReadCurrentPageAsync();
    }

    public async Task<bool> ShowForLoginAsync(string url)
    {
        await EnsureWebAsync();
        // Asynchronous continuations keep the caller from resuming inside the Done click or the
        // Closing handler.
        _login = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;
        LoginBar.Visibility = Visibility.Visible;
        // Đặt giữa vùng của CỬA SỔ CHỦ (nếu có), không thì giữa vùng làm việc.
        var area = SystemParameters.WorkArea;
        // For example, a 1000x700 owner gives a 900x630 window centred on it.
        if (Owner is { } owner) { area = new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight); }
        Width = Math.Min(1280, area.Width * 0.9);
        Height = Math.Min(900, area.Height * 0.9);
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
        // Skipping an identical URL avoids reloading a page the user may already be logging into.
        if (Web.CoreWebView2.Source != url)
        {
            Web.CoreWebView2.Navigate(url);
        }
        Activate();
        return await _login.Task;
    }

    private async Task<string> ReadTextAsync()
    {
        var json = await Web.CoreWebView2.ExecuteScriptAsync("document.body ? document.body.innerText : ''");
        // ExecuteScriptAsync returns JSON, so the string is unwrapped here; a null or malformed
        // result becomes empty.
        try { return JsonSerializer.Deserialize<string>(json) ?? ""; } catch (JsonException) { return ""; }
    }

    private async Task<InAppPage> ReadCurrentPageAsync()
    {
        var text = await ReadTextAsync();
        if (text.Length > MaxPageTextChars) { text = text[..MaxPageTextChars]; }

        byte[]? shot = null;
        try
        {
            using var ms = new MemoryStream();
            await Web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, ms);
            // An empty capture or one of 4 MB or more leaves the screenshot null instead of
            // failing the read.
            if (ms.Length is > 0 and < 4 * 1024 * 1024)     // giới hạn ảnh chụp 4 MB
            {
                shot = ms.ToArray();
            }
        }
        catch (Exception) { /* chụp ảnh là best-effort */ }

        string[] images = [];
        try
        {
            var json = await Web.CoreWebView2.ExecuteScriptAsync(ProbeScript);
            images = JsonSerializer.Deserialize<string[]>(json) ?? [];
        }
        catch (JsonException) { /* đọc ảnh là best-effort */ }

        return new InAppPage(Web.CoreWebView2.Source, text, shot, images, true);
    }

    private async Task<bool> NavigateAsync(string url, CancellationToken ct)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
        Web.CoreWebView2.NavigationCompleted += Handler;
        try
        {
            Web.CoreWebView2.Navigate(url);
            // A timeout counts as loaded. Only a navigation that completes unsuccessfully returns
            // false.
            await Task.WhenAny(done.Task, Task.Delay(NavigationTimeout, ct));
            return !done.Task.IsCompleted || done.Task.Result;
        }
        finally { Web.CoreWebView2.NavigationCompleted -= Handler; }
    }

    private async Task<bool> WaitForWallAsync(CancellationToken ct)
    {
        // This polls seven times 500 ms apart, about 3.5 s, then checks once more.
        for (var i = 0; i < 7; i++)
        {
            if (InAppPage.IsWallUrl(Web.CoreWebView2.Source)) { return true; }
            await Task.Delay(500, ct);
        }
        return InAppPage.IsWallUrl(Web.CoreWebView2.Source);
    }

    // Chờ văn bản trang ổn định (đã hiện giá thì chỉ cần 1 lượt ổn định) hoặc hết SettleTimeout.
    private async Task WaitForContentAsync(CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + SettleTimeout;
        var last = -1;
        var stable = 0;
        while (DateTime.UtcNow < deadline)
        {
            var text = await ReadTextAsync();
            var hasPrice = PriceRegex().IsMatch(text);
            // Because last starts at -1, the first read of a long page always resets the count.
            // Settling then takes two consecutive reads under 40 characters apart with a price, or
            // three without.
            stable = text.Length > 0 && Math.Abs(text.Length - last) < 40 ? stable + 1 : 0;
            last = text.Length;
            // Text under 300 characters never ends the wait early; at the deadline the method
            // simply returns.
            if (stable >= (hasPrice ? 1 : 2) && text.Length >= 300) { return; }
            await Task.Delay(600, ct);
        }
    }

    /// <summary>
    /// This matches dong prices such as "1.299.000 đ" or "25,000VND".
    /// </summary>
    [GeneratedRegex(@"\d{1,3}([.,]\d{3})+\s*(đ|₫|vnd)", RegexOptions.IgnoreCase)]
    private static partial Regex PriceRegex();
}
