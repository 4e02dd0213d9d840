/*
 * Covers two jobs: sharing live sessions between accounts, and the settings dialog. For sharing, a
 * session is packed into a .caldaza file in a temp folder and uploaded through `_shareApi`;
 * received shares are listed, downloaded, run through the session importer and then accepted, or
 * else declined. `PrepareSettingsDialog` loads the stores into bound properties and then takes a
 * snapshot. `ApplySettingsChanges` saves the preferences, the per-platform RTMP cards, the AI keys
 * and the UI settings, then takes a new snapshot. `DiscardSettingsChanges` restores the snapshot,
 * so it does nothing until `PrepareSettingsDialog` or an apply has run. `_activeStreamPlatform` is
 * shared by destination loading, saving and the compatibility checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>Định dạng ngày và số kiểu Việt Nam (dd/MM/yyyy, "1.234").</summary>
    private static readonly System.Globalization.CultureInfo ViCulture = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>One address, no spaces: local part, "@", a domain with at least one dot.</summary>
    private static readonly System.Text.RegularExpressions.Regex ShareEmailPattern =
        new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Settings as they were when the dialog opened or last applied; DiscardSettingsChanges restores it.</summary>
    private SettingsSnapshot? _settingsSnapshot;

    /// <summary>
    /// Emails a copy of one session card. It checks rights, busy state and auth, asks for and
    /// validates the recipient, and gets a confirmation. Then it builds and writes the pack,
    /// uploads it and reports the result. Any exception from those steps is shown as a dialog, and
    /// the temp folder is removed either way.
    /// </summary>
    [RelayCommand]
    private async Task ShareSessionAsync(HomeSessionCardVm? card)
    {
        if (DenyUnlessOwner()) return;
        // A null card, a running import or a busy shell returns silently. `TryCaldazaAuth`
        // supplies the token and workspace used by every later call.
        if (card is null || _caldazaImportBusy || IsBusy || !TryCaldazaAuth(out var token, out var ws)) return;

        var email = (await RequestTextAsync("Chia sẻ phiên live",
            "Email tài khoản WelroVex của người nhận", "", "Tiếp tục").ConfigureAwait(true))?.Trim();
        // A cancelled or blank prompt ends the command with no message.
        if (string.IsNullOrWhiteSpace(email)) return; // hủy
        if (!ShareEmailPattern.IsMatch(email))
        {
            await RequestConfirmAsync("Email không hợp lệ",
                $"\"{email}\" không phải email.", "Đóng", "").ConfigureAwait(true);
            return;
        }

        // Only the Primary button counts as consent; any other result ends the command before
        // anything is written.
        var ok = await RequestConfirmAsync("Chia sẻ phiên live",
            $"Gửi bản sao phiên \"{card.Title}\" cho {email}?\n\n" +
            "Người nhận được bản sao riêng: sản phẩm, avatar + video, kịch bản và bố cục phiên. Phiên của bạn không đổi.\n" +
            "Họ đăng nhập Studio bằng email này → Trang chủ → \"Được chia sẻ với bạn\" → Nhận (trong 14 ngày).",
            "Gửi", "Hủy"
        ).ConfigureAwait(true) == StudioConfirmResult.Primary;
        if (!ok) return;

        // Each share gets its own folder under temp\WelroVex, named with the first 10 hex
        // characters of a new GUID; finally deletes the whole folder.
        var temp = Path.Combine(Path.GetTempPath(), "WelroVex", "share-" + Guid.NewGuid().ToString("N")[..10]);
        var packPath = Path.Combine(temp, "phien.caldaza");
        // Both flags are set before the try so that finally always clears them; this command and
        // `AcceptSessionShareAsync` both refuse to start while either is set.
        _caldazaImportBusy = true;
        IsBusy = true;
        // Notes gathered while building are appended to the success message under "Lưu ý".
        var notes = new List<string>();
        try
        {
            // The builder gets the temp folder and the notes list and returns the manifest and
            // file list that the writer packs.
            var (manifest, files) = await BuildValraLinFromSessionAsync(card, token, ws, temp, notes).ConfigureAwait(true);
            BusyMessage = "Đang đóng gói phiên…";
            // Writing runs on the thread pool to keep the UI responsive; `ConfigureAwait(true)`
            // returns to the UI context before the busy text changes.
            await Task.Run(() => ValraLin.Write(packPath, manifest, files)).ConfigureAwait(true);
            // Bytes to MB in binary units: 5,242,880 bytes gives 5.0, shown as "5" by the "0.#"
            // format.
            var mb = new FileInfo(packPath).Length / 1024.0 / 1024.0;
            // `Progress<T>` is created on the UI thread, so callbacks post there; p is a fraction
            // shown as a whole percent, so 0.42 shows as 42 percent.
            var progress = new Progress<double>(p => BusyMessage = $"Đang gửi cho {email}: {p:P0} của {mb:0.#} MB");
            BusyMessage = $"Đang gửi cho {email}…";
            await _shareApi.SendAsync(BackendUrl, token, ws, email, card.Title, packPath, progress).ConfigureAwait(true);
            await RequestConfirmAsync("Đã gửi",
                $"Đã gửi bản sao \"{card.Title}\" ({mb:0.#} MB) cho {email}.\n\n" +
                "Người nhận đăng nhập Studio bằng email này → Trang chủ → \"Được chia sẻ với bạn\" → Nhận. " +
                "Lượt chia sẻ hết hạn sau 14 ngày." +
                (notes.Count > 0 ? "\n\nLưu ý:\n" + string.Join("\n", notes) : ""),
                "Đóng", ""
            ).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failure in build, write or upload shows only the exception message.
            await RequestConfirmAsync("Không chia sẻ được phiên", ex.Message, "Đóng", "").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
            BusyMessage = "";
            _caldazaImportBusy = false;
            // Deletion errors are swallowed so cleanup never replaces the outcome dialog; the
            // folder may not exist if building failed early.
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    /// <summary>
    /// Refreshes `ReceivedSessionShares` from the backend and empties it if the fetch fails.
    /// Without share auth it returns early, leaving the list and both notifications untouched.
    /// </summary>
    private async Task LoadReceivedSessionSharesAsync()
    {
        if (!TryShareAuth(out var token)) return;
        try
        {
            var list = await _shareApi.ListReceivedAsync(BackendUrl, token).ConfigureAwait(true);
            // Clearing happens only after the fetch returns, so a throwing fetch is handled by the
            // catch, which also clears.
            ReceivedSessionShares.Clear();
            foreach (var s in list) ReceivedSessionShares.Add(new ReceivedSessionShareVm(s));
        }
        catch { ReceivedSessionShares.Clear(); }
        // Raised after every attempt, successful or not, so bindings on these two properties
        // re-read them.
        OnPropertyChanged(nameof(HasReceivedSessionShares));
        OnPropertyChanged(nameof(ReceivedSessionSharesHeader));
    }

    /// <summary>
    /// Downloads a received pack into temp and imports it with the .caldaza session importer. Only
    /// when the import returns true is the share accepted on the backend. The list is reloaded
    /// whatever the outcome.
    /// </summary>
    [RelayCommand]
    private async Task AcceptSessionShareAsync(ReceivedSessionShareVm? row)
    {
        if (DenyUnlessOwner()) return;
        if (row is null || _caldazaImportBusy || IsBusy || !TryCaldazaAuth(out var token, out var ws)) return;

        var temp = Path.Combine(Path.GetTempPath(), "WelroVex", "received-" + Guid.NewGuid().ToString("N")[..10]);
        var packPath = Path.Combine(temp, "phien.caldaza");
        // Created before the download so that `DownloadAsync` can write to `packPath`.
        Directory.CreateDirectory(temp);
        try
        {
            IsBusy = true;
            // The expected size comes from the share info; it feeds both the MB label and
            // `DownloadAsync`.
            var mb = row.Info.SizeBytes / 1024.0 / 1024.0;
            BusyMessage = $"Đang tải phiên \"{row.Title}\"…";
            var progress = new Progress<double>(p => BusyMessage = $"Đang tải phiên \"{row.Title}\": {p:P0} của {mb:0.#} MB");
            await _shareApi.DownloadAsync(BackendUrl, token, row.Id, packPath, row.Info.SizeBytes, progress).ConfigureAwait(true);
            IsBusy = false;
            BusyMessage = "";

            // Cùng trình nhập phiên "Phiên live (.caldaza)"; huỷ nhập → giữ lượt chia sẻ hiện tại.
            if (await ImportValraLinAsync(packPath, token, ws, true).ConfigureAwait(true))
                try { await _shareApi.AcceptAsync(BackendUrl, token, row.Id).ConfigureAwait(true); } catch { }
        }
        catch (Exception ex)
        {
            // Download and import errors land here; an error from `AcceptAsync` is swallowed
            // separately, so a finished import is not reported as a failure.
            await RequestConfirmAsync("Không nhận được phiên", ex.Message, "Đóng", "").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
            BusyMessage = "";
            try { Directory.Delete(temp, true); } catch { }
            // Reloaded after success, cancel or failure, so the rows match what the backend now
            // reports.
            await LoadReceivedSessionSharesAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Declines after a confirmation, shows any backend error, then reloads the list either way.
    /// Unlike accept, it needs only share auth, with no owner or busy checks.
    /// </summary>
    [RelayCommand]
    private async Task DeclineSessionShareAsync(ReceivedSessionShareVm? row)
    {
        if (row is null || !TryShareAuth(out var token)) return;

        // `FromLabel` is lowercased to sit mid-sentence.
        var ok = await RequestConfirmAsync("Từ chối phiên được chia sẻ",
            $"Bỏ phiên \"{row.Title}\" ({row.FromLabel.ToLowerInvariant()})?", "Từ chối", "Hủy").ConfigureAwait(true) == StudioConfirmResult.Primary;
        if (!ok) return;
        try { await _shareApi.DeclineAsync(BackendUrl, token, row.Id).ConfigureAwait(true); }
        catch (Exception ex) { await RequestConfirmAsync("Không từ chối được", ex.Message, "Đóng", "").ConfigureAwait(true); }
        await LoadReceivedSessionSharesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Sets token to the stored access token, or "" when there is none, even when returning false.
    /// Returns true only when signed in with a non-empty token and a backend URL set.
    /// </summary>
    private bool TryShareAuth(out string token)
    {
        token = _authStore.Load().AccessToken ?? "";
        return IsAuthenticated && token.Length > 0 && !string.IsNullOrWhiteSpace(BackendUrl);
    }

    /// <summary>
    /// Names come straight from the enum; `ApplySettingsChanges` parses the chosen name back
    /// case-insensitively.
    /// </summary>
    public IReadOnlyList<string> ThemeOptions { get; } = Enum.GetNames<AppTheme>();

    /// <summary>
    /// Percent strings; the zoom picked here is parsed on apply and then clamped by
    /// `UiSettings.ClampZoom`.
    /// </summary>
    public IReadOnlyList<string> PreviewZoomOptions { get; } = new[] { "50", "75", "100", "125", "150", "175", "200" };

    /// <summary>
    /// Kbps strings; 2500 also serves as the fallback wherever bitrate text is missing or invalid.
    /// </summary>
    public IReadOnlyList<string> BitratePresetOptions { get; } = new[] { "2500", "4000", "6000" };

    /// <summary>
    /// Display names; `RefreshStreamServiceLimitsUi` maps the selected name back with
    /// `ByDisplayName`.
    /// </summary>
    public IReadOnlyList<string> StreamServiceOptions { get; } = StreamServiceProfile.All.Select(p => p.DisplayName).ToArray();

    public string CanvasResolutionText
    {
        get
        {
            var (w, h) = ResolveCanvasPixelSize();
            // Width and height joined by "x".
            return $"{w}x{h}";
        }
    }

    /// <summary>
    /// Only two ratios are reported; any canvas that is not portrait shows as 16:9.
    /// </summary>
    public string CanvasAspectText => IsPortraitCanvas ? "9:16" : "16:9";

    /// <summary>
    /// Pushes saved UI preferences into bound properties. Orientation is assigned only on a real
    /// change, so its setter runs only then. The saved zoom is applied to the preview as well as to
    /// the text.
    /// </summary>
    public void ApplyLoadedUiPreferences()
    {
        var prefs = _settings.Current;
        ShowFooterMetrics = prefs.ShowFooterMetrics;
        AutoReconnectBroadcast = prefs.AutoReconnectBroadcast;
        ConfirmStopStream = prefs.ConfirmStopStream;
        SettingsDefaultZoom = prefs.DefaultPreviewZoomPercent.ToString();
        SelectedThemeName = prefs.Theme.ToString();
        if (!string.Equals(CanvasOrientation, prefs.DefaultCanvasOrientation, StringComparison.Ordinal))
            CanvasOrientation = prefs.DefaultCanvasOrientation;
        SetPreviewZoom(prefs.DefaultPreviewZoomPercent);
    }

    /// <summary>
    /// Fills the dialog from the stores and live state before snapshotting. The theme comes from
    /// the presenter, not the settings, and the zoom text from the live preview zoom rather than
    /// the saved default.
    /// </summary>
    public void PrepareSettingsDialog()
    {
        SelectedCulture = _settings.Current.Culture;
        SelectedThemeName = _themePresenter.Current.ToString();
        ShowFooterMetrics = _settings.Current.ShowFooterMetrics;
        AutoReconnectBroadcast = _settings.Current.AutoReconnectBroadcast;
        ConfirmStopStream = _settings.Current.ConfirmStopStream;
        SettingsDefaultZoom = PreviewZoomPercent.ToString();
        // Loads the last-used platform, which also sets `_activeStreamPlatform` for saving and
        // compatibility checks.
        LoadStreamDestinationForPlatform(_streamDestination.LoadLastPlatform());
        LoadPlatformRtmpCards();
        SettingsAiStatusText = "";
        // The stream key starts hidden each time the dialog opens.
        RevealStreamKeyInSettings = false;
        RefreshMicDevices();
        LoadPrefsIntoUi();
        RefreshStreamServiceLimitsUi();
        RefreshCacheSizes();
        RefreshYoutubeSettingsStatus();
        RefreshTikTokKeyStatus();
        UpdateStatusText = "";
        UpdateDownloadUrl = null;
        VoicePreviewStatus = "";
        OnPropertyChanged(nameof(CanvasResolutionText));
        OnPropertyChanged(nameof(CanvasAspectText));
        OnPropertyChanged(nameof(RenderModeCurrentText));
        // Taken after every load so the snapshot holds exactly what the dialog shows at open.
        TakeSettingsSnapshot();
        // Giọng MC nạp async — chọn lại giọng mặc định khi danh sách sẵn sàng.
        _ = EnsureHostVoiceOptionsAsync().ContinueWith(_ =>
        {
            // The continuation runs on the thread pool (`TaskScheduler.Default`) and even when
            // loading faulted, so the selection is marshalled to the UI through `RunOnUi`.
            RunOnUi(() =>
            {
                var code = DefaultAiVoiceCode;
                // Re-selects only when the current voice differs from `DefaultAiVoiceCode`; it
                // falls back to the first option, or null when the list is empty.
                if (SettingsAiVoice?.Code != code)
                    SettingsAiVoice = HostVoiceOptions.FirstOrDefault(v => v.Code == code)
                                      ?? HostVoiceOptions.FirstOrDefault();
            });
        }, TaskScheduler.Default);
    }

    /// <summary>The platform whose stream destination is loaded and used for going live.</summary>
    private StreamPlatform _activeStreamPlatform;
    /// <summary>Set while the stream service picker is filled from code, so it does not count as a user switch.</summary>
    private bool _suppressStreamServiceSwitch;

    /// <summary>
    /// Makes the platform active and loads its saved destination into the single-destination
    /// fields. A blank server URL uses the profile default, a null key becomes "", and a bitrate of
    /// 0 or less becomes "2500".
    /// </summary>
    public void LoadStreamDestinationForPlatform(StreamPlatform platform)
    {
        _activeStreamPlatform = platform;
        var saved = _streamDestination.Load(platform);
        var profile = StreamServiceProfile.For(platform);
        StreamServerUrl = string.IsNullOrWhiteSpace(saved.ServerUrl) ? profile.DefaultServerUrl : saved.ServerUrl;
        StreamKey = saved.StreamKey ?? "";
        // `StreamKeyPlain` backs the revealed key box; `ApplySettingsChanges` copies it back into
        // `StreamKey` when revealed.
        StreamKeyPlain = StreamKey;
        BitrateKbps = saved.BitrateKbps > 0 ? saved.BitrateKbps.ToString() : "2500";
        // The flag brackets this assignment so the picker change is not treated as a user switch,
        // and it is reset right after.
        _suppressStreamServiceSwitch = true;
        SelectedStreamServiceName = profile.DisplayName;
        _suppressStreamServiceSwitch = false;
    }

    /// <summary>
    /// Shows the limits summary and any compatibility warning for the picked service, falling back
    /// to the active platform's profile when the name is unknown. Fps is fixed at 30, and
    /// non-numeric or non-positive bitrate text such as "abc" is evaluated as 2500.
    /// </summary>
    public void RefreshStreamServiceLimitsUi()
    {
        var profile = StreamServiceProfile.ByDisplayName(SelectedStreamServiceName) ?? StreamServiceProfile.For(_activeStreamPlatform);
        StreamServiceLimitsText = profile.FormatLimitsSummary();

        var (w, h) = ResolveCanvasPixelSize();
        var fps = 30;
        if (!int.TryParse(BitrateKbps, out var bitrate) || bitrate <= 0)
            bitrate = 2500;

        var result = profile.Evaluate(w, h, fps, bitrate);
        // The warning is hidden when recommendations are ignored or the settings fit the profile.
        if (IgnoreStreamServiceRecommendations || result.IsCompatible)
        {
            ShowStreamCompatibilityWarning = false;
            StreamCompatibilityWarningText = "";
            return;
        }

        ShowStreamCompatibilityWarning = true;
        // Format arguments in order: suggested resolution, fps, kbps.
        StreamCompatibilityWarningText =
            string.Format(_localizer["Shell_StreamIncompatibleBody"],
                $"{result.SuggestedWidth}x{result.SuggestedHeight}",
                result.SuggestedFps,
                result.SuggestedBitrateKbps);
    }

    /// <summary>
    /// Pre-live check against the active platform's profile, not the picker. Returns true when
    /// recommendations are ignored, the settings fit, or the user agrees; returns false on refusal.
    /// </summary>
    public async Task<bool> EnsureStreamCompatibleOrConfirmAsync()
    {
        if (IgnoreStreamServiceRecommendations)
            return true;

        var profile = StreamServiceProfile.For(_activeStreamPlatform);
        var (w, h) = ResolveCanvasPixelSize();
        var fps = 30;
        if (!int.TryParse(BitrateKbps, out var bitrate) || bitrate <= 0)
            bitrate = 2500;

        var result = profile.Evaluate(w, h, fps, bitrate);
        if (result.IsCompatible)
            return true;

        var message =
            string.Format(_localizer["Shell_StreamIncompatibleConfirm"],
                profile.DisplayName,
                $"{result.SuggestedWidth}x{result.SuggestedHeight}",
                result.SuggestedFps,
                result.SuggestedBitrateKbps);
        var confirm = await RequestConfirmAsync(
            _localizer["Shell_StreamIncompatibleTitle"],
            message,
            _localizer["Shell_Yes"],
            _localizer["Shell_No"]).ConfigureAwait(true);
        if (confirm != StudioConfirmResult.Primary)
            return false;

        // Only the bitrate takes the suggested value; the resolution and fps stay, so the
        // refreshed warning can still appear.
        BitrateKbps = result.SuggestedBitrateKbps.ToString();
        RefreshStreamServiceLimitsUi();
        return true;
    }

    /// <summary>
    /// Loads stored keys into the provider rows, blanking every key if loading throws. Either way,
    /// each row's status is reset to unchecked.
    /// </summary>
    private void LoadAiApiKeys()
    {
        EnsureAiIntegrationProviders();
        try
        {
            var keys = _aiApiKeys.Load();
            foreach (var row in AiIntegrationProviders)
            {
                row.ApiKey = keys.Get(row.Id);
                row.StatusKind = "idle";
                row.StatusText = "Chưa kiểm tra";
            }
        }
        catch
        {
            foreach (var row in AiIntegrationProviders)
            {
                row.ApiKey = "";
                row.StatusKind = "idle";
                row.StatusText = "Chưa kiểm tra";
            }
        }

        NotifyAiProviderGroups();
    }

    /// <summary>
    /// Saves in sequence and returns true once everything is stored and re-snapshotted. An
    /// exception stops at that step, puts its message in the status text and returns false; earlier
    /// saves stay.
    /// </summary>
    public bool ApplySettingsChanges()
    {
        try
        {
            // While revealed, edits live in the plain box, so they are copied back before saving.
            if (RevealStreamKeyInSettings)
                StreamKey = StreamKeyPlain ?? "";

            SaveStudioPrefsFromUi();

            // The active bitrate is parsed with a floor of 200: "150" becomes 200 and "abc"
            // becomes 2500. It applies only to the active platform's card.
            SavePlatformRtmpCards(int.TryParse(BitrateKbps, out var kbps) ? Math.Max(200, kbps) : 2500);
            // Keys are stored by provider Id; `ToDictionary` throws on a duplicate Id, which lands
            // in the catch.
            _aiApiKeys.Save(new AiApiKeys(AiIntegrationProviders.ToDictionary(r => r.Id, r => r.ApiKey)));

            // Unparsable zoom text falls back to the current preview zoom, which is then clamped.
            if (!int.TryParse(SettingsDefaultZoom, out var zoom))
                zoom = PreviewZoomPercent;
            zoom = UiSettings.ClampZoom(zoom);

            // An unknown theme name saves as Dark.
            var theme = Enum.TryParse<AppTheme>(SelectedThemeName, true, out var t) ? t : AppTheme.Dark;
            var next = new UiSettings(
                SelectedCulture,
                theme,
                ShowFooterMetrics,
                AutoReconnectBroadcast,
                ConfirmStopStream,
                zoom,
                CanvasOrientation);

            _settings.SavePrefs(next);
            SetPreviewZoom(zoom);
            SettingsAiStatusText = _localizer["Shell_SettingsSaved"];
            // Re-snapshotting means a later cancel reverts only to these applied values.
            TakeSettingsSnapshot();
            return true;
        }
        catch (Exception ex)
        {
            SettingsAiStatusText = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The bool is discarded; failure shows through `SettingsAiStatusText`.
    /// </summary>
    [RelayCommand]
    private void ApplySettings() => ApplySettingsChanges();

    [RelayCommand]
    private void SetBitratePreset(string? kbps)
    {
        // Blank input is ignored; other text is only trimmed, and parsing waits for refresh or
        // apply.
        if (string.IsNullOrWhiteSpace(kbps))
            return;

        BitrateKbps = kbps.Trim();
    }

    /// <summary>
    /// Re-reads every dialog label from `_localizer` and the theme name from the presenter.
    /// </summary>
    private void RefreshSettingsStrings()
    {
        SettingsNavGeneral = _localizer["Shell_SettingsNavGeneral"];
        SettingsNavAppearance = _localizer["Shell_SettingsNavAppearance"];
        SettingsNavStream = _localizer["Shell_SettingsNavStream"];
        SettingsNavOutput = _localizer["Shell_SettingsNavOutput"];
        SettingsNavAudio = _localizer["Shell_SettingsNavAudio"];
        SettingsNavVideo = _localizer["Shell_SettingsNavVideo"];
        SettingsNavHotkeys = _localizer["Shell_SettingsNavHotkeys"];
        SettingsNavAi = _localizer["Shell_SettingsNavAi"];
        SettingsNavHost = _localizer["Shell_SettingsNavHost"];
        SettingsNavAdvanced = _localizer["Shell_SettingsNavAdvanced"];
        SettingsApplyLabel = _localizer["Shell_SettingsApply"];
        SettingsOkLabel = _localizer["Shell_SettingsOk"];
        SettingsCancelLabel = _localizer["Shell_SettingsCancel"];
        SettingsSectionGeneral = _localizer["Shell_SettingsSectionGeneral"];
        SettingsSectionUpdates = _localizer["Shell_AboutSection"];
        SettingsSectionDestination = _localizer["Shell_SettingsSectionDestination"];
        SettingsSectionStreaming = _localizer["Shell_SettingsSectionStreaming"];
        SettingsSectionRecording = _localizer["Shell_SettingsSectionRecording"];
        SettingsSectionCanvas = _localizer["Shell_SettingsSectionCanvas"];
        SettingsSectionPreview = _localizer["Shell_SettingsSectionPreview"];
        SettingsSectionBehavior = _localizer["Shell_SettingsSectionBehavior"];
        SettingsSectionConnection = _localizer["Shell_SettingsSectionConnection"];
        SettingsSectionAiKeys = _localizer["Shell_SettingsSectionAiKeys"];
        SettingsSectionAiReply = _localizer["Shell_SettingsSectionAiReply"];
        SettingsAiHint = _localizer["Shell_SettingsAiHint"];
        SettingsAiTestLabel = _localizer["Shell_SettingsAiTest"];
        SettingsAiTestAllLabel = _localizer["Shell_SettingsAiTestAll"];
        SettingsAiCategoryText = _localizer["Shell_SettingsAiCategoryText"];
        SettingsAiCategoryImage = _localizer["Shell_SettingsAiCategoryImage"];
        SettingsAiCategoryVideo = _localizer["Shell_SettingsAiCategoryVideo"];
        SettingsAiCategoryAudio = _localizer["Shell_SettingsAiCategoryAudio"];
        CanvasResolutionLabel = _localizer["Shell_CanvasResolution"];
        CanvasFpsLabel = _localizer["Shell_CanvasFps"];
        SettingsThemeDarkLabel = _localizer["Shell_ThemeDark"];
        SettingsThemeLightLabel = _localizer["Shell_ThemeLight"];
        TokensNoteLabel = _localizer["Shell_TokensNote"];
        SettingsShowMetricsLabel = _localizer["Shell_SettingsShowMetrics"];
        SettingsAutoReconnectLabel = _localizer["Shell_SettingsAutoReconnect"];
        SettingsConfirmStopLabel = _localizer["Shell_SettingsConfirmStop"];
        SettingsPreviewZoomLabel = _localizer["Shell_SettingsPreviewZoom"];
        SettingsBitratePresetLabel = _localizer["Shell_SettingsBitratePreset"];
        SettingsEncoderNote = _localizer["Shell_SettingsEncoderNote"];
        SettingsRecordingNote = _localizer["Shell_SettingsRecordingNote"];
        SettingsHotkeysHint = _localizer["Shell_SettingsHotkeysHint"];
        SettingsStreamPlatformHint = _localizer["Shell_SettingsStreamPlatformHint"];
        SettingsStreamServiceLabel = _localizer["Shell_SettingsStreamService"];
        SettingsStreamAdvancedLabel = _localizer["Shell_SettingsStreamAdvanced"];
        SettingsIgnoreServiceRecsLabel = _localizer["Shell_SettingsIgnoreServiceRecs"];
        SettingsShowStreamKeyLabel = _localizer["Shell_SettingsShowStreamKey"];
        SelectedThemeName = _themePresenter.Current.ToString();
    }

    // Đích phát theo từng nền tảng.
    public PlatformRtmpVm RtmpFacebook { get; } = NewRtmp(StreamPlatform.Facebook);
    public PlatformRtmpVm RtmpYoutube { get; } = NewRtmp(StreamPlatform.Youtube);
    public PlatformRtmpVm RtmpShopee { get; } = NewRtmp(StreamPlatform.Shopee);
    public PlatformRtmpVm RtmpTikTok { get; } = NewRtmp(StreamPlatform.TikTok);

    /// <summary>
    /// Builds a new array on each access; its order sets the order of loads and saves.
    /// </summary>
    private IEnumerable<PlatformRtmpVm> RtmpCards => new[] { RtmpFacebook, RtmpYoutube, RtmpShopee, RtmpTikTok };

    /// <summary>
    /// The profile's default URL is kept on the card and used whenever the saved or entered URL is
    /// blank.
    /// </summary>
    private static PlatformRtmpVm NewRtmp(StreamPlatform platform) => new()
    {
        Platform = platform,
        DefaultServerUrl = StreamServiceProfile.For(platform).DefaultServerUrl,
    };

    /// <summary>
    /// Fills each card from the store with the same blank-URL, null-key and non-positive-bitrate
    /// fallbacks as the single destination. Keys start hidden. YouTube and Shopee get the full
    /// hint, the other platforms the key-only hint.
    /// </summary>
    private void LoadPlatformRtmpCards()
    {
        foreach (var c in RtmpCards)
        {
            var saved = _streamDestination.Load(c.Platform);
            c.ServerUrl = string.IsNullOrWhiteSpace(saved.ServerUrl) ? c.DefaultServerUrl : saved.ServerUrl;
            c.StreamKey = saved.StreamKey ?? "";
            c.BitrateKbps = saved.BitrateKbps > 0 ? saved.BitrateKbps : 2500;
            c.RevealKey = false;
            c.Hint = S(c.Platform is StreamPlatform.Youtube or StreamPlatform.Shopee
                ? "Set_RtmpBlockHint"
                : "Set_RtmpBlockHintKeyOnly");
        }
    }

    /// <summary>
    /// Saves each card, using `activeBitrateKbps` for the active platform and each card's own value
    /// for the rest. A card whose save throws is skipped and keeps its old bitrate, and the others
    /// are still saved.
    /// </summary>
    private void SavePlatformRtmpCards(int activeBitrateKbps)
    {
        foreach (var c in RtmpCards)
        {
            var br = c.Platform == _activeStreamPlatform ? activeBitrateKbps : c.BitrateKbps;
            try
            {
                _streamDestination.Save(c.Platform, new StreamDestinationSettings(
                    string.IsNullOrWhiteSpace(c.ServerUrl) ? c.DefaultServerUrl : c.ServerUrl.Trim(),
                    (c.StreamKey ?? "").Trim(),
                    br));
                c.BitrateKbps = br;
            }
            catch { /* best-effort */ }
        }

        // Chỉ đồng bộ lại UI khi không live; giữ bitrate đang chỉnh.
        if (!IsStreaming && _facebookLive is null)
        {
            // The typed bitrate text is kept because the reload would replace it with the stored,
            // floored value.
            var keepActive = BitrateKbps;
            // Reloading brings the saved server and key of the active card into the
            // single-destination fields.
            LoadStreamDestinationForPlatform(_activeStreamPlatform);
            BitrateKbps = keepActive;
        }
        RefreshTikTokKeyStatus();
    }

    // --- Gói & dùng thử / Quota ---
    public string AccountUpgradeLabel => AccountPlanIsFree ? "Nâng cấp gói" : "Gia hạn · mua thêm";

    /// <summary>
    /// Binary GB. Values of 10 or more, or whole numbers, use N0 with Vietnamese grouping: 1234 GB
    /// gives "1.234 GB" and 2 gives "2 GB". Other values keep one decimal with a comma, so 2.56
    /// gives "2,6 GB".
    /// </summary>
    private static string GbLabel(long bytes)
    {
        var gb = bytes / (1024.0 * 1024.0 * 1024.0);
        var s = gb >= 10 || gb == Math.Floor(gb) ? gb.ToString("N0", ViCulture) : gb.ToString("0.#", ViCulture);
        return $"{s} GB";
    }

    /// <summary>Nạp prefs Studio và áp cấu hình TTS local.</summary>
    private static StudioPrefs LoadStudioPrefs()
    {
        var p = StudioPrefs.Load();
        // Every load also reconfigures local TTS from the loaded preferences.
        LocalTts.Apply(p);
        return p;
    }

    private string S(string key) => _localizer[key];

    /// <summary>
    /// Captures each value `DiscardSettingsChanges` restores; a null culture is stored as "vi".
    /// </summary>
    private void TakeSettingsSnapshot()
    {
        _settingsSnapshot = new SettingsSnapshot(
            SelectedThemeName,
            SelectedCulture ?? "vi",
            ShowFooterMetrics,
            AutoReconnectBroadcast,
            ConfirmStopStream,
            SettingsDefaultZoom,
            CanvasOrientation,
            KeepVideoAudio,
            ChromaEnabled,
            ChromaColor,
            ChromaSimilarity,
            ChromaSmoothness,
            ChromaSpill,
            BackendUrl,
            _studioPrefs,
            _activeStreamPlatform);
    }

    /// <summary>
    /// Restores the snapshot; without one (never prepared, or already discarded) it does nothing.
    /// Theme, orientation and chroma-enabled are set only on a real change, and the culture goes
    /// through `SelectCultureCommand` so its side effects run. Destinations and AI keys reload from
    /// the stores, and the snapshot is cleared so a second discard does nothing.
    /// </summary>
    public void DiscardSettingsChanges()
    {
        var s = _settingsSnapshot;
        if (s is null) return;
        // Hoàn lại trạng thái đã chụp khi mở hộp thoại.
        if (SelectedThemeName != s.Theme)
            SelectedThemeName = s.Theme;
        if (!string.Equals(SelectedCulture, s.Culture, StringComparison.OrdinalIgnoreCase))
            SelectCultureCommand.Execute(s.Culture);
        ShowFooterMetrics = s.Metrics;
        AutoReconnectBroadcast = s.Reconnect;
        ConfirmStopStream = s.ConfirmStop;
        SettingsDefaultZoom = s.Zoom;
        if (CanvasOrientation != s.Orientation)
            CanvasOrientation = s.Orientation;
        KeepVideoAudio = s.KeepVideoAudio;
        ChromaColor = s.ChromaColor;
        ChromaSimilarity = s.Similarity;
        ChromaSmoothness = s.Smoothness;
        ChromaSpill = s.Spill;
        if (ChromaEnabled != s.Chroma)
            ChromaEnabled = s.Chroma;
        BackendUrl = s.BackendUrl;
        _studioPrefs = s.Prefs;
        ApplyTtsEngine(s.Prefs);
        LoadPrefsIntoUi();
        // Applied edits are already stored, so reloading from the stores drops only unapplied
        // edits.
        LoadStreamDestinationForPlatform(s.Platform);
        LoadPlatformRtmpCards();
        LoadAiApiKeys();
        _settingsSnapshot = null;
    }

    /// <summary>
    /// Copies `_studioPrefs` into bound fields: an unknown render mode selects the first option,
    /// and an unknown mic selects the first device or null.
    /// </summary>
    private void LoadPrefsIntoUi()
    {
        IgnoreStreamServiceRecommendations = _studioPrefs.IgnoreStreamRecommendations;
        SelectedRenderMode = RenderModeOptions.FirstOrDefault(o => o.Code == _studioPrefs.RenderMode) ?? RenderModeOptions[0];
        SelectedMicDevice = MicDevices.FirstOrDefault(d => d.Id == _studioPrefs.MicDeviceId) ?? MicDevices.FirstOrDefault();
        var voice = string.IsNullOrWhiteSpace(_studioPrefs.DefaultAiVoice) ? DefaultHostVoice : _studioPrefs.DefaultAiVoice;
        // HostVoiceOptions populate async — lúc mở dialog có thể chưa có; dùng giọng đầu tiên tạm, rồi chọn lại khi nạp xong (PrepareSettingsDialog).
        SettingsAiVoice = HostVoiceOptions.FirstOrDefault(v => v.Code == voice) ?? HostVoiceOptions.FirstOrDefault();
        // Only "local" enables local TTS; cloud fallback stays on unless the value is exactly
        // "skip".
        SettingsTtsLocal = _studioPrefs.TtsEngine == "local";
        SettingsLocalTtsUrl = _studioPrefs.LocalTtsUrl;
        SettingsLocalTtsFallbackCloud = _studioPrefs.LocalTtsFallback != "skip";
        LocalTtsStatus = "";
    }
}
