/*
 * Command handlers for the shell view model. Each [RelayCommand] method becomes a bindable
 * command: typing into the live action hub, AI-drafted and voiced replies to viewer comments, host
 * clip playback, moving between workspaces and right-hand panels, the live script library and
 * picker, syncing script edits, avatar pack import and export, the session lock, the product
 * editor and the quick session wizard. Most handlers first change private view-model state, such
 * as the rail panel, the right-hand panel, the picker flag or the expanded flags. They end with
 * ApplyAppMode so bound properties are recomputed from that state. Repository and API writes come
 * before the refresh calls, so the refreshed views read the written data.
 */
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Infrastructure;
using System.Text.Json;
using System.Windows.Media;
using Microsoft.Win32;
using WelroVex.Studio.Application.Products;
using WelroVex.Studio.Application.LiveScripts;
using WelroVex.Studio.Infrastructure.Caldaza;
using WelroVex.Studio.Infrastructure.Mdm;
using WelroVex.Studio.Infrastructure.LiveScripts;
using WelroVex.Studio.Infrastructure.Update;
using WelroVex.Studio.Services;
using WelroVex.Studio.Views;
using Microsoft.Extensions.DependencyInjection;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataFormats = System.Windows.DataFormats;
using System.IO.Compression;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Flips the viewer monitor's host pause flag. With no monitor the toggle does nothing, but
    /// ApplyAppMode still runs so the mode display is re-evaluated.
    /// </summary>
    [RelayCommand]
    private void ToggleHostPause()
    {
        _viewerMonitor?.SetSessionHostPaused(!_viewerMonitor.IsSessionHostPaused);
        ApplyAppMode();
    }
    [RelayCommand]
    private async Task SendHubTextAsync()
    {
        // All four collaborators are required; if any is missing the command returns silently and
        // HubTextToSend keeps its text.
        if (_liveSessionRepository is null || _commentApplicationService is null || _viewerMonitor is null || _liveRuntimeSnapshot is null)
        {
            return;
        }

        var sessionId = GetActiveLiveSessionId();
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        // HubIdentity is split into the source and external id pair that goes with the typed
        // comment. The text is trimmed before it is handed to the comment pipeline.
        var (source, externalId) = SplitHubIdentity(HubIdentity);
        var result = await _commentApplicationService.ProcessOneAsync(new IncomingLiveCommentRequest(sessionId, source, externalId, HubTextToSend.Trim()));
        // The feedback status update is started but not awaited, so the event writes and refreshes
        // below do not wait for it.
        _ = _viewerMonitor.UpdateFeedbackStatusAsync(result);

        // An extra "trigger_text" event is written only for a reply of kind "caldaza_reply"
        // (case-insensitive) whose KindSource is exactly "trigger" and whose AvatarReply is not
        // blank. A null ProductRecognition is stored as an empty string.
        if (string.Equals(result.Kind, "caldaza_reply", StringComparison.OrdinalIgnoreCase)
            && result.KindSource == "trigger"
            && !string.IsNullOrWhiteSpace(result.AvatarReply))
        {
            var session = result.Session;
            if (session is not null)
            {
                var hub = await _liveSessionRepository.CreateEventAsync(session.Id, new LiveSessionEventCreateRequest(
                    session.Id,
                    "trigger_text",
                    "system",
                    result.ProductRecognition ?? string.Empty,
                    result.AvatarReply));
                // The hub returned by CreateEventAsync already contains the new event, so it is
                // passed straight to the action hub refresh.
                RefreshLiveActionHub(hub);
            }
        }

        // The input is cleared only after processing has finished. If ProcessOneAsync throws, the
        // text stays in the box and none of the refreshes below run.
        HubTextToSend = string.Empty;
        // The session workspace refresh comes before the viewer monitor refresh. Both come before
        // ApplyAppMode and the console selection sync, which uses the result's session id and may
        // receive null.
        await RefreshSessionWorkspaceCoreAsync(sessionId);
        await RefreshViewerMonitorAsync(CancellationToken.None);
        ApplyAppMode();
        SyncSelectedConsoleCommentForCurrentAppMode(result.Session?.Id);
    }
    [RelayCommand]
    private async Task AiDraftCommentAsync(CommentFeedRowVm? row)
    {
        // A missing row, comment service or draft service ends the command without setting any
        // status.
        if (row is null || _commentApplicationService is null || _aiCommentDraftService is null)
        {
            return;
        }

        try
        {
            var avatarName = CurrentAvatarName;
            // The personality is always the catalog's default preset; the avatar name comes from
            // the current avatar.
            string personality = CaldazaPersonalityPresets.Others.Default;

            // The event is marked read in the store and locally before any drafting. A draft that
            // fails afterwards still leaves the comment marked read.
            await _commentApplicationService.MarkEventReadAsync(row.SessionId, row.EventId);
            ApplyEventReadLocally(row.SessionId, row.EventId);
            // The repository is created from _paths on first use when none was supplied; the event
            // writes below depend on it being non-null.
            _liveSessionRepository ??= new JsonLiveSessionRepository(_paths);

            // Each selected context asset id is mapped to the first catalog entry whose SourceId
            // matches case-insensitively. Ids with no entry are dropped. For example, selected
            // ["a", "B", "zz"] against a catalog holding "a" and "b" gives two sources.
            var selectedSources = SelectedAiContextAssetIds
                .Select(x => ContextAssetCatalog.FirstOrDefault(a => string.Equals(a.SourceId, x, StringComparison.OrdinalIgnoreCase)))
                .Where(x => x is not null)
                .Cast<AssetLibrarySourceVm>()
                .ToArray();
            var productContext = GetProductContextForEvent(row.SessionId, row.EventId);
            // The request carries the comment's original, integration and revised texts, the
            // product context for the event and the resolved sources, with
            // IsAiContextUsedAsReference off.
            var draft = await _aiCommentDraftService.GenerateDraftAsync(new AiCommentDraftRequest(
                row.EventId,
                row.SessionId,
                row.EventType,
                row.Source,
                row.Secondary,
                GetCommentFeedOriginalText(row),
                GetCommentFeedIntegrationText(row),
                productContext,
                CaldazaPersonalityPresets.Catalog,
                avatarName,
                personality,
                selectedSources,
                IsAiContextUsedAsReference: false,
                AiGeneratedText: GetCommentFeedRevisedText(row)));
            // A null Value means generation failed. The error text, or a fixed fallback message,
            // goes to both the row and the global status, and no events are written.
            if (draft.Value is null)
            {
                row.FeedbackStatus = draft.Error ?? "AI Draft Comment 생성 실패";
                OperationStatus = row.FeedbackStatus;
                return;
            }

            // A null draft text becomes an empty reply rather than failing the event write.
            var revisedText = draft.Value.Text?.Trim() ?? string.Empty;
            // Writes a "deferred_reply" event in the "drafts" console stream. It is linked back to
            // the original event, its source segment and its product capture. Its note is the
            // comment's pipeline log merged with the draft's repair note.
            var hub = await _liveSessionRepository.CreateEventAsync(row.SessionId, new LiveSessionEventCreateRequest(
                row.SessionId,
                "deferred_reply",
                "repair",
                MergeRepairNote(GetCommentFeedPipelineLog(row), draft.Value.RepairNote),
                "repair",
                null,
                row.EventId,
                row.SourceSegmentId,
                row.ProductCaptureId,
                ReplyText: revisedText,
                ConsoleStreamKind: "drafts",
                FeedbackStatus: "AI 초안 준비"));
            // MarkEventReadyAsync returns the updated hub, which replaces the earlier one so the
            // refresh below sees the ready state.
            hub = await _liveSessionRepository.MarkEventReadyAsync(row.SessionId, hub.Id);
            // Records an "integration_phase_completed" marker labelled "AI Draft" for the original
            // event. Its returned hub is not kept, so the hub used below comes from the ready
            // call.
            await _liveSessionRepository.CreateEventAsync(row.SessionId, new LiveSessionEventCreateRequest(
                row.SessionId,
                "integration_phase_completed",
                "integration",
                "AI Draft",
                row.EventId));
            RefreshLiveActionHub(hub);
            await RefreshSessionWorkspaceCoreAsync(row.SessionId);
            await RefreshViewerMonitorAsync(CancellationToken.None);
            CommentFeedBoardRefreshRequested?.Invoke();
            // The first hub item whose Id starts with the original event id (case-insensitive)
            // becomes the hub selection; if none matches, the hub selection is left as it was.
            var selectedHubEvent = LiveActionHubItems.FirstOrDefault(x => x.Id.StartsWith(row.EventId, StringComparison.OrdinalIgnoreCase));
            if (selectedHubEvent is not null)
            {
                HandleHubSelection(selectedHubEvent);
            }
            // The console selection is set from the hub returned by the ready call whether or not
            // a hub item matched.
            SelectedConsoleComment = ToEventRow(hub);
            ApplyAppMode();
        }
        catch (Exception ex)
        {
            row.FeedbackStatus = $"AI 초안 생성 실패: {ex.Message}";
            OperationStatus = row.FeedbackStatus;
        }
    }
    [RelayCommand]
    private async Task AiVoiceReplyCommentAsync(CommentFeedRowVm? row)
    {
        // Same guards as the draft command, plus the TTS playback service, which the background
        // work needs.
        if (row is null || _commentApplicationService is null || _aiCommentDraftService is null || _ttsPlaybackService is null)
        {
            return;
        }

        try
        {
            var avatarName = CurrentAvatarName;
            string personality = CaldazaPersonalityPresets.Others.Default;

            await _commentApplicationService.MarkEventReadAsync(row.SessionId, row.EventId);
            ApplyEventReadLocally(row.SessionId, row.EventId);
            _liveSessionRepository ??= new JsonLiveSessionRepository(_paths);

            var selectedSources = SelectedAiContextAssetIds
                .Select(x => ContextAssetCatalog.FirstOrDefault(a => string.Equals(a.SourceId, x, StringComparison.OrdinalIgnoreCase)))
                .Where(x => x is not null)
                .Cast<AssetLibrarySourceVm>()
                .ToArray();
            var productContext = GetProductContextForEvent(row.SessionId, row.EventId);

            // Every input the background work needs is copied into locals first. Inside the task
            // the row object is written only through Dispatcher callbacks.
            var sessionId = row.SessionId;
            var eventId = row.EventId;
            var originalText = GetCommentFeedOriginalText(row);
            var integrationText = GetCommentFeedIntegrationText(row);
            var pipelineLog = GetCommentFeedPipelineLog(row);
            var revisedText = GetCommentFeedRevisedText(row);
            var sourceLabel = row.Source;
            var secondaryLabel = row.Secondary;
            var eventType = row.EventType;
            var sourceSegmentId = row.SourceSegmentId;
            var productCaptureId = row.ProductCaptureId;
            // The repository reference is captured after the lazy creation above, so the
            // background task holds a non-null instance.
            var repo = _liveSessionRepository;

            // Drafting, event writes, TTS playback and the playback marker run as an untracked
            // background task. The command returns as soon as the pending status below is set, and
            // failures inside the task are reported by the task's own catch, not the outer one.
            _ = Task.Run(async () =>
            {
                try
                {
                    var draft = await _aiCommentDraftService.GenerateDraftAsync(new AiCommentDraftRequest(
                        eventId,
                        sessionId,
                        eventType,
                        sourceLabel,
                        secondaryLabel,
                        originalText,
                        integrationText,
                        productContext,
                        CaldazaPersonalityPresets.Catalog,
                        avatarName,
                        personality,
                        selectedSources,
                        IsAiContextUsedAsReference: false,
                        AiGeneratedText: revisedText));
                    if (draft.Value is null)
                    {
                        // The task runs on a thread-pool thread, so bound properties are only
                        // updated through the application Dispatcher.
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            row.FeedbackStatus = draft.Error ?? "AI Draft Comment 생성 실패";
                            OperationStatus = row.FeedbackStatus;
                        });
                        return;
                    }

                    // The draft is written and marked ready in the same way as in
                    // AiDraftCommentAsync, but through the captured repository and locals.
                    var aiText = draft.Value.Text?.Trim() ?? string.Empty;
                    var hub = await repo.CreateEventAsync(sessionId, new LiveSessionEventCreateRequest(
                        sessionId,
                        "deferred_reply",
                        "repair",
                        MergeRepairNote(pipelineLog, draft.Value.RepairNote),
                        "repair",
                        null,
                        eventId,
                        sourceSegmentId,
                        productCaptureId,
                        ReplyText: aiText,
                        ConsoleStreamKind: "drafts",
                        FeedbackStatus: "AI 초안 준비"));
                    hub = await repo.MarkEventReadyAsync(sessionId, hub.Id);
                    await repo.CreateEventAsync(sessionId, new LiveSessionEventCreateRequest(
                        sessionId,
                        "integration_phase_completed",
                        "integration",
                        "AI Draft",
                        eventId));
                    // Plays the first event in the ready hub whose Id starts with the original
                    // event id. If none matches, nothing is played, yet the "session_reply_played"
                    // event below is still written.
                    var createdHubEvent = hub.Events.FirstOrDefault(e => e.Id.StartsWith(eventId, StringComparison.OrdinalIgnoreCase));
                    if (createdHubEvent is not null)
                    {
                        await _ttsPlaybackService.PlayAsync(createdHubEvent, CancellationToken.None);
                    }
                    // This marker is written only after PlayAsync has completed, because playback
                    // is awaited.
                    await repo.CreateEventAsync(sessionId, new LiveSessionEventCreateRequest(
                        sessionId,
                        "session_reply_played",
                        "playback",
                        "repair",
                        eventId));

                    // UI refreshes happen in one Dispatcher call. The workspace and monitor
                    // refreshes inside it are started but not awaited.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        RefreshLiveActionHub(hub);
                        _ = RefreshSessionWorkspaceCoreAsync(sessionId);
                        _ = RefreshViewerMonitorAsync(CancellationToken.None);
                        CommentFeedBoardRefreshRequested?.Invoke();
                        var selectedHubEvent = LiveActionHubItems.FirstOrDefault(x => x.Id.StartsWith(eventId, StringComparison.OrdinalIgnoreCase));
                        if (selectedHubEvent is not null)
                        {
                            HandleHubSelection(selectedHubEvent);
                        }
                        SelectedConsoleComment = ToEventRow(hub);
                        ApplyAppMode();
                    });
                }
                catch (Exception ex)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        row.FeedbackStatus = $"AI 초안 생성 실패: {ex.Message}";
                        OperationStatus = row.FeedbackStatus;
                    });
                }
            });

            // This pending status is set right after the task is scheduled. The task's own
            // Dispatcher callbacks later replace it with an error, or the refresh replaces it on
            // success.
            row.FeedbackStatus = "미타 내용 준비…";
            OperationStatus = row.FeedbackStatus;
        }
        catch (Exception ex)
        {
            row.FeedbackStatus = $"AI 초안 생성 실패: {ex.Message}";
            OperationStatus = row.FeedbackStatus;
        }
    }
    /// <summary>
    /// Every exception is caught below and IsPlaying is reset in finally. The clip's playing flag
    /// therefore always returns to false, even when the bridge or the script is missing.
    /// </summary>
    [RelayCommand]
    private async void PlayHostClip(HostClipCardVm? clip)
    {
        if (clip is null)
        {
            return;
        }

        try
        {
            clip.IsPlaying = true;
            OperationStatus = $"{clip.LineNumber}번 재생 중";
            await Task.Run(() =>
            {
                // The third value from TryCreateHostBridge is disposed when the lambda exits, on
                // success or on throw; a null value is simply not disposed.
                var (bridge, _, ttsHttp) = TryCreateHostBridge();
                using var _ = ttsHttp;
                if (bridge is null)
                {
                    // Without a bridge the lambda throws, and the outer catch turns that into the
                    // failure status.
                    throw new InvalidOperationException("미타 서버 설정이 필요합니다.");
                }

                // BaseScript is preferred and SceneScript is used only when BaseScript is blank.
                // If both are blank the request is refused with the clip's line number in the
                // message.
                var speechText = string.IsNullOrWhiteSpace(clip.BaseScript) ? clip.SceneScript : clip.BaseScript;
                if (string.IsNullOrWhiteSpace(speechText))
                {
                    throw new InvalidOperationException($"{clip.LineNumber}번 스크립트가 없어 trigger_session_tts를 보낼 수 없습니다.");
                }

                // The republish hint is appended only when the clip has no local talking video
                // path; otherwise an empty string is appended.
                var republishHint = string.IsNullOrWhiteSpace(clip.TalkingLocalVideoPath)
                    ? "방송에 이 클립을 쓰려면 TTS 재생이 끝난 직후 미타 버튼「방송에 송출」으로 TTS_ready 백업을 올리세요."
                    : "";
                OperationStatus = $"{clip.LineNumber}번 · 미타에 TTS 재생 요청 · Caldaza uses trigger_session_tts only {republishHint}";
                // The bridge call is waited on synchronously inside the pool task. A result with
                // Ok false is rethrown with the bridge's own message.
                var apply = bridge.TriggerSessionTtsAsync(clip.Emotion, speechText)
                    .GetAwaiter()
                    .GetResult();
                if (!apply.Ok)
                {
                    throw new InvalidOperationException(apply.Message);
                }
            });

            OperationStatus = $"{clip.LineNumber}번 재생";
        }
        catch (Exception ex)
        {
            OperationStatus = $"재생 실패: {ex.Message}";
        }
        finally
        {
            clip.IsPlaying = false;
        }
    }
    [RelayCommand]
    private void OpenLiveControl()
    {
        GoToLiveConsole();
    }
    [RelayCommand]
    private void CloseLiveControl()
    {
        // Checked in order: an open script picker is only closed. The Studio workspace goes
        // straight to Library. The Console workspace collapses its panels and falls through. Every
        // case except the picker ends in the library.
        if (_isLiveScriptPickerOpen)
        {
            CloseLiveScriptPicker();
            return;
        }

        if (_currentWorkspaceMode == WorkspaceMode.Studio)
        {
            // Studio closes by collapsing the header and clearing the rail panel, then setting
            // WorkspaceMode directly. It raises the dependent property notifications itself and
            // returns without calling GoToLibrary.
            _headerLiveExpanded = false;
            _studioRailPanel = StudioRailPanel.None;
            WorkspaceMode = WorkspaceMode.Library;
            NotifyPropertyChanged(nameof(LibrarySubtitle));
            NotifyPropertyChanged(nameof(IsLibraryBrowse));
            NotifyPropertyChanged(nameof(IsStudioWorkspace));
            NotifyPropertyChanged(nameof(HideProductsHubControls));
            NotifyPropertyChanged(nameof(VisibleRightPanelLabel));
            ApplyAppMode();
            return;
        }

        if (_currentWorkspaceMode == WorkspaceMode.Console)
        {
            // Console closes its online assets and dock before falling through. The two library
            // expansion properties are notified because they depend on these flags.
            _onlineAssetsOpen = false;
            _consoleDockExpanded = false;
            NotifyPropertyChanged(nameof(IsAvatarLibraryExpanded));
            NotifyPropertyChanged(nameof(IsDecorLibraryExpanded));
        }

        // The shortcut flag is computed from the workspace that is current before GoToLibrary
        // switches away from it.
        _currentWorkspaceAllowsGlobalShortcuts = IsOperationalWorkspaceCurrent();
        GoToLibrary();
        ApplyAppMode();
    }
    [RelayCommand]
    private void OpenLiveOutput()
    {
        GoToLiveOutput();
    }
    [RelayCommand]
    private void PlayPlaylistProduct(PlaylistProductRowVm? row)
    {
        // Playback is started without awaiting; the command returns at once.
        _ = PlayPlaylistProductAsync(row);
    }
    [RelayCommand]
    private void ToggleRightPanelExpand(string? panelName)
    {
        // A blank panel name does nothing; any other name collapses the header live section first,
        // even when it matches no panel.
        if (string.IsNullOrWhiteSpace(panelName))
        {
            return;
        }

        _headerLiveExpanded = false;

        // The name is trimmed and lowercased, and the comparisons below ignore case too. For
        // example, " Script " becomes "script" and matches the Script branch.
        var panel = panelName.Trim().ToLowerInvariant();
        // Live, Script and Chat each set both the studio rail panel and the library right panel to
        // the same choice and then open the studio.
        if (string.Equals(panel, nameof(StudioRailPanel.Live), StringComparison.OrdinalIgnoreCase))
        {
            _studioRailPanel = StudioRailPanel.Live;
            _libraryRightPanel = LibraryRightPanel.Live;
            GoToStudio();
            ApplyAppMode();
            return;
        }

        if (string.Equals(panel, nameof(StudioRailPanel.Script), StringComparison.OrdinalIgnoreCase))
        {
            _studioRailPanel = StudioRailPanel.Script;
            _libraryRightPanel = LibraryRightPanel.Script;
            GoToStudio();
            ApplyAppMode();
            return;
        }

        if (string.Equals(panel, nameof(StudioRailPanel.Chat), StringComparison.OrdinalIgnoreCase))
        {
            _studioRailPanel = StudioRailPanel.Chat;
            _libraryRightPanel = LibraryRightPanel.Chat;
            GoToStudio();
            ApplyAppMode();
            return;
        }

        // Other names go to the library. If the active library workspace cannot expand its asset
        // browser, nothing else changes before navigating.
        var workspace = GetActiveLibraryWorkspace();
        if (!workspace.CanExpandAssetBrowser)
        {
            GoToLibrary();
            ApplyAppMode();
            return;
        }

        // Each panel choice closes online assets. Live and Script set the library panel and close
        // the hub chat, while Chat opens the hub chat through SetLibraryHubChatOpen.
        if (string.Equals(panel, nameof(LibraryRightPanel.Live), StringComparison.OrdinalIgnoreCase))
        {
            _onlineAssetsOpen = false;
            _libraryRightPanel = LibraryRightPanel.Live;
            _libraryLibraryHubChatOpen = false;
        }
        else if (string.Equals(panel, nameof(LibraryRightPanel.Script), StringComparison.OrdinalIgnoreCase))
        {
            _onlineAssetsOpen = false;
            _libraryRightPanel = LibraryRightPanel.Script;
            _libraryLibraryHubChatOpen = false;
        }
        else if (string.Equals(panel, nameof(LibraryRightPanel.Chat), StringComparison.OrdinalIgnoreCase))
        {
            _onlineAssetsOpen = false;
            SetLibraryHubChatOpen(true);
        }
        NotifyPropertyChanged(nameof(IsStudioWorkspace));
        GoToLibrary();
        ApplyAppMode();
    }
    [RelayCommand]
    private void LibraryCreateLiveScript()
    {
        // The wizard dialog is owned by the first MainWindow found. Cancelling, or closing without
        // choosing a mode, changes nothing.
        var draft = CreateLiveScriptWizardViewModel();
        var dialog = new LiveScriptProjectDialog(draft);
        dialog.Owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        if (dialog.ShowDialog() != true || draft.SelectedMode is null)
        {
            return;
        }

        // The requested narration count is clamped to 1..3, so 5 becomes 3 and 0 becomes 1. The
        // text form uses the invariant culture.
        NarrationVariantCount = Math.Clamp(draft.NarrationCount, 1, 3);
        NarrationVariantCountText = NarrationVariantCount.ToString(CultureInfo.InvariantCulture);

        // When studio automation was requested, session creation and studio opening run in the
        // background and the library draft path is skipped.
        if (draft.RequestedStudioAutomation)
        {
            _ = CreateSessionAndOpenStudioAsync(draft.SelectedMode);
            return;
        }

        // With no home sessions or no active session, the studio's Live panel is opened first; the
        // library draft is then created in the background in either case.
        var sessionJustCreated = HomeSessions.Count == 0 || ActiveSession is null;
        if (sessionJustCreated)
        {
            CreateSessionWithScript();
        }

        _ = CreateLibraryDraftForModeAsync(draft.SelectedMode, draft.HostScriptTemplate);
    }
    [RelayCommand]
    private void CreateSessionWithScript()
    {
        // The rail panel is set before GoToStudio so the studio opens on the Live panel.
        SetStudioRailPanel(StudioRailPanel.Live);
        GoToStudio();
        ApplyAppMode();
    }
    [RelayCommand]
    private async Task LibraryEditLiveScriptAsync(LibraryLiveScriptRowVm? row)
    {
        if (row is null)
        {
            return;
        }

        // Host scripts are not edited in the studio. They open in the settings section for host
        // scripts with the row's template preselected.
        if (string.Equals(row.ScriptKind, "host", StringComparison.OrdinalIgnoreCase))
        {
            _settingsViewModel.LoadSelectedHostScriptEditor(row.HostScriptTemplateId);
            _settingsViewModel.SetCurrentSettingsSection(SettingsSection.HostScripts);
            GoToSettings();
            ApplyAppMode();
            OperationStatus = "호스트 스크립트 설정에서 편집합니다.";
            return;
        }

        var mode = _avatarModes.FirstOrDefault(m => string.Equals(m.Id, row.ModeId, StringComparison.OrdinalIgnoreCase));
        if (mode is not null)
        {
            // The pending mode id is compared before SetPendingLiveMode runs, so the draft is
            // reloaded from the library row only when the pending mode actually changes.
            var selectionChanged = !string.Equals(_pendingAvatarModeId, mode.Id, StringComparison.OrdinalIgnoreCase);
            SetPendingLiveMode(mode, clearSelectionStatus: true);
            if (selectionChanged)
            {
                RefreshLiveDraftFromLibraryVm(row);
            }
        }

        SetStudioRailPanel(StudioRailPanel.Script);
        GoToStudio();
        // The workspace load is started without awaiting, so the studio shows before it completes.
        _ = LoadSessionWorkspaceAsync();
        ApplyAppMode();
    }
    [RelayCommand]
    private async Task LibraryRefreshLiveScriptAsync(LibraryLiveScriptRowVm? row)
    {
        // Host rows have no server draft to refresh, so they are ignored.
        if (row is null || string.Equals(row.ScriptKind, "host", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // The loaded draft is saved back through the project API, then the library view model
            // and the model workspace pick up the current project without a status update.
            var draft = await LoadLibraryLiveScriptDraftInternalAsync(row, CancellationToken.None);
            var saved = await _liveScriptProjectApiClient.SaveDraftAsync(row.ModeId, draft);
            RefreshLiveDraftFromLibraryVm(row);
            _modelWorkspaceViewModel.ApplyLiveScriptDraft(CurrentLiveScriptProject, updateStatus: false);
            OperationStatus = "서버에서 최신 스크립트를 가져왔습니다.";
        }
        catch (Exception ex)
        {
            OperationStatus = $"서버에서 가져오기 실패: {ex.Message}";
        }
    }
    [RelayCommand]
    private async Task LibraryCreateSessionFromLiveScriptAsync(LibraryLiveScriptRowVm? row)
    {
        if (row is null || string.Equals(row.ScriptKind, "host", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The row's mode becomes the pending mode when one exists. Otherwise the session is still
        // created, using whatever mode is already pending.
        var mode = _avatarModes.FirstOrDefault(m => string.Equals(m.Id, row.ModeId, StringComparison.OrdinalIgnoreCase));
        if (mode is not null)
        {
            SetPendingLiveMode(mode, true);
        }

        try
        {
            var draft = await LoadLibraryLiveScriptDraftInternalAsync(row, CancellationToken.None);
            RefreshLiveDraftFromLibraryVm(row);
            _modelWorkspaceViewModel.ApplyLiveScriptDraft(CurrentLiveScriptProject, updateStatus: false);

            var liveDraft = CurrentLiveScriptProject;
            // With TTS on, the provider is resolved to the preferred one. The voice id is taken
            // from the selected Google voice only for "google-cloud-tts" (keeping the old id when
            // none is selected), and is cleared for any other provider.
            if (liveDraft.TtsEnabled)
            {
                liveDraft.Tts.Enabled = true;
                liveDraft.Tts.ProviderId = ResolvePreferredTtsProviderId(liveDraft.Tts.ProviderId);
                liveDraft.Tts.VoiceProviderId = string.Equals(liveDraft.Tts.ProviderId, "google-cloud-tts", StringComparison.OrdinalIgnoreCase)
                    ? (SelectedGoogleVoice?.Id ?? liveDraft.Tts.VoiceProviderId)
                    : string.Empty;
            }

            // The adjusted draft is saved before the session opens, so the snapshot below captures
            // these TTS settings.
            await _liveScriptProjectApiClient.SaveDraftAsync(row.ModeId, liveDraft);
            _modelWorkspaceViewModel.ApplyLiveScriptDraft(liveDraft, updateStatus: false);

            CreateSessionWithScript();
            // A snapshot is taken only when an active session with a non-empty id exists after
            // navigating.
            if (ActiveSession?.Id is { Length: > 0 } sessionId)
            {
                await _liveScriptProjectSessionApiClient.SnapshotSessionLiveScriptAsync(sessionId);
                await RefreshSessionLiveScriptSnapshotAsync(sessionId);
            }

            OperationStatus = $"「{row.Title}」 스크립트로 세션을 만들었습니다.";
        }
        catch (Exception ex)
        {
            OperationStatus = $"스크립트로 세션 만들기 실패: {ex.Message}";
        }
    }
    [RelayCommand]
    private async Task LibraryDuplicateLiveScriptAsync(LibraryLiveScriptRowVm? row)
    {
        if (row is null || string.Equals(row.ScriptKind, "host", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            var draft = await LoadLibraryLiveScriptDraftInternalAsync(row, CancellationToken.None);
            // For "fusion" and "router" modalities the copy gets the shared cache key; every other
            // modality gets an empty key.
            var copy = draft.Clone();
            copy.CacheKey = draft.Modality is "fusion" or "router"
                ? ResolveSharedLiveScriptCacheKey(copy)
                : "";
            // The copy's name is the source's display name with a suffix. Its reading, scene and
            // motion scripts are rebuilt from the copy, so they follow its new name and cache key.
            copy.ProjectName = $"{GetLiveScriptDisplayName(draft)} 복사";
            copy.ReadingScript = BuildTtsReadingScript(copy);
            copy.SceneScript = BuildLiveScenePrompt(copy);
            copy.MotionScript = BuildMotionPrompt(copy);

            var saved = await _liveScriptProjectApiClient.SaveDraftAsync(row.ModeId, copy);
            // If the saved copy is the active simple-script draft, the tracked draft id moves to
            // the copy's project id.
            if (IsActiveSimpleScriptDraft(saved))
            {
                _simpleScriptDraftId = saved.ProjectId;
            }
            await RefreshLiveScriptLibraryAsync(_liveScriptLibrarySearch);

            // Media is saved only for fusion or router copies that have a speech video; all other
            // copies count as a media success. A media failure is reported, but the copy stays in
            // the library.
            var saveMedia = copy.Modality is "fusion" or "router" && HasLiveScriptSpeechVideo(saved)
                ? await SaveLibraryLiveScriptMediaAsync(row.ModeId, FindLibraryModeAssets(row.ModeId), saved, forceRegenerate: false)
                : LibraryManualMediaSaveResult.Success;
            if (!saveMedia.IsSuccess)
            {
                OperationStatus = $"복사본은 저장됐지만 미디어 저장 실패: {saveMedia.Status}";
            }
            else
            {
                OperationStatus = "스크립트를 복제해 라이브러리에 추가했습니다.";
            }
        }
        catch (Exception ex)
        {
            OperationStatus = $"스크립트 복제 실패: {ex.Message}";
        }
    }
    [RelayCommand]
    private async Task LibraryDeleteLiveScriptAsync(LibraryLiveScriptRowVm? row)
    {
        if (row is null || string.Equals(row.ScriptKind, "host", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // After the server delete, the active session's live script is snapshotted again.
            // Selected and current projects each get their own Clone() of it and the model
            // workspace is updated.
            await _liveScriptProjectApiClient.DeleteDraftAsync(row.ModeId);
            var sid = ActiveSession?.Id;
            if (!string.IsNullOrWhiteSpace(sid))
            {
                // Snapshot failures are swallowed, so the delete is still reported as successful
                // and the library is still refreshed.
                try
                {
                    var session = await _liveScriptProjectSessionApiClient.SnapshotSessionLiveScriptAsync(sid);
                    if (session is not null)
                    {
                        SelectedLiveScriptProject = session.Clone();
                        CurrentLiveScriptProject = session.Clone();
                        _modelWorkspaceViewModel.ApplyLiveScriptDraft(CurrentLiveScriptProject, updateStatus: false);
                    }
                }
                catch
                {
                    // ignore
                }
            }

            await RefreshLiveScriptLibraryAsync(_liveScriptLibrarySearch);
            OperationStatus = "라이브러리에서 삭제했습니다.";
        }
        catch (Exception ex)
        {
            OperationStatus = $"스크립트 삭제 실패: {ex.Message}";
        }
    }
    [RelayCommand]
    private void CloseLiveScriptPicker()
    {
        _isLiveScriptPickerOpen = false;
        ApplyAppMode();
    }
    [RelayCommand]
    private async Task PickLiveScriptAsync(LibraryLiveScriptRowVm? row)
    {
        if (row is null)
        {
            return;
        }

        // Host rows behave as in editing, opening the host script settings, but they also close
        // the picker.
        if (string.Equals(row.ScriptKind, "host", StringComparison.OrdinalIgnoreCase))
        {
            _settingsViewModel.LoadSelectedHostScriptEditor(row.HostScriptTemplateId);
            _settingsViewModel.SetCurrentSettingsSection(SettingsSection.HostScripts);
            GoToSettings();
            _isLiveScriptPickerOpen = false;
            ApplyAppMode();
            OperationStatus = "호스트 라이브러리에서 선택했습니다.";
            return;
        }

        // When the row's mode exists, it becomes pending and its scripts are loaded. Defaults are
        // then applied to that mode, or to CurrentAvatarMode when no mode matched.
        var mode = _avatarModes.FirstOrDefault(m => string.Equals(m.Id, row.ModeId, StringComparison.OrdinalIgnoreCase));
        if (mode is not null)
        {
            SetPendingLiveMode(mode, true);
            await LoadLiveScriptsForPendingSelectionAsync();
        }

        ApplySelectedAvatarModeDefaults(mode ?? CurrentAvatarMode);
        _isLiveScriptPickerOpen = false;
        // Selections are committed to the session before the workspace refresh, so the refresh
        // reads the new selection. Narration may then be generated, and the library panel switches
        // to Script.
        CommitLiveSelectionsToSession();
        await RefreshSessionWorkspaceCoreAsync(ActiveSession?.Id);
        await MaybeGenerateNarrationFromPickerAsync();
        _libraryRightPanel = LibraryRightPanel.Script;
        ApplyAppMode();
    }
    [RelayCommand]
    private async Task LiveScriptPickerCreateAsync(AvatarModeOption? mode)
    {
        if (mode is null)
        {
            return;
        }

        // The picker is closed before the draft is created, so the picker does not stay open
        // during creation.
        _isLiveScriptPickerOpen = false;
        await CreateLibraryDraftForModeAsync(mode);
    }
    [RelayCommand]
    private async Task EditSessionLiveScriptAsync()
    {
        _simpleScriptMinimized = false;
        // The in-memory editable draft is used first. Otherwise the session's snapshot is loaded
        // and checked again, and if neither yields a draft the tracked draft id stays as it was.
        if (ActiveWorkspaceEditableDraft is { } currentDraft)
        {
            _simpleScriptDraftId = currentDraft.ProjectId;
        }
        else if (ActiveSession?.Id is { Length: > 0 } sessionId)
        {
            await RefreshSessionLiveScriptSnapshotAsync(sessionId);
            if (ActiveWorkspaceEditableDraft is { } loadedDraft)
            {
                _simpleScriptDraftId = loadedDraft.ProjectId;
            }
        }

        SetStudioRailPanel(StudioRailPanel.Script);
        UpdateHeaderConnectionSummary();
        ApplyAppMode();
    }
    [RelayCommand]
    private async Task ChangeSessionLiveScriptAsync()
    {
        _simpleScriptMinimized = false;

        // A locked session script cannot be swapped; the picker stays closed and only a status
        // message is shown.
        if (HasActiveSessionScriptLocked)
        {
            OperationStatus = "잠금 해제 후 변경할 수 있습니다. · Unlock to change live script.";
            return;
        }

        // Opening the picker closes the narration overlay and clears its preview. It then reloads
        // the library with the current search and takes the pending mode from the active draft's
        // ModeId, falling back to the current mode.
        _isLiveScriptPickerOpen = true;
        CloseNarrationOverlay();
        ClearNarrationPreview();
        await RefreshLiveScriptLibraryAsync(_liveScriptLibrarySearch);
        var active = ActiveWorkspaceEditableDraft;
        var mode = _avatarModes.FirstOrDefault(m => string.Equals(m.Id, active?.ModeId, StringComparison.OrdinalIgnoreCase))
            ?? CurrentAvatarMode;
        SetPendingLiveMode(mode);
        await LoadLiveScriptsForPendingSelectionAsync();
        ApplyAppMode();
    }
    [RelayCommand]
    private async Task LiveScriptPickerCreateTemplateAsync(LiveScriptTemplateVm? template)
    {
        if (template is null)
        {
            return;
        }

        _isLiveScriptPickerOpen = false;
        // The custom blank template opens the full creation wizard instead of building from a
        // template.
        if (string.Equals(template.TemplateId, LiveScriptTemplateVm.CustomBlankTemplateId, StringComparison.OrdinalIgnoreCase))
        {
            LibraryCreateLiveScript();
            return;
        }

        await CreateLibraryDraftFromTemplateAsync(template);
    }
    [RelayCommand]
    private async Task SpeakComposerAsync()
    {
        // Edits are refused while the session script is locked.
        if (HasActiveSessionScriptLocked)
        {
            OperationStatus = "잠금 해제 후 스크립트를 편집할 수 있습니다. · Unlock to edit live script.";
            return;
        }

        // Voices are refreshed and the selections normalized against the catalog before the draft
        // is read.
        await RefreshGoogleTtsVoicesAsync();
        NormalizeGoogleVoiceSelectionsForCatalog();
        // The clone is taken before the preview update, so the change check and notice below
        // compare against the state from before this edit.
        var previousDraft = CloneLiveScriptProject(CurrentLiveScriptProject);
        UpdateScriptPreviewDraft();

        var formDraft = GetActiveLiveScriptFormDraft();
        var normalizationStatusMessage = ConsumeLiveScriptNormalizationStatus(formDraft);
        var canGenerateNarration = GetLocalNarrationOptions(formDraft).Any();
        // When the form asks for a different mode, that mode's draft is opened or created. The
        // form draft, normalization message and narration capability are then read again from the
        // new draft, and any switch notice becomes the status.
        var modeSwitch = TryResolveSwitchedLiveMode(formDraft);
        if (modeSwitch is not null)
        {
            await OpenOrCreateLiveScriptDraftForModeAsync(modeSwitch.NextMode);
            formDraft = GetActiveLiveScriptFormDraft();
            UpdateScriptPreviewDraft();
            normalizationStatusMessage = ConsumeLiveScriptNormalizationStatus(formDraft);
            canGenerateNarration = GetLocalNarrationOptions(formDraft).Any();
            if (!string.IsNullOrWhiteSpace(modeSwitch.Notice))
            {
                OperationStatus = modeSwitch.Notice;
            }
        }

        await LoadSharedAvatarAssetsForLiveScriptAvatar(formDraft.AvatarId);

        // Narration is generated only when local narration options exist. Its reading script is
        // applied only when generation returned a result and the form has TTS enabled.
        if (canGenerateNarration)
        {
            var narration = await TryGenerateNarrationVariantsForEditSyncAsync(formDraft, CancellationToken.None);

            if (narration is not null)
            {
                if (formDraft.TtsEnabled)
                {
                    // With a selected library script, the work is done on a clone of the editable
                    // draft, or of the current project when there is none. The clone gets the TTS
                    // baseline and the new reading script.
                    if (_selectionViewModel.HasSelectedLiveScript)
                    {
                        var editableDraft = ActiveWorkspaceEditableDraft;
                        var snapshot = editableDraft is not null
                            ? editableDraft.Clone()
                            : CurrentLiveScriptProject.Clone();
                        snapshot = ApplyTtsBaselineForLiveScriptModality(snapshot);
                        snapshot.ReadingScript = narration.ReadingScript ?? string.Empty;

                        // The clone replaces the editable draft in the local list only if that
                        // draft was in the list; IndexOf returns -1 when it is absent, and -1 is
                        // also used when there is no editable draft.
                        var editableIndex = editableDraft is null ? -1 : _localLiveScriptDrafts.IndexOf(editableDraft);
                        if (editableIndex >= 0)
                        {
                            _localLiveScriptDrafts[editableIndex] = snapshot;
                        }

                        // The clone becomes the current project only when its project id matches
                        // the selected project (case-insensitive).
                        if (string.Equals(SelectedLiveScriptProject.ProjectId, snapshot.ProjectId, StringComparison.OrdinalIgnoreCase))
                        {
                            CurrentLiveScriptProject = snapshot;
                        }

                        _modelWorkspaceViewModel.ApplyLiveScriptDraft(snapshot, updateStatus: false);
                        UpdateScriptPreviewDraft();
                    }
                    else
                    {
                        // Without a selected library script, the form draft itself is changed and
                        // the selected live script is saved right away.
                        ApplyTtsBaselineForLiveScriptModality(formDraft);
                        formDraft.ReadingScript = narration.ReadingScript ?? string.Empty;
                        _modelWorkspaceViewModel.ApplyLiveScriptDraft(formDraft, updateStatus: false);
                        UpdateScriptPreviewDraft();
                        SaveSelectedLiveScript();
                    }
                }
            }
        }

        // The form is written back to the project, and the result is read from
        // CurrentLiveScriptProject for the comparison.
        WriteLiveScriptFromFormModel(showStatus: false);
        var updatedDraft = CurrentLiveScriptProject;
        // Any meaningful change against the earlier clone turns beauty retouching off in the
        // updated draft's direction settings.
        if (HasMeaningfulLiveScriptChanges(previousDraft, updatedDraft))
        {
            updatedDraft.Direction.BeautyRetouching = false;
        }

        var notice = BuildLiveScriptEditSyncNotice(previousDraft, updatedDraft);
        var extendedInfo = BuildLiveScriptExtendedInfo(updatedDraft);
        // One feedback line combines the edit notice, the normalization message and the extended
        // script info, and it is passed to the persist step.
        var feedbackLine = BuildSimpleScriptFeedbackLine(updatedDraft, notice, normalizationStatusMessage, extendedInfo);

        var backgroundSave = await PersistLiveScriptChangesAfterSpeakAsync(updatedDraft, feedbackLine);

        // A banner is built from the draft's live sync status and summary plus the sync
        // preparation status. It is shown for 4.2 seconds only when one is returned.
        var syncBanner = ResolveLiveSyncNoticeBanner(
            updatedDraft.Live.SyncStatus,
            updatedDraft.Live.SyncSummary,
            RegionitaSyncPreparationStatus());
        if (syncBanner.HasValue)
        {
            ShowLiveSessionNotification(
                syncBanner.Value.Message,
                syncBanner.Value.Title,
                syncBanner.Value.Type,
                expirationTime: TimeSpan.FromSeconds(4.2));
        }

        ApplyAppMode();
    }
    [RelayCommand]
    private async void ToggleAvatarLibraryExpanded()
    {
        // The avatar and decor libraries are mutually exclusive: opening one closes the other and
        // loads the expanded assets. Closing skips the load, and the scroll happens only on a
        // closed-to-open change.
        var wasExpanded = IsAvatarLibraryExpanded;
        _avatarLibraryExpanded = !IsAvatarLibraryExpanded;

        if (IsAvatarLibraryExpanded)
        {
            _decorLibraryExpanded = false;
            await EnsureExpandedLibraryAssetsLoadedAsync();
        }

        NotifyPropertyChanged(nameof(IsAvatarLibraryExpanded));
        NotifyPropertyChanged(nameof(IsDecorLibraryExpanded));
        NotifyPropertyChanged(nameof(IsLibraryAssetLibraryExpanded));
        ApplyAppMode();

        if (IsAvatarLibraryExpanded && !wasExpanded)
        {
            await ScrollExpandedLibraryToAssetPanelAsync(_avatarExpandedListScrollViewer);
        }
    }
    [RelayCommand]
    private async void ToggleDecorLibraryExpanded()
    {
        // Mirrors the avatar toggle: opening the decor library closes the avatar library, and the
        // scroll happens only when the decor library was closed before.
        var wasExpanded = IsDecorLibraryExpanded;
        _decorLibraryExpanded = !IsDecorLibraryExpanded;

        if (IsDecorLibraryExpanded)
        {
            _avatarLibraryExpanded = false;
            await EnsureExpandedLibraryAssetsLoadedAsync();
        }

        NotifyPropertyChanged(nameof(IsAvatarLibraryExpanded));
        NotifyPropertyChanged(nameof(IsDecorLibraryExpanded));
        NotifyPropertyChanged(nameof(IsLibraryAssetLibraryExpanded));
        ApplyAppMode();

        if (IsDecorLibraryExpanded && !wasExpanded)
        {
            await ScrollExpandedLibraryToAssetPanelAsync(_decorExpandedListScrollViewer);
        }
    }
    [RelayCommand]
    private async Task ImportValraLinAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "ValraLin 가져오기 · Import avatar pack",
            Filter = "ValraLin (*.valralin.zip)|*.valralin.zip|ZIP (*.zip)|*.zip|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The pack must preview as valid and carry a non-blank PackId; otherwise the preview's
        // error, or a missing-manifest message, is shown.
        var preview = _valralinSharingLocalService.PreviewImport(dialog.FileName);
        if (!preview.IsValid || string.IsNullOrWhiteSpace(preview.Manifest?.PackId))
        {
            OperationStatus = $"가져오기 실패: {preview.ErrorMessage ?? "manifest가 없습니다."}";
            return;
        }

        // If any library avatar already matches the pack id, the import keeps both copies; when
        // nothing matches, the Skip policy is passed.
        var conflict = _library.EnumerateAvatarAssets()
            .Any(x => ProductManifestIdentityResolver.MatchesValraLinId(x.Manifest, preview.Manifest.PackId));

        var result = await _valralinSharingLocalService.ImportAsync(new ValralinImportOptions(
            dialog.FileName,
            conflict ? ValralinConflictPolicy.KeepBoth : ValralinConflictPolicy.Skip));

        if (!result.IsSuccess)
        {
            OperationStatus = $"가져오기 실패: {result.Message}";
            return;
        }

        // After a successful import, the library assets are reloaded and the avatar and decor
        // surfaces rebuilt from disk before the session summaries are notified.
        await EnsureLibraryAssetsLoadedAsync(ActiveHomeSessionDetail);
        RefreshAvatarLibrarySurfaceFromDisk();
        RefreshDecorLibrarySurfaceFromDisk();
        NotifyPropertyChanged(nameof(SessionAvatarLibrary));
        NotifyPropertyChanged(nameof(SessionDecorLibrary));
        NotifyPropertyChanged(nameof(ActiveSessionAvatarSummary));
        OperationStatus = result.Message;
    }

    [RelayCommand]
    private async Task ExportValraLinAsync(HomeSessionCardVm? card)
    {
        // The card's session id is used first, then the active session's. Without either, the
        // export stops with a prompt to open a session.
        var sessionId = card?.SessionId ?? ActiveSession?.Id;
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            OperationStatus = "먼저 발표 세션을 열어 주세요.";
            return;
        }

        var assetFolder = LibraryModeAssets?.AssetFolder;
        // The manifest comes from the active session, or else is loaded from the mode's asset
        // folder. Export needs a valid profile, an avatar id and an existing asset folder.
        var manifest = ResolveActiveSessionManifest()
            ?? await LoadManifestFromAssetFolderAsync(assetFolder, CancellationToken.None);
        if (manifest?.CaldazaProfile is null
            || string.IsNullOrWhiteSpace(manifest.AvatarId)
            || !manifest.CaldazaProfile.IsValid
            || string.IsNullOrWhiteSpace(assetFolder)
            || !Directory.Exists(assetFolder))
        {
            OperationStatus = "공유할 아바타가 없습니다. 발표 세션에서 아바타를 선택해 주세요.";
            return;
        }

        var saveDialog = new SaveFileDialog
        {
            Title = "ValraLin 내보내기 · Export avatar pack",
            Filter = "ValraLin (*.valralin.zip)|*.valralin.zip|ZIP (*.zip)|*.zip|All files (*.*)|*.*",
            FileName = $"{SanitizeAvatarPackFileName(manifest.Name)}.valralin.zip",
            OverwritePrompt = true
        };

        if (saveDialog.ShowDialog() != true)
        {
            return;
        }

        // The pack includes the live script draft built from the model workspace, the selected
        // ambient track file name and the manifest's profile.
        var sessionScript = _modelWorkspaceViewModel.BuildLiveScriptDraft();
        var result = await _valralinSharingLocalService.ExportAsync(new ValralinExportOptions(
            assetFolder,
            saveDialog.FileName,
            ActiveAmbientBgmTrackFileName: AmbientBgmTracks.SelectedTrackFileName,
            AvatarOverride: manifest.CaldazaProfile,
            SessionScript: sessionScript));

        // On success the status names the folder the pack was saved into, not the full file path.
        OperationStatus = result.IsSuccess
            ? $"{result.Message} → {Path.GetDirectoryName(saveDialog.FileName)}"
            : $"내보내기 실패: {result.Message}";
    }

    /// <summary>
    /// The name is cut at the first of these separators found, in list order, if it sits after
    /// position 0. For example, "Luna (Copy)" becomes "Luna" and "Luna_2" becomes "Luna", but "_x"
    /// stays "_x". Invalid file-name characters and '@' then become '_', and outer spaces and dots
    /// are trimmed. For example, "a@b.." becomes "a_b". A blank result falls back to "caldaza-avatar".
    /// </summary>
    private static string SanitizeAvatarPackFileName(string? value)
    {
        var fallback = string.IsNullOrWhiteSpace(value) ? "caldaza-avatar" : value.Trim();
        foreach (var separator in new[] { " (Copy)", " ()", "_" })
        {
            var index = fallback.IndexOf(separator, StringComparison.Ordinal);
            if (index > 0)
            {
                fallback = fallback[..index];
                break;
            }
        }

        var invalid = Path.GetInvalidFileNameChars();
        var chars = fallback.Select(ch => invalid.Contains(ch) || ch == '@' ? '_' : ch).ToArray();
        // Spaces are trimmed before dots, so " .a. " becomes ".a." and then "a".
        var sanitized = new string(chars).Trim().Trim('.');
        return string.IsNullOrWhiteSpace(sanitized) ? "caldaza-avatar" : sanitized;
    }
    [RelayCommand]
    private async Task TakeSessionLockAsync()
    {
        // The command needs an active session with a non-empty id and a lock client; otherwise it
        // does nothing.
        if (ActiveSession?.Id is not { Length: > 0 } sessionId
            || _sessionSharedLockApiClient is null)
        {
            return;
        }

        try
        {
            // The lock is taken over outright, and the returned state goes straight into the local
            // lock refresh.
            var state = await _sessionSharedLockApiClient.TakeoverLockAsync(
                sessionId,
                CancellationToken.None);
            await RefreshSessionLockStateAsync(sessionId, state);
        }
        catch (Exception ex)
        {
            OperationStatus = $"잠금을 가져오지 못했습니다: {ex.Message}";
        }
    }
    [RelayCommand]
    private async Task SaveProductEditorAsync()
    {
        // The editor product is saved through the tabs helper. The session surface and editor
        // state are refreshed only on success, and a failure changes no status here.
        var result = ManualProductList.Tabs.SaveEditorProduct(UpdateSelectedProductContext);
        if (result.Success)
        {
            RefreshActiveSessionSurfaceAfterBatch();
            RefreshProductEditorState();
        }
    }
    [RelayCommand]
    private async Task CloseProductEditorAsync()
    {
        await ManualProductList.Tabs.CloseProductEditorAsync(SelectedProduct, ProductEditor);
    }
    [RelayCommand]
    private void PickQuickSessionAvatar(QuickSessionAvatarVm? avatar)
    {
        PickQuickSessionAvatarCore(avatar);
    }
    [RelayCommand]
    private async Task RunProductAiAnalysisAsync()
    {
        if (SelectedProduct is null)
        {
            return;
        }

        // Pending editor values are pushed into the selected product first, so the analysis
        // request reads the latest edits.
        ManualProductList.Tabs.ApplyEditorToSelectedProduct(ApplySnapshot);

        // Role, Handling, Material and Specs are always sent as null; only the listed product
        // fields feed the analysis.
        var payload = new ProductAiAnalysisRequest(
            SelectedProduct.ProductId,
            SelectedProduct.Name,
            SelectedProduct.Brand,
            SelectedProduct.Category,
            SelectedProduct.Source,
            SelectedProduct.Summary,
            SelectedProduct.Highlights,
            SelectedProduct.Constraints,
            SelectedProduct.Tone,
            Role: null,
            Handling: null,
            Material: null,
            Specs: null);

        var result = await ManualProductList.Tabs.RunEditorAiAnalysisAsync(
            payload,
            ApplyProductDetailSnapshot,
            ApplyTimestampFields);
        // On success only the editor state is refreshed; on failure the helper's status message is
        // shown.
        if (result.Success)
        {
            RefreshProductEditorState();
            return;
        }

        OperationStatus = result.Status;
    }
    [RelayCommand]
    private async Task UploadProductImagesAsync()
    {
        if (SelectedProduct is null)
        {
            OperationStatus = "먼저 상품을 선택해 주세요.";
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "상품 이미지 선택",
            Multiselect = true,
            CheckFileExists = true,
            Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|All files|*.*"
        };

        // Cancelling or choosing no files ends the command with no status change.
        if (dialog.ShowDialog() != true || dialog.FileNames.Length == 0)
        {
            return;
        }

        // Only the first selected file is uploaded, even though the dialog allows several. A null
        // upload result ends the command quietly.
        var selectedFile = dialog.FileNames[0];
        var upload = await _localProductProjectApiClient.UploadTvcAsync(
            selectedFile,
            CancellationToken.None);
        if (upload is null)
        {
            return;
        }

        // The returned snapshot is applied without awaiting, so the status line is set before the
        // editor finishes updating.
        _ = ApplyEditorSnapshotAsync(upload.AppliedSnapshot);
        OperationStatus = $"{upload.Message} ({Path.GetFileName(selectedFile)})";
    }
    [RelayCommand]
    private async Task UploadProductTvcAsync()
    {
        if (SelectedProduct is null)
        {
            OperationStatus = "먼저 상품을 선택해 주세요.";
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "상품 TVC 선택",
            Filter = "Video|*.mp4;*.mov;*.m4v|All files|*.*"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var upload = await _localProductProjectApiClient.UploadTvcAsync(
            dialog.FileName,
            CancellationToken.None);
        if (upload is null)
        {
            return;
        }

        // As with images, the snapshot is applied in the background and the status shows the
        // upload message with the file name.
        _ = ApplyEditorSnapshotAsync(upload.AppliedSnapshot);
        OperationStatus = $"{upload.Message} ({Path.GetFileName(dialog.FileName)})";
    }
    [RelayCommand]
    private async void QuickSessionBack()
    {
        // Any step other than WebScriptHint goes back one step, then rebuilds the chips and banner
        // and refreshes the buttons in the background.
        if (QuickSession.CurrentStep is not QuickSessionStep.WebScriptHint)
        {
            QuickSession.OnNavigatedBack();
            RebuildQuickSessionSelectionChips();
            UpdateQuickSessionSearchBanner();
            _ = RefreshQuickSessionButtonStateAsync();
            return;
        }

        // From WebScriptHint the wizard returns to product confirmation. The rebuild, banner,
        // script preview and button refresh callbacks are passed in for the wizard to run.
        await QuickSession.NavigateBackToProductConfirmAsync(
            RebuildQuickSessionSelectionChips,
            UpdateQuickSessionSearchBanner,
            EnsureQuickSessionScriptPreviewAsync,
            RefreshQuickSessionButtonStateAsync);
    }
    [RelayCommand]
    private async Task QuickSessionNextAsync()
    {
        await QuickSession.AdvanceAsync(this);
    }
    [RelayCommand]
    private void CloseQuickSession()
    {
        QuickSession.Close();
    }
    [RelayCommand]
    private async Task QuickSessionAddProductAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Quick Session 상품 파일 가져오기",
            Filter = SessionProductImportFileFilter,
            Multiselect = false,
            CheckFileExists = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The chosen file is imported as a knowledge record, then saved as a product with status
        // "prepared" and an empty trailing list. Both product lists are reloaded afterwards.
        var record = await _productApplicationService.ImportKnowledgeAsync(new KnowledgeImportRequest(dialog.FileName));
        await _productApplicationService.SaveProductAsync(new ProductSaveRequest(
            record.Id,
            record.Name,
            record.Brand,
            record.Category,
            record.Source,
            record.Summary,
            record.Highlights,
            record.Constraints,
            "prepared",
            record.Tone,
            null,
            null,
            []));
        await LoadProductRecordsAsync();
        await LoadQuickSessionProductsAsync();
        OperationStatus = $"{record.Name} 상품 파일을 가져왔습니다.";
    }
    [RelayCommand]
    private async Task QuickSessionCreateAvatarAsync()
    {
        // The new avatar is a copy of "caldaza" named with a " Caldaza" suffix. For example, "Luna"
        // becomes "Luna Caldaza".
        var avatarName = string.Concat(QuickSession.NewAvatarName, " Caldaza");
        var createResult = await _modelingApplicationService.CreateCopyAsync("caldaza", avatarName);
        // A narration default is built from the new avatar's id and name and saved with the
        // workflow's all-live three-point configuration.
        var avatarNarrationDefault = BuildAvatarNarrationDefault(createResult.Id, avatarName);
        await _modelingApplicationService.SaveConfigAsync(new ModelingConfigSaveRequest(createResult.Id, CaldazaProductWorkflowDefaults.AllLiveThreePoints, avatarNarrationDefault));
        // The avatar library is reloaded, and the new avatar's option is picked through
        // AvatarPickCommand so it follows the same path as a manual pick; if no option matches,
        // nothing is picked.
        await LoadAvatarLibraryAsync(createResult.Id);
        var avatarOption = QuickSession.AvatarOptions.FirstOrDefault(x => string.Equals(x.Id, createResult.Id, StringComparison.OrdinalIgnoreCase));
        if (avatarOption is not null)
        {
            QuickSession.AvatarPickCommand.Execute(avatarOption);
        }

        OperationStatus = $"{avatarName} 아바타를 만들었습니다.";
    }
}
