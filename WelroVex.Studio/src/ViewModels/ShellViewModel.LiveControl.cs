/*
 * Runs the live-session controls of the shell. It sends each clip change on the reply lane to the
 * waiting assistant voice or to the queue of next-clip voice lines, and it ducks the avatar
 * channel while a reply speaks. It also builds the avatar's on-air clip cards and the playlist
 * product rows, and keeps the LiveController modal in step with the session AI settings, saving
 * them to the live script after a delay. Two flags, _loadingLiveControl and _applyingLiveControl,
 * stop a sync from feeding back into an apply, and the reverse. A generation counter drops product
 * loads that finish after a newer rebuild has started.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;
using MediaColor = System.Windows.Media.Color;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>The clip (idle/silent or the cycle's assistant clip) the assistant voice is bound to.</summary>
    private string? _assistantClipPath;
    /// <summary>The assistant voice line waiting for its clip to come on air.</summary>
    private VoiceLine? _assistantVoice;

    /// <summary>
    /// Handles a new clip path on the reply lane. A match with the bound assistant clip releases
    /// the waiting assistant voice. Any other path first drops an assistant binding that had
    /// already been on air, then moves at most one next-clip voice line into the priority insert
    /// queue.
    /// </summary>
    private void OnReplyLaneClipChanged(string? path)
    {
        var clip = _assistantClipPath;
        if (clip is not null)
        {
            // The comparison ignores case, so the same file path written with different casing
            // still counts as the assistant clip.
            if (string.Equals(path, clip, StringComparison.OrdinalIgnoreCase))
            {
                _assistantClipOnAir = true;
                var voice = _assistantVoice;
                if (voice is not null)
                {
                    // The field is cleared before the voice starts, so a second notice for the
                    // same clip finds no voice and cannot start it twice.
                    _assistantVoice = null;
                    // The lambda reads _assistantClipOnAir each time it is called, so the lead-in
                    // task sees the flag turn false when the lane moves away. The current
                    // _assistantLeadIn value is passed in before the next line resets it.
                    _ = StartReplyVoiceAfterLeadInAsync(voice, clip, () => _assistantClipOnAir, "Trợ lý đang trả lời: " + voice.Text, _assistantLeadIn);
                    // After one use the lead-in goes back to 1.0, so a later assistant voice gets
                    // the default unless something sets it again.
                    _assistantLeadIn = 1.0;
                }
                // Returning here keeps the next-clip voice queue untouched while the assistant
                // clip itself is starting.
                return;
            }
            // Media moved away from the assistant clip: stand down so the next line plays normally.
            if (_assistantClipOnAir)
            {
                // The binding is dropped only once its clip has been on air. An assistant clip
                // that is bound but has not started yet survives other clip changes.
                _assistantClipPath = null;
                _assistantClipOnAir = false;
            }
        }

        // A clip-attached line surfaces only once the next clip starts.
        if (_nextClipVoices.Count > 0)
        {
            // One line is taken per clip change, so three queued lines need three clip changes to
            // all surface.
            var line = _nextClipVoices.Dequeue();
            VoiceHost.Inserts.EnqueuePriority(line);
            HostActivity = "Câu thoại AI trên clip này: " + line.Text;
        }
    }

    /// <summary>
    /// A reply voice is speaking: duck the avatar speaker so the reply doesn't step on it.
    /// Restores the avatar on the falling edge.
    /// </summary>
    private void DuckAvatarForReply(bool speaking)
    {
        // While the answer clip is on air, ducking is skipped entirely and _replyDucked is left as
        // it was.
        if (_answerClipOnAir)
        {
            return;
        }

        // Acts only on a change of state, so repeated true or false calls do not resend audio
        // settings.
        if (speaking == _replyDucked)
        {
            return;
        }

        // The new state is stored before the avatar and connection checks. A change made while
        // disconnected is still recorded, and a repeat of it later is ignored.
        _replyDucked = speaking;
        var avatar = AudioChannels.FirstOrDefault(c => c.Kind == AudioChannelKind.Avatar);
        if (avatar is null || !_broadcast.IsConnected)
        {
            return;
        }

        if (speaking)
        {
            // The clip-volume setting is clamped to 0–50 and turned into a factor. For example 30
            // gives 0.3, and 0 gives factor 0, which DuckAvatarAsync treats as muted.
            _ = DuckAvatarAsync(avatar, Math.Clamp(_sessionAi.InsertVoiceClipVolume, 0, 50) / 100.0);
        }
        else
        {
            // On the falling edge, the avatar channel's own settings are pushed again to restore
            // it.
            _ = PushAudioChannelAsync(avatar);
        }
    }

    private async Task DuckAvatarAsync(AudioChannelVm avatar, double factor)
    {
        try
        {
            // Scales the channel's linear volume by the factor and clamps it to 0–1. For example,
            // 0.8 × 0.3 gives 0.24. The muted and volume values that HostAudio returns are what
            // gets sent.
            var (muted, volume) = HostAudio(avatar.Muted || factor <= 0, Math.Clamp(avatar.VolumeLinear * factor, 0, 1));
            // Mute is sent before volume. An error in either call is swallowed below.
            await _broadcast.SetMutedAsync(avatar.SourceId, muted);
            await _broadcast.SetVolumeAsync(avatar.SourceId, volume);
        }
        catch
        {
            // ducking is cosmetic — never let it fault the reply loop
        }
    }

    /// <summary>The avatar's own clips on air: a few mini cards plus an Xem-thêm
    /// popup when there are more.</summary>
    public ObservableCollection<HostClipCardVm> AvatarHostClips { get; } = [];

    /// <summary>What the Xem-thêm popup lists — the whole on-air plan.</summary>
    public ObservableCollection<HostClipCardVm> AvatarHostAllClips { get; } = [];

    /// <summary>
    /// Collection changes do not raise this property, so RebuildAvatarHostClips raises it by hand
    /// at the end.
    /// </summary>
    public bool HasAvatarHostClips => AvatarHostClips.Count > 0;

    /// <summary>
    /// Seven planned clips give "7 clip". An empty plan gives an empty label, not "0 clip".
    /// </summary>
    public string AvatarHostClipCountLabel => AvatarHostAllClips.Count == 0 ? "" : $"{AvatarHostAllClips.Count} clip";

    /// <summary>
    /// Clears both lists and builds one card per on-air row into AvatarHostAllClips. It then copies
    /// at most AvatarHostVisibleClips of them into AvatarHostClips, and the last visible card can
    /// carry a "more" count.
    /// </summary>
    private void RebuildAvatarHostClips()
    {
        AvatarHostClips.Clear();
        AvatarHostAllClips.Clear();
        // Real clips only (Add silhouette slot excluded).
        var realAvatarClips = AvatarLibrary.Where(c => !c.IsAddSlot).ToList();
        // On air = what the session attached, regardless of which tab filter is active.
        foreach (var row in SessionClipRows.Concat(SessionRealtimeClipRows.Where(r => !r.IsSilent)))
        {
            // The thumbnail comes from the library clip with the same path, ignoring case. A row
            // with no library match gets a null thumbnail.
            var media = realAvatarClips.FirstOrDefault(
                c => string.Equals(c.LocalPath, row.LocalPath, StringComparison.OrdinalIgnoreCase));
            // Cards follow row order: session clip rows first, then realtime rows that are not
            // silent. Rows with the same path each get their own card.
            AvatarHostAllClips.Add(new HostClipCardVm(row.LocalPath, row.KindLabel, row.ProductName, media?.Thumbnail));
        }

        var cap = AvatarHostVisibleClips;
        for (var i = 0; i < AvatarHostAllClips.Count && i < cap; i++)
        {
            var source = AvatarHostAllClips[i];
            // With cap 4 and 7 clips, the card at i = 3 gets 7 − 3 = 4, so that one tile stands
            // for itself plus the 3 hidden clips. With exactly 4 clips it gets 0. A cap of 0 or
            // less adds no cards at all.
            var more = i == cap - 1 && AvatarHostAllClips.Count > cap ? AvatarHostAllClips.Count - (cap - 1) : 0;
            // The "more" tile is a new card, so setting MoreCount does not change the matching
            // card in AvatarHostAllClips.
            AvatarHostClips.Add(more > 0
                ? new HostClipCardVm(source.LocalPath, source.KindLabel, source.ProductName, source.Thumb) { MoreCount = more }
                : source);
        }

        OnPropertyChanged(nameof(HasAvatarHostClips));
        OnPropertyChanged(nameof(AvatarHostClipCountLabel));
    }

    /// <summary>
    /// A "more" card opens the popup instead of playing. Any real pick closes the popup and queues
    /// the clip behind the current one.
    /// </summary>
    [RelayCommand]
    private void PlayHostClip(HostClipCardVm? card)
    {
        if (card is null)
        {
            return;
        }

        if (card.HasMore)
        {
            IsAvatarClipsPopupOpen = true;
            return;
        }

        // The popup is closed before the path check, so picking a card with a blank path still
        // closes it.
        IsAvatarClipsPopupOpen = false;

        if (string.IsNullOrWhiteSpace(card.LocalPath))
        {
            return;
        }

        // Next behind whatever's playing — never switch away mid-clip.
        _clipQueue.Enqueue(card.LocalPath, card.KindLabel, card.ProductName, "Người bán chọn");
        ClipQueueStatus = $"{card.Tip}: sẽ phát sau video hiện tại.";
        HostActivity = $"Bạn chọn phát tiếp: {card.Tip}.";
    }

    /// <summary>
    /// Chooses the next clip and its label in this order: the head of the manual clip queue, then
    /// the running playlist's peek, then the session row after the current one. It then updates the
    /// product panel markers.
    /// </summary>
    private void RefreshNextProductLabel()
    {
        string? path = null;
        var label = "";

        // A manual pick behind the current clip wins over the playlist peek.
        var next = _clipQueue.Snapshot().FirstOrDefault();
        if (next is not null)
        {
            path = next.Path;
            // The product name is used when it is present, and the queued clip's title otherwise.
            label = string.IsNullOrWhiteSpace(next.ProductName) ? next.Title : next.ProductName!;
        }
        else if (SessionClipRows.Count > 0)
        {
            // The playlist is asked only when it is running and has a session. Otherwise path
            // stays null and the row fallback below is used.
            if (_playlist.IsRunning && _playlistSession is not null)
            {
                path = _playlist.PeekNextClipPath(_playlistSession);
            }

            if (path is not null)
            {
                label = NextLabelOfClip(path);
            }
            else
            {
                // Fall back to the row after the current one, wrapping to the first.
                var current = SessionClipRows.FirstOrDefault(r => r.IsCurrent);
                // With 3 rows and the current one at index 2, (2 + 1) % 3 = 0 wraps to the first
                // row. With no current row, the first row is used. Count > 0 is already checked,
                // so the modulo never divides by zero.
                var nextRow = current is null
                    ? SessionClipRows[0]
                    : SessionClipRows[(SessionClipRows.IndexOf(current) + 1) % SessionClipRows.Count];
                path = nextRow.LocalPath;
                label = nextRow.Title;
            }
        }

        // With no queued clip and no session rows, the label becomes empty.
        NextProductLabel = label;

        // Product panel: the playing marker follows the clip the playlist is playing now.
        if (!HostModeIsVoice)
        {
            // When the playlist is not running, no product is marked as playing; only the next
            // product is marked.
            var playingProductId = ProductIdOfClip(_playlist.IsRunning ? _playlist.CurrentPath : null);
            UpdatePlaylistProductStates(playingProductId, ProductIdOfClip(path));
            SetDynamicOnAirProduct(playingProductId);
        }

        // PlaylistIsPlaying reads _playlist.IsRunning directly, so it is raised here to pick up
        // any change.
        OnPropertyChanged(nameof(PlaylistIsPlaying));
    }

    // ─── Kịch bản AI đã chọn — ngữ cảnh kịch bản ──────────────────────────────
    public string SessionScriptNameLabel =>
        string.IsNullOrWhiteSpace(SessionLiveScriptName) ? "—" : SessionLiveScriptName;
    public string SessionReplyRowLabel =>
        ReplyModeIsAuto ? $"Tự động · {_sessionAi.ReplyRatePerHour} câu/giờ" : "Nhập tay";

    /// <summary>
    /// In voice host mode the row shows "Tắt" while voice reply is off for the session. In every
    /// other mode it shows the voice-reply mode and its rate.
    /// </summary>
    public string SessionVoiceRowLabel =>
        !HostModeIsVoice || _sessionVoiceReply
            ? (_sessionAi.VoiceReplyMode == AutoReplyMode
                ? $"Tự động · {_sessionAi.VoiceReplyRatePerHour} câu/giờ"
                : "Duyệt tay")
            : "Tắt";

    public string SessionAutoSwitchTitle =>
        HostModeIsVoice ? "Tự chuyển câu thoại" : "Tự chuyển clip phù hợp";
    public string SessionInsertTitle =>
        HostModeIsVoice ? "Chờ hết đoạn rồi trả lời" : "Chèn câu thoại vào clip kế";

    public string SessionAutoSwitchLabel => _sessionAi.AutoSwitchClip ? "Bật" : "Tắt";
    /// <summary>
    /// A clip volume of 0 shows the muted text, and a positive value shows the percentage.
    /// </summary>
    public string SessionInsertVoiceLabel => _sessionAi.InsertVoiceNextClip
        ? (HostModeIsVoice
            ? "Bật"
            : (_sessionAi.InsertVoiceClipVolume > 0
                ? $"Bật · tiếng clip {_sessionAi.InsertVoiceClipVolume}%"
                : "Bật · tắt tiếng clip"))
        : "Tắt";
    /// <summary>
    /// Voice host mode counts idle clips, and the other modes count silent clips.
    /// </summary>
    public string SessionAssistantLabel => _sessionAi.AssistantReply
        ? (HostModeIsVoice ? $"Bật · {IdleClipCount} video Chờ" : $"Bật · {SilentClipCount} clip im lặng")
        : "Tắt";

    private int IdleClipCount => _sessionClips.Count(c => c.IsIdle);

    /// <summary>
    /// A null script, a null language or any other code falls back to Vietnamese.
    /// </summary>
    public string SessionLanguageLabel => _sessionLiveScript?.Language switch
    {
        "en" => "Tiếng Anh",
        "fil" => "Tiếng Philippines",
        "ms" => "Tiếng Mã Lai",
        _ => "Tiếng Việt"
    };

    /// <summary>Refresh the title-bar + footer rows of the AI group.</summary>
    private void NotifyAiLiveModeRows()
    {
        // The modal is synced before the labels are raised, so bindings read settings that already
        // match.
        SyncLiveControlFromSession();
        ApplyLipsyncRunnerOptions();
        OnPropertyChanged(nameof(SessionAutoSwitchTitle));
        OnPropertyChanged(nameof(SessionInsertTitle));
        OnPropertyChanged(nameof(SessionScriptNameLabel));
        OnPropertyChanged(nameof(SessionReplyRowLabel));
        OnPropertyChanged(nameof(SessionVoiceRowLabel));
        OnPropertyChanged(nameof(SessionAutoSwitchLabel));
        OnPropertyChanged(nameof(SessionInsertVoiceLabel));
        OnPropertyChanged(nameof(SessionAssistantLabel));
        OnPropertyChanged(nameof(SessionLanguageLabel));
        RefreshAiChips();
    }

    /// <summary>Clear the per-live AI lane state (queues, cycle counters, assistant clip).
    /// Called when a session starts, so state left over from a previous live can never
    /// hijack the next reply.</summary>
    private void ResetLiveAssist()
    {
        // Clears every piece of per-live assist state, so queued lines, cycle counters and the
        // assistant binding from an earlier session cannot affect the new one.
        _nextClipVoices.Clear();
        _assistantVoice = null;
        _assistantClipPath = null;
        _assistantClipOnAir = false;
        ResetReplySequence();
        ResetCycle();
        _voiceReplyHour.Clear();
        _composerDraftRow = null;
        // Session-only controls: reset for the next session.
        IsHostPaused = false;
        HostTab = "video";
        HostActivityLog.Clear();
        OnPropertyChanged(nameof(HasHostActivityLog));
        OnPropertyChanged(nameof(HostReviewCount));
        RefreshAiChips();
    }

    /// <summary>
    /// Reads true when the host tab is "control". Setting it goes through SetHostTabFromToggle.
    /// </summary>
    public bool IsHostControlTab
    {
        get => HostTab == "control";
        set => SetHostTabFromToggle("control", value);
    }

    /// <summary>Open the AI + Control settings in one modal.</summary>
    [RelayCommand]
    private void OpenLiveControl()
    {
        ShowLiveControlModal = true;
    }

    [RelayCommand]
    private void CloseLiveControl()
    {
        ShowLiveControlModal = false;
    }

    // ─── Điều khiển nhanh (LiveController) ─────────────────────────────
    public IReadOnlyList<LiveScriptOption> LiveControlReplyModeOptions { get; } = ReplyModes;

    /// <summary>Voice-reply mode options for the current host mode.</summary>
    public IReadOnlyList<LiveScriptOption> LiveControlVoiceModeOptions =>
        HostModeIsVoice ? LipsyncVoiceModes : VideoVoiceModes;

    public string LiveControlAutoSwitchTitle =>
        Domain.Library.LiveScriptAiControl.AutoSwitchTitle(HostModeIsVoice);

    public string LiveControlInsertTitle =>
        Domain.Library.LiveScriptAiControl.InsertTitle(HostModeIsVoice);

    public string LiveControlAutoSwitchTip => HostModeIsVoice
        ? "Comment hỏi sản phẩm nào → avatar đọc câu thoại của sản phẩm đó ngay sau câu hiện tại."
        : "Comment hỏi gì → avatar phát clip có nội dung đó ngay sau video hiện tại.";

    public string LiveControlInsertTip => HostModeIsVoice
        ? "Bật: câu trả lời chờ đọc xong câu thoại của sản phẩm đang giới thiệu. Tắt: đọc ngay sau câu hiện tại."
        : "Câu thoại AI 6–8 giây phát trên clip kế tiếp. Ô bên cạnh: tiếng gốc của clip lúc đó (tắt tiếng hoặc 10–50%).";

    // Expose the canonical option lists for the LiveController dropdowns.
    public IReadOnlyList<LiveScriptOption> LiveControlClipVolumeOptions { get; } = ReplyInsertVolumeOptions;

    // Rows only render their rate box for the on-button modes.
    public bool LiveControlReplyIsAuto => LiveControlReplyMode == AutoReplyMode;
    /// <summary>
    /// The rate box is shown only when the mode equals AutoReplyMode.
    /// </summary>
    public bool LiveControlVoiceIsAuto => LiveControlVoiceMode == AutoReplyMode;

    public string LiveControlAssistantCaption => HostModeIsVoice
        ? (IdleClipCount > 0
            ? $"{IdleClipCount} video Chờ"
            : "Avatar chưa có video Chờ — avatar vẫn nhép miệng khi trợ lý nói.")
        : (SilentClipCount > 0
            ? $"{SilentClipCount} clip im lặng"
            : "Kịch bản chưa có clip im lặng — bật “Clip im lặng” cho video trong trình sửa kịch bản.");

    private string _liveControlSaveStatus = "";

    public string LiveControlSaveStatus
    {
        get => _liveControlSaveStatus;
        private set => SetProperty(ref _liveControlSaveStatus, value);
    }

    /// <summary>Mirror the current session AI state into the LiveController modal.</summary>
    private void SyncLiveControlFromSession()
    {
        // While ApplyLiveControl is raising rows, this sync is skipped, so the user's values in
        // the modal are not written over while they are being applied.
        if (_applyingLiveControl)
        {
            return;
        }

        // The loading flag makes ApplyLiveControl return if writing these properties leads back to
        // it. The finally block clears the flag even if a setter throws.
        _loadingLiveControl = true;
        try
        {
            var ai = Domain.Library.LiveScriptAiControl.Normalize(_sessionAi);
            LiveControlReplyMode = Domain.Library.LiveScriptAiControl.NormalizeMode(_sessionReplyMode);
            LiveControlReplyRate = ai.ReplyRatePerHour;
            // The option list is raised before the mode is set, so the dropdown holds the right
            // list for the host mode when the value arrives.
            OnPropertyChanged(nameof(LiveControlVoiceModeOptions));
            // In voice host mode with voice reply off, the modal shows the "off" choice, which
            // ApplyLiveControl reads back as voice reply off.
            LiveControlVoiceMode = HostModeIsVoice && !_sessionVoiceReply ? "off" : ai.VoiceReplyMode;
            LiveControlVoiceRate = ai.VoiceReplyRatePerHour;
            LiveControlAutoSwitch = ai.AutoSwitchClip;
            LiveControlInsertVoice = ai.InsertVoiceNextClip;
            // The volume is written with the invariant culture to match the int.TryParse used when
            // it is applied.
            LiveControlClipVolume = ai.InsertVoiceClipVolume.ToString(CultureInfo.InvariantCulture);
            LiveControlAssistant = ai.AssistantReply;
        }
        finally
        {
            _loadingLiveControl = false;
        }

        OnPropertyChanged(nameof(LiveControlHasScript));
        OnPropertyChanged(nameof(LiveControlAssistantCaption));
        OnPropertyChanged(nameof(LiveControlAutoSwitchTitle));
        OnPropertyChanged(nameof(LiveControlInsertTitle));
        OnPropertyChanged(nameof(LiveControlAutoSwitchTip));
        OnPropertyChanged(nameof(LiveControlInsertTip));
    }

    /// <summary>Apply the LiveController modal to the running session and persist (debounced).</summary>
    private void ApplyLiveControl()
    {
        // Ignores changes made by SyncLiveControlFromSession while it loads the modal.
        if (_loadingLiveControl)
        {
            return;
        }

        // The old values are kept so DescribeChanges can list only what changed.
        var oldReplyMode = _sessionReplyMode;
        var oldAi = _sessionAi;
        var oldVoiceReply = _sessionVoiceReply;
        var video = HostModeIsVoice;
        var voiceOff = LiveControlVoiceMode == "off";
        // Choosing "off" keeps the stored voice-reply mode. A clip volume that cannot be parsed
        // becomes 0, the muted setting. Normalize runs on the merged record.
        var newAi = Domain.Library.LiveScriptAiControl.Normalize(_sessionAi with
        {
            ReplyRatePerHour = LiveControlReplyRate,
            // Voice reply switched off: keep the previous voice-reply mode.
            VoiceReplyMode = voiceOff ? _sessionAi.VoiceReplyMode : LiveControlVoiceMode,
            VoiceReplyRatePerHour = LiveControlVoiceRate,
            AutoSwitchClip = LiveControlAutoSwitch,
            InsertVoiceNextClip = LiveControlInsertVoice,
            InsertVoiceClipVolume = int.TryParse(LiveControlClipVolume, out var vol) ? vol : 0,
            AssistantReply = LiveControlAssistant
        });

        var replyMode = Domain.Library.LiveScriptAiControl.NormalizeMode(LiveControlReplyMode);
        _sessionAi = newAi;
        if (video)
        {
            // _sessionVoiceReply changes only in voice host mode. In other modes the "off" choice
            // has no effect on it.
            _sessionVoiceReply = !voiceOff;
        }

        // SetReplyMode is called only when the normalized mode actually differs.
        if (replyMode != _sessionReplyMode)
        {
            SetReplyMode(replyMode);
        }

        RefreshAiChips();

        // The flag makes the SyncLiveControlFromSession call inside NotifyAiLiveModeRows return at
        // once. The finally block clears the flag even if raising rows throws.
        _applyingLiveControl = true;
        try
        {
            NotifyAiLiveModeRows();
        }
        finally
        {
            _applyingLiveControl = false;
        }

        var lines = Domain.Library.LiveScriptAiControl.DescribeChanges(
            oldReplyMode,
            oldAi,
            replyMode,
            newAi,
            video,
            oldVoiceReply,
            _sessionVoiceReply);
        // With no described changes, nothing is logged and no save is scheduled.
        if (lines.Count == 0)
        {
            return;
        }

        foreach (var line in lines)
        {
            LogHostActivity("Điều khiển live — " + line);
        }

        ScheduleLiveControlSave();
    }

    /// <summary>Persist the session AI settings back to the live script (debounced). Without a
    /// script or a configured library it only reports — the change still applies for this run.</summary>
    private void ScheduleLiveControlSave()
    {
        // Cancels any save still waiting, so a burst of changes ends in a single save.
        _liveControlSaveCts?.Cancel();

        // Without a script id or a configured remote library, the change stays active for this run
        // but is not saved.
        if (_sessionLiveScriptId is not { } scriptId || !_remoteLibrary.IsConfigured)
        {
            LiveControlSaveStatus = "Đã áp dụng cho phiên (chưa lưu vào kịch bản — chưa kết nối)";
            return;
        }

        // The new source is stored in the field, so the next call can cancel it.
        var cts = _liveControlSaveCts = new CancellationTokenSource();
        LiveControlSaveStatus = "Đã áp dụng cho phiên · đang lưu vào kịch bản…";
        _ = SaveLiveControlAsync(scriptId, cts.Token);
    }

    /// <summary>Partial update — only the AI block, the reply mode and the voice-reply flag are
    /// sent; every other script field stays untouched server-side.</summary>
    private async Task SaveLiveControlAsync(Guid scriptId, CancellationToken ct)
    {
        try
        {
            // Waits 800 ms before saving. Changes made at 0 ms and 500 ms cancel the first wait,
            // so only the second one saves, at about 1300 ms.
            await Task.Delay(800, ct).ConfigureAwait(true);
            // Syncs the modal again just before building the request.
            SyncLiveControlFromSession();

            // The request itself gets no cancellation token, so a newer change cannot abort it
            // mid-flight. The token is checked after it returns instead.
            var saved = await _remoteLibrary.SaveLiveScriptAsync(scriptId, new RemoteSaveLiveScript(
                null, null, null, null, null, null, null,
                _sessionReplyMode,
                null, null,
                HostModeIsVoice ? _sessionVoiceReply : (bool?)null,
                _sessionAi,
                null, null, null), default).ConfigureAwait(true);
            // A newer change arrived while the request ran. Its own save will set the status, so
            // this result is dropped.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Keep the session's script snapshot in step with what was just saved.
            if (_sessionLiveScriptId == scriptId)
            {
                _sessionLiveScript = saved;
            }

            LiveControlSaveStatus = $"Đã áp dụng cho phiên · đã lưu vào kịch bản {DateTime.Now:HH:mm:ss}";
        }
        catch (OperationCanceledException)
        {
            // superseded by a newer tweak
        }
        catch
        {
            // A failure is reported only if no newer save has taken over.
            if (!ct.IsCancellationRequested)
            {
                LiveControlSaveStatus = "Đã áp dụng cho phiên · chưa lưu được vào kịch bản (sẽ dùng cấu hình cũ ở phiên sau)";
            }
        }
    }

    /// <summary>Preview frame the main window draws while the output is elsewhere.</summary>
    public ImageSource? MainPreviewFrame => IsLiveOutputOpen ? null : PreviewFrame;

    /// <summary>
    /// While the output window is open, the main window shows a localized placeholder in place of
    /// the preview.
    /// </summary>
    public string MainPreviewPlaceholder =>
        IsLiveOutputOpen ? _localizer["Live_OutputMainPlaceholder"] : PreviewPlaceholder;

    /// <summary>
    /// The loading, live and hold flags are all forced false while the output window is open.
    /// </summary>
    public bool MainPreviewLoading => !IsLiveOutputOpen && ShowPreviewLoading;

    public bool MainPreviewIsLive => !IsLiveOutputOpen && IsPreviewLive;

    public bool MainPreviewHold => !IsLiveOutputOpen && PreviewRevealHold;

    public string LiveOutputButtonTip =>
        _localizer[IsLiveOutputOpen ? "Live_OutputShowTip" : "Live_OutputOpenTip"];

    [RelayCommand]
    private void OpenLiveOutput()
    {
        // A window that is already open is restored if minimized and brought to the front, not
        // created a second time.
        var existing = _liveOutputWindow;
        if (existing is not null)
        {
            if (existing.WindowState == WindowState.Minimized)
            {
                existing.WindowState = WindowState.Normal;
            }

            existing.Activate();
            return;
        }

        var window = new LiveOutputWindow(this, IsPortraitCanvas);
        // The handler clears the state only if this window is still the current one, so a late
        // Closed from an older window cannot clear a newer one.
        window.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_liveOutputWindow, window))
            {
                return;
            }

            _liveOutputWindow = null;
            IsLiveOutputOpen = false;
        };
        // The field and flag are set before Show, so bindings see the window as open from the
        // first frame.
        _liveOutputWindow = window;
        IsLiveOutputOpen = true;
        window.Show();
    }

    private void CloseLiveOutputWithoutConfirm()
    {
        // Does nothing when no output window is open.
        _liveOutputWindow?.CloseWithoutConfirm();
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // "DecorFrame" is 10 characters long, so name[10..] is the suffix. For example
        // "DecorFrameFill" raises "FrameEditFill" when FrameEditProps lists it. This forwarding
        // runs only while _frameEditKey is null.
        if (_frameEditKey is null && e.PropertyName is { Length: > 10 } name
            && name.StartsWith("DecorFrame", StringComparison.Ordinal)
            && FrameEditProps.Contains("FrameEdit" + name[10..]))
        {
            OnPropertyChanged("FrameEdit" + name[10..]);
            OnPropertyChanged(nameof(FrameEditFillValue));
            OnPropertyChanged(nameof(FrameEditBorderValue));
        }
        // Maps a preview property to its Main* mirror so views bound to the mirror refresh.
        var mirror = e.PropertyName switch
        {
            nameof(PreviewFrame) => nameof(MainPreviewFrame),
            nameof(PreviewPlaceholder) => nameof(MainPreviewPlaceholder),
            nameof(ShowPreviewLoading) => nameof(MainPreviewLoading),
            nameof(IsPreviewLive) => nameof(MainPreviewIsLive),
            nameof(PreviewRevealHold) => nameof(MainPreviewHold),
            _ => null
        };
        if (mirror is not null)
        {
            // Raising the mirror re-enters this override, but Main* names map to nothing and do
            // not start with "DecorFrame", so the recursion stops after one level.
            OnPropertyChanged(mirror);
        }
    }

    // ─── Playlist tab — auto playlist ─────────────────────

    public bool PlaylistTabIsVideo
    {
        // Reads true when the host tab is "video". Setting it goes through SetHostTabFromToggle.
        get => HostTab == "video";
        set => SetHostTabFromToggle("video", value);
    }

    /// <summary>"Phát tiếp" footer — shown in clip mode only.</summary>
    public bool ShowPlaylistNextFooter => HostModeIsClip;

    public bool PlaylistIsPlaying => _playlist.IsRunning;

    public ObservableCollection<PlaylistProductRowVm> PlaylistProducts { get; } = [];

    public bool PlaylistProductsEmpty => PlaylistProducts.Count == 0;

    private async Task RebuildPlaylistProductsAsync()
    {
        // Each rebuild takes a new generation number. Awaited work from an older rebuild sees a
        // different value and stops.
        var gen = ++_playlistProductsGen;
        PlaylistProducts.Clear();
        // Avatar products only.
        foreach (var row in SessionProducts.Where(p => p.FromAvatar))
        {
            PlaylistProducts.Add(new PlaylistProductRowVm(row));
        }
        ApplyPlaylistLivePrices();
        RefreshProductPauseUi();
        OnPropertyChanged(nameof(PlaylistProductsEmpty));
        RefreshNextProductLabel();
        // With no rows, dynamic products are built from an empty list and the library is not
        // loaded.
        if (PlaylistProducts.Count == 0)
        {
            BuildDynamicProducts([]);
            return;
        }

        // Base prices + images: load the product library and paint each tile's product image.
        var products = await LoadSessionLibraryAsync(false).ConfigureAwait(true);
        // A newer rebuild started during the library load, so this one stops before touching rows.
        if (gen != _playlistProductsGen)
        {
            return;
        }

        BuildDynamicProducts(products);
        foreach (var row in PlaylistProducts)
        {
            var product = products.FirstOrDefault(x => x.Id == row.Id);
            if (product is null)
            {
                continue;
            }

            row.BasePrice = product.PriceLabel ?? "";
            // The first image URL that is not blank is used. A null list counts as empty.
            var path = (product.ImageUrls ?? []).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
            if (path is not null)
            {
                // A path starting with '/' is joined to BackendUrl after its trailing '/' is
                // trimmed, so the result has a single slash between them.
                if (path.StartsWith('/') && !string.IsNullOrWhiteSpace(BackendUrl))
                {
                    path = BackendUrl.TrimEnd('/') + path;
                }

                // Each image loads on its own and carries the generation number of this rebuild.
                _ = LoadPlaylistProductImageAsync(row, path, gen);
            }
        }
    }

    private async Task LoadPlaylistProductImageAsync(PlaylistProductRowVm row, string url, int gen)
    {
        try
        {
            var image = await CardImageLoader.LoadAsync(url, 360).ConfigureAwait(true);
            // The image is applied only if no newer rebuild has started. A failed load leaves the
            // placeholder art.
            if (gen == _playlistProductsGen)
            {
                row.Image = image;
            }
        }
        catch
        {
            // keep the placeholder art
        }
    }

    private void ApplyPlaylistLivePrices()
    {
        var prices = _sessionLiveScript?.ProductPrices ?? [];
        foreach (var row in PlaylistProducts)
        {
            // The live price comes from the script's product prices, and is empty when the script
            // has no entry for the product.
            row.LivePrice = prices.FirstOrDefault(p => p.ProductId == row.Id)?.PriceLabel ?? "";
        }
    }

    [RelayCommand]
    private void PlayPlaylistProduct(PlaylistProductRowVm? row)
    {
        if (row is null)
        {
            return;
        }

        PlayProductClip(row.Product);
    }

    /// <summary>The catalog product a session clip path belongs to, or null for a clip
    /// without one.</summary>
    private Guid? ProductIdOfClip(string? path)
    {
        // A blank path has no product.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // The first session clip whose path matches, ignoring case, supplies the product id. A
        // clip with no match gives null.
        var session = _sessionClips
            .FirstOrDefault(c => c.LocalPath is not null && string.Equals(c.LocalPath, path, StringComparison.OrdinalIgnoreCase));
        return session?.ProductId;
    }
}
