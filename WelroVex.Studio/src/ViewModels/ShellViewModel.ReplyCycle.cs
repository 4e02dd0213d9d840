using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Settings;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// The flag is stored before the early return, so the requested state is kept even with no
    /// avatar channel or no connection.
    /// </summary>
    private void DuckForAnswerClip(bool on)
    {
        var avatar = AudioChannels.FirstOrDefault(c => c.Kind == AudioChannelKind.Avatar);
        _replyDucked = on;
        if (avatar is null || !_broadcast.IsConnected) return;
        if (on)
        {
            // Drops the avatar channel to 0% behind the answer.
            DuckAvatarAsync(avatar, 0);
        }
        else
        {
            // Restores the slider once it is past.
            PushAudioChannelAsync(avatar);
        }
    }

    /// <summary>The catalog product's name for a queued/active clip, when
    /// it names one.</summary>
    private string? ProductNameOf(Guid? productId)
    {
        if (productId is not Guid id) return null;
        return SessionProducts.FirstOrDefault(p => p.Id == id)?.Name;
    }

    // --- Question → Answer clip switch -------------------------------------------------

    // --- Reply sequence state: the answer bound to its clip, the turn counters and the
    // pending product switch. Cleared by ResetReplySequence.

    /// <summary>Sequence-only clip paths currently allowed to play; replaced, never mutated, as
    /// the playlist filter reads it off the UI thread.</summary>
    private volatile HashSet<string> _sequenceAllowedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The answer clip the pending answer voice is bound to.</summary>
    private string? _answerClipPath;
    /// <summary>The answer voice line waiting for its clip to come on air.</summary>
    private VoiceLine? _answerVoice;
    /// <summary>True once the bound answer clip is playing.</summary>
    private bool _answerClipOnAir;
    /// <summary>Seconds into the answer clip before the answer voice starts.</summary>
    private double _answerLeadIn = 1.0;
    /// <summary>Rotates the answer clip picked by ReplyClipPlanner.Answer.</summary>
    private int _answerTurn;
    /// <summary>Rotates the bridge clip picked by ReplyClipPlanner.Bridge.</summary>
    private int _bridgeTurn;
    /// <summary>The product a comment asked for, switched to after the reply.</summary>
    private Guid? _pendingSectionSwitch;

    /// <summary>Fresh tracking for a new session.</summary>
    private void ResetReplySequence()
    {
        _sequenceAllowedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _answerClipPath = null;
        _answerVoice = null;
        _answerClipOnAir = false;
        _pendingSectionSwitch = null;
        _answerTurn = 0;
        _bridgeTurn = 0;
    }

    /// <summary>
    /// The 0.3 here matches the answer lead-in set in BindCycleVoice, and the assistant's 0.5
    /// matches its lead-in.
    /// </summary>
    private static int CycleAnswerMaxChars(string clipPath) =>
        ReplyTiming.MaxChars(ReplyTiming.ClipSeconds(clipPath, 8), 0.3, 0.5, 16);

    private static int CycleAssistantMaxChars(string clipPath) =>
        ReplyTiming.MaxChars(ReplyTiming.ClipSeconds(clipPath, 8), 0.5, 0.5, 16);

    // --- Clip reply (Simulation mode) with SetRole cycle planning ----------------------

    /// <summary>Cycle bookkeeping for a fresh session: a clip already on air
    /// becomes the current step; otherwise the plan's first step is queued
    /// and the first eligible clip then takes it instead of an ordinary loop
    /// shuffle.</summary>
    private void CycleReset()
    {
        var clips = PlannerClips();
        var pcAlreadyActive = SessionPlayOrderIsCycle && HostModeIsClip
                              && RoleCyclePlanner.HasCycle(clips);
        RemoveCycleQueueItems();
        _cycleNext = null;
        _cycleOnAir = null;
        // Clip-reply order has its own reset and returns before _cycleActive is changed.
        if (SessionPlayOrderIsClipReply)
        {
            _cycleAnswer = null;
            _cycleAssistant = null;
            ClipReplyReset();
            return;
        }
        ResetClipReply();
        if (!pcAlreadyActive)
        {
            _cycleActive = false;
            _cycleAnswer = null;
            _cycleAssistant = null;
            return;
        }
        // A clip already playing becomes the on-air step and the next one is planned from it.
        if (_playlist.IsRunning && _playlist.CurrentPath is { } alreadyOnAir)
        {
            _cycleOnAir = RoleCyclePlanner.StepOf(clips, alreadyOnAir);
            // This pins the on-air path until CyclePlanNext rebuilds the set through
            // RefreshCycleAllowed.
            _cycleAllowed = new HashSet<string>(new[] { alreadyOnAir }, StringComparer.OrdinalIgnoreCase);
            _cycleActive = true;
            CyclePlanNext();
            return;
        }
        // The first step is not queued here; it only pins the allowed set. With no plannable first
        // step the cycle stays inactive and CycleClipFilter falls back to the base filter.
        _cycleNext = RoleCyclePlanner.First(clips, false, false, _cycleRng, CycleOpts);
        _cycleAllowed = new HashSet<string>(
            _cycleNext is { } first ? new[] { first.Path } : Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        _cycleActive = _cycleNext is not null;
    }

    /// <summary>Resets the cycle for picking and returns the base filter to
    /// pair with the cycle's own.</summary>
    private Func<string, bool> PrepareCycleFilter()
    {
        // The cycle is reset on every call, so each pick starts from fresh cycle state.
        CycleReset();
        return VoiceClipFilter;
    }

    /// <summary>While the cycle is active, pins the candidate lists to the
    /// plan's allowed paths; null when inactive (caller falls back to base).</summary>
    private bool? CycleClipFilter(string path) =>
        _cycleActive ? _cycleAllowed.Contains(path) : null;

    /// <summary>Every clip change becomes the new on-air step, and a fresh
    /// next step gets planned — so an in-play playlist keeps cycling.</summary>
    private void CycleOnClipChanged(string path)
    {
        // A blank path never moves the cycle.
        if (!_cycleActive || string.IsNullOrWhiteSpace(path)) return;
        if (_clipReplyActive)
        {
            ClipReplyOnClipChanged(path);
            return;
        }
        var clips = PlannerClips();
        // When the clip that started is the planned one, the planned step is kept; any other clip
        // is looked up from its path and may give no step.
        _cycleOnAir = _cycleNext is { } n
                      && string.Equals(n.Path, path, StringComparison.OrdinalIgnoreCase)
            ? n
            : RoleCyclePlanner.StepOf(clips, path);
        // The old tail is dropped before replanning so that only one cycle item is ever queued.
        _cycleNext = null;
        RemoveCycleQueueItems();
        CyclePlanNext();
    }

    /// <summary>Makes a clip of the plan the pending topic and replans the
    /// next step; false when the cycle is inactive, the clip is not part of
    /// the plan, or it is already on air.</summary>
    private bool CycleQueueTopic(string path)
    {
        if (!_cycleActive || _clipReplyActive) return false;
        var step = RoleCyclePlanner.StepOf(PlannerClips(), path);
        if (step is null) return false;
        // A clip already on air does not become a topic.
        if (string.Equals(_cycleOnAir?.Path, path, StringComparison.OrdinalIgnoreCase)) return false;
        _cycleTopic = step;
        // Another product, or the current product's demo on air: steer toward the topic's product.
        if (_cycleOnAir is { } n && (n.ProductId != step.ProductId || n.Slot == CycleSlot.PresentProduct))
            _cycleJumpTarget = step.ProductId;
        // A buffered plan step that the topic was meant to replace goes.
        RemoveCycleQueueItems();
        _cycleNext = null;
        CyclePlanNext();
        return true;
    }

    /// <summary>The pending topic clip, once the on-air step is the same
    /// product's non-demo step and the plan may leave after it.</summary>
    private CycleStep? CycleTopicStep()
    {
        // The topic is consumed only when it is handed out, and stays pending until the on-air
        // step allows leaving.
        if (_cycleTopic is not { } topic) return null;
        if (_cycleOnAir is not { } on || on.ProductId != topic.ProductId
            || on.Slot == CycleSlot.PresentProduct || !RoleCyclePlanner.CanLeaveAfter(on)) return null;
        _cycleTopic = null;
        return topic;
    }

    /// <summary>A new order the running list does not cover right now:
    /// switches at the next boundary via the same handoff a
    /// product-targeted question uses. Already on-air / queued / pending
    /// switch changes nothing.</summary>
    private bool CycleJumpTo(Guid productId)
    {
        if (!_cycleActive) return false;
        if (_clipReplyActive)
        {
            if (_clipOnAir?.ProductId == productId) return false;
            // Only the switch target of the pending clip changes; the rest of _clipPending is
            // kept.
            _clipPending = _clipPending with { SwitchTo = productId };
            ClipReplyReplan();
            return true;
        }
        // A jump is made only when the target's non-demo step is not already on air; a demo of the
        // target still counts as not covered.
        if (_cycleOnAir is { } on && on.ProductId == productId
                                  && on.Slot != CycleSlot.PresentProduct) return false;
        _cycleJumpTarget = productId;
        RemoveCycleQueueItems();
        _cycleNext = null;
        CyclePlanNext();
        return true;
    }

    /// <summary>Steers one boundary toward the jump target's product. Null
    /// means run the plan's normal next step.</summary>
    private CycleStep? CycleJumpStep(IReadOnlyList<PlannerClip> clips)
    {
        if (_cycleJumpTarget is not { } target
            || _cycleOnAir is not { } on) return null;
        // The target is reached once the product's non-demo step is on air; it is cleared with no
        // steering.
        if (on.ProductId == target && on.Slot != CycleSlot.PresentProduct)
        {
            _cycleJumpTarget = null;
            return null;
        }
        // While the on-air step cannot be left, the target is kept and the normal plan runs.
        if (!RoleCyclePlanner.CanLeaveAfter(on)) return null;
        if (on.Slot == CycleSlot.PresentProduct)
        {
            // Another demo of the same product still comes first; otherwise jump now.
            var next = RoleCyclePlanner.Next(clips, on, false, false,
                                             _cycleRng, CycleOpts);
            // Same-product demos still run before the jump; the target is kept until the demo run
            // ends.
            if (next is { Slot: CycleSlot.PresentProduct } d && d.ProductId == on.ProductId)
                return d;
            _cycleJumpTarget = null;
            return RoleCyclePlanner.StartOf(clips, target);
        }
        // The current product's put-down step comes before the target's start. The target survives
        // for the following boundary.
        if (on.ProductId != target
            && RoleCyclePlanner.PutDownOf(clips, on.ProductId) is { } putDown)
            return putDown;
        _cycleJumpTarget = null;
        return RoleCyclePlanner.StartOf(clips, target);
    }

    private void CyclePlanNext()
    {
        var clips = PlannerClips();
        // A pending topic clip comes first.
        if (CycleTopicStep() is { } topic)
        {
            CyclePlanNextAs(topic);
            return;
        }
        // A new product's order is steered into at the next boundary.
        if (CycleJumpStep(clips) is { } jumpStep)
        {
            CyclePlanNextAs(jumpStep);
            return;
        }
        // A prepared answer or assistant reply lets the plan pick its voice clip.
        var next = RoleCyclePlanner.Next(clips, _cycleOnAir, _cycleAnswer is not null, _cycleAssistant is not null,
                                         _cycleRng, CycleOpts);
        // _cycleNext stays null here, so nothing is queued until the next clip change.
        if (next is null)
        {
            // Nothing plannable: leave the tail idle and don't leave a stale lane filter behind.
            RefreshCycleAllowed();
            return;
        }
        CyclePlanNextAs(next);
    }

    /// <summary>Binds a voice-carrying step's pending voice to its own clip —
    /// before anything is queued, so the filters can pin the clip.</summary>
    private void BindCycleVoice(CycleStep next)
    {
        // The voice moves out of _cycleAnswer / _cycleAssistant, so a later reply can be prepared
        // while this one waits for its clip. It runs before Enqueue so RefreshCycleAllowed already
        // sees the bound path.
        if (!next.CarriesVoice) return;
        if (next.Slot == CycleSlot.CloseAnswered && _cycleAnswer is { } av)
        {
            _cycleAnswer = null;
            _answerVoice = av;
            _answerClipPath = next.Path;
            _answerClipOnAir = false;
            _answerLeadIn = 0.3;
            _ = RefitReplyVoiceAsync(next.Path, av, assistant: false);
            EnsureReplyLane();
            HostActivity = "Trả lời ở clip trả lời kế tiếp: " + av.Text;
        }
        else if (next.Slot == CycleSlot.CloseAssistant && _cycleAssistant is { } asv)
        {
            _cycleAssistant = null;
            _assistantVoice = asv;
            _assistantClipPath = next.Path;
            _assistantClipOnAir = false;
            _assistantLeadIn = 0.5;
            _ = RefitReplyVoiceAsync(next.Path, asv, assistant: true);
            EnsureReplyLane();
            HostActivity = "Trợ lý trả lời ở clip chờ kế tiếp: " + asv.Text;
        }
    }

    /// <summary>Arrivals mid-plan can move an armed tail (e.g. an answer ready
    /// while a lane clip is queued): the tail is replaced by an answer or
    /// assistant step, but only while it is an idle step — answer / assistant
    /// steps are already bound and committed.</summary>
    private void CycleReplan()
    {
        if (!_cycleActive || _clipReplyActive || _cycleOnAir is null || _cycleNext is not { } next)
            return;
        // Bound answer and assistant steps are never replaced, and the tail is only swapped when
        // the replan actually yields one of them.
        if (next.Slot is CycleSlot.CloseAnswered or CycleSlot.CloseAssistant) return;
        var replanned = RoleCyclePlanner.Next(PlannerClips(), _cycleOnAir,
                                              _cycleAnswer is not null, _cycleAssistant is not null, _cycleRng, CycleOpts);
        if (replanned is null
            || replanned.Slot is not (CycleSlot.CloseAnswered or CycleSlot.CloseAssistant)) return;
        RemoveCycleQueueItems();
        _cycleNext = null;
        CyclePlanNextAs(replanned);
    }

    private void CyclePlanNextAs(CycleStep step)
    {
        _cycleNext = step;
        BindCycleVoice(step);
        // A path with no session clip behind it is queued under its file name.
        var meta = _sessionClips.FirstOrDefault(c => c.LocalPath is not null
                   && string.Equals(c.LocalPath, step.Path, StringComparison.OrdinalIgnoreCase));
        _clipQueue.Enqueue(step.Path,
                           meta?.Title ?? Path.GetFileNameWithoutExtension(step.Path),
                           meta?.ProductName, CycleReason);
        RefreshCycleAllowed();
    }

    private void RemoveCycleQueueItems()
    {
        // Only items queued by the cycle are removed; manual queue items stay.
        foreach (var queued in _clipQueue.Snapshot().Where(q => q.Reason == CycleReason))
            _clipQueue.Remove(queued.Id);
    }

    /// <summary>
    /// Every queued path is allowed, not only cycle items, so manual queue items still pass the
    /// filter.
    /// </summary>
    private void RefreshCycleAllowed()
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_playlist.CurrentPath is { } current) allowed.Add(current);
        if (_cycleOnAir is { } onAir) allowed.Add(onAir.Path);
        if (_clipOnAir is { } onAirClip) allowed.Add(onAirClip.Path);
        foreach (var q in _clipQueue.Snapshot()) allowed.Add(q.Path);
        _cycleAllowed = allowed;
        // The session diagram's marks follow the same pins.
        if (_sessionDiagramWindow is not null)
            if (System.Windows.Application.Current?.Dispatcher.CheckAccess() ?? false)
                MarkSessionDiagram(_playlist.IsRunning ? _playlist.CurrentPath : null);
    }

    /// <summary>Prepares a reply's voice for the plan's next answer or
    /// assistant clip; false when no clip can take it.</summary>
    /// <remarks>Inside a cycle, a reply is not queued immediately: it waits
    /// until the plan schedules its clip.</remarks>
    private async Task<bool> CycleQueueReplyAsync(string text, string? productName)
    {
        if (_clipReplyActive) return false;
        // The assistant clip takes the reply when there is no answer clip or
        // the text is too long for it.
        var clips = PlannerClips();
        var onAir = OnAirProductId;
        // An answer clip is only sought while no answer is pending or bound. The plan's next
        // answer clip is tried before any answer clip of the on-air product.
        var answerClip = _sessionAi.InsertVoiceNextClip && _cycleAnswer is null && _answerClipPath is null
            ? RoleCyclePlanner.NextVoiceClip(clips, _cycleOnAir, CycleSlot.CloseAnswered, CycleOpts)
                ?? RoleCyclePlanner.AnswerVoiceClip(clips, onAir)
            : null;
        var assistantClip = _sessionAi.AssistantReply && _cycleAssistant is null && _assistantClipPath is null
            ? RoleCyclePlanner.NextVoiceClip(clips, _cycleOnAir, CycleSlot.CloseAssistant, CycleOpts)
                ?? RoleCyclePlanner.AssistantVoiceClip(clips, onAir)
            : null;
        var answerMax = answerClip is null ? 0 : CycleAnswerMaxChars(answerClip.Path);
        // The assistant clip wins when there is no answer clip, or when the text runs more than 10
        // characters past the answer limit. With answerMax 40, a 51-character text goes to the
        // assistant and a 50-character one stays on the answer clip.
        var useAssistant = assistantClip is not null
                           && (answerClip is null || text.Length > answerMax + 10);
        var voiceClip = useAssistant ? assistantClip : answerClip;
        // With neither clip available the reply is not voiced; false sends it to the review list
        // the message names.
        if (voiceClip is null)
        {
            HostActivity = "Đang có câu trả lời chờ tới lượt trong chu trình — câu này vào Cần duyệt.";
            return false;
        }
        var assistantMax = useAssistant ? CycleAssistantMaxChars(voiceClip.Path) : answerMax;
        // The assistant's clip leaves 1 s of headroom, the answer's 0.8 s.
        var window = ReplyTiming.ClipSeconds(voiceClip.Path, 8) - (useAssistant ? 1.0 : 0.8);
        // The text is cut to what the clip holds, then shortened while the
        // rendered voice still runs past the window.
        var spoken = ReplyTiming.Fit(text, assistantMax + 10);
        var line = VoiceLine.Create(spoken, productName, "reply");
        var audio = await SynthesizeVoiceLineAsync(line, CancellationToken.None);
        // At most three shorter re-renders follow the first one. The loop also stops when the WAV
        // length is unknown or Shorter has nothing left to cut. With an 8 s answer clip the window
        // is 7.2 s, so a 7.6 s voice is shortened and a 7.4 s one is kept.
        for (var attempt = 0; attempt < 3 && ReplyTiming.WavSeconds(audio) is { } heard && heard > window + 0.3; attempt++)
        {
            var shorter = ReplyTiming.Shorter(spoken);
            if (shorter is null) break;
            LogAvatarBind($"REPLY voice {heard:0.0}s > {window:0.0}s window, shorter: {shorter}");
            spoken = shorter;
            line = VoiceLine.Create(spoken, productName, "reply");
            audio = await SynthesizeVoiceLineAsync(line, CancellationToken.None);
        }
        LogAvatarBind($"REPLY {(useAssistant ? "assistant" : "answer")} voice={ReplyTiming.WavSeconds(audio):0.0}s window={window:0.0}s chars={spoken.Length}: {spoken}");
        var prepared = line with { AudioPath = audio };
        // The cycle stopped while the voice rendered.
        if (!_cycleActive)
            return false;
        _lastReplyAssistant = useAssistant;
        if (useAssistant)
        {
            _cycleAssistant = prepared;
            HostActivity = "Trợ lý sẽ trả lời ở lượt chờ kế tiếp: " + spoken;
        }
        else
        {
            _cycleAnswer = prepared;
            HostActivity = "Sẽ trả lời ở lượt trả lời kế tiếp: " + spoken;
        }
        // An idle tail step already queued can now be swapped for the answer or assistant step
        // that takes this voice.
        CycleReplan();
        return true;
    }

    /// <summary>Seconds of voice the clip can hold.</summary>
    private static double CycleVoiceWindow(string clipPath, bool assistant) =>
        ReplyTiming.ClipSeconds(clipPath, 8) - (assistant ? 1.0 : 0.8);

    /// <summary>The plan has an answer clip to bind while the playlist runs.</summary>
    private bool CycleAnswerReady()
    {
        if (_clipReplyActive) return false;
        if (!_sessionAi.InsertVoiceNextClip || !_playlist.IsRunning || _cycleAnswer is not null || _answerClipPath is not null) return false;
        return RoleCyclePlanner.AnswerVoiceClip(PlannerClips(), OnAirProductId) is not null;
    }

    /// <summary>The clip path a pending answer would bind to (for voice timing).</summary>
    private string? CycleNextAnswerClipPath()
    {
        var clips = PlannerClips();
        var clip = RoleCyclePlanner.NextVoiceClip(clips, _cycleOnAir, CycleSlot.CloseAnswered, CycleOpts)
                   ?? RoleCyclePlanner.AnswerVoiceClip(clips, OnAirProductId);
        return clip?.Path;
    }

    /// <summary>Back to the plain loop shuffle; the current clip keeps playing.</summary>
    private void ResetCycle()
    {
        ResetClipReply();
        _cycleActive = false;
        _cycleOnAir = null;
        _cycleNext = null;
        _cycleAnswer = null;
        _cycleAssistant = null;
        _cycleJumpTarget = null;
        _cycleTopic = null;
        _cycleAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Outside the cycle both lead-ins go back to 1.0.
        _answerLeadIn = 1.0;
        _assistantLeadIn = 1.0;
    }

    public bool IsTikTokGoLive => _activeStreamPlatform == StreamPlatform.TikTok;
    public bool HasStreamKeyExpiry => !string.IsNullOrWhiteSpace(StreamKeyExpiryText);
    public bool HasGoLivePlatformNotice => !string.IsNullOrWhiteSpace(GoLivePlatformNotice);

    private void NormalizeStreamDestination()
    {
        // This guard stops re-entry while the normalized values are written back. Each property is
        // written only when it differs, compared case-sensitively.
        if (_normalizingDestination) return;
        _normalizingDestination = true;
        try
        {
            var (server, key) = RtmpDestination.Normalize(StreamServerUrl, StreamKey);
            if (!string.Equals(server, StreamServerUrl, StringComparison.Ordinal)) StreamServerUrl = server;
            if (!string.Equals(key, StreamKey, StringComparison.Ordinal)) StreamKey = key;
        }
        finally
        {
            _normalizingDestination = false;
        }
        // Expiry is recomputed after every normalization, outside the guard.
        RefreshStreamKeyExpiry();
    }

    private void RefreshStreamKeyExpiry()
    {
        StreamKeyExpired = false;
        StreamKeyExpiryText = "";
        // The expiry text is cleared first, so non-TikTok platforms or keys with no readable
        // expiry show none. The check uses UTC; only the display is local.
        if (!IsTikTokGoLive || TikTokStreamKey.ExpiresAt(StreamKey) is not { } expiresAt) return;
        var local = expiresAt.ToLocalTime();
        StreamKeyExpired = expiresAt <= DateTimeOffset.UtcNow;
        StreamKeyExpiryText = StreamKeyExpired
            ? $"Stream key đã hết hạn lúc {local:HH:mm dd/MM}. Mở LIVE Producer để lấy key mới."
            : $"Stream key dùng được đến {local:HH:mm dd/MM}.";
    }

    private void PrepareRtmpGoLive(StreamPlatform platform)
    {
        OnPropertyChanged(nameof(IsTikTokGoLive));
        RefreshStreamKeyExpiry();
        GoLivePlatformNotice = "";
        if (platform != StreamPlatform.TikTok) return;
        GoLiveConfigSubtitle = "Dán Server URL và Stream key từ TikTok LIVE Producer "
                               + "(tài khoản được TikTok cấp quyền phát bằng phần mềm). "
                               + "Mỗi buổi live TikTok cấp key mới — key cũ hết hạn.";
        var (width, height) = ResolveCanvasPixelSize();
        // A landscape canvas only raises a notice; go-live is not blocked.
        if (width > height)
            GoLivePlatformNotice = "Khung hình đang ngang. TikTok hiển thị live dọc 9:16 — đổi tỉ lệ preview sang 9:16 trước khi live.";
    }

    /// <summary>Reason a go-live must stop, or null when the destination looks usable.</summary>
    public string? ValidateRtmpGoLive()
    {
        // With the key fields hidden there is nothing to check.
        if (!ShowStreamKeyFields) return null;
        if (string.IsNullOrWhiteSpace(StreamServerUrl))
            return IsTikTokGoLive ? "Dán Server URL từ TikTok LIVE Producer." : "Nhập Server URL.";
        if (string.IsNullOrWhiteSpace(StreamKey)) return "Dán Stream key.";
        if (StreamKeyExpired) return StreamKeyExpiryText;
        if (IsTikTokGoLive && !TikTokStreamKey.IsTikTokIngest(StreamServerUrl))
            return "Server URL không phải máy chủ TikTok (push-rtmp-….tiktokcdn.com) — kiểm tra lại ô Server URL.";
        return null;
    }

    [RelayCommand]
    private static void OpenTikTokProducer()
    {
        try
        {
            // UseShellExecute is needed to open a URL in the default browser. A failure to start
            // is ignored.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("https://livecenter.tiktok.com/producer") { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The profile's audio bitrate is capped at 160 kbps.
    /// </summary>
    private int StreamAudioBitrateKbps() =>
        Math.Min(StreamServiceProfile.For(_activeStreamPlatform).MaxAudioBitrateKbps,
                 160);

    /// <summary>
    /// Any platform not listed is named YouTube.
    /// </summary>
    private string StreamPlatformName => _activeStreamPlatform switch
    {
        StreamPlatform.TikTok => "TikTok",
        StreamPlatform.Shopee => "Shopee",
        StreamPlatform.Facebook => "Facebook",
        _ => "YouTube",
    };

    /// <summary>
    /// Codes -1, -2, -3 and -5 get fixed messages, with a TikTok key hint on the connection and key
    /// codes. Any other code shows the error text, or the bare code when there is none.
    /// </summary>
    private string DescribeStreamFailure(StreamHealth h) => h.FailCode switch
    {
        -1 => "Server URL không hợp lệ — kiểm tra lại Server URL.",
        -2 => "Không kết nối được tới máy chủ " + StreamPlatformName + " — kiểm tra mạng và Server URL."
              + (IsTikTokGoLive ? " Lấy key mới trong TikTok LIVE Producer rồi live lại." : ""),
        -3 => StreamPlatformName + " từ chối stream key — key sai hoặc đã hết hạn."
              + (IsTikTokGoLive ? " Lấy key mới trong TikTok LIVE Producer rồi live lại." : ""),
        -5 => "Mất kết nối tới " + StreamPlatformName + " và không kết nối lại được."
              + (IsTikTokGoLive ? " Lấy key mới trong TikTok LIVE Producer rồi live lại." : ""),
        _ => string.IsNullOrWhiteSpace(h.Error)
            ? $"Live trên {StreamPlatformName} bị dừng (mã {h.FailCode})."
            : "Live trên " + StreamPlatformName + " bị dừng: " + h.Error,
    };

    private async Task WaitForIngestAsync()
    {
        // Probe the stream health until it reports live, fails (→ throw the
        // reason), or the budget runs out (proceed best-effort).
        BusyMessage = "Đang kết nối tới " + StreamPlatformName + "…";
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The budget is 12 s at 300 ms per poll, about 40 probes. Running out proceeds as if
        // connected.
        while (sw.ElapsedMilliseconds < 12000)
        {
            StreamHealth health;
            try { health = await _broadcast.GetStreamHealthAsync(); }
            catch { break; } // query failed ≠ declare failure; carry on best-effort
            // An empty state is treated as connected.
            if (string.IsNullOrEmpty(health.State) || health.State == "live") return; // no state / connected
            // The stream is stopped before throwing so that a failed attempt does not keep
            // pushing.
            if (health.State == "failed" || (!health.Streaming && health.State != "connecting"))
            {
                try { await EnsureStreamStoppedAsync(); } catch { /* best-effort cleanup */ }
                throw new InvalidOperationException(DescribeStreamFailure(health));
            }
            await Task.Delay(300);
        }
    }
}
