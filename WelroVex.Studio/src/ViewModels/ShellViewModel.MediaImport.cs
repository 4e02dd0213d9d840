/*
 * Handles the shell's live and media-library actions: a billing check that gates going live, theme
 * and culture switches, manual and automatic broadcast reconnection, preview zoom, the settings
 * dialog, and importing, selecting, reordering, detaching and removing avatar and decor cards.
 * Imported files pass through the media library service and become MediaCardVm cards in
 * AvatarLibrary or DecorLibrary. Each change then spreads outward by persisting the catalog,
 * rebuilding scene layers, resyncing the playlist or legacy decor paths, and updating the host
 * live or scheduling a scene refresh when the broadcast is connected. Auto-recovery shares a
 * generation counter and a cooldown timestamp, so only the most recently scheduled attempt acts.
 * Cloud uploads, remote deletes and host pushes are started without being awaited.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Chỉ live khi trial còn / đã trả phí, hoặc gói Free còn giờ live trong ngày
    /// (MaxLiveHoursPerDay). Hết trial thì mời nâng cấp và không live.
    /// </summary>
    private async Task<bool> EnsureLiveHoursAllowedAsync()
    {
        // The whole check sits in a catch-all, so a failure in the auth load, the billing call or
        // the dialogs lets live go ahead instead of blocking it.
        try
        {
            var auth = _authStore.Load();
            // With no access token, an unparsable workspace id or no backend URL there is nothing
            // to check against, so live is allowed.
            if (string.IsNullOrWhiteSpace(auth.AccessToken) ||
                !Guid.TryParse(auth.WorkspaceId, out var ws) ||
                string.IsNullOrWhiteSpace(BackendUrl))
                return true;

            // ConfigureAwait(true) keeps the continuation on the UI context, which ApplyTrialState
            // and the dialogs below need because they touch bound properties.
            var b = await _apiClient
                .GetWorkspaceBillingAsync(BackendUrl, auth.AccessToken, ws)
                .ConfigureAwait(true);
            // Trial state is refreshed from this response before IsTrialEnded is read just below.
            ApplyTrialState(b.PlanCode, b.PlanStatus, b.CurrentPeriodEnd);

            // Hết trial: mời nâng cấp, không live.
            if (IsTrialEnded)
            {
                await OfferUpgradeForTrialEndedAsync().ConfigureAwait(true);
                return false;
            }

            // A null or non-positive MaxLiveHoursPerDay is treated as no daily cap.
            if (b.MaxLiveHoursPerDay is not { } capH || capH <= 0)
                return true;                          // Premium/không cap → live tùy ý
            // The cap is in hours and the usage is in seconds. With a 2-hour cap the limit is 7200
            // s, so 7199 s used still passes and 7200 s falls through to the prompt. The long cast
            // keeps the multiplication in 64-bit.
            if (b.LiveSecondsUsedToday < (long)capH * 3600L)
                return true;                          // Free vẫn còn giờ trong ngày

            // Whichever button is chosen the method returns false; the primary button only opens
            // the upgrade flow as well.
            var r = await RequestConfirmAsync(
                "Đã hết giờ live hôm nay",
                $"Gói Free live tối đa {capH} giờ/ngày. Nâng cấp Premium để live không giới hạn — hoặc đợi sang ngày mới (giờ Việt Nam).",
                "Nâng cấp Premium",
                "Để sau").ConfigureAwait(true);
            if (r == StudioConfirmResult.Primary)
                UpgradePlan();
            return false;
        }
        catch
        {
            return true; // API lỗi: không chặn live
        }
    }

    /// <summary>
    /// Toggle Dark/Light theme.
    /// </summary>
    [RelayCommand]
    private void ToggleTheme()
    {
        IsAccountMenuOpen = false;
        // Only two themes are toggled, so any current theme other than Dark switches to Dark.
        var next = _themePresenter.Current == AppTheme.Dark
            ? AppTheme.Light
            : AppTheme.Dark;
        _settings.SetTheme(next);
        RefreshThemeIcon();
    }

    /// <summary>
    /// A null culture is treated as empty, which makes IsCultureVi false and IsCultureEn true; any
    /// code beginning with "vi", such as "vi-VN", counts.
    /// </summary>
    public bool IsCultureVi => (SelectedCulture ?? "").StartsWith("vi", StringComparison.OrdinalIgnoreCase);
    public bool IsCultureEn => !IsCultureVi;

    /// <summary>
    /// Blank arguments are ignored. SelectedCulture is read back from the settings rather than
    /// copied from the argument, so it shows the value the store actually kept.
    /// </summary>
    [RelayCommand]
    private void SelectCulture(string? culture)
    {
        if (string.IsNullOrWhiteSpace(culture)) return;
        _settings.SetCulture(culture);
        SelectedCulture = _settings.Current.Culture;
    }

    // --- Diagnostics & manual retry ---

    /// <summary>
    /// User clicks broadcast icon. Nothing to do when connected;
    /// otherwise connect and open the dialog on error.
    /// </summary>
    [RelayCommand]
    private async Task ConnectBroadcastAsync()
    {
        // The command is ignored while busy and does nothing when already connected, so repeated
        // clicks do not start a second connect.
        if (IsBusy) return;

        if (_broadcast.IsConnected)
            return;

        await EnsureRuntimeAndConnectAsync(true, openDialogOnError: true);
    }

    /// <summary>
    /// Retry button: reconnect broadcast like manual retry.
    /// </summary>
    [RelayCommand]
    private async Task RetryBroadcastAsync()
        => await EnsureRuntimeAndConnectAsync(true, openDialogOnError: true);

    /// <summary>
    /// Chờ host ổn định rồi tự reconnect, không reset studio.
    /// </summary>
    private void ScheduleBroadcastAutoRecover()
    {
        // Each schedule bumps the generation, so any earlier pending attempt sees a mismatch after
        // its delay and exits. The attempt runs fire-and-forget.
        if (!AutoReconnectBroadcast) return;
        var token = Interlocked.Increment(ref _broadcastAutoRecoverGeneration);
        _ = RunBroadcastAutoRecoverAsync(token);
    }

    /// <summary>
    /// Waits out the delay, exits if superseded, if the studio is hidden or if already connected,
    /// then connects, rebinds scene media and layer animations, starts the preview loop and waits
    /// for a first frame. If the host is still disconnected afterwards, it schedules itself again
    /// with a shorter cooldown.
    /// </summary>
    private async Task RunBroadcastAutoRecoverAsync(int generation)
    {
        try
        {
            // The wait is at least 400 ms, or the remaining cooldown when that is longer; with
            // 1500 ms of cooldown left, the delay is 1500 ms.
            var delay = 400;
            if (DateTime.UtcNow < _broadcastAutoRecoverCooldownUtc)
                delay = Math.Max(delay,
                    (int)(_broadcastAutoRecoverCooldownUtc - DateTime.UtcNow).TotalMilliseconds);
            if (delay > 0)
                await Task.Delay(delay).ConfigureAwait(true);
            if (generation != _broadcastAutoRecoverGeneration) return;
            if (!ShowStudio || _broadcast.IsConnected) return;

            // The cooldown is set before connecting, so a reschedule triggered by a failure waits
            // about 2 s.
            _broadcastAutoRecoverCooldownUtc = DateTime.UtcNow.AddSeconds(2);
            IsPreviewLoading = true;
            PreviewPlaceholder = _localizer["Shell_PreviewRestoring"];
            LastError = "";

            // Unlike the manual commands, no openDialogOnError argument is passed here.
            await EnsureRuntimeAndConnectAsync(false).ConfigureAwait(true);
            // The generation is checked again because the connect can take long enough for a newer
            // schedule to replace this attempt.
            if (generation != _broadcastAutoRecoverGeneration) return;
            if (!_broadcast.IsConnected || !ShowStudio) return;

            // Host mới cần bind lại source + transform theo scene hiện tại.
            if (AvatarLibrary.Count > 0 || DecorLibrary.Count > 0 || HasAvatarLoaded)
            {
                try { await TryLoadSceneMediaAsync().ConfigureAwait(true); } catch { /* ignore */ }
            }

            try { await PushAllLayerAnimsToHostAsync().ConfigureAwait(true); }
            catch { /* ignore */ }

            if (!IsPreviewLive)
                StartPreviewLoop();

            // If no frame arrives within 8000 ms, control falls through to the retry check below.
            await WaitForFirstPreviewFrameAsync(8000).ConfigureAwait(true);
            if (IsPreviewLive)
            {
                LastError = "";
                PreviewPlaceholder = _localizer["Shell_PreviewPlaceholder"];
                return;
            }
            // A reschedule happens only when the host is still disconnected. Connected but
            // frameless leaves the restoring placeholder in place.
            if (!_broadcast.IsConnected && ShowStudio)
            {
                _broadcastAutoRecoverCooldownUtc = DateTime.UtcNow.AddSeconds(1.5);
                ScheduleBroadcastAutoRecover();
            }
        }
        catch
        {
            // After an exception, a retry is scheduled only if this attempt is still the latest,
            // so a stale attempt cannot start a second chain.
            if (ShowStudio && !_broadcast.IsConnected && generation == _broadcastAutoRecoverGeneration)
            {
                _broadcastAutoRecoverCooldownUtc = DateTime.UtcNow.AddSeconds(2);
                ScheduleBroadcastAutoRecover();
            }
        }
    }

    /// <summary>Bước 25%.</summary>
    [RelayCommand]
    private void PreviewZoomOut() => SetPreviewZoom(PreviewZoomPercent - 25);

    [RelayCommand]
    private void PreviewZoomIn() => SetPreviewZoom(PreviewZoomPercent + 25);

    /// <summary>
    /// Fit simply resets to 100% and is not computed from the window size.
    /// </summary>
    [RelayCommand]
    private void PreviewFitToWindow() => SetPreviewZoom(100);

    // Floor fixed 50% (not derived from working canvas size) so the zoom
    // control stays the same range no matter the resolution.
    private void SetPreviewZoom(int percent)
    {
        // The input is clamped to 50–200 and then snapped to the nearest multiple of 25. For
        // example, 140 gives 5.6, which rounds to 6, giving 150%; 137 gives 5.48, which rounds to
        // 125%.
        var pct = Math.Clamp(percent, 50, 200);
        pct = (int)(Math.Round(pct / 25.0) * 25);
        if (pct < 50) pct = 50;
        if (pct > 200) pct = 200;
        PreviewZoomPercent = pct;
        // The scale is a fraction of 1, so 125% becomes 1.25 and the label reads "125%".
        PreviewZoomScale = pct / 100.0;
        PreviewZoomLabel = $"{pct}%";
    }

    [RelayCommand]
    private void OpenSettings()
    {
        IsAccountMenuOpen = false;
        // Any failure while preparing or showing the dialog is put in LastError and shown in a
        // message box; a failure of that box is ignored.
        try
        {
            PrepareSettingsDialog();

            var owner = System.Windows.Application.Current?.MainWindow;
            var dlg = new SettingsWindow(this);
            // Owner is set only when a main window exists, so the dialog can still open without
            // one.
            if (owner != null) dlg.Owner = owner;
            IsSettingsWindowOpen = true;
            // The finally block resets IsSettingsWindowOpen even if the modal dialog throws.
            try
            {
                dlg.ShowDialog();
            }
            finally
            {
                IsSettingsWindowOpen = false;
            }
        }
        catch (Exception ex)
        {
            LastError = "Settings: " + ex.Message;
            try
            {
                System.Windows.MessageBox.Show(
                    "Không mở được Cài đặt:\n\n" + ex,
                    "WelroVex Studio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch { /* ignore */ }
        }
    }

    // --- Sources tab: avatar ---
    [RelayCommand]
    private void BrowseAvatar() => ImportAvatar();

    /// <summary>
    /// These alias commands route different UI entry points through ImportAvatar, so all of them
    /// share its permission check and picker choice.
    /// </summary>
    [RelayCommand]
    private void AddPlaylistClips() => ImportAvatar();

    [RelayCommand]
    private void ImportVideo() => ImportAvatar();

    [RelayCommand]
    private void ImportAvatar()
    {
        if (DenyWithout(PermSessionsLayout)) return;   // sửa video/avatar = quyền sessions

        // Live Script = timeline riêng → attach template vào session hiện tại.
        if (UsesLiveScripts && _remoteLibrary.IsConfigured)
        {
            // The picker is opened fire-and-forget, so the command returns at once.
            _ = OpenLiveScriptPickerAsync(LiveScriptPickerPurpose.AttachToSession);
            return;
        }

        _ = OpenAvatarPickerAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRemoveSelectedVideo))]
    private void RemoveSelectedVideo()
    {
        if (SelectedAvatar == null) return;
        RemoveLibraryCard(SelectedAvatar);
        SyncAvatarPathFromPlaylist();
        NotifyDeleteCommandsCanExecute();
    }

    /// <summary>
    /// True when the selected avatar is flagged selected or any avatar card is. The button
    /// therefore follows IsSelected flags, which is why NotifyDeleteCommandsCanExecute has to run
    /// after flag changes.
    /// </summary>
    private bool CanRemoveSelectedVideo()
        => (SelectedAvatar is { IsSelected: true })
           || AvatarLibrary.Any(c => c.IsSelected);

    [RelayCommand] private void RemovePlaylistClip() => RemoveSelectedVideo();

    [RelayCommand(CanExecute = nameof(CanRemoveSelectedDecor))]
    private void RemoveSelectedDecor()
    {
        if (SelectedDecor == null) return;
        RemoveLibraryCard(SelectedDecor);
        // After removal the first remaining decor card becomes selected, or null when the library
        // is empty.
        SelectedDecor = DecorLibrary.FirstOrDefault();
        SyncLegacyDecorPaths();
        NotifyDeleteCommandsCanExecute();
    }

    private bool CanRemoveSelectedDecor()
        => (SelectedDecor is { IsSelected: true })
           || DecorLibrary.Any(c => c.IsSelected);

    /// <summary>
    /// Called after selection or removal changes, because the CanExecute methods read IsSelected
    /// flags that these commands do not watch by themselves.
    /// </summary>
    private void NotifyDeleteCommandsCanExecute()
    {
        RemoveSelectedVideoCommand.NotifyCanExecuteChanged();
        RemoveSelectedDecorCommand.NotifyCanExecuteChanged();
        RemoveTextOverlayCommand.NotifyCanExecuteChanged();
        RemoveFrameOverlayCommand.NotifyCanExecuteChanged();
        RemoveSelectedLayerCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each path is imported as an in-session avatar with a thumbnail, and the playlist is resynced
    /// once more at the end.
    /// </summary>
    private void AddPlaylistPaths(IEnumerable<string> paths)
    {
        foreach (var p in paths)
            ImportIntoLibrary(MediaRole.Avatar, p, asBackground: false,
                generateThumb: true, selectIntoSession: true);
        SyncAvatarPathFromPlaylist();
    }

    /// <summary>
    /// The item counts as the shared idle clip when its cloud asset id matches the catalog id, or
    /// when its local path contains "shared-idle" or that id.
    /// </summary>
    private static bool IsSharedIdleAvatarClip(MediaLibraryItem? item)
    {
        if (item == null) return false;
        if (!string.IsNullOrWhiteSpace(item.CloudAssetId) &&
            string.Equals(item.CloudAssetId, SharedIdleCatalogAssetId, StringComparison.OrdinalIgnoreCase))
            return true;
        var path = item.LocalPath ?? "";
        return path.Contains("shared-idle", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(SharedIdleCatalogAssetId, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Rebuilds PlaylistItems in AvatarLibrary order from real, in-session cards whose files exist.
    /// Shared idle clips are dropped when any user clip remains, so [idle, a, b] gives [a, b] while
    /// [idle] alone gives [idle]. AvatarPath becomes the first entry, or empty.
    /// </summary>
    private void SyncAvatarPathFromPlaylist()
    {
        PlaylistItems.Clear();
        var visible = AvatarLibrary
            .Where(c => !c.IsAddSlot && !c.Item.IsLibraryOnly &&
                        !string.IsNullOrWhiteSpace(c.LocalPath) &&
                        System.IO.File.Exists(c.LocalPath))
            .ToList();
        var userClips = visible.Where(c => !IsSharedIdleAvatarClip(c.Item)).ToList();
        foreach (var c in userClips.Count > 0 ? userClips : visible)
            PlaylistItems.Add(c.LocalPath!);

        AvatarPath = PlaylistItems.Count > 0 ? PlaylistItems[0] : "";
    }

    // --- Sources tab: BG ---

    [RelayCommand]
    private void BrowseBackground() => ImportDecor();

    [RelayCommand]
    private void ImportBackground() => ImportDecor();

    [RelayCommand]
    private void BrowseOverlayImage() => ImportDecor();

    [RelayCommand]
    private void ImportOverlay() => ImportDecor();

    [RelayCommand]
    private void ImportDecor()
        => OpenLibraryPicker(MediaRole.Decor);

    [RelayCommand]
    private void ToggleSourcesAddPopup() => IsSourcesAddPopupOpen = !IsSourcesAddPopupOpen;

    [RelayCommand]
    private void AddSourceMedia()
    {
        // The popup is closed before the picker opens.
        IsSourcesAddPopupOpen = false;
        ImportDecor();
    }

    [RelayCommand]
    private void AddSourceText()
    {
        IsSourcesAddPopupOpen = false;
        AddTextOverlay();
    }

    [RelayCommand]
    private void AddSourceFrame()
    {
        IsSourcesAddPopupOpen = false;
        AddFrameOverlay();
    }

    [RelayCommand]
    private void SetSelectedAsBackground()
    {
        // Exactly one decor card ends up flagged as background, and that card's normalized rect is
        // reset to the full canvas (0, 0, 1, 1). The other cards lose the flag but keep their
        // rects.
        if (SelectedDecor == null) return;
        foreach (var c in DecorLibrary)
        {
            c.IsBackground = ReferenceEquals(c, SelectedDecor);
            if (c.IsBackground)
            {
                c.Item.NormX = 0;
                c.Item.NormY = 0;
                c.Item.NormW = 1;
                c.Item.NormH = 1;
            }
        }
        // Persist first, then the legacy paths, the rebuilt layers and finally the live refresh.
        PersistLibraryCatalog();
        SyncLegacyDecorPaths();
        RebuildSceneLayers();
        ScheduleLiveSceneRefresh();
    }

    [RelayCommand]
    private void MoveAvatarUp()
    {
        if (SelectedAvatar == null) return;
        var i = AvatarLibrary.IndexOf(SelectedAvatar);
        // The first card, or a card not found in the library, cannot move up. Because the playlist
        // follows AvatarLibrary order, moving a card reorders playback.
        if (i <= 0) return;
        AvatarLibrary.Move(i, i - 1);
        SyncAvatarPathFromPlaylist();
        PersistLibraryCatalog();
        if (HasAvatarLoaded)
        {
            // While an avatar is loaded, the playlist session is built on first use and then
            // updated with the new order.
            _playlistSession ??= BuildModeASession();
            SyncPlaylistSessionAvatar(_playlistSession);
        }
    }

    [RelayCommand]
    private void MoveAvatarDown()
    {
        if (SelectedAvatar == null) return;
        var i = AvatarLibrary.IndexOf(SelectedAvatar);
        // The last card, or a card not found in the library, cannot move down.
        if (i < 0 || i >= AvatarLibrary.Count - 1) return;
        AvatarLibrary.Move(i, i + 1);
        SyncAvatarPathFromPlaylist();
        PersistLibraryCatalog();
        if (HasAvatarLoaded)
        {
            _playlistSession ??= BuildModeASession();
            SyncPlaylistSessionAvatar(_playlistSession);
        }
    }

    public void SelectMediaCard(MediaCardVm? card)
    {
        if (card == null) return;
        // An add-slot card opens the avatar picker, or the library picker for its role, instead of
        // being selected.
        if (card.IsAddSlot)
        {
            if (card.Role == MediaRole.Avatar)
                _ = OpenAvatarPickerAsync();
            else
                OpenLibraryPicker(card.Role);
            return;
        }

        if (card.Role == MediaRole.Avatar)
        {
            // Selection is exclusive across both libraries: each branch clears IsSelected on
            // avatar and decor cards alike before flagging this one.
            foreach (var c in AvatarLibrary) c.IsSelected = false;
            foreach (var c in DecorLibrary) c.IsSelected = false;
            card.IsSelected = true;
            SelectedAvatar = card;
            SelectedPlaylistItem = card.LocalPath;

            AvatarPath = card.LocalPath;
            SyncSceneSelectionFromMedia(card);

            // When connected with an avatar loaded, the clip is swapped in place. When connected
            // without one, a scene refresh is scheduled after 150 ms instead.
            if (_broadcast.IsConnected && HasAvatarLoaded)
                _ = SwapAvatarClipLiveAsync(card.LocalPath);
            else if (_broadcast.IsConnected)
                ScheduleLiveSceneRefresh(150);
        }
        else
        {
            foreach (var c in DecorLibrary) c.IsSelected = false;
            foreach (var c in AvatarLibrary) c.IsSelected = false;
            card.IsSelected = true;
            SelectedDecor = card;
            // The overlay editor fields take the card's stored normalized rect.
            OverlayNormX = card.Item.NormX;
            OverlayNormY = card.Item.NormY;
            OverlayNormW = card.Item.NormW;
            OverlayNormH = card.Item.NormH;
            SyncLegacyDecorPaths();
            SyncSceneSelectionFromMedia(card);
            // A non-background decor on a connected host with no avatar loaded re-applies the
            // scene; that call is throttled inside EnsureSceneForDecorAsync.
            if (!card.IsBackground && _broadcast.IsConnected && !HasAvatarLoaded)
                _ = EnsureSceneForDecorAsync(force: false);
        }
        NotifyDeleteCommandsCanExecute();
    }

    private void SyncSceneSelectionFromMedia(MediaCardVm card)
    {
        // An avatar card maps to the first avatar layer, and a decor card to the layer whose Media
        // is that same card instance. A missing or locked layer leaves the scene selection
        // unchanged.
        var layer = card.Role == MediaRole.Avatar
            ? SceneLayers.FirstOrDefault(l => l.IsAvatar)
            : SceneLayers.FirstOrDefault(l => l.Media != null && ReferenceEquals(l.Media, card));
        if (layer == null || layer.Locked) return;
        SelectSceneLayer(layer);
    }

    private void RefreshDecorLayerEditor() => RebuildSceneLayers();

    /// <summary>Ảnh overlay / decor: fit theo tỷ lệ gốc (bỏ qua nền).</summary>
    private void ApplyNaturalDecorAspect(MediaCardVm card)
    {
        if (card.IsBackground) return;
        // Max edge 0.32 of the canvas.
        MediaAspectProbe.FitDecorNorms(card.Item, 0.32, CurrentCanvasAspect);
    }

    private string? ResolveDecorSourceId(MediaCardVm card)
    {
        // Library-only items have no host source, so null is returned for them.
        if (card.Item.IsLibraryOnly)
            return null;

        var prefix = (card.Item.Id ?? "").Trim();
        // A blank Id gets a fresh 32-character "N" GUID, which is then cut to 24 characters; any
        // Id longer than 24 characters keeps its first 24.
        if (prefix.Length == 0)
            prefix = Guid.NewGuid().ToString("N");
        var shortId = prefix.Length <= 24 ? prefix : prefix[..24];
        // Background and ordinary decor use different prefixes, so the same item id maps to
        // different host sources depending on IsBackground.
        if (!card.IsBackground)
            return "decor_" + shortId;
        return "decor_bg_" + shortId;
    }

    private async Task PushSelectedDecorTransformAsync()
    {
        // The selected scene layer is used first, then the layer bound to SelectedDecor; nothing
        // is pushed when neither exists.
        var layer = SelectedSceneLayer
            ?? SceneLayers.FirstOrDefault(l => l.Media != null && ReferenceEquals(l.Media, SelectedDecor));
        if (layer == null) return;
        await PushLayerTransformAsync(layer, true).ConfigureAwait(true);
    }

    /// <summary>When EnsureSceneForDecorAsync last re-applied the scene (throttles repeated applies).</summary>
    private DateTime _lastEnsureApplyUtc;

    private async Task EnsureSceneForDecorAsync(bool force = false)
    {
        // Skipped when disconnected or busy, and for unforced calls while an avatar is loaded.
        if (!_broadcast.IsConnected || IsBusy)
            return;
        if (!force && HasAvatarLoaded)
            return;
        if (!force)
        {
            // Unforced calls within 1.5 s of the last apply are dropped.
            if ((DateTime.UtcNow - _lastEnsureApplyUtc).TotalSeconds < 1.5)
                return;
        }
        // The timestamp is set before applying, so an apply that throws still throttles the next
        // unforced call.
        _lastEnsureApplyUtc = DateTime.UtcNow;
        try { await ApplyModeAAsync(); } catch { /* ignore */ }
    }

    /// <summary>
    /// Đổi 1 clip avatar đang phát mà không reload playlist.
    /// Được gọi khi người dùng click thumbnail card trong khi live.
    /// </summary>
    private async Task SwapAvatarClipLiveAsync(string path)
    {
        if (!_broadcast.IsConnected) return;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        // No swap starts while the playlist is already swapping.
        if (_playlist.IsSwapInProgress) return;
        try
        {
            var session = BuildModeASession();
            // The tail advances only for a session of at most one clip; one clip gives true, three
            // give false.
            var advanceTail = session.GetClips().Count <= 1;
            await _modeA.AdvanceAvatarClipAsync(session, _broadcast, path, advanceTail);
            // Playing markers and the preview update only after the host accepted the new clip.
            SetPlayingAvatar(path);
            if (!IsPreviewLive)
                StartPreviewLoop();
        }
        catch (Exception ex)
        {
            // On failure the message is shown and a scene refresh is scheduled after 100 ms.
            LastError = ex.Message;
            ScheduleLiveSceneRefresh(100);
        }
    }

    private MediaCardVm? ImportIntoLibrary(
        MediaRole role,
        string sourcePath,
        bool asBackground = false,
        bool generateThumb = true,
        bool selectIntoSession = true)
    {
        // Returns null for a blank or missing path, for an avatar while the catalog template
        // editor is active, and for any exception during import.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;

        if (_catalogTemplateEditorActive && role == MediaRole.Avatar)
        {
            LastError = "Template dùng avatar catalog (model). Hãy mở Avatar AI để chọn.";
            return null;
        }
        try
        {
            var item = _mediaLibrary.Import(role, sourcePath, asBackground);
            if (generateThumb)
            {
                // A thumbnail failure does not stop the import.
                try { MediaThumbnailGenerator.EnsureThumbnail(item); } catch { /* ignore */ }
            }
            var card = new MediaCardVm(item);

            if (role == MediaRole.Avatar)
            {
                // A manually imported avatar clears the catalog avatar binding.
                BoundCatalogAvatarId = null;
                // IsLibraryOnly is set before the card enters the collection, so anything reacting
                // to the add sees the final state.
                if (!selectIntoSession)
                    item.IsLibraryOnly = true;
                AvatarLibrary.Add(card);
                if (selectIntoSession)
                {
                    item.IsLibraryOnly = false;
                    SelectMediaCard(card);
                    SyncAvatarPathFromPlaylist();
                    PersistLibraryCatalog();
                    RebuildSceneLayers();
                    ApplyStudioBoundAvatarPersonal(card.Item.DisplayName, card.Thumbnail);
                    _ = FinishImportCloudSyncAsync(card);
                    // With an avatar live, the playlist is rebuilt; otherwise only a scene refresh
                    // is scheduled.
                    if (HasAvatarLoaded)
                        RefreshLiveAvatarPlaylistAfterEditAsync(true);
                    else
                        ScheduleLiveSceneRefresh();
                }
                else
                {
                    PersistLibraryCatalog();
                    _ = FinishImportCloudSyncAsync(card);
                }
                return card;
            }

            if (item.IsBackground)
            {
                // A new background clears the flag on every existing decor card, so at most one
                // stays flagged.
                foreach (var c in DecorLibrary) c.IsBackground = false;
            }
            // The natural aspect is applied first; in-session imports then pass through
            // ApplyNewLayerOriginalNorms.
            ApplyNaturalDecorAspect(card);

            if (!selectIntoSession)
                item.IsLibraryOnly = true;
            else
                ApplyNewLayerOriginalNorms(item);
            DecorLibrary.Add(card);
            SyncLegacyDecorPaths();
            PersistLibraryCatalog();

            if (selectIntoSession)
            {
                item.IsLibraryOnly = false;
                RebuildSceneLayers();
                SelectMediaCard(card);
                _ = FinishImportCloudSyncAsync(card);

                // On a connected host the decor is bound live; offline it is brought to the front
                // (backgrounds excepted) and the scene refresh is left to do the rest.
                if (_broadcast.IsConnected)
                {
                    _ = BindDecorIntoLiveHostAsync(card);
                }
                else
                {
                    // Put on top of the other layers.
                    if (!card.IsBackground)
                        BringLayerToFront(DecorKey(card), true);
                    ScheduleLiveSceneRefresh();
                }
            }
            else
            {
                _ = FinishImportCloudSyncAsync(card);
            }
            return card;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return null;
        }
    }

    private async Task FinishImportCloudSyncAsync(MediaCardVm card)
        => await TryUploadLibraryItemAsync(card.Item).ConfigureAwait(true);

    private void RemoveLibraryCard(MediaCardVm card)
    {
        if (card.IsAddSlot) return;
        // The item leaves the library service first; the catalog, scene layers and remote copy
        // follow, and the remote delete is not awaited.
        _mediaLibrary.Remove(card.Id);
        var removedItem = card.Item;

        if (card.Role == MediaRole.Avatar)
        {
            var path = card.LocalPath;
            // wasPlaying is captured before removal, from the card flag or a case-insensitive
            // match with the playlist's current path, so the live playlist refresh knows whether
            // playback was affected.
            var wasPlaying = card.IsPlaying
                || string.Equals(_playlist.CurrentPath, path, StringComparison.OrdinalIgnoreCase);
            AvatarLibrary.Remove(card);
            if (ReferenceEquals(SelectedAvatar, card))
                SelectedAvatar = AvatarLibrary.FirstOrDefault();
            SyncAvatarPathFromPlaylist();
            PersistLibraryCatalog();
            RebuildSceneLayers();
            _ = TryDeleteRemoteLibraryItemAsync(removedItem);
            RefreshLiveAvatarPlaylistAfterEditAsync(wasPlaying);
            return;
        }

        // The source id is resolved while the card still exists, and the host source is removed
        // only when connected and the id is non-empty.
        var sourceId = ResolveDecorSourceId(card);
        DecorLibrary.Remove(card);
        if (ReferenceEquals(SelectedDecor, card))
            SelectedDecor = DecorLibrary.FirstOrDefault();
        // Re-selecting the new SelectedDecor copies its rect into the overlay editor and updates
        // the flags.
        if (SelectedDecor != null)
            SelectMediaCard(SelectedDecor);
        SyncLegacyDecorPaths();
        RefreshDecorLayerEditor();
        PersistLibraryCatalog();
        _ = TryDeleteRemoteLibraryItemAsync(removedItem);
        if (_broadcast.IsConnected && !string.IsNullOrWhiteSpace(sourceId))
            _ = RemoveDecorSourceBestEffortAsync(sourceId);
        ScheduleLiveSceneRefresh();
    }

    /// <summary>
    /// Remove from current session only — file stays on disk and in the catalog
    /// library (IsLibraryOnly) so it can be re-added later.
    /// </summary>
    private void DetachCardFromSession(MediaCardVm card)
    {
        if (card.IsAddSlot) return;
        // hadDupe is true when another card in the same library has the same path, compared
        // case-insensitively. Only then is this card dropped from the collection and index;
        // otherwise it stays listed but marked library-only.
        var hadDupe = (card.Role == MediaRole.Avatar ? AvatarLibrary : DecorLibrary)
            .Any(c => !ReferenceEquals(c, card)
                      && !string.IsNullOrWhiteSpace(card.LocalPath)
                      && string.Equals(c.LocalPath, card.LocalPath, StringComparison.OrdinalIgnoreCase));

        if (card.Role == MediaRole.Avatar)
        {
            var wasPlaying = card.IsPlaying
                || string.Equals(_playlist.CurrentPath, card.LocalPath, StringComparison.OrdinalIgnoreCase);
            card.Item.IsLibraryOnly = true;
            card.IsSelected = false;
            if (hadDupe)
                DropFromIndex(card, AvatarLibrary);
            if (ReferenceEquals(SelectedAvatar, card))
                SelectedAvatar = AvatarLibrary.FirstOrDefault(c => !c.Item.IsLibraryOnly);
            SyncAvatarPathFromPlaylist();
            PersistLibraryCatalog();
            RebuildSceneLayers();
            RefreshAvatarLibraryVisible();
            RefreshLiveAvatarPlaylistAfterEditAsync(wasPlaying);
            return;
        }

        // Decor follows the same rule as avatars, but its selection is cleared rather than moved
        // to another card.
        card.Item.IsLibraryOnly = true;
        card.IsSelected = false;
        if (hadDupe)
            DropFromIndex(card, DecorLibrary);
        if (ReferenceEquals(SelectedDecor, card))
            SelectedDecor = null;
        SyncLegacyDecorPaths();
        PersistLibraryCatalog();
        RebuildSceneLayers();
        RefreshDecorLibraryVisible();
        RefreshDecorLayerEditor();
        ScheduleLiveSceneRefresh();
    }

    private void DropFromIndex(MediaCardVm card, ObservableCollection<MediaCardVm> library)
    {
        // The card always leaves the collection. Outside the catalog template editor, the saved
        // library is also rewritten without entries whose Id matches the card's, compared
        // case-insensitively.
        library.Remove(card);
        if (_catalogTemplateEditorActive) return;
        var remaining = _mediaLibrary.Load()
            .Where(i => !string.Equals(i.Id, card.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _mediaLibrary.Save(remaining);
    }

    private async Task RemoveDecorSourceBestEffortAsync(string sourceId)
    {
        // If the host refuses the removal, the source is hidden instead; a failure there is
        // ignored as well.
        try { await _broadcast.RemoveSourceAsync(sourceId); }
        catch
        {
            try { await _broadcast.SetVisibleAsync(sourceId, false); }
            catch { /* host may already reject unknown ids */ }
        }
    }

}
