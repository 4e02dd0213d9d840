/*
 * Moves the shell between the home screen and a studio session: it saves and leaves a session or a
 * catalog template being edited, activates a studio session on the broadcast engine, captures
 * session thumbnails and records live runs. Leaving saves the catalog, the scene layout, the home
 * cards and any deferred cloud sync, then parks the session. The template branch instead upserts
 * the session to the remote catalog and discards the work session. Activation runs behind a
 * one-slot gate and an epoch counter, so a newer call makes older ones return at each checkpoint.
 * Audio stays silenced from entry until the first preview frame or a timeout. A Go Live click
 * stores baseline counts in _liveRun, and ending the run turns them into deltas.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Localization;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Media;
using WelroVex.Studio.Preview;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Activation sets this to DateTime.MinValue, so any preview JPEG preference window from an
    /// earlier session counts as already expired.
    /// </summary>
    private DateTime _previewPreferJpegUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Each activation call increments this before it waits on the gate. A call whose captured
    /// epoch no longer matches has been superseded by a newer call and returns at its next
    /// checkpoint.
    /// </summary>
    private int _activateEpoch;
    /// <summary>
    /// Lets only one activation body run at a time. The outer finally of ActivateStudioSessionAsync
    /// always releases it.
    /// </summary>
    private readonly SemaphoreSlim _activateGate = new(1, 1);
    /// <summary>
    /// Set when activation starts and cleared at the end, on failure, and in the finally block on
    /// every early return, so the hold never outlives the activation call.
    /// </summary>
    private bool _holdEnterSessionAudio;
    /// <summary>
    /// Raised at the start of an activation body. Only the call whose epoch is still current lowers
    /// it, so a superseded call cannot clear the flag while a newer activation is running.
    /// </summary>
    private bool _studioActivateInFlight;
    /// <summary>
    /// Pause in milliseconds after the first live preview frame and before entry audio is restored.
    /// It is skipped when the preview never went live.
    /// </summary>
    private const int EnterRevealSettleMs = 400;
    /// <summary>
    /// Baseline taken at Go Live: the card, the start time, and the host comment and reply totals
    /// at that moment. It is null when no run is being tracked.
    /// </summary>
    private (HomeSessionCardVm Card, DateTimeOffset Started, int Comments, int Replies)? _liveRun;
    private HostSessionStats _hostStats = new();
    /// <summary>
    /// Longest wait, 12 seconds, for the first preview frame after activation.
    /// </summary>
    private const int IngestWaitMs = 12000;
    /// <summary>
    /// Bumped when activation starts, again after the scene is rebuilt, and once more at the end
    /// only if the call is still current.
    /// </summary>
    private int _liveSceneRefreshGeneration;
    /// <summary>
    /// Incremented right before every scene layout snapshot is written to disk.
    /// </summary>
    private int _scenePersistGen;

    public async Task SaveSessionAndGoHomeAsync(bool captureSessionThumbnail = true, bool promptName = false)
    {
        // Does nothing for a signed-out user; nothing is saved and the page does not change.
        if (!IsAuthenticated)
            return;

        // The trial-ended check does not apply while a catalog template is being edited. Primary
        // opens the upgrade flow, Secondary leaves without saving, and the third button or
        // dismissing the dialog keeps the user in the studio. Every branch returns, so nothing is
        // saved after the trial ends.
        if (IsTrialEnded && !_catalogTemplateEditorActive)
        {
            var trialPick = await RequestConfirmAsync(
                "Đã hết thời gian dùng thử",
                "Đã hết thời gian dùng thử. Bạn vẫn mở xem được phiên live; nâng cấp Premium để lưu thay đổi, tạo phiên mới và lên live. Thay đổi trong phiên này sẽ không được lưu.",
                "Nâng cấp Premium",
                "Thoát không lưu",
                false,
                "Ở lại").ConfigureAwait(true);
            if (trialPick == StudioConfirmResult.Primary)
                UpgradePlan();
            else if (trialPick == StudioConfirmResult.Secondary)
                await LeaveSessionWithoutSaveAsync().ConfigureAwait(true);
            return;
        }

        // Open pickers and modals are closed before any saving starts, so none of them stays open
        // when the shell returns home.
        if (ShowLibraryPicker)
            CloseLibraryPicker();
        if (ShowAvatarPickerModal)
            CloseAvatarPicker();
        if (ShowCreateAvatarModal)
            CloseCreateAvatarModal();

        // Template editor branch. It never saves the home session and always ends on the Home page
        // unless the user cancels.
        if (_catalogTemplateEditorActive)
        {
            var templatePick = await ConfirmCatalogTemplateSaveAsync().ConfigureAwait(true);
            // None means cancel, which keeps the user in the studio. Secondary skips the save but
            // still discards the work session and goes home below.
            if (templatePick == StudioConfirmResult.None)
                return;
            if (templatePick == StudioConfirmResult.Primary)
            {
                // Chỉ lưu lên catalog; không lưu phiên — tránh nhầm với home session.
                if (captureSessionThumbnail && !IsStreaming)
                {
                    // Freezing stops playback and the preview loop. The render yield lets the
                    // frozen frame paint before the capture reads it. The capture is skipped while
                    // streaming.
                    FreezePreviewForExit();
                    await Dispatcher.Yield(DispatcherPriority.Render);
                    await CaptureActiveSessionThumbnailAsync().ConfigureAwait(true);
                }
                IsBusy = true;
                BusyMessage = "Đang lưu template…";
                await Dispatcher.Yield(DispatcherPriority.Render);
                try
                {
                    PersistLibraryCatalog();
                    // The generation bump comes before the snapshot, matching the order used in
                    // the normal save path below.
                    Interlocked.Increment(ref _scenePersistGen);
                    SnapshotSceneLayoutToStore(saveDisk: true, pushCloud: false);
                    await PersistCatalogTemplateFromActiveSessionAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // A failure, including one thrown by the catalog upsert or the poster upload,
                    // lands in LastError. The flow still goes on to discard the work session and
                    // go home.
                    LastError = ex.Message;
                }
                finally
                {
                    IsBusy = false;
                    BusyMessage = "";
                }
            }

            // The work session is discarded and the editor state is cleared whether the template
            // was saved or declined.
            await DiscardCatalogTemplateWorkSessionAsync().ConfigureAwait(true);
            ClearCatalogTemplateEditorState();
            try
            {
                CurrentPage = ShellPage.Home;
                SyncShellVisibility();
                await ParkSessionForHomeAsync().ConfigureAwait(true);
                // Home cards are reloaded from the API only when a remote library is configured.
                if (_remoteLibrary.IsConfigured)
                    await RefreshHomeFromApiAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                // Even when parking or refreshing throws, the shell is forced onto the Home page
                // so the user is not left on a half-closed studio.
                CurrentPage = ShellPage.Home;
                SyncShellVisibility();
            }
            return;
        }

        // The leave dialog's "save" asks for the session's name first; cancelling the prompt stays
        // in the studio. The name goes through the rename path (local card, then cloud), so only
        // a user who may rename sessions is asked.
        if (promptName && SelectedSession is { } named && Can(PermSessionsManage))
        {
            var name = await RequestTextAsync(_localizer["Shell_LeaveSessionTitle"], "Tên phiên", named.Title ?? "",
                _localizer["Shell_LeaveSessionSave"]).ConfigureAwait(true);
            // A null name means the prompt was cancelled. The method returns before any save and
            // the user stays in the studio.
            if (name is null)
                return;
            // Setting the rename target and draft first lets ConfirmRenameSessionAsync apply the
            // typed name to this card.
            _renameSessionTarget = named;
            RenameSessionDraft = name;
            await ConfirmRenameSessionAsync().ConfigureAwait(true);
        }

        IsBusy = true;
        BusyMessage = _localizer["Shell_SavingSession"];
        await Dispatcher.Yield(DispatcherPriority.Render);
        // Start time for the minimum busy duration enforced below.
        var started = DateTime.UtcNow;
        try
        {
            if (captureSessionThumbnail && !IsStreaming)
            {
                FreezePreviewForExit();
                await Dispatcher.Yield(DispatcherPriority.Render);
                await CaptureActiveSessionThumbnailAsync().ConfigureAwait(true);
            }
            // Clears the marker for a new, not-yet-saved session before the catalog and cards are
            // written.
            _unsavedNewSessionId = null;
            PersistLibraryCatalog();
            Interlocked.Increment(ref _scenePersistGen);
            SnapshotSceneLayoutToStore(saveDisk: true, pushCloud: false);
            PersistHomeSessionCards();
            // Deferred cloud changes are flushed here, after the local catalog, layout and card
            // index have been written.
            await FlushDeferredCloudSyncAsync(false).ConfigureAwait(true);
            var elapsed = DateTime.UtcNow - started;
            // Pads the busy overlay to at least 1100 ms. For example, a save that takes 300 ms
            // waits another 800 ms, and a save that takes 1500 ms waits nothing.
            if (elapsed < TimeSpan.FromMilliseconds(1100))
                await Task.Delay(TimeSpan.FromMilliseconds(1100) - elapsed).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // The same padding applies after a failure, and the method still continues to the Home
            // page below.
            var elapsed = DateTime.UtcNow - started;
            if (elapsed < TimeSpan.FromMilliseconds(1100))
                await Task.Delay(TimeSpan.FromMilliseconds(1100) - elapsed).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
            BusyMessage = "";
        }

        try
        {
            // Navigation happens only after the busy overlay is cleared, then the active session
            // is parked for the home screen.
            CurrentPage = ShellPage.Home;
            SyncShellVisibility();
            await ParkSessionForHomeAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            CurrentPage = ShellPage.Home;
            SyncShellVisibility();
        }
        finally
        {
            // Busy state is reset again in case parking or a failure left it raised.
            IsBusy = false;
            BusyMessage = "";
        }
    }

    /// <summary>
    /// Shows the template save dialog with a summary of the template: its title, ratio, industry,
    /// icon and whether it is new or an update. It returns the user's choice, and on Primary it
    /// also stores the industry picked in the dialog.
    /// </summary>
    private async Task<StudioConfirmResult> ConfirmCatalogTemplateSaveAsync()
    {
        var baseCard = SelectedSession;
        // Title falls back from the draft name to the card title, and then to "Template".
        var title = !string.IsNullOrWhiteSpace(_catalogTemplateDraftName)
            ? _catalogTemplateDraftName!
            : baseCard?.Title ?? "Template";
        var industry = !string.IsNullOrWhiteSpace(_catalogTemplateDraftIndustry)
            ? _catalogTemplateDraftIndustry!
            : (baseCard?.Industry ?? "");
        // An empty industry falls back to the first catalog industry. If the catalog list is
        // empty, the industry stays empty.
        if (string.IsNullOrWhiteSpace(industry) && CatalogIndustryNames.Count > 0)
            industry = CatalogIndustryNames[0];
        var ratio = IsPortraitCanvas ? "9:16" : "16:9";
        // Having no edit id means a new template is being created. Otherwise the existing template
        // with that id is overwritten.
        var isNew = string.IsNullOrWhiteSpace(_catalogTemplateEditId);
        var heading = isNew ? "Lưu template mới?" : "Cập nhật template?";
        var message = isNew
            ? "Phiên live sẽ được lưu vào Kho mẫu. Bạn có muốn tạo template này không?"
            : "Phiên live sẽ ghi đè lên template hiện có trong Kho mẫu. Bạn có muốn cập nhật không?";
        var icon = baseCard?.Thumbnail ?? baseCard?.DisplayImage;
        var result = await RequestConfirmAsync(
            heading,
            message,
            isNew ? "Lưu template" : "Cập nhật template",
            "Không lưu",
            false,
            true,
            icon,
            title,
            ratio,
            industry,
            isNew
                ? "Thêm template · sẽ xuất hiện ở đầu Kho mẫu"
                : $"Sửa template · {_catalogTemplateEditId}",
            "Hủy").ConfigureAwait(true);
        if (result == StudioConfirmResult.Primary)
        {
            // The industry chosen in the dialog's detail field, trimmed, becomes the draft
            // industry that PersistCatalogTemplateFromActiveSessionAsync sends.
            _catalogTemplateDraftIndustry = (ConfirmDetailIndustry ?? "").Trim();
            if (string.IsNullOrWhiteSpace(_catalogTemplateDraftIndustry) && CatalogIndustryNames.Count > 0)
                _catalogTemplateDraftIndustry = CatalogIndustryNames[0];
        }
        return result;
    }

    private async Task PersistCatalogTemplateFromActiveSessionAsync()
    {
        // Without a remote library this returns silently, and the caller still discards the work
        // session.
        if (!_remoteLibrary.IsConfigured)
            return;
        // The session document is reused as the template layout: its id is replaced by the edit
        // id, or "template" for a new one, and its workspace is set to "catalog".
        var document = BuildRemoteSessionDocument();
        document.Id = _catalogTemplateEditId ?? "template";
        document.WorkspaceId = "catalog";
        var doc = System.Text.Json.JsonSerializer.Serialize(
            document,
            TemplateLayoutJsonOpts);
        var title = !string.IsNullOrWhiteSpace(_catalogTemplateDraftName)
            ? _catalogTemplateDraftName!
            : SelectedSession?.Title ?? "Template";
        var industry = _catalogTemplateDraftIndustry ?? "";
        var ratio = IsPortraitCanvas ? "9:16" : "16:9";
        var avId = document.AvatarId;
        // Avatar id falls back from the document's own avatar to the bound catalog avatar. A blank
        // result is sent as null.
        if (string.IsNullOrWhiteSpace(avId))
            avId = BoundCatalogAvatarId;
        if (string.IsNullOrWhiteSpace(avId))
            avId = null;
        var request = new RemoteUpsertSessionTemplateRequest(
            _catalogTemplateEditId,
            title,
            industry,
            "",
            ratio,
            avId,
            doc);
        RemoteUpsertSessionTemplateResult? saved;
        // Create or update is chosen by whether an edit id exists, the same test that set the
        // dialog text.
        if (string.IsNullOrWhiteSpace(_catalogTemplateEditId))
            saved = await _remoteLibrary.CreateSessionTemplateAsync(request).ConfigureAwait(true);
        else
            saved = await _remoteLibrary.UpdateSessionTemplateAsync(_catalogTemplateEditId, request)
                .ConfigureAwait(true);
        // A null result throws, and the caller turns the exception into LastError.
        if (saved == null)
            throw new InvalidOperationException("Không lưu được template lên catalog.");

        // Uses the card's thumbnail file as the poster and captures one if the file is missing.
        // The capture returns early for a template card, so the path can stay unset and the final
        // else throws. The layout is already saved at that point.
        var poster = SelectedSession?.ThumbnailPath;
        if (string.IsNullOrWhiteSpace(poster) || !File.Exists(poster))
        {
            await CaptureActiveSessionThumbnailAsync().ConfigureAwait(true);
            poster = SelectedSession?.ThumbnailPath;
        }
        if (!string.IsNullOrWhiteSpace(poster) && File.Exists(poster))
        {
            var posterResult = await _remoteLibrary
                .UploadSessionTemplatePosterAsync(saved.Id, poster)
                .ConfigureAwait(true);
            if (posterResult == null)
                throw new InvalidOperationException("Đã lưu layout nhưng upload thumbnail template thất bại.");
            // Drops the catalog cache entry for the asset id parsed from the poster path the
            // upload returned.
            var oldPosterId = ExtractCatalogAssetId(posterResult.PosterContentPath);
            if (!string.IsNullOrWhiteSpace(oldPosterId))
                _catalogCache.EvictAsset(oldPosterId);
        }
        else
            throw new InvalidOperationException("Không có ảnh thumbnail để cập nhật template.");
    }

    /// <summary>
    /// Fire-and-forget: the task from BackToHomeAsync is discarded and its exceptions are not
    /// observed here.
    /// </summary>
    public void NavigateHomeFromStudio()
        => _ = BackToHomeAsync();

    public string GetString(string key) => _localizer[key];

    /// <summary>
    /// Live output is stopped first. Saving then skips the thumbnail capture because the exit comes
    /// from a live stream.
    /// </summary>
    private async Task StopThenGoHomeAsync()
    {
        await StopLiveSafelyAsync("back-home")
            .ConfigureAwait(true);
        await SaveSessionAndGoHomeAsync(captureSessionThumbnail: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Brings the selected session up on the broadcast engine. It connects, creates the scene,
    /// silences audio, loads the session from the cloud or locally, loads media, restarts the
    /// preview and restores audio. With ownBusy false, the caller owns the busy overlay.
    /// </summary>
    private async Task ActivateStudioSessionAsync(bool ownBusy = true, bool pullCloud = true)
    {
        // The epoch is taken before waiting so queued calls can detect newer ones. For example, A
        // (epoch 1) is running while B (2) and C (3) wait. When B gets the gate, 2 differs from 3,
        // so B returns at once and C runs.
        var epoch = Interlocked.Increment(ref _activateEpoch);
        await _activateGate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (epoch != _activateEpoch)
                return;

            _studioActivateInFlight = true;
            _holdEnterSessionAudio = true;
            // Clears the JPEG preview preference window and any layer selection, and bumps the
            // scene refresh generation, before anything is loaded.
            _previewPreferJpegUntilUtc = DateTime.MinValue;
            ClearSceneLayerSelection();
            Interlocked.Increment(ref _liveSceneRefreshGeneration);

            if (ownBusy)
            {
                IsBusy = true;
                BusyMessage = "Đang khởi tạo phiên live…";
                await Dispatcher.Yield(DispatcherPriority.Render);
            }
            try
            {
                // Connecting here leaves busy management to this method. Afterward, connection and
                // epoch are checked together.
                if (!_broadcast.IsConnected)
                {
                    BusyMessage = _localizer["Shell_BroadcastConnecting"];
                    await EnsureRuntimeAndConnectAsync(false, manageBusy: false)
                        .ConfigureAwait(true);
                }

                if (!_broadcast.IsConnected || epoch != _activateEpoch)
                {
                    IsPreviewLoading = false;
                    IsPreviewLive = false;
                    // The offline message is written only when no other error has already been
                    // recorded.
                    if (!_broadcast.IsConnected && string.IsNullOrWhiteSpace(LastError))
                        LastError = _localizer["Shell_BroadcastOffline"];
                    return;
                }

                LastError = "";
                // Playback and the preview loop stop before the scene is rebuilt. The stored
                // thumbnail is shown as a placeholder frame meanwhile.
                try { _playlist.Stop(); } catch { /* ignore */ }
                StopPreviewLoop();
                IsPreviewLive = false;
                IsPreviewLoading = false;
                ShowEnterSessionThumbnailPreview();
                // Giữ frame đã dựng trên UI.
                PreviewHoldFrame = PreviewFrame;
                // The reveal hold stays up until the current call's outer finally clears it
                // together with the held frame.
                PreviewRevealHold = true;

                try
                {
                    await _broadcast.CreateSceneAsync("main").ConfigureAwait(true);
                }
                catch { /* scene trùng nếu vào lại */ }

                await EnsureMicSourceAsync().ConfigureAwait(true);
                // Avatar and mic are muted before any session content loads, so nothing from the
                // previous session plays during entry.
                await SilenceEnterSessionAudioAsync().ConfigureAwait(true);

                if (epoch != _activateEpoch)
                    return;

                BusyMessage = "Đang khởi tạo phiên live…";
                BusyIsIndeterminate = true;
                BusyProgressText = "";
                // Cloud path: the session is hydrated, its live script is loaded, and the server
                // is told the session was opened, without awaiting that call. Local path: the
                // bound avatar is cleared and the layers are rebuilt from the playlist.
                if (pullCloud)
                {
                    await PullAndHydrateStudioSessionAsync().ConfigureAwait(true);
                    await LoadSessionLiveScriptAsync().ConfigureAwait(true);
                    var openedCard = SelectedSession;
                    if (openedCard != null && _remoteLibrary.IsConfigured)
                        _ = _remoteLibrary.TouchStudioSessionOpenedAsync(openedCard.Id);
                }
                else
                {
                    BoundCatalogAvatarId = null;
                    ClearStudioBoundAvatarInfo();
                    SyncAvatarPathFromPlaylist();
                    SyncLegacyDecorPaths();
                    RebuildSceneLayers();
                }

                if (epoch != _activateEpoch)
                    return;
                // Avatar paths, decor and layers are synced again after either path. On the cloud
                // path, live avatars missing from the cloud data are restored from the local index
                // and the layers are rebuilt once more.
                SyncAvatarPathFromPlaylist();
                SyncLegacyDecorPaths();
                RebuildSceneLayers();
                if (pullCloud)
                {
                    RestoreLiveAvatarsFromLocalIndexIfMissing();
                    SyncAvatarPathFromPlaylist();
                    RebuildSceneLayers();
                }

                SyncStudioBoundPersonalAvatar();
                Interlocked.Increment(ref _liveSceneRefreshGeneration);
                BusyMessage = "Đang dựng preview…";
                BusyProgressText = "";
                BusyIsIndeterminate = true;
                await TryLoadSceneMediaAsync().ConfigureAwait(true);
                if (epoch != _activateEpoch)
                    return;

                // Session resources are synced only for cloud entry with a configured remote
                // library, and the layers are rebuilt afterward.
                if (pullCloud && _remoteLibrary.IsConfigured)
                    await SyncSessionResourcesOnOpenAsync().ConfigureAwait(true);

                if (epoch != _activateEpoch)
                    return;

                RebuildSceneLayers();

                if (HasAvatarLoaded)
                {
                    // The first clip of the built session becomes the playing avatar. Outside host
                    // mode, the engine avatar source is shown and played, and each step ignores
                    // its own failure. Audio is silenced again because playing may start sound.
                    var session = BuildModeASession();
                    var clips = session.GetClips();
                    if (clips.Count > 0)
                        SetPlayingAvatar(clips[0]);
                    if (!IsBroadcastModeHost)
                    {
                        try { await _broadcast.SetVisibleAsync("avatar", AvatarLayerVisible).ConfigureAwait(true); }
                        catch { /* ignore */ }
                        try { await _broadcast.PlayAsync("avatar").ConfigureAwait(true); }
                        catch { /* ignore */ }
                    }
                    await SilenceEnterSessionAudioAsync().ConfigureAwait(true);
                }

                await NudgeOverlaysAfterEnterAsync().ConfigureAwait(true);

                try
                {
                    // The shared preview is disposed on the UI thread before the loop restarts, so
                    // the new loop does not reuse it.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        try { _sharedPreview?.Dispose(); }
                        catch { /* ignore */ }
                        _sharedPreview = null;
                    });
                }
                catch { /* ignore */ }

                StopPreviewLoop();
                StartPreviewLoop();
                BusyIsIndeterminate = true;
                BusyProgressText = "";
                BusyMessage = "Đang dựng preview…";
                // Waits up to IngestWaitMs for a first frame. The settle pause runs only if the
                // preview actually went live.
                await WaitForFirstPreviewFrameAsync(IngestWaitMs).ConfigureAwait(true);
                if (IsPreviewLive)
                    await Task.Delay(EnterRevealSettleMs).ConfigureAwait(true);
                // The audio hold is released before restore. Each audio channel is pushed from a
                // copy of the list, and those pushes are not awaited.
                _holdEnterSessionAudio = false;
                if (_playlistSession != null)
                    _playlistSession.KeepVideoAudio = KeepVideoAudio;
                await RestoreEnterSessionAvatarAudioAsync().ConfigureAwait(true);
                foreach (var ch in AudioChannels.ToList())
                    PushAudioChannelAsync(ch);
                ClearSceneLayerSelection();
                // The session is marked saved so that loading it does not count as an unsaved
                // change.
                MarkSessionSaved();
                if (IsPreviewLive)
                    LastError = "";
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                IsPreviewLoading = false;
                _holdEnterSessionAudio = false;
                // After a failure, the preview loop is restarted only when the engine is connected
                // and no loop token exists.
                if (_broadcast.IsConnected && _previewCts == null)
                    StartPreviewLoop();
            }
            finally
            {
                // Runs on every exit, including the epoch early returns, so the audio hold never
                // stays set and KeepVideoAudio is reapplied.
                _holdEnterSessionAudio = false;
                if (_playlistSession != null)
                    _playlistSession.KeepVideoAudio = KeepVideoAudio;
                // Only the current call clears busy state, so a superseded call cannot hide the
                // overlay of the newer activation.
                if (ownBusy && epoch == _activateEpoch)
                {
                    IsBusy = false;
                    BusyMessage = "";
                }
                if (epoch == _activateEpoch)
                    Interlocked.Increment(ref _liveSceneRefreshGeneration);
            }
        }
        finally
        {
            // The flags and the reveal hold are cleared only by the current call. The gate is
            // released on every path.
            if (epoch == _activateEpoch)
            {
                _studioActivateInFlight = false;
                PreviewRevealHold = false;
                PreviewHoldFrame = null;
            }

            _activateGate.Release();
        }

        // Runs after the gate is released. The live script picker opens only if this call is still
        // current, the studio is visible, a script is needed and no picker is already open. The
        // call is not awaited.
        if (epoch == _activateEpoch && ShowStudio && NeedsSessionLiveScript && !ShowLiveScriptPicker)
            OpenLiveScriptPickerAsync(LiveScriptPickerPurpose.AttachToSession);
    }

    /// <summary>
    /// Loads the session thumbnail at 720 from its file path, falling back to the card's in-memory
    /// thumbnail. It freezes the image and sets it as PreviewFrame on the UI thread. Any failure
    /// leaves the preview unchanged.
    /// </summary>
    private void ShowEnterSessionThumbnailPreview()
    {
        try
        {
            ImageSource? thumb = null;
            if (!string.IsNullOrWhiteSpace(SelectedSession?.ThumbnailPath))
                thumb = SessionThumbnailStore.LoadForUi(
                    SelectedSession.ThumbnailPath, 720);
            if (thumb == null && SelectedSession?.HasThumbnail == true)
                thumb = SelectedSession.Thumbnail;
            if (thumb == null)
                return;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                ApplyThumb();
            else
                dispatcher.Invoke(ApplyThumb);
            return;

            void ApplyThumb()
            {
                try
                {
                    if (thumb.CanFreeze)
                        thumb.Freeze();
                    PreviewFrame = thumb;
                }
                catch { /* ignore */ }
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>Không để tiếng từ phiên trước nổ khi mở cấu hình/bấm Enter Session.</summary>
    private async Task SilenceEnterSessionAudioAsync()
    {
        // Each mute or zero-volume call is guarded on its own, so one failing source does not skip
        // the rest.
        if (!_broadcast.IsConnected)
            return;
        try { await _broadcast.SetMutedAsync("avatar", true).ConfigureAwait(true); }
        catch { /* ignore */ }
        try { await _broadcast.SetVolumeAsync("avatar", 0).ConfigureAwait(true); }
        catch { /* ignore */ }
        try { await _broadcast.SetMutedAsync("mic", true).ConfigureAwait(true); }
        catch { /* ignore */ }
        try { await _broadcast.SetVolumeAsync("mic", 0).ConfigureAwait(true); }
        catch { /* ignore */ }
    }

    /// <summary>Sau khi preview đã sống: bật lại tiếng clip theo toggle đã lưu.</summary>
    private async Task RestoreEnterSessionAvatarAudioAsync()
    {
        if (!_broadcast.IsConnected || !HasAvatarLoaded)
            return;
        // The avatar stays muted unless KeepVideoAudio is on and the broadcast mode is AI. Only
        // that case unmutes it and applies the avatar channel's linear volume, or 1.0 if there is
        // no such channel.
        var wantMuted = !KeepVideoAudio || !IsBroadcastModeAi;
        try { await _broadcast.SetMutedAsync("avatar", wantMuted).ConfigureAwait(true); }
        catch { /* ignore */ }
        if (!wantMuted)
        {
            try
            {
                var vol = AudioChannels
                    .FirstOrDefault(c => string.Equals(c.SourceId, "avatar", StringComparison.OrdinalIgnoreCase))
                    ?.VolumeLinear ?? 1.0;
                await _broadcast.SetVolumeAsync("avatar", vol).ConfigureAwait(true);
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Stops playback and cancels the preview loop. It then replaces PreviewFrame with a frozen
    /// copy, so the last frame stays on screen, and disposes the shared preview. The UI part runs
    /// on the UI thread.
    /// </summary>
    private void FreezePreviewForExit()
    {
        void FreezeUi()
        {
            try
            {
                // Frames of 1 pixel or less in either dimension are left as they are.
                if (PreviewFrame is BitmapSource src && src.PixelWidth > 1 && src.PixelHeight > 1)
                {
                    var wb = new WriteableBitmap(src);
                    wb.Freeze();
                    PreviewFrame = wb;
                }
            }
            catch { /* keep old frame */ }
            try
            {
                _sharedPreview?.Dispose();
            }
            catch { /* ignore */ }
            _sharedPreview = null;
        }

        try
        {
            _playlist.Stop();
        }
        catch { /* ignore */ }
        try
        {
            _previewCts?.Cancel();
            _previewCts?.Dispose();
        }
        catch { /* ignore */ }
        _previewCts = null;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
            FreezeUi();
        else
            dispatcher.Invoke(FreezeUi);
    }

    private async Task CaptureActiveSessionThumbnailAsync()
    {
        var card = SelectedSession;
        // Nothing is captured for a template card or when no session is selected.
        if (card == null || card.IsTemplate)
            return;
        try
        {
            string? path = null;
            if (_broadcast.IsConnected)
            {
                // Requests an engine frame with a longest edge of 720 for portrait or 1280 for
                // landscape, within 3 seconds. An exception there, including the timeout, ends the
                // method through the outer catch.
                var maxEdge = IsPortraitCanvas ? 720 : 1280;
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                {
                    var frame = await _broadcast.GetPreviewFrameAsync(
                            new PreviewFrameRequest(maxEdge, 90),
                            cts.Token)
                        .ConfigureAwait(true);
                    if (frame.Available && !string.IsNullOrWhiteSpace(frame.ImageDataUrl))
                        path = await Task.Run(
                                () => SessionThumbnailStore.SaveFromDataUrl(
                                    card.Id, frame.ImageDataUrl!))
                            .ConfigureAwait(true);
                }
            }

            // The current PreviewFrame bitmap is saved instead only when the engine gave no saved
            // path. If there is no bitmap either, nothing changes.
            if (string.IsNullOrWhiteSpace(path))
            {
                if (PreviewFrame is not BitmapSource bmp)
                    return;
                path = await Task.Run(
                        () => SessionThumbnailStore.SaveFromBitmapSource(card.Id, bmp))
                    .ConfigureAwait(true);
            }

            if (string.IsNullOrWhiteSpace(path))
                return;
            // The card takes a 360 UI image. Its portrait flag starts from the canvas orientation
            // and is replaced by what the image shows when the image loads.
            var ui = SessionThumbnailStore.LoadForUi(path, 360);
            card.SetThumbnail(path, ui);
            card.IsPortrait = IsPortraitCanvas;
            if (ui != null)
                card.IsPortrait = SessionThumbnailStore.InferPortraitFromImage(ui);
            // Subtitle is the local short date and time. LastLiveLabel copies it only for a card
            // that has never been live.
            card.Subtitle = DateTime.Now.ToString("g");
            if (!card.HasLived)
                card.LastLiveLabel = card.Subtitle;
            RefreshHomeStats();
        }
        catch { /* ignore */ }
    }

    private static IEnumerable<string> CachedLivePlatforms(SessionCardRecord rec)
    {
        // A record with no last live time yields no platforms. Otherwise the codes come in the
        // order youtube, tiktok, shopee, facebook.
        if (rec.LastLiveUtc == null)
            yield break;
        if (rec.ShowYoutube)
            yield return "youtube";
        if (rec.ShowTikTok)
            yield return "tiktok";
        if (rec.ShowShopee)
            yield return "shopee";
        if (rec.ShowFacebook)
            yield return "facebook";
    }

    /// <summary>Ghi nhận một lần bấm Go Live (kênh + thời điểm) và chuẩn bị đồng hồ/stats.</summary>
    private async Task RecordSessionLiveAsync(StreamPlatform platform)
    {
        var card = SelectedSession;
        if (card == null || card.IsTemplate)
            return;
        // Any platform without its own case, YouTube included, is recorded as "youtube".
        var code = platform switch
        {
            StreamPlatform.TikTok => "tiktok",
            StreamPlatform.Shopee => "shopee",
            StreamPlatform.Facebook => "facebook",
            _ => "youtube"
        };
        var startedUtc = DateTimeOffset.UtcNow;
        // The new code is appended to the card's existing platform codes together with the start
        // time.
        card.ApplyLiveHistory(card.LivePlatformCodes().Append(code), startedUtc);
        card.LiveCount += 1;
        // Baseline counts for RecordSessionLiveEndedAsync. The cards are saved locally before the
        // remote call, so local history exists even if that call fails.
        _liveRun = (card, startedUtc, _hostStats.Comments, _hostStats.Replies);
        StartLiveRunRecording(card, code, startedUtc);
        PersistHomeSessionCards();
        RefreshHomeStats();
        try
        {
            var updated = await _remoteLibrary
                .MarkStudioSessionLiveAsync(card.Id, code)
                .ConfigureAwait(true);
            // When the server answers, its history and stats replace the locally applied values.
            if (updated != null)
            {
                card.ApplyLiveHistory(updated.LivePlatforms, updated.LastLiveUtc);
                card.ApplyLiveStats(updated.LiveCount, updated.LiveSeconds, updated.CommentCount, updated.AiReplyCount);
            }
        }
        catch { /* local history still shown */ }
    }

    private async Task RecordSessionLiveEndedAsync()
    {
        // Recording is stopped even when no run is tracked.
        StopLiveRunRecording();
        if (_liveRun is not { } run)
            return;
        // Clearing the run first makes a second call return at once without adding stats twice.
        _liveRun = null;
        var (card, started, c0, r0) = run;
        // Durations and deltas are floored at 0. For example, a run from 10:00:00 to 10:05:30 adds
        // 330 seconds, and comments rising from 40 to 52 add 12.
        var secs = (long)Math.Max(0, (DateTimeOffset.UtcNow - started).TotalSeconds);
        var addC = Math.Max(0, _hostStats.Comments - c0);
        var addR = Math.Max(0, _hostStats.Replies - r0);
        card.ApplyLiveStats(card.LiveCount, card.LiveSeconds + secs, card.CommentCount + addC, card.AiReplyCount + addR);
        try
        {
            var updated = await _remoteLibrary
                .EndStudioSessionLiveAsync(card.Id, secs, addC, addR)
                .ConfigureAwait(true);
            // A server answer replaces the locally summed stats.
            if (updated != null)
                card.ApplyLiveStats(updated.LiveCount, updated.LiveSeconds, updated.CommentCount, updated.AiReplyCount);
        }
        catch { /* local display only */ }
    }

    private void PersistHomeSessionCards()
    {
        try
        {
            // Writes the index for every non-template card and stamps each record's UpdatedUtc
            // with the current time. A failure leaves the previous index in place on disk.
            SessionThumbnailStore.SaveIndex(MySessions
                .Where(c => !c.IsTemplate)
                .Select(c => new SessionCardRecord
                {
                    Id = c.Id,
                    Title = c.Title,
                    Subtitle = c.Subtitle,
                    ThumbnailPath = c.ThumbnailPath,
                    IsPortrait = c.IsPortrait,
                    ShowYoutube = c.ShowYoutube,
                    ShowTikTok = c.ShowTikTok,
                    ShowShopee = c.ShowShopee,
                    ShowFacebook = c.ShowFacebook,
                    LastLiveUtc = c.LastLiveUtc,
                    UpdatedUtc = DateTime.UtcNow
                })
                .ToList());
        }
        catch { /* ignore */ }
    }
}
