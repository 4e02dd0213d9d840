/*
 * Reacts to property changes on the shell view model in several ways: it mirrors selection flags
 * onto list items, raises change notifications for derived properties, and writes edits from
 * shared pickers back into the selected script line or clip. Selecting an avatar script line
 * clears the video and group selections, and selecting a clip clears the script line. A shared
 * _syncingAvatarVideo flag is raised while pickers are refilled from a newly selected line or
 * clip, so the picker hooks skip writing those programmatic values back. Other hooks cover
 * broadcast mode, camera switching, go-live policy, the teleprompter, chroma targets, the
 * create-avatar modal, the busy overlay, preview and stream start and stop. Most of them re-notify
 * dependent properties or start fire-and-forget async work.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Domain.Comments.Youtube;
using System.Windows.Media;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Integrated shell ViewModel: preview on/off, bilingual UI (VI/EN)
/// </summary>
public partial class ShellViewModel
{
    /// <summary>
    /// Marks exactly the chosen line as selected by reference, then refills the product and voice
    /// pickers from that line; a null value leaves every line unselected and both pickers empty.
    /// </summary>
    partial void OnSelectedAvatarScriptLineChanged(AvatarScriptLineVm? value)
    {
        foreach (var line in AvatarScriptLines)
            line.IsSelected = ReferenceEquals(line, value);

        // The flag must be set before the pickers are assigned so OnSelectedLineProductChanged and
        // OnSelectedLineVoiceChanged return early; finally clears it even if the rebuild throws.
        _syncingAvatarVideo = true;
        try
        {
            RebuildScriptLineProductOptions();
            // If the line's ProductId matches no option, the first option is shown, but the line
            // keeps its own ProductId because write-back is suppressed; voice likewise falls back
            // to the default AvatarScriptVoice.
            SelectedLineProduct = value is null
                ? null
                : AvatarScriptLineProductOptions.FirstOrDefault(o => o.Id == value.ProductId)
                   ?? AvatarScriptLineProductOptions.FirstOrDefault();
            SelectedLineVoice = value is null
                ? null
                : AvatarScriptVoiceOptions.FirstOrDefault(v => v.Code == value.VoiceCode)
                   ?? AvatarScriptVoice;
        }
        finally
        {
            _syncingAvatarVideo = false;
        }

        // Only a non-null line clears the clip and group; the clip hook then runs with null, which
        // does not clear the script line back, so the two hooks do not loop.
        if (value is not null)
        {
            SelectedAvatarVideo = null;
            SelectedAvatarGroup = null;
        }

        // Blank status is not copied into CreateAvatarStatus by OnAvatarScriptStatusChanged, so
        // clearing it here leaves the shared status text alone.
        AvatarScriptStatus = "";
        NotifyAvatarColumn3();
        OnPropertyChanged(nameof(ShowAvatarScriptLineDetail));
    }

    /// <summary>
    /// While no line is selected, the SelectedLineVoice assignment reaches
    /// OnSelectedLineVoiceChanged, which returns because there is no line to update.
    /// </summary>
    partial void OnAvatarScriptVoiceChanged(ApiAiVoice? value)
    {
        // Chỉ đồng bộ default khi chưa có dòng nào được chọn
        if (value is not null && SelectedAvatarScriptLine is null)
            SelectedLineVoice = value;
    }

    /// <summary>
    /// Writes the picked voice into the selected line only when its code differs, then invalidates
    /// the line's AI audio and refreshes the script UI.
    /// </summary>
    partial void OnSelectedLineVoiceChanged(ApiAiVoice? value)
    {
        if (_syncingAvatarVideo || value is null || SelectedAvatarScriptLine is not { } line || line.VoiceCode == value.Code)
            return;

        line.VoiceCode = value.Code;
        line.VoiceName = value.Name;
        line.InvalidateAiAudio();
        NotifyScriptUi();
    }

    /// <summary>
    /// An option with a null Id stands for general lines ("Câu chung"), so ProductName is cleared
    /// rather than copied; the status text names the target either way.
    /// </summary>
    partial void OnSelectedLineProductChanged(ClipProductOption? value)
    {
        if (_syncingAvatarVideo || value is null || SelectedAvatarScriptLine is not { } line || line.ProductId == value.Id)
            return;

        line.ProductId = value.Id;
        line.ProductName = value.Id is null ? null : value.Name;
        NotifyScriptUi();
        AvatarScriptStatus = value.Id is null
            ? "Đã chuyển sang Câu chung."
            : $"Đã chuyển sang {value.Name}.";
    }

    partial void OnAvatarScriptBusyChanged(bool value) =>
        OnPropertyChanged(nameof(CanEditAvatarScript));

    /// <summary>
    /// Only non-blank statuses are forwarded, so resets elsewhere never wipe the create-avatar
    /// status line.
    /// </summary>
    partial void OnAvatarScriptStatusChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            CreateAvatarStatus = value;
    }

    partial void OnIsScriptAudioPlayingChanged(bool value) =>
        OnPropertyChanged(nameof(ScriptPlayLabel));

    partial void OnShowAvatarPickerModalChanged(bool value) =>
        OnPropertyChanged(nameof(ShowGlobalModalHost));

    /// <summary>
    /// Both picker actions depend on the busy flag, so both are re-evaluated.
    /// </summary>
    partial void OnAvatarPickerBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanConfirmAvatarPicker));
        OnPropertyChanged(nameof(CanMigratePersonalAvatar));
    }

    /// <summary>
    /// The three filter visibility flags are re-raised before the visible picker list is rebuilt
    /// for the new index.
    /// </summary>
    partial void OnAvatarPickerFilterIndexChanged(int value)
    {
        OnPropertyChanged(nameof(ShowAvatarPickerAll));
        OnPropertyChanged(nameof(ShowAvatarPickerCatalog));
        OnPropertyChanged(nameof(ShowAvatarPickerPersonal));
        RefreshAvatarPickerVisible();
    }

    partial void OnSelectedAvatarPickerItemChanged(AvatarPickerItemVm? value)
    {
        OnPropertyChanged(nameof(CanConfirmAvatarPicker));
        OnPropertyChanged(nameof(CanMigratePersonalAvatar));
    }

    partial void OnAvatarPickerPreviewPathChanged(string value)
    {
        OnPropertyChanged(nameof(CanConfirmAvatarPicker));
        OnPropertyChanged(nameof(HasAvatarPickerPreview));
    }

    /// <summary>
    /// Product detail is built only when the group has a ProductId found in _avatarProductLibrary;
    /// an unknown id or a group without one gives null.
    /// </summary>
    partial void OnSelectedAvatarGroupChanged(AvatarProductGroupVm? value)
    {
        foreach (var group in AvatarProductGroups)
            group.IsSelected = ReferenceEquals(group, value);

        AvatarProductDetail = value?.ProductId is { } id
            && _avatarProductLibrary.FirstOrDefault(p => p.Id == id) is { } product
            ? new AvatarProductDetailVm(product)
            : null;
        NotifyAvatarColumn3();
    }

    partial void OnSelectedAvatarVideoChanged(CreateAvatarMediaItemVm? value)
    {
        foreach (var item in CreateAvatarMediaItems)
            item.IsSelected = ReferenceEquals(item, value);

        // Đổi clip (kể cả kéo qua nhóm khác) → ngừng play-all
        var playGroup = _avatarPlayAllGroup;
        // Play-all stops when the new clip is null or not among the playing group's videos, so
        // moving within the same group keeps playback going.
        if (playGroup is not null && (value is null || !playGroup.Videos.Contains(value)))
            StopAvatarPlayAll();

        _syncingAvatarVideo = true;
        try
        {
            // Same suppression as for script lines: the product and kind pickers are refilled
            // without writing back into the clip.
            RebuildAvatarVideoProductOptions();
            SelectedAvatarVideoProduct = value is null
                ? null
                : AvatarVideoProductOptions.FirstOrDefault(o => o.Id == value.ProductId)
                   ?? AvatarVideoProductOptions.FirstOrDefault();
            // Falls back to the first kind option; this indexer assumes AvatarVideoKindOptions is
            // never empty.
            SelectedAvatarVideoKind = value is null
                ? null
                : AvatarVideoKindOptions.FirstOrDefault(k => k.Code == value.ClipKind)
                   ?? AvatarVideoKindOptions[0];
        }
        finally
        {
            _syncingAvatarVideo = false;
        }

        // Setting the script line to null runs its hook with null, which leaves this clip
        // selected.
        if (value is not null)
            SelectedAvatarScriptLine = null;

        AvatarVideoStatus = "";
        NotifyAvatarColumn3();
    }

    partial void OnAvatarProductDetailChanged(AvatarProductDetailVm? value) => NotifyAvatarColumn3();

    /// <summary>
    /// Moving a clip to a product also promotes an "other" clip to "product", then
    /// PlaceVideoInGroup re-files it. Example: a clip with ProductId null and kind "other" given
    /// product P ends up with ProductId P and kind "product".
    /// </summary>
    partial void OnSelectedAvatarVideoProductChanged(ClipProductOption? value)
    {
        if (_syncingAvatarVideo
            || value is null
            || SelectedAvatarVideo is not { } item
            || item.ProductId == value.Id)
            return;

        item.ProductId = value.Id;
        item.ProductName = value.Id is null ? null : value.Name;
        if (value.Id is not null && item.ClipKind == "other")
            item.ClipKind = "product";
        PlaceVideoInGroup(item);
        AvatarVideoStatus = $"Đã chuyển sang {value.Name}.";
    }

    /// <summary>
    /// Kind changes are written straight to the clip with no regrouping or status message.
    /// </summary>
    partial void OnSelectedAvatarVideoKindChanged(ClipKindOption? value)
    {
        if (_syncingAvatarVideo || value is null || SelectedAvatarVideo is not { } item)
            return;

        item.ClipKind = value.Code;
    }

    partial void OnAvatarVideoBusyChanged(bool value) =>
        OnPropertyChanged(nameof(CanTranscribeSelectedVideo));

    /// <summary>
    /// Transcript editability feeds the transcribe action, the read-only state and the hint, so all
    /// three are re-raised.
    /// </summary>
    partial void OnCanEditClipTranscriptChanged(bool value)
    {
        OnPropertyChanged(nameof(CanTranscribeSelectedVideo));
        OnPropertyChanged(nameof(SelectedAvatarVideoTranscriptReadOnly));
        OnPropertyChanged(nameof(AvatarVideoTranscriptHint));
    }

    // ── BroadcastMode hub UI (doc: UX — radio mode, Luồng áp dụng) ────────

    partial void OnBroadcastModeChanged(string value)
    {
        // Every mode-derived property is re-raised whenever the mode string changes.
        OnPropertyChanged(nameof(IsBroadcastModeAi));
        OnPropertyChanged(nameof(IsBroadcastModeHost));
        OnPropertyChanged(nameof(IsBroadcastModeHybrid));
        OnPropertyChanged(nameof(BroadcastModeUsesCamera));
        OnPropertyChanged(nameof(BroadcastModeLabel));
        OnPropertyChanged(nameof(AiVoiceOnAirAllowed));
        // Radio giao diện gắn `IsChecked={Binding BroadcastModeSelection}`.
        OnPropertyChanged(nameof(BroadcastModeSelection));
    }

    /// <summary>
    /// _suppressCameraSwitch lets code set the device without acting on it. An ordinal match
    /// against _cameraDeviceId skips reselecting the current camera.
    /// </summary>
    partial void OnSelectedCameraDeviceChanged(CameraDevice? value)
    {
        if (_suppressCameraSwitch || value is null)
            return;
        if (string.Equals(value.Id, _cameraDeviceId, StringComparison.Ordinal))
            return;
        _cameraDeviceId = value.Id;
        // Đổi camera lúc đang phát → lên cảnh mới ngay (giữ âm thanh + 2 mic).
        if (BroadcastModeUsesCamera && _broadcast.IsConnected)
            _ = PutCameraOnAirAsync(force: true);
    }

    // ── Pre-Live Policy Gate UI ────────────────────────────────────

    partial void OnGoLivePolicySourceUrlChanged(string value) =>
        OnPropertyChanged(nameof(HasGoLivePolicySource));

    /// <summary>
    /// Overriding the policy changes whether go-live is allowed.
    /// </summary>
    partial void OnGoLivePolicyOverrideChanged(bool value) =>
        OnPropertyChanged(nameof(CanStartGoLive));

    /// <summary>
    /// Approval is cached per platform code; a repeat of the same value returns before attesting or
    /// re-evaluating. Only a true value records an attestation, fire-and-forget, tagged with the
    /// current broadcast mode.
    /// </summary>
    partial void OnGoLiveAiApprovedChanged(bool value)
    {
        var code = PlatformPolicy.PlatformCode(_activeStreamPlatform);
        if (_aiApprovals.TryGetValue(code, out var prev) && prev == value) return;
        _aiApprovals[code] = value;
        if (value) _ = AttestAsync(code, "ai_live_approved", $"mode={BroadcastMode}");
        EvaluateGoLivePolicy();
    }

    // Teleprompter chỉ là cue hiển thị, không phải live-script gate.

    partial void OnTeleprompterIndexChanged(int value)
    {
        // Exactly one line is flagged current; an index outside the list leaves none current.
        for (var i = 0; i < TeleprompterLines.Count; i++)
            TeleprompterLines[i].IsCurrent = i == value;
        OnPropertyChanged(nameof(TeleprompterCurrent));
        OnPropertyChanged(nameof(TeleprompterNextLine));
        OnPropertyChanged(nameof(TeleprompterCounter));
    }

    /// <summary>
    /// Target codes that parse as a Guid are product ids; any other code means the session-wide
    /// chroma.
    /// </summary>
    partial void OnChromaTargetCodeChanged(string oldValue, string newValue)
    {
        // Lưu slider đang dở vào target cũ TRƯỚC khi đổ target mới.
        if (Guid.TryParse(oldValue, out var oldId))
        {
            // An old product's settings are saved only if it already has an entry; unknown ids are
            // not added.
            if (_productChroma.ContainsKey(oldId))
                _productChroma[oldId] = ChromaFromControls();
        }
        else
        {
            _sessionChromaAside = ChromaFromControls();
        }

        // A product without saved settings starts from SessionChroma.
        if (Guid.TryParse(newValue, out var newId))
            LoadChromaControls(_productChroma.TryGetValue(newId, out var p) ? p : SessionChroma);
        else
        {
            // Example: going from session to product G stashes the sliders, and coming back
            // restores that stash and clears it. Session to session stashes the current sliders
            // and reloads them at once, so nothing changes.
            var aside = _sessionChromaAside ?? ChromaFromControls();
            _sessionChromaAside = null;
            LoadChromaControls(aside);
        }

        NotifyChromaTarget();
        RefreshChromaRouting();
    }

    // ── Tab "Tạo Avatar" của hub Tạo nội dung (04_ CREATE hub) ───────────

    partial void OnShowCreateAvatarModalChanged(bool value)
    {
        // Opening or closing always leaves the script view; closing also resumes the quick
        // session.
        OnPropertyChanged(nameof(ShowGlobalModalHost));
        IsAvatarScriptView = false;
        if (!value)
            ResumeQuickSessionAfterAvatar();
    }

    /// <summary>
    /// Detail mode changes titles, labels and which edit controls show, so the whole set is
    /// re-raised.
    /// </summary>
    partial void OnIsCreateAvatarDetailModeChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditCreateAvatar));
        OnPropertyChanged(nameof(IsCreateAvatarEditMode));
        OnPropertyChanged(nameof(ShowCreateAvatarRightsConfirm));
        OnPropertyChanged(nameof(ShowCreateAvatarEditorChrome));
        OnPropertyChanged(nameof(ShowCreateAvatarSaveButton));
        OnPropertyChanged(nameof(ShowClearCreateAvatarPoster));
        OnPropertyChanged(nameof(CreateAvatarModalTitle));
        OnPropertyChanged(nameof(CreateAvatarModalSubtitle));
        OnPropertyChanged(nameof(CreateAvatarCloseLabel));
        OnPropertyChanged(nameof(CreateAvatarSaveLabel));
        OnPropertyChanged(nameof(CreateAvatarBusyTitle));
        OnPropertyChanged(nameof(CanAddCreateAvatarVideo));
        NotifyAvatarEditUi();
    }

    /// <summary>
    /// Loading and busy states gate the same controls, so this hook and the next raise identical
    /// notifications.
    /// </summary>
    partial void OnIsCreateAvatarContentLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCloseCreateAvatar));
        OnPropertyChanged(nameof(CanInteractCreateAvatar));
        OnPropertyChanged(nameof(CanEditCreateAvatar));
        OnPropertyChanged(nameof(CanAddCreateAvatarVideo));
        OnPropertyChanged(nameof(ShowCreateAvatarSaveBusy));
        OnPropertyChanged(nameof(ShowCreateAvatarContentSkeleton));
        NotifyAvatarEditUi();
    }

    partial void OnCreateAvatarBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCloseCreateAvatar));
        OnPropertyChanged(nameof(CanInteractCreateAvatar));
        OnPropertyChanged(nameof(CanEditCreateAvatar));
        OnPropertyChanged(nameof(CanAddCreateAvatarVideo));
        OnPropertyChanged(nameof(ShowCreateAvatarSaveBusy));
        OnPropertyChanged(nameof(ShowCreateAvatarContentSkeleton));
        NotifyAvatarEditUi();
    }

    partial void OnCreateAvatarPosterPathChanged(string value)
        => OnPropertyChanged(nameof(CreateAvatarPreviewMeta));

    partial void OnCreateAvatarPosterPreviewChanged(ImageSource? value)
    {
        OnPropertyChanged(nameof(HasCreateAvatarPosterPreview));
        OnPropertyChanged(nameof(ShowClearCreateAvatarPoster));
        NotifyCreateAvatarPreviewUi();
    }

    /// <summary>
    /// The detail id decides between create and edit wording and whether the recommended mode may
    /// change.
    /// </summary>
    partial void OnCreateAvatarDetailIdChanged(string value)
    {
        OnPropertyChanged(nameof(IsCreateAvatarEditMode));
        OnPropertyChanged(nameof(ShowCreateAvatarRightsConfirm));
        OnPropertyChanged(nameof(CreateAvatarModalTitle));
        OnPropertyChanged(nameof(CreateAvatarModalSubtitle));
        OnPropertyChanged(nameof(CreateAvatarSaveLabel));
        OnPropertyChanged(nameof(CreateAvatarBusyTitle));
        OnPropertyChanged(nameof(CanChangeAvatarRecommendedMode));
    }

    /// <summary>
    /// Mode-dependent captions always refresh, but the rest applies only to a new avatar: detail
    /// mode or an existing id returns early.
    /// </summary>
    partial void OnCreateAvatarRecommendedModeChanged(ClipKindOption? value)
    {
        OnPropertyChanged(nameof(CreateAvatarModeIsVideo));
        OnPropertyChanged(nameof(CreateAvatarModeIsLipsync));
        OnPropertyChanged(nameof(ShowAvatarAddProductButton));
        OnPropertyChanged(nameof(AvatarVideosCaption));
        if (IsCreateAvatarDetailMode || !string.IsNullOrWhiteSpace(CreateAvatarDetailId))
            return;

        // A new avatar with no video item yet shows the new-avatar hint.
        if (!CreateAvatarMediaItems.Any(v => v.IsVideo))
            CreateAvatarStatus = NewAvatarHint;

        if (value?.Code == AvatarModeLipsync)
        {
            // Lip-sync chỉ dùng clip chung — bỏ nhóm theo gian hàng khỏi layout.
            foreach (var group in AvatarProductGroups.Where(g => !g.IsUnassigned).ToList())
                RemoveAvatarProductGroup(group);
        }
    }

    // ── System resources (B12) — footer StatusBanner metrics ──

    partial void OnMetricsRamValueChanged(string value) =>
        OnPropertyChanged(nameof(MetricsCompactTip));

    partial void OnMetricsCpuValueChanged(string value) =>
        OnPropertyChanged(nameof(MetricsCompactTip));

    // ── Culture (B107) ──

    partial void OnSelectedCultureChanged(string value)
    {
        OnPropertyChanged(nameof(IsCultureVi));
        OnPropertyChanged(nameof(IsCultureEn));
    }

    /// <summary>
    /// Loading hides the decor editor; finishing while the preview is live shows it only if the
    /// scene has layers.
    /// </summary>
    partial void OnIsPreviewLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPreviewLoading));
        if (value)
            ShowDecorLayerEditor = false;
        else if (IsPreviewLive)
            ShowDecorLayerEditor = SceneLayers.Count > 0;
    }

    // Stream destination changes refresh the pre-flight readiness line.

    partial void OnStreamServerUrlChanged(string value) => NormalizeStreamDestination();

    partial void OnStreamKeyChanged(string value) => NormalizeStreamDestination();

    partial void OnBitrateKbpsChanged(string value) => RefreshStreamServiceLimitsUi();

    // ── Overlay chờ chiếm trọn khung (doc §"màn chờ bao trùm") ───────────

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowBusyOverlay));
        OnPropertyChanged(nameof(ShowPreviewLoading));
        OnPropertyChanged(nameof(ShowGlobalModalHost));
        // When busy ends, progress resets to zero, indeterminate and empty text for the next busy
        // period.
        if (!value)
        {
            BusyProgress = 0;
            BusyIsIndeterminate = true;
            BusyProgressText = "";
        }
    }

    partial void OnBusyMessageChanged(string value)
    {
        OnPropertyChanged(nameof(ShowBusyOverlay));
        OnPropertyChanged(nameof(ShowPreviewLoading));
        OnPropertyChanged(nameof(ShowGlobalModalHost));
    }

    /// <summary>
    /// Going live ends the loading state and clears the last error only when it matches one of the
    /// listed connection or preview-unavailable texts; other errors stay visible.
    /// </summary>
    partial void OnIsPreviewLiveChanged(bool value)
    {
        if (value)
        {
            IsPreviewLoading = false;
            var err = LastError ?? "";
            // Preview lỗi giả (cổng preview đóng khi không stream) → xóa dòng lỗi để không hiện
            // chuông "Có vấn đề" khi user chủ đông bật preview (theo yêu cầu: không hiện lỗi giả).
            if (err.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase)
                || err.Contains("actively refused", StringComparison.OrdinalIgnoreCase)
                || err.Contains("Unable to connect to the remote server", StringComparison.OrdinalIgnoreCase)
                || err.Contains("Preview unavailable", StringComparison.OrdinalIgnoreCase)
                || err.Contains("Không xem được preview", StringComparison.OrdinalIgnoreCase))
                LastError = "";
        }

        // The editor shows only when the preview is live, not loading, and the scene has layers.
        ShowDecorLayerEditor = value && !IsPreviewLoading && SceneLayers.Count > 0;
    }

    /// <summary>
    /// Start and stop both feed the live timer and resync chat and preview chrome; stopping records
    /// the session end, fire-and-forget.
    /// </summary>
    partial void OnIsStreamingChanged(bool value)
    {
        OnLiveTimerStreamingChanged(value);
        // Session_Results: ghi 09_SESSION khi dừng live.
        if (!value) _ = RecordSessionLiveEndedAsync();
        // Live mới → khởi đầu sạch: xoá hàng 'test mode' cũ khỏi bảng chat.
        if (value) ClearTestComments();
        // Starts the voice host only for voice host mode in AI broadcast mode, when it is not
        // already running and a live script id is set.
        if (value && HostModeIsVoice && IsBroadcastModeAi && !IsVoiceHostRunning && _sessionLiveScriptId is not null)
            _ = ToggleVoiceHostAsync();
        SyncLiveChatChrome();
        SyncPreviewChrome();
        // An earlier connect request is retried after a 1500 delay. Otherwise a YouTube stream
        // with authorized chat auto-connects, but only if Facebook and Shopee chat are inactive.
        if (value && _liveChatConnectRequested && YoutubeChatRollout.AllowAttachPoll)
        {
            ScheduleLiveChatRetry(1500);
        }
        else if (value && _activeStreamPlatform == StreamPlatform.Youtube
            && YoutubeChatRollout.AllowAttachPoll && _youtubeChat.IsAuthorized
            && !IsFacebookChatActive && !IsShopeeChatActive)
        {
            AppendLiveChatLog("auto\tlinked");
            _ = ConnectLiveChatCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Orientation affects resolution, aspect text and service limits before the new orientation is
    /// applied asynchronously.
    /// </summary>
    partial void OnCanvasOrientationChanged(string value)
    {
        OnPropertyChanged(nameof(IsPortraitCanvas));
        OnPropertyChanged(nameof(CanvasResolutionText));
        OnPropertyChanged(nameof(CanvasAspectText));
        RefreshStreamServiceLimitsUi();
        _ = ApplyCanvasOrientationAsync();
    }

    /// <summary>
    /// Turning chroma on or off applies at once, while slider moves go through ScheduleChromaApply.
    /// </summary>
    partial void OnChromaEnabledChanged(bool value) => _ = ApplyChromaAsync();

    partial void OnChromaColorChanged(string value)
    {
        OnPropertyChanged(nameof(IsChromaAuto));
        OnPropertyChanged(nameof(ChromaColorLabel));
        NotifyChromaViews();
    }

    partial void OnChromaSimilarityChanged(double value)
    {
        NotifyChromaViews();
        ScheduleChromaApply();
    }

    partial void OnChromaSmoothnessChanged(double value)
    {
        NotifyChromaViews();
        ScheduleChromaApply();
    }

    partial void OnChromaSpillChanged(double value)
    {
        NotifyChromaViews();
        ScheduleChromaApply();
    }
}
