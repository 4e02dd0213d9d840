/*
 * Adds part of the shell view model: it hosts the live-script editor window, runs a one-second
 * live elapsed clock while the device streams, speaks composer text, checks local TTS before Go
 * Live, keeps capped avatar and decor racks, sets the theme toggle icon, and imports .caldaza
 * packages. The three import entry points are the file-picker command, drag-and-drop and an
 * environment-variable diagnostic. Each resolves credentials through TryCaldazaAuth and then calls
 * ImportValraLinAsync(path, token, ws). That method opens the zip, validates and confirms the
 * manifest, then replays products, avatars, scripts and the session in that order, with
 * _caldazaImportBusy blocking overlap. Changes to the avatar and decor libraries are marshalled to
 * the UI thread and copied into the Visible collections, which hold at most eight cards unless the
 * rack is expanded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Localization;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Domain.Theming;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Only IsConnected is read here; it decides whether SpeakComposerAsync can speak.
    /// </summary>
    private readonly WelroVex.Studio.Domain.Broadcast.IBroadcastEngine _broadcast;

    /// <summary>
    /// Editor waiting for a product pick; set by OpenProductLibraryForLiveScriptAsync and cleared
    /// in the editor window's finally block, so it is only held while an editor is open.
    /// </summary>
    private LiveScriptEditorVm? _productLibraryScriptEditor;
    /// <summary>
    /// Callback for the new-avatar form, set by OpenNewAvatarFormForLiveScript and cleared when the
    /// editor window closes.
    /// </summary>
    private Action<string?>? _onAvatarCreated;
    /// <summary>
    /// True from the start of the replay until its finally block, so the button, drag-drop and
    /// diagnostic paths cannot start a second import meanwhile.
    /// </summary>
    private bool _caldazaImportBusy;
    /// <summary>
    /// Set before the diagnostic import launches, so it runs at most once per view model.
    /// </summary>
    private bool _diagCaldazaImportStarted;

    /// <summary>Open the full live-script editor window.</summary>
    private async Task OpenLiveScriptWindowAsync(Guid? scriptId, string? mode, string? playOrder = null)
    {
        // A second request while an editor is open is ignored.
        if (IsLiveScriptWindowOpen) return;
        // A null mode falls back to "video".
        var editor = new LiveScriptEditorVm(this, scriptId, mode ?? "video", playOrder);
        var owner = System.Windows.Application.Current?.MainWindow;
        var wnd = new LiveScriptEditorWindow(this, editor);
        if (owner is not null && owner.IsVisible)
        {
            wnd.Owner = owner;
            // 95% of the main window, centred on it.
            var o = owner.WindowState == WindowState.Maximized
                ? SystemParameters.WorkArea
                : new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
            wnd.Width = Math.Max(wnd.MinWidth, Math.Round(o.Width * 0.95));
            wnd.Height = Math.Max(wnd.MinHeight, Math.Round(o.Height * 0.95));
            wnd.Left = o.Left + (o.Width - wnd.Width) / 2;
            wnd.Top = o.Top + (o.Height - wnd.Height) / 2;
        }

        // Set before ShowDialog because ShowDialog blocks until the editor closes.
        IsLiveScriptWindowOpen = true;
        bool saved;
        try
        {
            // ShowDialog returns a nullable bool; only an explicit true counts as saved.
            saved = wnd.ShowDialog() == true;
        }
        finally
        {
            // Runs even if ShowDialog throws: audio is stopped and the product and avatar hooks
            // tied to this editor are dropped.
            editor.StopAudio();
            _productLibraryScriptEditor = null;
            _onAvatarCreated = null;
            IsLiveScriptWindowOpen = false;
        }

        // The editor closed asking to be reopened with a template → open a fresh editor for it.
        if (!saved && editor.ReopenWith is { } reopen)
        {
            // The open flag is already false here, so the guard at the top lets the fresh editor
            // open; ConfigureAwait(true) keeps the work on the UI thread.
            await OpenLiveScriptWindowAsync(null, reopen.Mode, reopen.PlayOrder).ConfigureAwait(true);
            return;
        }

        // On cancel, or a save without an id, any pending follow-up in _liveScriptThen is
        // discarded so it cannot fire on a later save.
        if (!saved || editor.ScriptId is not { } savedId)
        {
            _liveScriptThen = null;
            return;
        }

        // The library list is refreshed only if it was loaded or the hub is showing; this call is
        // started without await.
        if (_libraryScriptsLoaded || ShowLibraryHubContent) LoadLibraryLiveScriptsAsync();
        // The studio's session script is reloaded only when it is the script that was just saved.
        if (ShowStudio && _sessionLiveScriptId == savedId) await ReloadSessionLiveScriptAsync(savedId);

        if (_liveScriptThen is { } then)
        {
            // Cleared before awaiting so the follow-up is consumed exactly once even if
            // UseLiveScriptForAsync throws.
            _liveScriptThen = null;
            await UseLiveScriptForAsync(then, savedId, editor.Name.Trim()).ConfigureAwait(true);
        }
    }

    /// <summary>The editor has no avatars at all → ask for one, closing the gap before Go Live.</summary>
    private void OpenNewAvatarFormForLiveScript(string? mode, Action<string?> onCreated)
    {
        OpenNewAvatarForm();
        // The recommended mode is always VideoLibraryMode, whatever mode was passed.
        CreateAvatarRecommendedMode = VideoLibraryMode;
        _onAvatarCreated = onCreated;
    }

    /// <summary>The editor has no product yet — hand it to the product library page.</summary>
    private Task OpenProductLibraryForLiveScriptAsync(LiveScriptEditorVm editor)
    {
        // Remembered so the product library page can hand the chosen product back to this editor.
        _productLibraryScriptEditor = editor;
        return OpenProductLibraryAsync(true);
    }

    /// <summary>Local wall-clock timer pill in the header — visible only while this device streams.</summary>
    public bool ShowLiveTimer => IsStreaming;

    /// <summary>Canvas ratio is locked once the device streams.</summary>
    public bool CanChangeCanvasOrientation => !IsStreaming;

    private DispatcherTimer? _liveClock;
    private DateTime _liveStartedUtc;

    /// <summary>
    /// Raised on each streaming change; both derived properties depend on IsStreaming.
    /// </summary>
    private void OnLiveTimerStreamingChanged(bool streaming)
    {
        OnPropertyChanged(nameof(ShowLiveTimer));
        OnPropertyChanged(nameof(CanChangeCanvasOrientation));
        if (streaming)
        {
            // Start time is taken in UTC so local clock changes do not shift the elapsed value.
            _liveStartedUtc = DateTime.UtcNow;
            LiveElapsedText = "00:00:00";
            // The timer is created once and reused across lives; it ticks every second at
            // Background priority on the current dispatcher.
            _liveClock ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
                (_, _) => TickLiveClock(), Dispatcher.CurrentDispatcher);
            _liveClock.Start();
        }
        else
        {
            // Stopping leaves the last elapsed text in place.
            _liveClock?.Stop();
        }
    }

    /// <summary>Elapsed live time as hh:mm:ss.</summary>
    private void TickLiveClock()
    {
        var t = DateTime.UtcNow - _liveStartedUtc;
        // TotalHours is cast to int so the hours keep counting past a day: 25 h 3 min 7 s shows
        // "25:03:07".
        LiveElapsedText = $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>
    /// Mobile-style send: speak what the operator just typed. The field is cleared before the
    /// line is spoken.
    /// </summary>
    [RelayCommand]
    private async Task SpeakComposerAsync()
    {
        // A null composer counts as empty, and whitespace-only input is ignored.
        var text = (CommentComposerText ?? "").Trim();
        if (text.Length == 0) return;
        // When not connected, a status message is shown and the typed text stays in the composer.
        if (!_broadcast.IsConnected)
        {
            HostActivity = "Media Runtime chưa kết nối — chưa phát được giọng.";
            return;
        }

        // The text is copied to VoiceSayText and the composer is cleared before SayNowAsync runs.
        VoiceSayText = text;
        CommentComposerText = "";
        await SayNowAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// When local TTS is enabled but its service isn't ready, offer the server voice for this
    /// live instead. Declining cancels the Go-live.
    /// </summary>
    private async Task<bool> EnsureLocalTtsReadyOrConfirmAsync()
    {
        // Reset on every Go Live so a server fallback from an earlier live does not carry over.
        LocalTts.CloudForThisLive = false;
        // The check only applies when local TTS is enabled and the host mode is voice; every other
        // case proceeds.
        if (!LocalTts.Enabled || !HostModeIsVoice) return true;

        // BusyMessage is shown only for the duration of the health check.
        BusyMessage = "Đang kiểm tra TTS máy này…";
        var health = await LocalTts.CheckHealthAsync();
        BusyMessage = "";
        if (health.Ready) return true;

        var ok = await RequestConfirmAsync(
            "TTS máy này chưa sẵn sàng",
            "Service TTS trên máy này chưa trả lời sẵn sàng (" + (health.Error ?? "đang nạp model") + ").\n\nBật service (start_server.ps1) và chờ \"[tts] sẵn sàng\" rồi bấm Go live lại, hoặc tạo giọng trên máy chủ WelroVex cho buổi này (trừ credit như thường).",
            "Dùng TTS máy chủ cho buổi này",
            "Để sau");
        // Only the primary button accepts the server voice; any other result cancels Go Live.
        if (ok != StudioConfirmResult.Primary) return false;

        // After switching to the server voice, the voice options are cleared and fetched again.
        LocalTts.CloudForThisLive = true;
        HostVoiceOptions.Clear();
        await EnsureHostVoiceOptionsAsync();
        return true;
    }

    /// <summary>Server fallback is per-Go-live only — the setting goes back to "Máy này" afterwards.</summary>
    private void ResetLocalTtsAfterLive()
    {
        // Does nothing unless the server fallback was used; the option refetch is not awaited.
        if (!LocalTts.CloudForThisLive) return;
        LocalTts.CloudForThisLive = false;
        HostVoiceOptions.Clear();
        _ = EnsureHostVoiceOptionsAsync();
    }

    public ObservableCollection<MediaCardVm> AvatarLibraryVisible { get; } = [];
    public ObservableCollection<MediaCardVm> DecorLibraryVisible { get; } = [];

    /// <summary>
    /// Unsubscribing first means calling this again does not attach the handlers twice.
    /// </summary>
    private void HookMediaLibraryVisibility()
    {
        AvatarLibrary.CollectionChanged -= OnAvatarLibraryCollectionChanged;
        DecorLibrary.CollectionChanged -= OnDecorLibraryCollectionChanged;
        AvatarLibrary.CollectionChanged += OnAvatarLibraryCollectionChanged;
        DecorLibrary.CollectionChanged += OnDecorLibraryCollectionChanged;
        RefreshAvatarLibraryVisible();
        RefreshDecorLibraryVisible();
    }

    private void OnAvatarLibraryCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => RefreshAvatarLibraryVisible();

    private void OnDecorLibraryCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => RefreshDecorLibraryVisible();

    private void RefreshAvatarLibraryVisible()
    {
        // Off the UI thread, the refresh is queued on the dispatcher and this call returns without
        // touching the collections.
        if (!EnsureUiThread(RefreshAvatarLibraryVisible)) return;
        // Library-only items stay off the rack.
        var browsable = new ObservableCollection<MediaCardVm>(
            AvatarLibrary.Where(c => !c.Item.IsLibraryOnly));
        SyncVisible(browsable, AvatarLibraryVisible, AvatarLibraryExpanded);
        // Every browsable card is numbered 1..n, including cards beyond the eight shown while
        // collapsed.
        for (var i = 0; i < browsable.Count; i++)
            browsable[i].OrderNumber = i + 1;
        // The expand toggle appears only with more than eight browsable cards, the same threshold
        // SyncVisible and the toggle commands use.
        AvatarLibraryShowExpand = browsable.Count > 8;
        UpdateMediaExpandLabels();
    }

    private void RefreshDecorLibraryVisible()
    {
        if (!EnsureUiThread(RefreshDecorLibraryVisible)) return;
        var browsable = new ObservableCollection<MediaCardVm>(
            DecorLibrary.Where(c => !c.Item.IsLibraryOnly));
        // An empty decor rack shows a single add-slot card instead of nothing; the avatar rack has
        // no such case.
        if (browsable.Count == 0)
        {
            DecorLibraryVisible.Clear();
            DecorLibraryVisible.Add(MediaCardVm.CreateAddSlot(MediaRole.Decor));
            DecorLibraryShowExpand = false;
            UpdateMediaExpandLabels();
            return;
        }

        SyncVisible(browsable, DecorLibraryVisible, DecorLibraryExpanded);
        DecorLibraryShowExpand = browsable.Count > 8;
        UpdateMediaExpandLabels();
    }

    /// <summary>
    /// Returns true when there is no application dispatcher or the caller is already on it;
    /// otherwise it queues retry and returns false.
    /// </summary>
    private static bool EnsureUiThread(Action retry)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is null || d.CheckAccess()) return true;
        d.BeginInvoke(retry);
        return false;
    }

    /// <summary>
    /// Updates visible in place, replacing only positions that hold a different card, appending
    /// missing ones and trimming from the end. Example: 10 source cards, collapsed, gives a limit
    /// of 8; with 5 visible, positions 0–4 are replaced where they differ and 5–7 are added; with
    /// 12 visible, four are removed.
    /// </summary>
    private static void SyncVisible(
        ObservableCollection<MediaCardVm> source,
        ObservableCollection<MediaCardVm> visible,
        bool expanded)
    {
        var limit = expanded || source.Count <= 8 ? source.Count : 8;
        for (var i = 0; i < limit; i++)
        {
            var card = source[i];
            if (i < visible.Count)
            {
                if (!ReferenceEquals(visible[i], card))
                    visible[i] = card;
            }
            else
            {
                visible.Add(card);
            }
        }
        while (visible.Count > limit)
            visible.RemoveAt(visible.Count - 1);
    }

    private void UpdateMediaExpandLabels()
    {
        // Each label shows the action the toggle will take next.
        AvatarExpandToggleLabel = AvatarLibraryExpanded ? CollapseMediaLabel : ExpandMediaLabel;
        DecorExpandToggleLabel = DecorLibraryExpanded ? CollapseMediaLabel : ExpandMediaLabel;
    }

    [RelayCommand]
    private void ToggleAvatarLibraryExpanded()
    {
        // Ignored with eight or fewer browsable cards, since there is nothing hidden to expand.
        if (AvatarLibrary.Count(c => !c.Item.IsLibraryOnly) <= 8) return;
        AvatarLibraryExpanded = !AvatarLibraryExpanded;
    }

    [RelayCommand]
    private void ToggleDecorLibraryExpanded()
    {
        if (DecorLibrary.Count(c => !c.Item.IsLibraryOnly) <= 8) return;
        DecorLibraryExpanded = !DecorLibraryExpanded;
    }

    private void RefreshThemeIcon()
    {
        // The icon and label show the theme the toggle switches to: in dark mode, a sun and the
        // light-theme label.
        ThemeIconKind = _themePresenter.Current == AppTheme.Dark
            ? PackIconMaterialKind.WhiteBalanceSunny
            : PackIconMaterialKind.WeatherNight;
        ThemeToggleLabel = _themePresenter.Current == AppTheme.Dark
            ? _localizer["Shell_Theme"] + " · " + _localizer["Shell_ThemeLight"]
            : _localizer["Shell_Theme"] + " · " + _localizer["Shell_ThemeDark"];
    }

    /// <summary>
    /// Import a .caldaza package (workspace owner only): pick the file, then read, validate,
    /// confirm and replay it into the current workspace.
    /// </summary>
    [RelayCommand]
    private async Task ImportValraLinAsync()
    {
        // DenyUnlessOwner returns true when the account is not the workspace owner.
        if (DenyUnlessOwner()) return;
        // _caldazaImportBusy blocks a second import starting while one is running.
        if (_caldazaImportBusy || !TryCaldazaAuth(out var token, out var ws)) return;

        var dialog = new OpenFileDialog
        {
            Title = "Nhập gói tài nguyên WelroVex",
            Filter = "Gói WelroVex (*.caldaza)|*.caldaza",
            CheckFileExists = true,
        };
        // Cancelling the picker ends the command without touching state.
        if (dialog.ShowDialog() != true) return;

        await ImportValraLinAsync(dialog.FileName, token, ws).ConfigureAwait(true);
    }

    /// <summary>Drag-and-drop entry point for a .valralin.</summary>
    public async Task ImportValraLinFromFileAsync(string packPath)
    {
        // Busy state, a missing file or an import already running end the drop silently.
        if (_caldazaImportBusy || IsBusy || !File.Exists(packPath)) return;

        if (!TryCaldazaAuth(out var token, out var ws))
        {
            // Unlike the button path, a failed login here also raises a dialog, because the drop
            // gives no other feedback.
            await RequestConfirmAsync("Chưa đăng nhập", "Đăng nhập rồi kéo thả lại gói .caldaza.", "Đóng", "");
            return;
        }

        await ImportValraLinAsync(packPath, token, ws).ConfigureAwait(true);
    }

    /// <summary>Optional diagnostic: WELROVEX_DIAG_IMPORT_CALDAZA=path imports that pack once.</summary>
    private void ImportDiagValraLinIfEnabled()
    {
        // The import needs the owner account, a non-blank path to an existing file and a first
        // call; it is started without await.
        var diag = Environment.GetEnvironmentVariable("WELROVEX_DIAG_IMPORT_CALDAZA");
        if (_diagCaldazaImportStarted || string.IsNullOrWhiteSpace(diag) || !File.Exists(diag) || !IsWorkspaceOwnerAccount)
            return;
        _diagCaldazaImportStarted = true;
        _ = ImportValraLinFromFileAsync(diag);
    }

    private bool TryCaldazaAuth(out string token, out Guid ws)
    {
        // On failure the token may be empty and ws stays Guid.Empty; success needs login, a token,
        // a parseable workspace id, a backend URL and a configured remote library.
        var session = _authStore.Load();
        token = session.AccessToken ?? "";
        ws = Guid.Empty;
        if (IsAuthenticated && token.Length > 0 && Guid.TryParse(session.WorkspaceId, out ws)
            && !string.IsNullOrWhiteSpace(BackendUrl) && _remoteLibrary.IsConfigured)
            return true;
        LibraryStatus = "Đăng nhập để nhập gói tài nguyên.";
        return false;
    }

    /// <summary>
    /// Read, validate, confirm and replay one .caldaza package into the current workspace — shared by
    /// the library import button and shared-session links (which carry the same package format).
    /// </summary>
    internal async Task<bool> ImportValraLinAsync(string packPath, string token, Guid ws, bool fromShare = false)
    {
        // If opening or reading the manifest throws, the zip is disposed here. Shared sessions get
        // a generic message, while file imports show the file name and the exception text.
        ValraLinManifest manifest;
        ZipArchive? zip = null;
        try
        {
            zip = ZipFile.OpenRead(packPath);
            manifest = ValraLin.ReadManifest(zip);
        }
        catch (Exception ex)
        {
            zip?.Dispose();
            await RequestConfirmAsync(
                fromShare ? "Không nhận được phiên" : "Không mở được gói",
                fromShare ? "Dữ liệu phiên tải về bị lỗi — bấm Nhận lại." : System.IO.Path.GetFileName(packPath) + ": " + ex.Message,
                "Đóng", "");
            return false;
        }

        // The zip stays open through the replay and is disposed on every path that follows,
        // including the catch blocks.
        using (zip)
        {
            var errors = ValraLin.Validate(manifest, zip);
            // At most six validation errors are listed in the dialog.
            if (errors.Count > 0)
            {
                await RequestConfirmAsync(
                    fromShare ? "Phiên được chia sẻ bị lỗi" : "Gói không hợp lệ",
                    string.Join("\n", errors.Take(6)),
                    "Đóng", "");
                return false;
            }

            var clipCount = manifest.Avatars.Sum(a => a.Clips.Count);
            // Bytes are converted to MB by 1,048,576; 12.34 MB formats with "0.#" as "12.3".
            var mb = ValraLin.TotalBytes(manifest) / 1_048_576.0;
            // The note is added only when the manifest level is not among SupportedLevels.
            var levelNote = ValraLin.SupportedLevels.Contains(manifest.Level) ? ""
                : "\n\nGói cấp \"" + manifest.Level + "\": bản Studio này nhập sản phẩm và avatar, phần còn lại sẽ có ở bản sau.";
            var summary =
                $"{manifest.Title}\n\n" +
                $"• {manifest.Products.Count} sản phẩm (đã có cùng link / SKU thì giữ nguyên, bỏ qua)\n" +
                (manifest.Avatars.Count > 0
                    ? $"• {manifest.Avatars.Count} avatar mới, {clipCount} video\n"
                    : "") +
                (manifest.Scripts.Count > 0
                    ? $"• {manifest.Scripts.Count} kịch bản live\n"
                    : "") +
                (manifest.Session != null
                    ? "• 1 phiên live dựng sẵn (vào phiên là Go Live)\n"
                    : "") +
                $"• Tải lên khoảng {mb.ToString("0.#")} MB{levelNote}";
            // Shared sessions skip the confirmation; file imports need the primary button.
            if (!fromShare)
            {
                if (await RequestConfirmAsync("Nhập gói tài nguyên", summary,
                        "Nhập gói", "Hủy")
                    != StudioConfirmResult.Primary)
                    return false;
            }

            // Each import gets its own temp folder under the system temp path, named with the
            // first 10 hex chars of a new GUID.
            var temp = Path.Combine(Path.GetTempPath(), "WelroVex", "pack-" + Guid.NewGuid().ToString("N")[..10]);
            // The busy flags are set only after confirmation, so declining leaves the state
            // untouched.
            _caldazaImportBusy = true;
            IsBusy = true;
            // Each step appends lines here; the list feeds both the success message and the
            // partial-progress messages.
            var done = new List<string>();
            try
            {
                // The order is required: avatars take the product ids, scripts take the product
                // and avatar ids, and the session takes all three.
                var productIds = await ImportCaldazaProductsAsync(zip, manifest, temp, token, ws, done);
                var avatarIds = await ImportCaldazaAvatarsAsync(zip, manifest, temp, productIds, done);
                var scriptIds = await ImportCaldazaScriptsAsync(manifest, productIds, avatarIds, done);
                await ImportCaldazaSessionAsync(zip, manifest, temp, productIds, avatarIds, scriptIds, done);
                await RefreshHomeFromApiAsync();
                await LoadLibraryProductsAsync();
                await RequestConfirmAsync(
                    fromShare ? "Đã nhận phiên" : "Đã nhập gói",
                    (fromShare ? "\"" + manifest.Title + "\" đã có trong tài khoản của bạn:\n\n" : "")
                    + string.Join("\n", done),
                    "Đóng", "");
                return true;
            }
            catch (SessionLimitReachedException limit)
            {
                await RefreshHomeFromApiAsync();
                await RequestConfirmAsync(
                    "Đã nhập (chưa có phiên live)",
                    string.Join("\n", done) + (fromShare
                        ? "\n\nGói cước hiện tại hết lượt tạo phiên live — nâng cấp rồi bấm Nhận lại, hoặc tạo phiên từ kịch bản vừa nhận."
                        : "\n\nGói hiện tại hết lượt tạo phiên live — nâng cấp rồi nhập lại gói, hoặc tạo phiên từ kịch bản vừa nhập."),
                    "Đóng", "");
                await OfferUpgradeForSessionLimitAsync(limit);
            }
            catch (Exception ex)
            {
                // On any other failure, the exception message is shown together with whatever had
                // already been imported.
                var progress = done.Count > 0
                    ? "\n\nĐã nhập:\n" + string.Join("\n", done)
                    : "";
                await RequestConfirmAsync(
                    fromShare ? "Nhận phiên bị dừng" : "Nhập gói bị dừng",
                    ex.Message + progress,
                    "Đóng", "");
            }
            finally
            {
                IsBusy = false;
                BusyMessage = "";
                _caldazaImportBusy = false;
                // Errors from deleting the temp folder are swallowed, so cleanup never masks the
                // import result.
                try { Directory.Delete(temp, true); } catch { /* temp files may still be locked */ }
            }
        }

        // Reached only after one of the two catch blocks has handled a failure.
        return false;
    }
}
