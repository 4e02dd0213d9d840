/*
 * Drives the home screen's session cards through their lifecycle: opening a card in the studio,
 * forking a template into a new session, editing catalog templates through a scratch session,
 * deleting, renaming, reloading a session's cloud resources, and leaving the studio. Remote
 * library calls run first when the library is configured, and local card state is changed and
 * persisted with PersistHomeSessionCards after them. Every assignment to SelectedSession made here
 * is wrapped in the _suppressSessionActivate flag and reset in a finally block. The catalog
 * template fields are set together and cleared together. One modal is shared by session rename and
 * the general RequestTextAsync prompt, and _textPrompt decides which of the two a confirm serves.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Localization;
using WelroVex.Studio.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using WelroVex.Studio.Services;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using BrushConv = System.Windows.Media.BrushConverter;
using ColorConv = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;
using FlowDirection = System.Windows.FlowDirection;
using System.Windows.Threading;
using WelroVex.Studio.Themes;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Disk cache of downloaded catalog assets; RefreshSessionResourcesAsync evicts each asset here
    /// before downloading it again.
    /// </summary>
    private readonly ILibraryDiskCache _catalogCache;
    /// <summary>
    /// Card being renamed by the shared text modal; null while the modal is serving a
    /// RequestTextAsync prompt.
    /// </summary>
    private HomeSessionCardVm? _renameSessionTarget;
    /// <summary>
    /// True only while this file assigns SelectedSession itself, including the whole await of
    /// OpenStudioAsync; each place that sets it resets it in a finally block.
    /// </summary>
    private bool _suppressSessionActivate;
    /// <summary>
    /// Catalog template editor state. StartEdit/StartNew set these fields together and
    /// ClearCatalogTemplateEditorState resets them together.
    /// </summary>
    private bool _catalogTemplateEditorActive;
    /// <summary>
    /// Id of the template being edited; null when a brand-new catalog template is being created.
    /// </summary>
    private string? _catalogTemplateEditId;
    /// <summary>
    /// Id of the scratch session being worked on. For a new template it starts as the provisional
    /// local id and is replaced by the cloud id once creation succeeds.
    /// </summary>
    private string? _catalogTemplateWorkSessionId;
    private string _catalogTemplateDraftName = "";
    private string _catalogTemplateDraftIndustry = "";
    /// <summary>
    /// Compared with the selected card's id in LeaveEmptySessionAsync to decide whether leaving
    /// should also delete that card; it is cleared on each leave.
    /// </summary>
    private string? _unsavedNewSessionId;
    /// <summary>
    /// Pending result of RequestTextAsync. It is completed with null when cancelled or replaced by
    /// another prompt or a rename, and with the typed text on confirm.
    /// </summary>
    private TaskCompletionSource<string?>? _textPrompt;
    /// <summary>
    /// Checked through DenyWithout before using a template, deleting a session or opening the
    /// rename modal.
    /// </summary>
    public const string PermSessionsManage = "sessions.manage";
    /// <summary>Permission to edit a session's layout (videos, avatar, layers) in the studio.</summary>
    public const string PermSessionsLayout = "sessions.layout";
    /// <summary>
    /// Last known cloud revision and update time of the session. RefreshSessionResourcesAsync
    /// overwrites them only when the server document carries one of them.
    /// </summary>
    private long _sessionCloudRevision;
    private DateTimeOffset _sessionCloudUpdatedUtc;
    /// <summary>
    /// Text layers of the open studio canvas; IsStudioCanvasEmpty ignores layers whose text is
    /// blank.
    /// </summary>
    private readonly List<TextLayerDocument> _textLayers = new();

    [RelayCommand]
    private async Task OpenSession(HomeSessionCardVm? card)
    {
        // Unauthenticated users and null cards are ignored without any feedback.
        if (card is null || !IsAuthenticated)
        {
            return;
        }
        // Stamping and reordering happen before the studio opens, so the home list already shows
        // this card as most recent.
        NoteSessionOpenedLocally(card);

        // The flag stays raised for the whole OpenStudioAsync await, and the finally block lowers
        // it even if opening throws.
        _suppressSessionActivate = true;
        try
        {
            SelectedSession = card;
            await OpenStudioAsync();
        }
        finally
        {
            _suppressSessionActivate = false;
        }
    }

    /// <summary>
    /// Moves the card to the top of MySessions only if it is already in the list. Cards outside it,
    /// such as template cards or template working copies, get stamped but not inserted.
    /// </summary>
    private void NoteSessionOpenedLocally(HomeSessionCardVm card)
    {
        StampSessionOpened(card);
        if (MySessions.Contains(card))
        {
            MySessions.Remove(card);
            MySessions.Insert(0, card);
        }

        RefreshLibraryLists();
    }

    /// <summary>
    /// Uses the given time, or the current UTC time when none is passed. Only LastOpenedUtc and
    /// Subtitle are always overwritten.
    /// </summary>
    private static void StampSessionOpened(HomeSessionCardVm card, DateTimeOffset? at = null)
    {
        var when = at ?? DateTimeOffset.UtcNow;
        card.LastOpenedUtc = when;
        // UpdatedUtc is filled only when the card has none, so an existing server update time is
        // kept.
        card.UpdatedUtc ??= when;
        // "g" is the culture's short date plus short time pattern, applied after converting to
        // local time.
        var local = when.ToLocalTime().ToString("g");
        card.Subtitle = local;
        // The last-live label is replaced only when it is blank or still holds the "—"
        // placeholder, so a real last-live value survives.
        if (string.IsNullOrWhiteSpace(card.LastLiveLabel) || card.LastLiveLabel == "—")
        {
            card.LastLiveLabel = local;
        }
    }

    [RelayCommand]
    private async Task UseTemplate(HomeSessionCardVm? card)
    {
        // The permission check comes first, so a denied user gets DenyWithout's handling even for
        // invalid cards.
        if (DenyWithout(PermSessionsManage)) return;
        if (card is null || !card.IsTemplate || !IsAuthenticated) return;
        // The add-template slot only means something to catalog editors; for everyone else
        // clicking it does nothing.
        if (card.IsAddTemplateSlot)
        {
            if (!IsTemplateCatalogEditor) return;
            await StartNewCatalogTemplateAsync().ConfigureAwait(true);
            return;
        }
        // Catalog editors open the template itself for editing instead of forking a personal
        // session from it.
        if (IsTemplateCatalogEditor)
        {
            await StartEditCatalogTemplateAsync(card).ConfigureAwait(true);
            return;
        }

        // Forks a personal session from the template on the server. If the fork returns null or
        // fails with anything other than the session limit, control falls through and the template
        // card itself is opened.
        if (_remoteLibrary.IsConfigured)
        {
            try
            {
                var fork = await _remoteLibrary.ForkSessionFromTemplateAsync(card.Id, card.Title).ConfigureAwait(true);
                if (fork is not null)
                {
                    // The new card starts with a "—" last-live placeholder and a draft badge.
                    var hc = new HomeSessionCardVm(fork.Id, fork.Title, DateTime.Now.ToString("g"), isTemplate: false, isPortrait: fork.IsPortrait)
                    {
                        LastLiveLabel = "—",
                        StatusBadge = "Nháp",
                    };
                    // The fork's last-opened time is preferred over its update time, and the
                    // current time is used when both are null.
                    StampSessionOpened(hc, fork.LastOpenedUtc ?? fork.UpdatedUtc);
                    // The new card is already at index 0, so NoteSessionOpenedLocally inside
                    // OpenSession moves it to that same position.
                    MySessions.Insert(0, hc);
                    PersistHomeSessionCards();
                    RefreshHomeStats();
                    await OpenSession(hc).ConfigureAwait(true);
                    return;
                }
            }
            catch (SessionLimitReachedException sle)
            {
                // The session limit is reported as an upgrade offer, and nothing is opened.
                await OfferUpgradeForSessionLimitAsync(sle).ConfigureAwait(true);
                return;
            }
            catch
            {
                // offline fallback below
            }
        }

        // Offline fallback, also reached when the fork returned null: the template card is opened
        // as it is.
        await OpenSession(card).ConfigureAwait(true);
    }

    /// <summary>
    /// Opens a catalog template for editing. It forks a scratch copy on the server, records the
    /// editor state, and opens a working card that carries the template's title, industry and
    /// thumbnail but has the fork's id.
    /// </summary>
    private async Task StartEditCatalogTemplateAsync(HomeSessionCardVm templateCard)
    {
        if (!_remoteLibrary.IsConfigured)
        {
            LastError = "API chưa kết nối — không sửa được template.";
            return;
        }

        try
        {
            IsBusy = true;
            BusyMessage = "Đang mở template…";
            // Yielding at Render priority lets the busy overlay draw before the network call
            // starts.
            await Dispatcher.Yield(DispatcherPriority.Render);

            var fork = await _remoteLibrary
                .ForkSessionFromTemplateAsync(templateCard.Id, templateCard.Title, catalogEditScratch: true)
                .ConfigureAwait(true);
            if (fork is null)
            {
                LastError = "Không mở được template.";
                // There is no finally block here, so every exit path clears the busy overlay
                // itself.
                IsBusy = false;
                BusyMessage = "";
                return;
            }

            // Editor state is set before the studio opens so the UI properties raised by
            // NotifyCatalogTemplateEditorUi are correct when the studio appears.
            _catalogTemplateEditorActive = true;
            _catalogTemplateEditId = templateCard.Id;
            _catalogTemplateWorkSessionId = fork.Id;
            _catalogTemplateDraftName = templateCard.Title;
            _catalogTemplateDraftIndustry = templateCard.Industry ?? "";
            NotifyCatalogTemplateEditorUi();

            // Subtitle and badge mark the card as a template being edited.
            var working = new HomeSessionCardVm(fork.Id, templateCard.Title, "Đang sửa template", false, fork.IsPortrait)
            {
                Industry = templateCard.Industry ?? "",
                StatusBadge = "Sửa template",
            };
            if (templateCard.HasThumbnail && templateCard.Thumbnail is not null)
            {
                working.SetThumbnail(templateCard.ThumbnailPath, templateCard.Thumbnail);
            }

            // The busy overlay is cleared before OpenSession so the studio isn't opened behind it.
            IsBusy = false;
            BusyMessage = "";
            await OpenSession(working).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // Editor state may already have been set before the failure, so it is cleared to avoid
            // leaving the studio in template-edit mode.
            ClearCatalogTemplateEditorState();
            IsBusy = false;
            BusyMessage = "";
        }
    }

    /// <summary>
    /// Starts a new catalog template at once with a local provisional session. The cloud scratch
    /// session is created in the background and linked later if the user is still on the
    /// provisional card.
    /// </summary>
    private async Task StartNewCatalogTemplateAsync()
    {
        if (!IsTemplateCatalogEditor)
        {
            LastError = "Tài khoản không có quyền tạo template catalog.";
            return;
        }

        // The provisional id is "sess-" followed by the first 16 of the Guid's 32 hex digits, for
        // example "sess-" plus 16 characters.
        var provisional = new HomeSessionCardVm(
            "sess-" + Guid.NewGuid().ToString("N")[..16],
            "Template mới",
            "Thêm template",
            isTemplate: false,
            isPortrait: true)
        {
            StatusBadge = "Thêm template",
        };

        _catalogTemplateEditorActive = true;
        _catalogTemplateEditId = null;
        _catalogTemplateWorkSessionId = provisional.Id;
        _catalogTemplateDraftName = "Template mới";
        _catalogTemplateDraftIndustry = "";
        NotifyCatalogTemplateEditorUi();

        SelectedSession = provisional;
        ResetStudioWorkspaceForNewSessionAsync();

        // The cloud registration runs without being awaited, so the studio is usable at once. Its
        // outcome is handled inside EnsureCatalogTemplateScratchRemoteAsync.
        _ = EnsureCatalogTemplateScratchRemoteAsync(provisional);

        await Task.CompletedTask.ConfigureAwait(true);
    }

    /// <summary>
    /// Creates the cloud scratch session for a provisional template card. If the provisional card
    /// is still selected, it swaps in a card carrying the cloud id.
    /// </summary>
    private async Task EnsureCatalogTemplateScratchRemoteAsync(HomeSessionCardVm provisional)
    {
        if (!_remoteLibrary.IsConfigured || provisional is null)
        {
            return;
        }

        try
        {
            var created = await _remoteLibrary
                .CreateStudioSessionAsync("Template mới", provisional.IsPortrait, catalogEditScratch: true)
                .ConfigureAwait(true);
            if (created is null)
            {
                return;
            }

            // The work session id switches to the cloud id even if the user has already moved on,
            // so DiscardCatalogTemplateWorkSessionAsync deletes the session that really exists on
            // the server.
            _catalogTemplateWorkSessionId = created.Id;
            // If the selection is no longer the provisional card, no re-linking is done; the ids
            // are compared case-insensitively.
            if (SelectedSession is null
                || !string.Equals(SelectedSession.Id, provisional.Id, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The linked card keeps the provisional title, subtitle and badge but takes the cloud
            // id and orientation.
            var linked = new HomeSessionCardVm(created.Id, provisional.Title, provisional.Subtitle, false, created.IsPortrait)
            {
                StatusBadge = provisional.StatusBadge,
            };
            _suppressSessionActivate = true;
            try
            {
                SelectedSession = linked;
            }
            finally
            {
                _suppressSessionActivate = false;
            }
        }
        catch (Exception ex)
        {
            // An error that is already showing is left in place; the registration failure only
            // fills an empty error slot.
            if (string.IsNullOrWhiteSpace(LastError))
            {
                LastError = "Chưa đăng ký phiên template lên cloud: " + ex.Message;
            }
        }
    }

    private void ClearCatalogTemplateEditorState()
    {
        _catalogTemplateEditorActive = false;
        _catalogTemplateEditId = null;
        _catalogTemplateWorkSessionId = null;
        _catalogTemplateDraftName = "";
        _catalogTemplateDraftIndustry = "";
        NotifyCatalogTemplateEditorUi();
    }

    /// <summary>
    /// These three properties depend on the editor flag, so they are raised after any change to it.
    /// </summary>
    private void NotifyCatalogTemplateEditorUi()
    {
        OnPropertyChanged(nameof(IsCatalogTemplateEditorActive));
        OnPropertyChanged(nameof(ShowAvatarPickerPersonalFilter));
        OnPropertyChanged(nameof(AvatarPickerModeCaption));
    }

    /// <summary>
    /// Deletes the cloud scratch session of the template editor. It does nothing when there is no
    /// id or no remote library, ignores failures, and leaves the editor state as it is.
    /// </summary>
    private async Task DiscardCatalogTemplateWorkSessionAsync()
    {
        var sid = _catalogTemplateWorkSessionId;
        if (string.IsNullOrWhiteSpace(sid) || !_remoteLibrary.IsConfigured)
        {
            return;
        }

        try
        {
            await _remoteLibrary.DeleteStudioSessionAsync(sid).ConfigureAwait(true);
        }
        catch
        {
            // best-effort
        }
    }

    [RelayCommand]
    private async Task ViewTemplateDetailAsync(HomeSessionCardVm? card)
    {
        // The add slot has no details to show.
        if (card is null || card.IsAddTemplateSlot) return;

        // The message is the trimmed description as a first paragraph, when there is one, then a
        // meta line. With industry "Food", aspect "9:16" and no usage label, the meta line is
        // "Food · 9:16".
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(card.TemplateDescription))
        {
            lines.Add(card.TemplateDescription.Trim());
        }

        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(card.Industry)) meta.Add(card.Industry);
        meta.Add(card.AspectLabel);
        if (!string.IsNullOrWhiteSpace(card.UsageLabel)) meta.Add(card.UsageLabel);
        lines.Add(string.Join(" · ", meta));

        // The primary button uses the card's own action label, falling back to a default label
        // when it has none.
        var result = await RequestConfirmAsync(
            card.Title,
            string.Join("\n\n", lines),
            string.IsNullOrWhiteSpace(card.ActionLabel) ? "Dùng mẫu" : card.ActionLabel,
            "Đóng",
            primaryIsDanger: false).ConfigureAwait(true);
        // The template is used only when the primary button was chosen and the command still
        // allows it for this card.
        if (result == StudioConfirmResult.Primary && UseTemplateCommand.CanExecute(card))
        {
            UseTemplateCommand.Execute(card);
        }
    }

    [RelayCommand]
    private async Task DeleteSessionAsync(HomeSessionCardVm? card)
    {
        if (DenyWithout(PermSessionsManage)) return;
        if (card is null || card.IsTemplate || card.IsAddTemplateSlot) return;

        // The session that is live right now can't be deleted.
        if (IsStreaming && card == SelectedSession)
        {
            LastError = _localizer["Home_DeleteSessionLive"];
            return;
        }

        var ok = await RequestConfirmAsync(
            _localizer["Home_DeleteSessionConfirmTitle"],
            string.Format(_localizer["Home_DeleteSessionConfirmMessage"], card.Title),
            _localizer["Home_DeleteSessionConfirmYes"],
            _localizer["Home_DeleteSessionConfirmNo"],
            primaryIsDanger: true).ConfigureAwait(true);
        if (ok != StudioConfirmResult.Primary)
        {
            return;
        }

        // When the server reports that nothing was deleted, the session list is checked. The
        // delete counts as failed only if the session is still listed; a session that is already
        // gone counts as deleted.
        if (_remoteLibrary.IsConfigured)
        {
            try
            {
                var deleted = await _remoteLibrary.DeleteStudioSessionAsync(card.Id).ConfigureAwait(true);
                if (!deleted)
                {
                    var list = await _remoteLibrary.ListStudioSessionsAsync().ConfigureAwait(true);
                    if (list.Any(s => string.Equals(s.Id, card.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidOperationException("delete rejected");
                    }
                }
            }
            catch
            {
                LastError = _localizer["Home_DeleteSessionFailed"];
                return;
            }
        }

        // Local removal happens only after the server delete succeeded, or when no remote library
        // is configured.
        RemoveSessionCardLocally(card);
    }

    private void RemoveSessionCardLocally(HomeSessionCardVm card)
    {
        // Whether the card was selected is captured before removal, because removing it from the
        // list does not change SelectedSession.
        var wasSelected = card == SelectedSession;
        MySessions.Remove(card);
        try
        {
            // A missing or locked thumbnail file doesn't stop the removal.
            var thumb = SessionThumbnailStore.ThumbPathFor(card.Id);
            if (File.Exists(thumb)) File.Delete(thumb);
        }
        catch
        {
            // best-effort
        }

        if (wasSelected)
        {
            _suppressSessionActivate = true;
            try
            {
                // The first remaining non-template card is selected, or null when none is left,
                // without triggering session activation.
                SelectedSession = MySessions.FirstOrDefault(c => !c.IsTemplate);
            }
            finally
            {
                _suppressSessionActivate = false;
            }
        }

        PersistHomeSessionCards();
        RefreshHomeStats();
    }

    /// <summary>
    /// True only when no avatar or decor entry is placed on the canvas (add slots and library-only
    /// items are ignored), no text layer has non-blank text, and the decor frame is off.
    /// </summary>
    private bool IsStudioCanvasEmpty =>
        !AvatarLibrary.Any(c => !c.IsAddSlot && !c.Item.IsLibraryOnly)
        && !DecorLibrary.Any(c => !c.IsAddSlot && !c.Item.IsLibraryOnly)
        && !_textLayers.Any(t => !string.IsNullOrWhiteSpace(t.Text))
        && !DecorFrameEnabled;

    /// <summary>
    /// Leaves a studio that holds nothing. If the selected card is the unsaved new session, it also
    /// deletes that draft on the server and removes it locally.
    /// </summary>
    private async Task LeaveEmptySessionAsync()
    {
        var card = SelectedSession;
        // Only a non-template card whose id matches the unsaved new session, compared
        // case-insensitively, is discarded; other empty sessions are just left.
        var discard = card is not null
            && !card.IsTemplate
            && string.Equals(card.Id, _unsavedNewSessionId, StringComparison.OrdinalIgnoreCase);

        // The marker is cleared before leaving so it can't match a later session.
        _unsavedNewSessionId = null;

        // The studio is left first; the draft is deleted only afterwards.
        await LeaveSessionWithoutSaveAsync().ConfigureAwait(true);

        if (!discard || card is null)
        {
            return;
        }

        if (_remoteLibrary.IsConfigured)
        {
            try
            {
                await _remoteLibrary.DeleteStudioSessionAsync(card.Id).ConfigureAwait(true);
            }
            catch
            {
                // best-effort cleanup for an empty, unshared draft
            }
        }

        // The card is removed locally even when the server delete failed.
        RemoveSessionCardLocally(card);
    }

    /// <summary>
    /// Reuses the rename modal as a general text prompt. The returned task gets the trimmed text,
    /// cut to 240 characters, on confirm, and null on cancel or when another prompt replaces this
    /// one.
    /// </summary>
    public Task<string?> RequestTextAsync(string title, string fieldLabel, string initial, string confirmLabel)
    {
        // A prompt that is still waiting is resolved with null so its caller doesn't hang.
        _textPrompt?.TrySetResult(null);
        _textPrompt = new TaskCompletionSource<string?>();
        // A null rename target makes ConfirmRenameSessionAsync take the prompt branch.
        _renameSessionTarget = null;
        RenameSessionTitle = title;
        RenameSessionFieldLabel = fieldLabel;
        RenameSessionConfirmLabel = confirmLabel;
        RenameSessionDraft = initial;
        ShowRenameSessionModal = true;
        OnPropertyChanged(nameof(ShowGlobalModalHost));
        return _textPrompt.Task;
    }

    /// <summary>
    /// Reloads one session from the server in this order: the session document, the workspace
    /// products (forced), the live script and its metadata, then each avatar and script video,
    /// evicting and downloading them again. After that it applies the optional list metadata,
    /// reloads the live script if this session is open, and persists the cards and the sync stamp.
    /// </summary>
    [RelayCommand]
    private async Task RefreshSessionResourcesAsync(HomeSessionCardVm? card)
    {
        if (card is null || card.IsTemplate || card.IsAddTemplateSlot || !IsAuthenticated)
        {
            return;
        }
        if (!_remoteLibrary.IsConfigured)
        {
            WelroVex.Studio.Services.Notify.Warning("Chưa kết nối máy chủ.");
            return;
        }

        try
        {
            IsBusy = true;
            BusyMessage = "Đang tải lại phiên…";

            var doc = await _remoteLibrary.GetStudioSessionAsync(card.Id).ConfigureAwait(true);
            if (doc is null)
            {
                WelroVex.Studio.Services.Notify.Error("Không tìm thấy phiên trên máy chủ.");
                // Returning here still runs the finally block, which clears the busy overlay.
                return;
            }

            BusyMessage = "Đang tải lại sản phẩm…";
            await LoadWorkspaceProductsAsync(force: true).ConfigureAwait(true);

            // A missing or unparseable script id in the document becomes null.
            Guid? docScriptId = Guid.TryParse(doc.LiveScriptId, out var parsedScriptId) ? parsedScriptId : null;
            // The card's script id wins over the document's.
            var scriptId = card.LiveScriptId ?? docScriptId;
            RemoteLiveScript? script = null;
            if (scriptId is { } sid)
            {
                BusyMessage = "Đang tải lại kịch bản…";
                script = await _remoteLibrary.GetLiveScriptAsync(sid).ConfigureAwait(true);
                card.LiveScriptId = script.Id;
                card.LiveScriptName = script.Name ?? "";
                ApplySessionScriptKind(card);
            }

            // The script's avatar is preferred over the document's avatar.
            var avatarId = script?.AvatarId ?? doc.AvatarId;
            // Case-insensitive set, so an asset used by both the avatar and the script is
            // downloaded only once.
            var assets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(avatarId))
            {
                BusyMessage = "Đang tải lại avatar…";
                var avatar = await _remoteLibrary.GetAiAvatarAsync(avatarId).ConfigureAwait(true);
                foreach (var clip in avatar?.Clips ?? Array.Empty<RemoteAiAvatarClipDto>())
                {
                    if (!string.IsNullOrWhiteSpace(clip.AssetId))
                    {
                        assets.Add(clip.AssetId!);
                    }
                }
            }

            foreach (var clip in script?.Clips ?? Array.Empty<RemoteLiveScriptClip>())
            {
                if (!string.IsNullOrWhiteSpace(clip.AssetId))
                {
                    assets.Add(clip.AssetId!);
                }
            }

            var refreshed = 0;
            foreach (var assetId in assets)
            {
                refreshed++;
                // Progress counts against the deduplicated total; with 3 assets it shows 1/3, 2/3,
                // 3/3.
                BusyMessage = $"Đang tải video {refreshed}/{assets.Count}…";
                _catalogCache.EvictAsset(assetId);
                await TryDownloadCatalogAssetAsync(assetId, ".mp4").ConfigureAwait(true);
            }

            // List metadata is optional; a failure here doesn't fail the refresh.
            try
            {
                var listed = await _remoteLibrary.ListStudioSessionsAsync().ConfigureAwait(true);
                var meta = listed.FirstOrDefault(s => string.Equals(s.Id, card.Id, StringComparison.OrdinalIgnoreCase));
                if (meta is not null)
                {
                    card.Title = meta.Title;
                    card.LiveScriptName = meta.LiveScriptName ?? card.LiveScriptName;
                    card.LiveScriptId = meta.LiveScriptId ?? card.LiveScriptId;
                    card.ApplyLiveHistory(meta.LivePlatforms, meta.LastLiveUtc);
                    card.ApplyLiveStats(meta.LiveCount, meta.LiveSeconds, meta.CommentCount, meta.AiReplyCount);
                    card.UpdatedUtc = meta.UpdatedUtc;
                    ApplySessionScriptKind(card);
                }
            }
            catch
            {
                // Product/script refresh is still useful when optional list metadata is not available.
            }

            // The live script is reloaded in the studio only when this exact session is open there
            // and a script id is known.
            if (ShowStudio && string.Equals(ActiveCloudSessionId, card.Id, StringComparison.OrdinalIgnoreCase)
                && (scriptId ?? card.LiveScriptId) is { } activeScript)
            {
                await ReloadSessionLiveScriptAsync(activeScript).ConfigureAwait(true);
            }

            PersistHomeSessionCards();
            // The stored stamp is replaced only when the document carries a revision or an update
            // time; otherwise the previous stamp is kept, but it is still persisted.
            if (doc.Revision != 0 || doc.UpdatedUtc != default)
            {
                _sessionCloudRevision = doc.Revision;
                _sessionCloudUpdatedUtc = doc.UpdatedUtc;
            }
            PersistSessionSyncStamp();
            WelroVex.Studio.Services.Notify.Success("Đã tải lại phiên, kịch bản, sản phẩm và avatar.");
        }
        catch (Exception ex)
        {
            WelroVex.Studio.Services.Notify.Error(ex.Message, "Tải lại phiên thất bại");
        }
        finally
        {
            IsBusy = false;
            BusyMessage = "";
        }
    }

    [RelayCommand]
    private void OpenRenameSession(HomeSessionCardVm? card)
    {
        if (DenyWithout(PermSessionsManage)) return;
        if (card is null || card.IsTemplate || card.IsAddTemplateSlot) return;
        // A text prompt that is still waiting is resolved with null, since the modal now serves
        // the rename.
        _textPrompt?.TrySetResult(null);
        _textPrompt = null;
        _renameSessionTarget = card;
        RenameSessionTitle = "Đổi tên phiên";
        RenameSessionFieldLabel = "Tên phiên";
        RenameSessionConfirmLabel = "Lưu";
        RenameSessionDraft = card.Title ?? "";
        ShowRenameSessionModal = true;
        OnPropertyChanged(nameof(ShowGlobalModalHost));
    }

    [RelayCommand]
    private void CancelRenameSession()
    {
        // Cancel resolves any waiting prompt with null and closes the modal in both modes.
        _textPrompt?.TrySetResult(null);
        _textPrompt = null;
        ShowRenameSessionModal = false;
        _renameSessionTarget = null;
        RenameSessionDraft = "";
        OnPropertyChanged(nameof(ShowGlobalModalHost));
    }

    [RelayCommand]
    private async Task ConfirmRenameSessionAsync()
    {
        // Prompt mode: empty input leaves the modal open. Text that isn't empty closes the modal
        // and completes the prompt with at most 240 characters.
        if (_textPrompt is { } prompt)
        {
            var typed = (RenameSessionDraft ?? "").Trim();
            if (typed.Length == 0)
            {
                return;
            }
            _textPrompt = null;
            ShowRenameSessionModal = false;
            RenameSessionDraft = "";
            OnPropertyChanged(nameof(ShowGlobalModalHost));
            prompt.TrySetResult(typed.Length > 240 ? typed[..240] : typed);
            return;
        }

        var card = _renameSessionTarget;
        var nextTitle = (RenameSessionDraft ?? "").Trim();
        // Rename mode: with no target or empty text, the modal is cancelled instead of kept open.
        if (card is null || nextTitle.Length == 0)
        {
            CancelRenameSession();
            return;
        }
        if (nextTitle.Length > 240)
        {
            nextTitle = nextTitle[..240];
        }

        // The rename is applied and persisted locally first; the previous title is kept so it can
        // be restored if the server step is refused or fails.
        var previous = card.Title;
        card.Title = nextTitle;
        PersistHomeSessionCards();
        ShowRenameSessionModal = false;
        _renameSessionTarget = null;
        RenameSessionDraft = "";
        OnPropertyChanged(nameof(ShowGlobalModalHost));
        OnPropertyChanged(nameof(SelectedSession));

        if (!_remoteLibrary.IsConfigured)
        {
            return;
        }
        // When the trial has ended, the local rename is undone and an upgrade is offered instead
        // of calling the server.
        if (IsTrialEnded)
        {
            card.Title = previous;
            PersistHomeSessionCards();
            OnPropertyChanged(nameof(SelectedSession));
            await OfferUpgradeForTrialEndedAsync().ConfigureAwait(true);
            return;
        }

        try
        {
            var updated = await _remoteLibrary.RenameStudioSessionAsync(card.Id, nextTitle).ConfigureAwait(true);
            // The server's title wins when it returns a non-blank one, for example one it
            // normalised.
            if (updated is not null && !string.IsNullOrWhiteSpace(updated.Title))
            {
                card.Title = updated.Title;
                PersistHomeSessionCards();
                OnPropertyChanged(nameof(SelectedSession));
            }
        }
        catch
        {
            // On failure the local title is restored and an error is shown.
            card.Title = previous;
            PersistHomeSessionCards();
            OnPropertyChanged(nameof(SelectedSession));
            LastError = "Không lưu được tên phiên lên cloud.";
        }
    }

    [RelayCommand]
    private async Task BackToHomeAsync()
    {
        if (!IsAuthenticated)
        {
            return;
        }

        // While live in the studio, leaving needs confirmation; it then stops the stream and saves
        // without asking for a name.
        if (ShowStudio && IsStreaming)
        {
            var stop = await RequestConfirmAsync(
                _localizer["Shell_StopLiveConfirmTitle"],
                _localizer["Shell_StopLiveConfirmMessage"],
                _localizer["Shell_StopLiveConfirmYes"],
                _localizer["Shell_StopLiveConfirmNo"],
                primaryIsDanger: true).ConfigureAwait(true);
            if (stop != StudioConfirmResult.Primary)
            {
                return;
            }

            await StopLiveSafelyAsync("back-home").ConfigureAwait(true);
            await SaveSessionAndGoHomeAsync(promptName: false).ConfigureAwait(true);
            return;
        }

        // S1-B19: phiên rỗng (tạo mới, chưa đụng gì) → rời thẳng, không hỏi save/discard.
        if (ShowStudio && !_catalogTemplateEditorActive && IsStudioCanvasEmpty)
        {
            await LeaveEmptySessionAsync().ConfigureAwait(true);
            return;
        }

        if (ShowStudio)
        {
            var exit = await RequestConfirmAsync(
                _localizer["Shell_LeaveSessionTitle"],
                _localizer["Shell_LeaveSessionMessage"],
                _localizer["Shell_LeaveSessionSave"],
                _localizer["Shell_LeaveSessionDiscard"],
                primaryIsDanger: false,
                cancelText: _localizer["Shell_LeaveSessionStay"]).ConfigureAwait(true);
            // None and Cancel (the "stay" button) keep the studio open. Secondary leaves without
            // saving.
            if (exit is StudioConfirmResult.None or StudioConfirmResult.Cancel)
            {
                return;
            }
            // Save asks for a name; Secondary leaves without saving.
            if (exit == StudioConfirmResult.Primary)
            {
                await SaveSessionAndGoHomeAsync(promptName: true).ConfigureAwait(true);
            }
            else
            {
                await LeaveSessionWithoutSaveAsync().ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// Closes any open pickers or modals and ends a group drag before switching to Home. Navigation
    /// and visibility are updated before the session is parked.
    /// </summary>
    private async Task LeaveSessionWithoutSaveAsync()
    {
        if (!IsAuthenticated)
        {
            return;
        }

        if (ShowLibraryPicker)
        {
            CloseLibraryPicker();
        }

        if (ShowAvatarPickerModal)
        {
            CloseAvatarPicker();
        }

        if (ShowCreateAvatarModal)
        {
            CloseCreateAvatarModal();
        }

        EndGroupDrag();

        try
        {
            CurrentPage = ShellPage.Home;
            SyncShellVisibility();
            await ParkSessionForHomeAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Even when parking fails, the error is shown and the shell is still forced back to
            // Home.
            LastError = ex.Message;
            CurrentPage = ShellPage.Home;
            SyncShellVisibility();
        }
    }
}
