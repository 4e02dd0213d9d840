/*
 * Keeps the preview's decor frame, the confirm overlay and the signed-in session state in step
 * with the UI. The frame's size is stored as fractions of the canvas (DecorFrameNormW/H). Pixel
 * properties convert to and from those fractions, copy them onto the frame scene layer and start a
 * debounced restyle that replaces the broadcast's frame source; RenderDecorFrameImage turns the
 * current style into a cached PNG. RequestConfirmAsync shows one overlay at a time and hands back
 * a task that the confirm commands complete. BootstrapAuth restores the stored login, connects
 * with its token, and falls back to ReconnectSessionAsync while the server is unreachable; test
 * hooks driven by environment variables can then open a session and flip orientation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using WelroVex.Studio.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WelroVex.Studio.Controls;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Domain.Diagnostics;
using WelroVex.Studio.Infrastructure.Comments;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>Khung trang trí trên preview (px theo canvas) — slider kéo khung ngay, không modal.</summary>
    public int DecorFrameWidthPx
    {
        // Fraction times the current canvas width, rounded; for example NormW 0.5 on a 1080 px
        // wide canvas reads 540.
        get => (int)Math.Round(DecorFrameNormW * ResolveCanvasPixelSize().Width);
        set
        {
            var (cw, _) = ResolveCanvasPixelSize();
            // The pixel value is clamped to at least 8 px and at most the full canvas width, then
            // stored as a fraction: 4 on a 1080 px canvas becomes 8/1080, and 2000 becomes 1.0.
            var n = Math.Clamp(value, 8, cw) / (double)cw;
            // Changes under 0.0005 of the canvas (about half a pixel at 1080 px) are dropped, so
            // slider jitter causes no layer sync or restyle.
            if (Math.Abs(n - DecorFrameNormW) < 0.0005) return;
            // With the ratio locked, the height is scaled by the same factor as the width. This
            // must run before NormW is overwritten because it divides by the old value: going from
            // 0.5 to 0.25 halves the height in pixels, which is then clamped to 8..canvas height
            // and stored as a fraction again. The 0.0001 guard avoids dividing by a near-zero
            // width.
            if (DecorFrameLockRatio && DecorFrameNormW > 0.0001)
                DecorFrameNormH = Math.Clamp(DecorFrameNormH * ResolveCanvasPixelSize().Height * (n / DecorFrameNormW), 8, ResolveCanvasPixelSize().Height) / ResolveCanvasPixelSize().Height;
            DecorFrameNormW = n;
            // Layer sync runs first so the preview box matches before the delayed restyle is
            // queued.
            SyncFrameLayerBox();
            ScheduleFrameRestyle();
        }
    }

    public int DecorFrameHeightPx
    {
        get => (int)Math.Round(DecorFrameNormH * ResolveCanvasPixelSize().Height);
        set
        {
            var (_, ch) = ResolveCanvasPixelSize();
            // Same clamp-and-normalise as the width setter, using the canvas height.
            var n = Math.Clamp(value, 8, ch) / (double)ch;
            if (Math.Abs(n - DecorFrameNormH) < 0.0005) return;
            // Mirror of the locked-ratio step in DecorFrameWidthPx, scaling the width from the old
            // height fraction.
            if (DecorFrameLockRatio && DecorFrameNormH > 0.0001)
                DecorFrameNormW = Math.Clamp(DecorFrameNormW * ResolveCanvasPixelSize().Width * (n / DecorFrameNormH), 8, ResolveCanvasPixelSize().Width) / ResolveCanvasPixelSize().Width;
            DecorFrameNormH = n;
            SyncFrameLayerBox();
            ScheduleFrameRestyle();
        }
    }

    /// <summary>
    /// A plain opaque solid fill with no border or rounding needs no bitmap; any border, corner,
    /// opacity below 100, transparent fill or gradient fill makes RenderDecorFrameImage draw a PNG.
    /// </summary>
    private bool DecorFrameNeedsRaster =>
        DecorFrameBorderSize > 0 || DecorFrameCornerRadius > 0 ||
        DecorFrameOpacityPercent < 100 || DecorFrameFillTransparent || ColorFill.IsGradient(DecorFrameColor);

    /// <summary>Giữ SceneLayerVm(khung) cùng tọa độ khi preview kéo resize khung.</summary>
    private void SyncFrameLayerBox()
    {
        // Only the first layer flagged as a frame is kept in step; without one the frame size
        // still changes but nothing in the layer list moves.
        var layer = SceneLayers.FirstOrDefault(l => l.IsFrame);
        if (layer is null)
            return;
        layer.NormW = DecorFrameNormW;
        layer.NormH = DecorFrameNormH;
        // The pixel properties are computed from the fractions, so bindings are told to re-read
        // them here.
        NotifyDecorFramePixelSize();
        RequestPreviewLayerChromeRefresh?.Invoke();
    }

    private void NotifyDecorFramePixelSize()
    {
        OnPropertyChanged(nameof(DecorFrameWidthPx));
        OnPropertyChanged(nameof(DecorFrameHeightPx));
    }

    /// <summary>
    /// The restyle is skipped while ApplyDecorFrameStyle is batching changes or while the frame is
    /// off. The layout is saved even when the broadcast is disconnected; only the broadcast step
    /// needs a connection.
    /// </summary>
    private void ScheduleFrameRestyle(int delayMs = 250)
    {
        if (_suppressFrameRestyle || !DecorFrameEnabled)
            return;
        PersistSceneLayout();
        if (!_broadcast.IsConnected)
            return;
        // Each call takes a new generation number; a pending run that sees a newer number gives
        // up, so a burst of slider moves leads to one restyle.
        var gen = Interlocked.Increment(ref _frameRestyleGeneration);
        _ = RunFrameRestyleAsync(gen, delayMs);
    }

    private async Task RunFrameRestyleAsync(int generation, int delayMs)
    {
        // After the delay the run checks that no newer call has arrived and that the frame is
        // still enabled; the awaits resume on the captured context.
        await Task.Delay(delayMs).ConfigureAwait(true);
        if (generation != _frameRestyleGeneration || !DecorFrameEnabled)
            return;
        // Failures while removing the old frame source are ignored so the immediate live scene
        // refresh below still runs.
        try { await _broadcast.RemoveSourceAsync("decor_frame").ConfigureAwait(true); } catch { }
        ScheduleLiveSceneRefresh(0);
    }

    /// <summary>The decor frame's border colour when none is set (opaque white).</summary>
    private const string DefaultFrameBorderColor = "#FFFFFFFF";

    /// <summary>
    /// Sets the whole frame style as one batch. While _suppressFrameRestyle is true, any
    /// ScheduleFrameRestyle call returns at once, so the assignments start no restyle; the finally
    /// block clears the flag even if a setter throws. This method does not queue a restyle itself.
    /// </summary>
    private void ApplyDecorFrameStyle(string color, string borderColor, int borderSize, int cornerRadius, double opacity,
        bool fillTransparent = false, bool borderGradient = false, string? borderColor2 = null, bool lockRatio = true)
    {
        _suppressFrameRestyle = true;
        try
        {
            DecorFrameFillTransparent = fillTransparent;
            DecorFrameBorderGradient = borderGradient;
            // A blank second border colour falls back to a fixed colour, so a gradient always has
            // two stops.
            DecorFrameBorderColor2 = string.IsNullOrWhiteSpace(borderColor2) ? "#FFFF5C8D" : borderColor2.Trim();
            DecorFrameLockRatio = lockRatio;
            // A blank fill colour keeps the current fill, while a blank border colour resets to
            // DefaultFrameBorderColor.
            if (!string.IsNullOrWhiteSpace(color))
                DecorFrameColor = color.Trim();
            DecorFrameBorderColor = string.IsNullOrWhiteSpace(borderColor)
                ? DefaultFrameBorderColor
                : borderColor.Trim();
            // Border is kept within 0..64 px and corner radius within 0..2000 px;
            // RenderDecorFrameImage narrows both again to the real frame size.
            DecorFrameBorderSize = Math.Clamp(borderSize, 0, 64);
            DecorFrameCornerRadius = Math.Clamp(cornerRadius, 0, 2000);
            // Opacity is a 0..1 fraction: values in (0, 1] are used as given and anything else
            // counts as 1, with a floor of 0.1. So 0.5 gives 50, 0 or 1.5 give 100, and 0.05 gives
            // 10.
            DecorFrameOpacityPercent = (int)Math.Round(Math.Clamp(opacity > 0 && opacity <= 1 ? opacity : 1, 0.1, 1) * 100);
        }
        finally
        {
            _suppressFrameRestyle = false;
        }
    }

    /// <summary>
    /// Khung trang trí (Fill / Viền / Bo góc / Mờ / Hình) → ảnh PNG trong suốt cùng kích thước canvas.
    /// Phát qua soft-sprite để ghim giống HTML và giữ đúng độ mờ.
    /// </summary>
    private string? RenderDecorFrameImage()
    {
        // Returns null when the frame is off or is a plain fill that needs no bitmap; callers
        // treat null as nothing to rasterise.
        if (!DecorFrameEnabled || !DecorFrameNeedsRaster)
            return null;
        try
        {
            var (cw, ch) = ResolveCanvasPixelSize();
            // The bitmap is the frame's own size, using the same 8 px minimum and canvas maximum
            // as the pixel setters.
            var w = Math.Clamp((int)Math.Round(DecorFrameNormW * cw), 8, cw);
            var h = Math.Clamp((int)Math.Round(DecorFrameNormH * ch), 8, ch);
            // Border and corner are limited to half the shorter side; for a 400×200 frame both
            // stop at 100 px, so the stroke and rounding cannot cross the middle.
            var borderPx = Math.Clamp(DecorFrameBorderSize, 0, Math.Min(w, h) / 2);
            var cornerPx = Math.Clamp(DecorFrameCornerRadius, 0, Math.Min(w, h) / 2);
            var opacity = Math.Clamp(DecorFrameOpacityPercent, 10, 100) / 100.0;

            var fill = FrameFillBrush(DecorFrameFillTransparent, DecorFrameColor);
            Pen? stroke = null;
            if (borderPx > 0)
            {
                // The pen is frozen so it can be used read-only while rendering.
                stroke = new Pen(FrameStrokeBrush(DecorFrameBorderColor, DecorFrameBorderGradient, DecorFrameBorderColor2), borderPx);
                stroke.Freeze();
            }

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Opacity is pushed once around the whole drawing, so fill and border fade
                // together instead of the border showing through a faded fill.
                dc.PushOpacity(opacity);
                // A WPF stroke is centred on its path, so the rectangle is inset by half the
                // border to keep the stroke inside the bitmap. With border 10 on a 400 px wide
                // frame the rectangle runs from 5 to 395, and the radius drops by 5 so the outer
                // edge keeps the requested rounding.
                var inset = borderPx / 2.0;
                var rect = new Rect(inset, inset, w - borderPx, h - borderPx);
                var r = Math.Max(0, cornerPx - inset);
                dc.DrawRoundedRectangle(fill, stroke, rect, r, r);
                dc.Pop();
            }

            // At 96 DPI one unit is one pixel, and the premultiplied-alpha format keeps the
            // corners outside the rounded rectangle transparent.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(rtb));

            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "frames");
            Directory.CreateDirectory(dir);
            // The cache key covers every style input that changes the pixels, and the first 16 hex
            // characters of its SHA-1 name the file. A matching file is reused and not rewritten,
            // so the same style always yields the same path.
            var keySource = $"{w}x{h}_{(DecorFrameFillTransparent ? "none" : DecorFrameColor)}_{DecorFrameBorderColor}_{borderPx}_{cornerPx}_{DecorFrameOpacityPercent}" +
                (DecorFrameBorderGradient ? "_g" + DecorFrameBorderColor2 : "");
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(keySource)))[..16];
            var path = Path.Combine(dir, $"frame_{hash}.png");
            if (!File.Exists(path))
            {
                using var fs = File.Create(path);
                encoder.Save(fs);
            }
            return path;
        }
        catch (Exception ex)
        {
            // Any failure is logged and treated like "no image", so the caller gets null rather
            // than an exception.
            LogPreview($"frame raster failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Parses any colour string WPF's ColorConverter accepts; a blank, unparsable or non-colour
    /// value returns the fallback, because the converter's exceptions are swallowed.
    /// </summary>
    private static System.Windows.Media.Color ParseFrameColor(string? hex, System.Windows.Media.Color fallback)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(hex) &&
                ColorConverter.ConvertFromString(hex.Trim()) is System.Windows.Media.Color c)
                return c;
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// The main host stays hidden while the settings or live-script window is open, because those
    /// windows show their own hosts. The go-live dialog hosts only the confirm, so the main busy
    /// card still shows behind it.
    /// </summary>
    public bool ShowGlobalModalHost =>
        !IsLiveScriptWindowOpen && !IsSettingsWindowOpen &&
        (ShowBusyOverlay || (ShowConfirmOverlay && !IsGoLiveConfigWindowOpen) || ShowLibraryPicker || ShowCreateAvatarModal ||
         ShowAvatarModeChooser || ShowAvatarPickerModal ||
         ShowRenameSessionModal || ShowContactModal || ShowDevicePickerModal ||
         ShowProductEditor || ShowProductImport || ShowLiveScriptPicker ||
         ShowSessionProductLibrary ||
         ShowQuickSession || ShowLiveControlModal || ShowDetailView);

    /// <summary>
    /// The settings window's own host shows only the confirm overlay.
    /// </summary>
    public bool ShowSettingsWindowModalHost => IsSettingsWindowOpen && ShowConfirmOverlay;

    /// <summary>
    /// The live-script window's host covers the confirm and the few modals that can open over it.
    /// </summary>
    public bool ShowLiveScriptWindowModalHost =>
        IsLiveScriptWindowOpen && (ShowConfirmOverlay || ShowCreateAvatarModal || ShowSessionProductLibrary || ShowProductEditor);

    /// <summary>
    /// Short form without the detail card: no thumbnail and blank detail lines.
    /// </summary>
    public Task<StudioConfirmResult> RequestConfirmAsync(
        string title,
        string message,
        string primaryText,
        string secondaryText,
        bool primaryIsDanger = false,
        string cancelText = "")
        => RequestConfirmAsync(title, message, primaryText, secondaryText, primaryIsDanger, false, null, "", "", "", "", cancelText);

    /// <summary>The industry line of the confirm overlay's detail card.</summary>
    [ObservableProperty] private string _confirmDetailIndustry = "";

    public Task<StudioConfirmResult> RequestConfirmAsync(
        string title,
        string message,
        string primaryText,
        string secondaryText,
        bool primaryIsDanger,
        bool showDetails,
        System.Windows.Media.ImageSource? thumbnail,
        string detailName,
        string detailAspect,
        string detailIndustry,
        string detailSubtitle = "",
        string cancelText = "")
    {
        // Only one confirm can wait at a time; a still-pending earlier request is answered Cancel
        // before being replaced.
        _confirmTcs?.TrySetResult(StudioConfirmResult.Cancel);
        // Continuations run asynchronously, so the caller's code after the await does not run
        // inline inside the command that completes the task.
        var tcs = new TaskCompletionSource<StudioConfirmResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _confirmTcs = tcs;
        ConfirmTitle = title;
        ConfirmMessage = message;
        ConfirmPrimaryText = primaryText;
        ConfirmSecondaryText = secondaryText;
        // The cancel button shows only when cancelText is non-blank; otherwise the label falls
        // back to a fixed default and stays hidden.
        ConfirmCancelText = string.IsNullOrWhiteSpace(cancelText) ? "Hủy" : cancelText.Trim();
        ConfirmShowCancel = !string.IsNullOrWhiteSpace(cancelText);
        ConfirmPrimaryIsDanger = primaryIsDanger;
        ConfirmShowDetails = showDetails;
        ConfirmThumbnail = thumbnail;
        ConfirmDetailName = detailName ?? "";
        ConfirmDetailAspect = detailAspect ?? "";
        ConfirmDetailIndustry = detailIndustry ?? "";
        ConfirmDetailSubtitle = detailSubtitle ?? "";
        ShowConfirmOverlay = true;
        // The focus target is the window whose modal host shows the overlay, matching
        // ShowSettingsWindowModalHost, ShowLiveScriptWindowModalHost, the go-live dialog's scrim
        // and ShowGlobalModalHost.
        var host = IsSettingsWindowOpen
            ? System.Windows.Application.Current?.Windows.OfType<SettingsWindow>().FirstOrDefault()
            : IsLiveScriptWindowOpen
                ? System.Windows.Application.Current?.Windows.OfType<LiveScriptEditorWindow>().FirstOrDefault()
                : IsGoLiveConfigWindowOpen
                    ? System.Windows.Application.Current?.Windows.OfType<GoLiveConfigWindow>().FirstOrDefault()
                    : System.Windows.Application.Current?.MainWindow;
        // Focus is moved at Input priority, after the overlay has been shown, to the host's
        // element named GlobalModalScrim; if the host or that element is missing, nothing is
        // focused.
        host?.Dispatcher.BeginInvoke(() =>
        {
            if (host?.FindName("GlobalModalScrim") is UIElement scrim)
                scrim.Focus();
        }, DispatcherPriority.Input);
        return tcs.Task;
    }

    [RelayCommand]
    private void ConfirmPrimary() => CompleteConfirm(StudioConfirmResult.Primary);

    [RelayCommand]
    private void ConfirmSecondary() => CompleteConfirm(StudioConfirmResult.Secondary);

    [RelayCommand]
    private void ConfirmCancel() => CompleteConfirm(StudioConfirmResult.Cancel);

    /// <summary>
    /// Resets the overlay and detail state, then completes the pending task. The field is cleared
    /// before the result is set, so a second click finds no task and does nothing.
    /// </summary>
    private void CompleteConfirm(StudioConfirmResult result)
    {
        ShowConfirmOverlay = false;
        ConfirmShowDetails = false;
        ConfirmShowCancel = false;
        ConfirmCancelText = "";
        ConfirmThumbnail = null;
        var tcs = _confirmTcs;
        _confirmTcs = null;
        tcs?.TrySetResult(result);
    }

    public System.Windows.Media.Brush UserAvatarBrush => CommentFeedRowVm.BrushFor(UserInitials);

    /// <summary>
    /// True when LoginStatus has visible text, so the status line can hide when empty.
    /// </summary>
    public bool HasLoginStatus => !string.IsNullOrWhiteSpace(LoginStatus);

    /// <summary>Quyền ghi catalog + đang ở trang Kho template — bật Sửa/Xóa trên thẻ.</summary>
    public bool IsCatalogTemplateEditorActive => _catalogTemplateEditorActive;

    /// <summary>Hiện menu Quản lý avatar mẫu (đồng bộ quyền hoặc role/email fallback).</summary>
    public bool IsTemplateCatalogEditor =>
        _authPermissions.Contains("catalog.template.write", StringComparer.OrdinalIgnoreCase) ||
        _authRoles.Contains("catalog_editor", StringComparer.OrdinalIgnoreCase) ||
        string.Equals(CurrentUserEmail, TemplateEditorEmail, StringComparison.OrdinalIgnoreCase);

    public ObservableCollection<HomeSessionCardVm> MySessions { get; } = new();

    public ObservableCollection<HomeSessionCardVm> DiscoverTemplates { get; } = new();

    public ObservableCollection<HomeSessionCardVm> VisibleTemplates { get; } = new();

    public ObservableCollection<HomeStatChipVm> HomeStats { get; } = new();

    public ObservableCollection<HomeAvatarSampleVm> HomeAvatarSamples { get; } = new();

    public ObservableCollection<HomeAvatarSampleVm> VisibleExploreAvatars { get; } = new();

    public ObservableCollection<HomeVoiceSampleVm> HomeVoiceSamples { get; } = new();

    public ObservableCollection<HomeVoiceSampleVm> HomeVoicePreview { get; } = new();

    /// <summary>
    /// The aspect filter has exactly three fixed options.
    /// </summary>
    public ObservableCollection<HomeAspectFilterOption> TemplateAspectFilterOptions { get; } = new()
    {
        new HomeAspectFilterOption(HomeAspectFilter.All, "Tất cả"),
        new HomeAspectFilterOption(HomeAspectFilter.Landscape, "16:9"),
        new HomeAspectFilterOption(HomeAspectFilter.Portrait, "9:16"),
    };

    public ObservableCollection<HomeIndustryFilterOption> TemplateIndustryFilterOptions { get; } = new();

    public ObservableCollection<HomeAvatarFilterOption> AvatarGenderFilterOptions { get; } = new()
    {
        new HomeAvatarFilterOption("", "Tất cả"),
        new HomeAvatarFilterOption("Male", "Nam"),
        new HomeAvatarFilterOption("Female", "Nữ"),
        new HomeAvatarFilterOption("Vô hướng", "Vô hướng"),
    };

    /// <summary>
    /// Starts with only the "all ages" entry.
    /// </summary>
    public ObservableCollection<HomeAvatarFilterOption> AvatarAgeFilterOptions { get; } = new()
    {
        new HomeAvatarFilterOption("", "Tất cả độ tuổi"),
    };

    /// <summary>Combo ngành trên tab Ngành hàng (ghim đầu "Tất cả", bỏ dòng rỗng API).</summary>
    public ObservableCollection<string> CatalogIndustryNames { get; } = new();

    public ObservableCollection<string> CatalogAvatarAgeRangeNames { get; } = new();

    public ObservableCollection<HomeGuideStepVm> HomeGuideSteps { get; } = new()
    {
        new HomeGuideStepVm(1, "Thêm kịch bản chạy trực tiếp"),
        new HomeGuideStepVm(2, "Thêm tệp phụ hoặc ảnh nền"),
        new HomeGuideStepVm(3, "Nhập khóa phiên trực tiếp"),
        new HomeGuideStepVm(4, "Bắt đầu cửa sổ trực tiếp"),
    };

    /// <summary>Thẻ phiên — tile landscape 16:9.</summary>
    public double HomeSessionCardHeight => 320;

    public double HomeSessionThumbHeight => 320;

    /// <summary>
    /// Treats transport failures and timeouts (HttpClient reports a timeout as
    /// TaskCanceledException), directly or one level down as the inner exception, as "server not
    /// reachable". Callers use this to keep the stored login instead of discarding it.
    /// </summary>
    private static bool IsApiUnreachable(Exception ex) =>
        ex is HttpRequestException ||
        ex is TaskCanceledException ||
        ex.InnerException is HttpRequestException ||
        ex.InnerException is TaskCanceledException;

    /// <summary>
    /// Background retry after a connect at start-up could not reach the server. It stops once the
    /// user is no longer authenticated, on success, or on any error that is not a reachability
    /// error; only the reachability catch falls through to the next attempt.
    /// </summary>
    private async Task ReconnectSessionAsync(string accessToken)
    {
        var attempt = 0;
        while (true)
        {
            // The wait comes before each try. The first 40 tries wait 3 s each (two minutes);
            // later ones wait 30 seconds.
            await Task.Delay(TimeSpan.FromSeconds(attempt < 40 ? 3 : 30)).ConfigureAwait(true);
            // Checked after every wait, so logging out ends the loop within one delay.
            if (!IsAuthenticated)
                return;
            try
            {
                var session = await _apiClient
                    .ConnectWithTokenAsync(BackendUrl, accessToken, DeviceIdentity.Id, "0.2.0-studio")
                    .ConfigureAwait(true);
                // On success the status line is cleared and the start-up steps that needed the API
                // run again.
                ApplyBackendSession(session);
                LoginStatus = "";
                // Refresh creds/catalog được hoãn lại lúc khởi động do API unreachable — giờ thử lại.
                if (_remoteLibrary.IsConfigured)
                    _ = BootstrapHomeThenMaybeAutoEnterAsync();
                // Ngành đăng ký live-script lúc boot cũng trật (chạy trước khi API lên) → thử lại.
                if (ShowStudio && UsesLiveScripts && _sessionLiveScript is null)
                    StartSessionScriptRetry(TimeSpan.Zero);
                return;
            }
            catch (Exception ex) when (IsApiUnreachable(ex))
            {
                // API chưa lên — tiếp tục thử, KHÔNG xóa phiên đã lưu.
            }
            catch (ApiSessionRevokedException)
            {
                // Session revoked by a login elsewhere: the stored login is cleared and the loop
                // ends.
                _authStore.Clear();
                IsAuthenticated = false;
                CurrentUserEmail = "";
                LoginStatus = "Tài khoản đã đăng nhập trên thiết bị khác — vui lòng đăng nhập lại.";
                return;
            }
            catch
            {
                // Any other failure counts as an expired or invalid token and also clears the
                // stored login.
                _authStore.Clear();
                IsAuthenticated = false;
                CurrentUserEmail = "";
                LoginStatus = "Phiên đăng nhập hết hạn — vui lòng đăng nhập lại.";
                return;
            }
            // Only reached from the unreachable catch; attempt 40 and beyond wait 30 s.
            attempt++;
        }
    }
    /// <summary>
    /// Async void, so callers cannot await it. The home-page setup at the end runs only after the
    /// connect attempt has finished or failed.
    /// </summary>
    public async void BootstrapAuth()
    {
        // Backend URL and claims from the stored state are applied first, before any network call.
        var authState = _authStore.Load();
        if (!string.IsNullOrWhiteSpace(authState.BackendUrl))
            BackendUrl = authState.BackendUrl;
        ApplyAuthClaims(authState.Roles, authState.Permissions);
        if (authState.IsAuthenticated && !string.IsNullOrWhiteSpace(authState.Email))
        {
            // A stored login without an access token cannot reconnect, so it is cleared and the
            // user must sign in again.
            if (string.IsNullOrWhiteSpace(authState.AccessToken))
            {
                _authStore.Clear();
                IsAuthenticated = false;
                CurrentUserEmail = "";
                CurrentPage = ShellPage.Home;
                LoginStatus = "Phiên cũ thiếu token API — vui lòng đăng nhập lại.";
            }
            else
            {
                // The stored identity, plan and credits show at once, before the server confirms
                // the token.
                IsAuthenticated = true;
                CurrentUserEmail = authState.Email;
                UserInitials = InitialsFromEmail(authState.Email);
                LoginEmail = authState.Email;
                BackendPlanLabel = FormatPlanCredits(authState.Plan, authState.Credits);
                ApplyPlanBadge(authState.Plan);
                CachePlanCredits(authState.Plan, authState.Credits);
                CurrentPage = ShellPage.Home;
                // With no valid absolute backend URL the user stays signed in from stored state
                // and no connect is tried.
                if (Uri.TryCreate(BackendUrl, UriKind.Absolute, out _))
                {
                    try
                    {
                        var session = await _apiClient
                            .ConnectWithTokenAsync(BackendUrl, authState.AccessToken, DeviceIdentity.Id, "0.2.0-studio")
                            .ConfigureAwait(true);
                        ApplyBackendSession(session);
                    }
                    catch (ApiSessionRevokedException)
                    {
                        _authStore.Clear();
                        IsAuthenticated = false;
                        CurrentUserEmail = "";
                        LoginStatus = "Tài khoản đã đăng nhập trên thiết bị khác — vui lòng đăng nhập lại.";
                    }
                    catch (Exception ex) when (IsApiUnreachable(ex))
                    {
                        // API tạm chưa lên (khởi động chậm) — GIỮ phiên đã lưu, kết nối lại ở nền.
                        LoginStatus = "Chưa kết nối được máy chủ — đang thử lại…";
                        // Started without awaiting; the loop keeps retrying in the background
                        // while the rest of start-up continues.
                        _ = ReconnectSessionAsync(authState.AccessToken);
                    }
                    catch
                    {
                        // Token thật sự hết hạn/không hợp lệ (không phải API chưa lên).
                        _authStore.Clear();
                        IsAuthenticated = false;
                        CurrentUserEmail = "";
                        LoginStatus = "Phiên đăng nhập hết hạn — vui lòng đăng nhập lại.";
                    }
                }
            }
        }
        else
        {
            IsAuthenticated = false;
            CurrentPage = ShellPage.Home;
        }

        // These run after every branch, signed in or not, so the home page always has content.
        SeedHomeCards();
        RefreshHomeGreeting();
        RefreshHomeStats();
        SyncShellVisibility();
        if (_remoteLibrary.IsConfigured)
            _ = BootstrapHomeThenMaybeAutoEnterAsync();
    }

    /// <summary>
    /// Chains app config, home data and the optional auto-enter. Any failure stops the chain
    /// quietly and the seeded home cards stay.
    /// </summary>
    private async Task BootstrapHomeThenMaybeAutoEnterAsync()
    {
        try
        {
            await EnsureStudioAppConfigAsync().ConfigureAwait(true);
            await RefreshHomeFromApiAsync().ConfigureAwait(true);
            // Smoke hook: đăng nhập + vào phiên tự động qua env (API + cloud discovery ready)
            await TryAutoEnterStudioSessionAsync().ConfigureAwait(true);
        }
        catch
        {
            // fallback cards stay
        }
    }

    /// <summary>
    /// This runs only when WELROVEX_AUTO_ENTER_SESSION is set. "1", "*", "latest" or
    /// "auto" pick the first non-template session; any other value is a session id.
    /// </summary>
    private async Task TryAutoEnterStudioSessionAsync()
    {
        var raw = Environment.GetEnvironmentVariable("WELROVEX_AUTO_ENTER_SESSION")?.Trim();
        if (string.IsNullOrWhiteSpace(raw))
            return;
        if (!IsAuthenticated)
        {
            // Interlocked.Exchange lets the automatic login be tried at most once per view model,
            // even if this method runs again. The call returns right after the login attempt, so
            // it never opens a session in the same call.
            if (Interlocked.Exchange(ref _autoEnterLoginOnce, 1) == 0)
            {
                try
                {
                    var email = Environment.GetEnvironmentVariable("WELROVEX_AUTO_LOGIN_EMAIL")?.Trim();
                    var password = Environment.GetEnvironmentVariable("WELROVEX_AUTO_LOGIN_PASSWORD")?.Trim() ?? "";
                    // Missing login settings fall back to built-in defaults.
                    if (string.IsNullOrWhiteSpace(email))
                        email = "seller@shop.example";
                    if (string.IsNullOrWhiteSpace(BackendUrl))
                        BackendUrl = "http://localhost:5188";
                    LoginEmail = email;
                    LoginPassword = password;
                    await LoginAsync().ConfigureAwait(true);
                    return;
                }
                catch
                {
                    // user can login manually
                }
            }

            // Still not signed in (login already used or it failed): note the skip in the preview
            // log and stop.
            if (!IsAuthenticated)
            {
                try
                {
                    LogFile.Append(
                        Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "WelroVex",
                            "preview.log"),
                        $"{DateTime.Now:HH:mm:ss.fff} auto-enter skip — not authenticated\n");
                }
                catch { }

                return;
            }
        }

        // Already inside the studio, so there is nothing to open.
        if (ShowStudio)
            return;

        HomeSessionCardVm? card = null;
        // Up to 8 lookups: the first runs at once and the rest 500 ms apart, about 3.5 s in all.
        // Between tries an empty session list is refetched, and seeded cards are used if it stays
        // empty.
        for (var attempt = 0; attempt < 8 && card is null; attempt++)
        {
            if (attempt > 0)
            {
                try
                {
                    await Task.Delay(500).ConfigureAwait(true);
                }
                catch
                {
                    break;
                }

                if (MySessions.Count == 0)
                {
                    try
                    {
                        await RefreshHomeFromApiAsync().ConfigureAwait(true);
                    }
                    catch
                    {
                    }

                    if (MySessions.Count == 0)
                        SeedHomeCards();
                }
            }

            // The keyword values take the first session that is not a template; anything else is
            // matched to a session id, ignoring case.
            if (raw is "1" or "*" or "latest" or "auto")
            {
                card = MySessions.FirstOrDefault(c => !c.IsTemplate);
            }
            else
            {
                card = MySessions.FirstOrDefault(c =>
                    string.Equals(c.Id, raw, StringComparison.OrdinalIgnoreCase));
            }
        }

        // An explicit id that was never found gets a card built from the raw value as both id and
        // title, put first in the list; keyword values never produce such a card.
        if (card is null && raw is not ("1" or "*" or "latest" or "auto"))
        {
            card = new HomeSessionCardVm(raw, raw, "auto-enter", false, true);
            MySessions.Insert(0, card);
        }

        // Only a keyword with no usable session reaches here: the miss is logged with the session
        // count.
        if (card is null)
        {
            try
            {
                LogFile.Append(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "WelroVex",
                        "preview.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} auto-enter miss id={raw} sessions={MySessions.Count}\n");
            }
            catch
            {
            }

            return;
        }

        try
        {
            LogFile.Append(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "WelroVex",
                    "preview.log"),
                $"{DateTime.Now:HH:mm:ss.fff} auto-enter open id={card.Id} title={card.Title}\n");
        }
        catch
        {
        }

        // The session is opened before the optional orientation soak is scheduled.
        await OpenSession(card).ConfigureAwait(true);
        ScheduleSoakOrientationFlip();
    }

    /// <summary>
    /// This runs only when WELROVEX_SOAK_FLIP_ORIENTATION is exactly "1". After 28 s it switches to
    /// 16:9, after 12 s back to 9:16, then 2 s later clears the locked fit scale. Errors
    /// are swallowed.
    /// </summary>
    private void ScheduleSoakOrientationFlip()
    {
        if (!string.Equals(
                Environment.GetEnvironmentVariable("WELROVEX_SOAK_FLIP_ORIENTATION"),
                "1",
                StringComparison.Ordinal))
            return;

        // Runs on the thread pool so the long delays do not hold the UI thread. Each change is
        // sent to the dispatcher because CanvasOrientation and the locked scale are UI state. The
        // whole run takes 28 + 12 + 2 = 42 s.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(28000).ConfigureAwait(false);
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // With no running application there is no dispatcher, so the flip is skipped.
                if (dispatcher is null)
                    return;

                await dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        LogFile.Append(
                            Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "WelroVex",
                                "preview.log"),
                            $"{DateTime.Now:HH:mm:ss.fff} soak-flip → 16:9 (from {CanvasOrientation})\n");
                    }
                    catch { }

                    CanvasOrientation = "16:9";
                }).Task.ConfigureAwait(false);

                await Task.Delay(12000).ConfigureAwait(false);

                await dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        LogFile.Append(
                            Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "WelroVex",
                                "preview.log"),
                            $"{DateTime.Now:HH:mm:ss.fff} soak-flip → 9:16 (from {CanvasOrientation})\n");
                    }
                    catch { }

                    CanvasOrientation = "9:16";
                }).Task.ConfigureAwait(false);

                await Task.Delay(2000).ConfigureAwait(false);
                await dispatcher.InvokeAsync(() => _lockedAvatarFitScaleForOrient = null).Task.ConfigureAwait(false);
            }
            catch { }
        });
    }

    /// <summary>
    /// Replaces, rather than merges, the role and permission lists, dropping blank entries; a null
    /// input leaves that list empty. The permission-based properties are computed from these lists,
    /// so their change notices are raised here by hand before the add-avatar slot is refreshed.
    /// </summary>
    private void ApplyAuthClaims(IEnumerable<string> roles, IEnumerable<string> permissions)
    {
        _authRoles.Clear();
        _authPermissions.Clear();
        if (roles is not null)
            _authRoles.AddRange(roles.Where(r => !string.IsNullOrWhiteSpace(r)));
        if (permissions is not null)
            _authPermissions.AddRange(permissions.Where(p => !string.IsNullOrWhiteSpace(p)));
        OnPropertyChanged(nameof(IsTemplateCatalogEditor));
        OnPropertyChanged(nameof(IsAvatarCatalogEditor));
        OnPropertyChanged(nameof(IsBillingAdmin));
        EnsureAddAvatarSlot();
    }
}
