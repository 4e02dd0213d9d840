/*
 * Builds the avatar broadcast-script view, switches between AI, host and hybrid broadcast modes,
 * and runs the go-live policy preflight for one partial shell view model. A mode change goes
 * through SetBroadcastModeAsync and then ApplyBroadcastModeOnAirAsync, which puts the camera on or
 * off air, hides or reloads the avatar, and clamps its area before rebuilding layers and saving
 * the layout. The preflight merges the active platform's rules with the current mode, camera,
 * coverage and voice state into a result that gates go-live and, once live, limits AI voice and
 * avatar size. Policies come from a server refresh, a JSON cache file or built-in defaults, in
 * that order of preference. AI approvals are kept per platform code.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Broadcast;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The roles every assigned product of an avatar script should have: role letter, clip kind
    /// and the line a missing step shows.
    /// </summary>
    private static readonly (string Role, string Kind, string Transcript)[] AvatarScriptRequiredRoles =
    [
        ("M", "intro", "Lấy sản phẩm lên"),
        ("T", "faq", "Giọng AI đọc trên clip cuối"),
        ("N", "filler", "Sau khi trả lời (ngẫu nhiên)"),
        ("H", "outro", "Cất sản phẩm, qua sản phẩm kế"),
    ];

    /// <summary>
    /// Rebuilds one script card per product group that has videos, in group order, plus a one-line
    /// total. Clips are bucketed by role letter into a main loop (M, G, H), a reply chain (T then
    /// N) and idle clips (C); clips whose letter is none of these appear in no list but still count
    /// toward the video total.
    /// </summary>
    private void RebuildAvatarScriptView()
    {
        // The list is cleared and refilled from scratch, so repeated calls never duplicate cards.
        AvatarScriptProducts.Clear();
        int totalVideos = 0;
        long totalMs = 0;
        foreach (AvatarProductGroupVm group in AvatarProductGroups.Where(g => g.HasVideos))
        {
            // An empty short code gives an empty prefix, so fallback codes are the bare role
            // letter.
            string prefix = group.ShortCode.Length > 0 ? group.ShortCode + "_" : "";
            var clips = group.Videos
                .Select(item => (item, role: AvatarProductGroupVm.RoleLetterOf(item.ClipKind, item.IsSilent)))
                .ToList();
            // Ordinal set of the role letters this group actually has, used to find required roles
            // with no clip.
            var has = clips.Select(x => x.role).ToHashSet(StringComparer.Ordinal);
            // Chưa gán sản phẩm: không ép cả 4 vai — bản nháp/video lạc.
            var missingRoles = group.IsUnassigned
                ? []
                : AvatarScriptRequiredRoles
                    .Where(r => !has.Contains(r.Role))
                    .Select(r => r.Role)
                    .ToList();

            // Placeholders go first for M and last for H, so the main loop always reads intro,
            // main clips, outro even when an end is missing.
            var main = new List<AvatarScriptStepVm>();
            if (missingRoles.Contains("M"))
            {
                main.Add(PlaceholderRole("M"));
            }

            main.AddRange(clips.Where(x => x.role == "M")
                .Select(x => AssignedClipStep(x.item, "M")));
            main.AddRange(clips.Where(x => x.role == "G")
                .Select(x => AssignedClipStep(x.item, "G")));
            main.AddRange(clips.Where(x => x.role == "H")
                .Select(x => AssignedClipStep(x.item, "H")));
            if (missingRoles.Contains("H"))
            {
                main.Add(PlaceholderRole("H"));
            }

            // Reply steps list all T clips before any N clip, whatever their order in the group.
            var replyTail = clips.Where(x => x.role == "N")
                .Select(x => AssignedClipStep(x.item, "N"));
            var reply = clips.Where(x => x.role == "T")
                .Select(x => AssignedClipStep(x.item, "T"))
                .Concat(replyTail)
                .ToList();
            var idle = clips.Where(x => x.role == "C")
                .Select(x => AssignedClipStep(x.item, "C"))
                .ToList();

            // Only main-loop steps that have a video count toward the loop length, so placeholders
            // and reply or idle clips add nothing; a video without a duration counts as 0.
            long groupMs = main.Where(s => s.Video != null)
                .Sum(s => s.Video!.DurationMs ?? 0);
            // The video total counts every video in the group, not only those in the main loop.
            totalVideos += group.Videos.Count;
            totalMs += groupMs;
            // Both flags are true when the role is missing. A missing T takes priority; a missing
            // N alone gives the N hint; with both present the hint is empty. Unassigned groups
            // never get a hint because their missing list is empty.
            bool hasT = missingRoles.Contains("T");
            bool hasN = missingRoles.Contains("N");
            var replyHint = !hasT
                ? (hasN
                    ? "Chưa có clip N: trả lời xong quay thẳng về vòng phát."
                    : "")
                : "Chưa có clip T: comment chỉ được trả lời bằng clip G đúng chủ đề.";

            // Count + 1 is read before the add, so names are numbered from 1 in display order.
            AvatarScriptProducts.Add(new AvatarScriptProductVm
            {
                Name = $"{AvatarScriptProducts.Count + 1}. {group.Name}",
                ImageUrl = group.ImageUrl,
                Summary = string.Join(" · ", new[]
                {
                    group.PriceLabel,
                    $"{group.Videos.Count} video",
                    groupMs > 0 ? $"~{Math.Round(groupMs / 1000.0)} giây/vòng" : "",
                }.Where(x => !string.IsNullOrWhiteSpace(x))),
                MissingLabel = missingRoles.Count == 0
                    ? ""
                    : "Thiếu " + string.Join(", ", missingRoles.Select(l => l + "1")),
                MainSteps = main,
                ReplySteps = reply,
                IdleSteps = idle,
                ReplyHint = replyHint,
            });

            // A missing role shows as its first code (e.g. "AO01_M1") with its line from AvatarScriptRequiredRoles.
            AvatarScriptStepVm PlaceholderRole(string letter) =>
                new MissingScriptStepBuilder { prefix = prefix }.CreateMissingStep(letter);

            // An assigned clip keeps the code the group numbered it with.
            AvatarScriptStepVm AssignedClipStep(CreateAvatarMediaItemVm item, string letter) => new()
            {
                Code = string.IsNullOrWhiteSpace(item.RoleCode) ? prefix + letter : item.RoleCode,
                Label = AvatarScriptKindLabel(letter) + " · " + item.DisplayTitle,
                Transcript = (item.Transcript ?? "").Trim(),
                Topics = (item.TopicsText ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                Duration = item.DurationLabel,
                Video = item,
            };
        }

        // Example: totalMs 125400 rounds to 125 seconds and shows as 2 minutes 5 seconds per loop;
        // a zero total omits the time part.
        int sec = (int)Math.Round(totalMs / 1000.0);
        AvatarScriptViewSummary = AvatarScriptProducts.Count == 0
            ? ""
            : $"{AvatarScriptProducts.Count} sản phẩm · {totalVideos} video"
              + (sec > 0 ? $" · ~{sec / 60} phút {sec % 60} giây/vòng" : "");
        // Raised once at the end so bindings see the result of the full rebuild.
        OnPropertyChanged(nameof(HasAvatarScriptProducts));
    }

    /// <summary>AI mode — avatar làm MC (co-host AI).</summary>
    public bool IsBroadcastModeAi => BroadcastMode == "ai";

    /// <summary>Host mode — avatar standby, camera host thật là nguồn lên.</summary>
    public bool IsBroadcastModeHost => BroadcastMode == "host";

    /// <summary>Hybrid mode — avatar và camera hiển thị song song.</summary>
    public bool IsBroadcastModeHybrid => BroadcastMode == "hybrid";

    /// <summary>Có dùng camera trong encoder OBS (host/hybrid), kể cả khi đang tắt trên sóng.</summary>
    public bool BroadcastModeUsesCamera => BroadcastModes.UsesCamera(BroadcastMode);

    /// <summary>
    /// Any value other than host or hybrid, including null or an unknown string, labels as AI host.
    /// </summary>
    public string BroadcastModeLabel => BroadcastMode switch
    {
        "host" => "Host thật",
        "hybrid" => "Kết hợp",
        _ => "AI host",
    };

    /// <summary>Camera thật cắm trên máy (AVFoundation/DShow/V4L2) — host / hybrid.</summary>
    public ObservableCollection<CameraDevice> CameraDevices { get; } = new();

    /// <summary>
    /// Computed from the collection, so code that changes CameraDevices raises this by hand.
    /// </summary>
    public bool HasCameraDevices => CameraDevices.Count > 0;

    /// <summary>AI voice speaks on air only in AI mode and when policy allows.</summary>
    public bool AiVoiceOnAirAllowed => IsBroadcastModeAi && _liveAiVoiceAllowed;

    /// <summary>Chế độ bộ phát: AI host · Host thật · Kết hợp.</summary>
    public string BroadcastModeSelection
    {
        // Reads straight from BroadcastMode; the setter does not store the value itself.
        get => BroadcastMode;
        set
        {
            // Null, empty or unchanged values do nothing, so re-selecting the current mode starts
            // no work.
            if (string.IsNullOrEmpty(value) || value == BroadcastMode)
            {
                return;
            }
            // The mode change runs in the background; when it finishes, the property is
            // re-announced on the caller's synchronization context so the bound control re-reads
            // BroadcastMode and shows the mode that was actually kept.
            // FromCurrentSynchronizationContext throws when there is no current context, so this
            // setter has to run on the UI thread.
            _ = SetBroadcastModeAsync(value).ContinueWith(_ =>
            {
                OnPropertyChanged(nameof(BroadcastModeSelection));
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>The camera device chosen for camera broadcast modes; null picks the first one.</summary>
    private string? _cameraDeviceId;
    /// <summary>True while the camera source is on the live scene.</summary>
    private bool _cameraOnAir;
    /// <summary>Set while the camera list is refilled, so the selection changes made then do not switch the camera.</summary>
    private bool _suppressCameraSwitch;

    /// <summary>
    /// Restores mode state from a saved document. The mode is set to "ai" whatever the mode
    /// argument holds; a blank camera id becomes null so the first device is picked later, the
    /// camera is marked off air and AI voice is allowed again.
    /// </summary>
    private void ApplyBroadcastModeFromDocument(string? mode, string? cameraDeviceId)
    {
        BroadcastMode = "ai";
        _cameraDeviceId = string.IsNullOrWhiteSpace(cameraDeviceId) ? null : cameraDeviceId;
        _cameraOnAir = false;
        _liveAiVoiceAllowed = true;
    }

    [RelayCommand]
    private async Task SetBroadcastModeAsync(string? mode)
    {
        string normalized = BroadcastModes.Normalize(mode);
        if (normalized != "ai")
        {
            return; // Host / Hybrid hiện tạm giữ trong code, chưa bật ở UI.
        }

        if (normalized == BroadcastMode)
        {
            return;
        }

        if (IsStreaming)
        {
            LastError = "Tắt live trước khi đổi chế độ phát.";
            return;
        }

        BroadcastMode = normalized;
        // The mode is stored before the on-air step because that step reads the IsBroadcastMode
        // flags.
        await ApplyBroadcastModeOnAirAsync(reloadAvatar: true).ConfigureAwait(true);
        // Camera modes show the teleprompter, so it is built here only if it is still empty.
        if (BroadcastModeUsesCamera && TeleprompterLines.Count == 0)
        {
            RebuildTeleprompter();
        }
    }

    /// <summary>
    /// Order matters: voice hosting stops first outside AI mode, hybrid clamps the avatar area,
    /// then the live scene is changed only when the broadcaster is connected. Layers, z-order, the
    /// audio mixer and the saved layout are refreshed last in every case.
    /// </summary>
    private async Task ApplyBroadcastModeOnAirAsync(bool reloadAvatar)
    {
        if (!IsBroadcastModeAi)
        {
            StopVoiceHost();
        }

        if (IsBroadcastModeHybrid)
        {
            ClampAvatarCoverageNorms(HybridAvatarCoveragePercent);
        }

        if (_broadcast.IsConnected)
        {
            // Hybrid: cam host cùng hiển thị với avatar trong một khung.
            if (BroadcastModeUsesCamera)
            {
                await PutCameraOnAirAsync(force: false).ConfigureAwait(true);
            }
            else
            {
                await TakeCameraOffAirAsync().ConfigureAwait(true);
            }

            // Chỉ Host mode thật mới tắt timeline avatar. Hybrid vẫn dùng avatar làm MC.
            if (IsBroadcastModeHost)
            {
                // Host mode stops the playlist, hides the avatar and mutes it, each in its own try
                // block so one failure does not skip the next step.
                try
                {
                    _playlist.Stop();
                }
                catch
                {
                }

                try
                {
                    await _broadcast.SetVisibleAsync("avatar", false).ConfigureAwait(true);
                }
                catch
                {
                }

                try
                {
                    await _broadcast.SetMutedAsync("avatar", true).ConfigureAwait(true);
                }
                catch
                {
                }
            }
            else if (reloadAvatar)
            {
                // Reload errors are shown in LastError instead of ending the mode switch.
                try
                {
                    await TryLoadSceneMediaAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                }
            }
        }

        RebuildSceneLayers();
        if (_broadcast.IsConnected)
        {
            await ApplyZOrderLiveAsync().ConfigureAwait(true);
        }

        QueueRebuildAudioMixer();
        SchedulePersistSceneLayout(450);
    }

    /// <summary>
    /// Refills the camera list from the connected broadcaster. When it is not connected, or listing
    /// fails, the list is left as it was.
    /// </summary>
    private async Task EnsureCameraDevicesAsync()
    {
        if (!_broadcast.IsConnected)
        {
            return;
        }

        IReadOnlyList<CameraDevice> devices;
        try
        {
            devices = await _broadcast.ListCamerasAsync().ConfigureAwait(true);
        }
        catch
        {
            return;
        }

        // The flag stays set for the whole refill, and the finally block clears it even if filling
        // the list throws.
        _suppressCameraSwitch = true;
        try
        {
            CameraDevices.Clear();
            foreach (var device in devices)
            {
                CameraDevices.Add(device);
            }

            // Keeps the stored camera when it is still listed, otherwise falls back to the first
            // device; with no devices the selection is null and the stored id is left unchanged.
            SelectedCameraDevice = CameraDevices.FirstOrDefault(c => c.Id == _cameraDeviceId)
                                   ?? CameraDevices.FirstOrDefault();
            if (SelectedCameraDevice != null)
            {
                _cameraDeviceId = SelectedCameraDevice.Id;
            }
        }
        finally
        {
            _suppressCameraSwitch = false;
        }

        OnPropertyChanged(nameof(HasCameraDevices));
    }

    [RelayCommand]
    private Task RefreshCameraDevicesAsync() => EnsureCameraDevicesAsync();

    /// <summary>
    /// force re-adds the camera even when it is already marked on air. The device list is refreshed
    /// first, so a camera plugged in since the last check can be found.
    /// </summary>
    private async Task PutCameraOnAirAsync(bool force)
    {
        if (!_broadcast.IsConnected)
        {
            return;
        }

        if (_cameraOnAir && !force)
        {
            return;
        }

        await EnsureCameraDevicesAsync().ConfigureAwait(true);
        if (CameraDevices.Count == 0)
        {
            LastError = "Không tìm thấy camera — cắm webcam / bật camera ảo rồi bấm làm mới.";
            _cameraOnAir = false;
            return;
        }

        try
        {
            // A null device id is sent as an empty string.
            await _broadcast.AddCameraAsync(new AddCameraRequest("camera", _cameraDeviceId ?? "")).ConfigureAwait(true);
            _cameraOnAir = true;
        }
        catch (Exception ex)
        {
            _cameraOnAir = false;
            LastError = "Không bật được camera: " + ex.Message;
        }
    }

    /// <summary>
    /// The flag is cleared before removal, so a failed or thrown removal still leaves the camera
    /// counted as off air.
    /// </summary>
    private async Task TakeCameraOffAirAsync()
    {
        if (!_cameraOnAir)
        {
            return;
        }

        _cameraOnAir = false;
        try
        {
            await _broadcast.RemoveSourceAsync("camera").ConfigureAwait(true);
        }
        catch
        {
        }
    }

    /// <summary>Diện tích khung avatar so với toàn canvas (0–100).</summary>
    private int AvatarCoveragePercent =>
        (int)Math.Round(Math.Clamp(AvatarNormW, 0, 1) * Math.Clamp(AvatarNormH, 0, 1) * 100);

    /// <summary>Thu nhỏ đều cả hai trục khi avatar chiếm quá ngưỡng diện tích.
    /// Trả true nếu avatar bị thu nhỏ.</summary>
    private bool ClampAvatarCoverageNorms(int capPercent)
    {
        // A cap of zero or less disables clamping. Example: W 0.8 and H 0.9 give 72 %, which is
        // above a cap of 50.
        if (capPercent <= 0 || AvatarCoveragePercent <= capPercent)
        {
            return false;
        }

        // A zero or negative area cannot be scaled to a target, so it is left alone.
        double area = AvatarNormW * AvatarNormH;
        if (area <= 0)
        {
            return false;
        }

        // Hệ số trừ thêm 2 % để kết quả nằm dưới ngưỡng chặn.
        double scale = Math.Sqrt(capPercent / 100.0 / area) * 0.98;
        // Continuing the example: area 0.72, scale = sqrt(0.5 / 0.72) × 0.98 ≈ 0.817, giving W ≈
        // 0.653 and H ≈ 0.735, about 48 % coverage.
        double targetW = AvatarNormW * scale;
        double targetH = AvatarNormH * scale;

        // Neo chân: giữ cạnh dưới, căn giữa theo chiều ngang.
        double targetX = AvatarNormX + (AvatarNormW - targetW) / 2.0;
        // In the example X moves right by about 0.073 and Y down by 0.165, so the bottom edge and
        // the horizontal centre stay where they were.
        double targetY = AvatarNormY + (AvatarNormH - targetH);

        AvatarNormX = targetX;
        AvatarNormY = targetY;
        AvatarNormW = targetW;
        AvatarNormH = targetH;

        // Layers are rebuilt from the new norms before the avatar layer is looked up and its
        // transform is pushed live.
        RebuildSceneLayers();
        SceneLayerVm? src = SceneLayers.FirstOrDefault(l => l.IsAvatar);
        if (src != null && _broadcast.IsConnected)
        {
            PushLayerTransformAsync(src, true);
        }

        SchedulePersistSceneLayout(450);
        return true;
    }

    // ---------------------------------------------------------------
    // Go-live preflight: policy banner + gating (WelroVex.Studio.Application.Streaming.PolicyPreflight).
    // ---------------------------------------------------------------

    /// <summary>Item của banner quy định trong pha chuẩn bị.</summary>
    public ObservableCollection<PolicyItemVm> GoLivePolicyItems { get; } = new();

    public bool HasGoLivePolicyItems => GoLivePolicyItems.Count > 0;
    /// <summary>
    /// With no evaluation yet, both flags read false.
    /// </summary>
    public bool GoLivePolicyHasWarnings => _goLivePolicy?.HasWarnings ?? false;
    public bool GoLivePolicyHasBlocks => _goLivePolicy?.HasBlocks ?? false;
    public bool HasGoLivePolicySource => !string.IsNullOrWhiteSpace(GoLivePolicySourceUrl);

    /// <summary>Gợi ý đổi sang Host mode khi AI bị chặn/cần duyệt trên nền tảng hiện tại.</summary>
    public bool ShowGoLiveSwitchToHost =>
        !IsBroadcastModeHost
        && _goLivePolicySource?.Rules.AllowedModes.Contains("host") == true
        && (GoLivePolicyHasWarnings || GoLivePolicyHasBlocks);

    /// <summary>
    /// Blocks always prevent starting; warnings prevent it only until the risk override is ticked.
    /// </summary>
    public bool CanStartGoLive => !GoLivePolicyHasBlocks
                                  && (!GoLivePolicyHasWarnings || GoLivePolicyOverride);

    /// <summary>Lý do (tiếng Việt) khi không thể bắt đầu live.</summary>
    public string? GoLivePolicyBlockReason
    {
        // Null when starting is allowed. With only warnings it returns the override prompt; with
        // blocks it returns the text of the first blocking item.
        get
        {
            if (!GoLivePolicyHasBlocks)
            {
                return GoLivePolicyHasWarnings && !GoLivePolicyOverride
                    ? "Tích \"Tôi hiểu rủi ro\" để live với cảnh báo, hoặc đổi chế độ phát."
                    : null;
            }

            return GoLivePolicyItems.FirstOrDefault(i => i.IsBlock)?.Text;
        }
    }

    /// <summary>
    /// Prefers a loaded policy for this platform code and the current region, otherwise the first
    /// built-in default for the code. First throws if the defaults have no entry for that code.
    /// </summary>
    private WelroVex.Studio.Domain.Broadcast.PlatformPolicy PolicyFor(Domain.Settings.StreamPlatform platform)
    {
        string code = WelroVex.Studio.Domain.Broadcast.PlatformPolicy.PlatformCode(platform);
        return _platformPolicies.FirstOrDefault(p => p.Platform == code && p.Region == PolicyRegion)
               ?? WelroVex.Studio.Domain.Broadcast.PlatformPolicy.Defaults.First(p => p.Platform == code);
    }

    /// <summary>AI-live approvals by platform code (local ticks and those read back from the server).</summary>
    private readonly Dictionary<string, bool> _aiApprovals = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reset cổng chuẩn bị live khi mở lại màn hình — quy định luôn được đánh giá lại mới.</summary>
    private void PrepareGoLivePolicy(Domain.Settings.StreamPlatform platform)
    {
        // The override is cleared on every open, so a warning accepted earlier must be accepted
        // again.
        GoLivePolicyOverride = false;
        string code = WelroVex.Studio.Domain.Broadcast.PlatformPolicy.PlatformCode(platform);
        // While this flag is set, AttestAsync skips "ai_live_approved", so restoring a stored
        // approval is not sent as a new one.
        _suppressApprovalAttest = true;
        GoLiveAiApproved = _aiApprovals.TryGetValue(code, out bool ai) && ai; // duyệt lịch sử của nền tảng này
        _suppressApprovalAttest = false;
        EvaluateGoLivePolicy();
        // The server refresh runs in the background and evaluates again when it finishes
        // successfully.
        _ = RefreshPoliciesFromServerAsync();
    }

    /// <summary>
    /// Builds the preflight input from current state, replaces the banner items and raises every
    /// computed go-live property that depends on the result.
    /// </summary>
    private void EvaluateGoLivePolicy()
    {
        WelroVex.Studio.Domain.Broadcast.PlatformPolicy policy = PolicyFor(_activeStreamPlatform);
        _goLivePolicySource = policy;

        string platformLabel = StreamPlatformName;
        // Only the clip count of a freshly built session is used here.
        int clipCount = BuildModeASession().GetClips().Count;

        // Modes without a camera always report the camera as on air. Host mode reports 0 %
        // coverage and no loop, and a single clip is flagged as looking like one reply. AI voice
        // counts as requested only in AI mode.
        var input = new WelroVex.Studio.Application.Streaming.PolicyPreflight.Input(
            Mode: BroadcastMode,
            Rules: policy.Rules,
            PlatformLabel: platformLabel,
            AiApproved: GoLiveAiApproved,
            CameraOnAir: !BroadcastModeUsesCamera || (_cameraOnAir && CameraDevices.Count > 0),
            AvatarCoveragePercent: IsBroadcastModeHost ? 0 : AvatarCoveragePercent,
            AiVoiceRequested: IsBroadcastModeAi && (_sessionHostMode == "voice"
                                                    || (_sessionReplyMode == AutoReplyMode && _sessionVoiceReply)),
            HasLoop: !IsBroadcastModeHost && clipCount > 0,
            LoopLooksLikeOneReply: !IsBroadcastModeHost && clipCount == 1,
            IsSharedAvatar: !IsBroadcastModeHost && IsSessionAvatarShared());

        _goLivePolicy = Application.Streaming.PolicyPreflight.Evaluate(input);

        GoLivePolicyItems.Clear();
        foreach (Application.Streaming.PolicyPreflight.Item item in _goLivePolicy.Items)
        {
            GoLivePolicyItems.Add(new PolicyItemVm(item));
        }

        GoLivePolicyTitle = "Quy định " + platformLabel + " · chế độ " + BroadcastModeLabel;
        GoLivePolicyNotes = policy.Rules.Notes;
        GoLivePolicySourceUrl = policy.Rules.SourceUrls.FirstOrDefault() ?? "";
        ShowGoLiveAiApproval = IsBroadcastModeAi
                               && policy.Rules.AiModeRequiresApproval
                               && policy.Rules.AllowedModes.Contains("ai");

        OnPropertyChanged(nameof(HasGoLivePolicyItems));
        OnPropertyChanged(nameof(GoLivePolicyHasWarnings));
        OnPropertyChanged(nameof(GoLivePolicyHasBlocks));
        OnPropertyChanged(nameof(CanStartGoLive));
        OnPropertyChanged(nameof(GoLivePolicyBlockReason));
        OnPropertyChanged(nameof(ShowGoLiveSwitchToHost));
    }

    /// <summary>
    /// With no bound catalog avatar the session is not shared; otherwise it counts as shared unless
    /// a private sample has the same id, compared without case.
    /// </summary>
    private bool IsSessionAvatarShared()
    {
        string? id = BoundCatalogAvatarId;
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        return !HomeAvatarSamples.Any(a => a.IsPrivate
            && string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    [RelayCommand]
    private async Task SwitchToHostModeForGoLiveAsync()
    {
        // The re-evaluation runs even when the mode did not change, so the banner always reflects
        // the current mode afterwards.
        await SetBroadcastModeAsync("host").ConfigureAwait(true);
        EvaluateGoLivePolicy();
    }

    [RelayCommand]
    private void OpenGoLivePolicySource()
    {
        if (string.IsNullOrWhiteSpace(GoLivePolicySourceUrl))
        {
            return;
        }

        try
        {
            // Shell execution hands the URL to the system's default handler; any failure to open
            // it is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GoLivePolicySourceUrl) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>Ghi nhận ack cảnh báo + áp dụng giới hạn (AI voice, độ phủ) qua sóng.</summary>
    private void ApplyGoLivePolicy()
    {
        WelroVex.Studio.Application.Streaming.PolicyPreflight.Result? policy = _goLivePolicy;
        if (policy == null)
        {
            return;
        }

        // An accepted warning override is reported once with a detail such as "mode=ai;codes=A,B".
        if (policy.HasWarnings && GoLivePolicyOverride)
        {
            _ = AttestAsync(
                WelroVex.Studio.Domain.Broadcast.PlatformPolicy.PlatformCode(_activeStreamPlatform),
                "warning_override",
                "mode=" + BroadcastMode + ";codes=" + string.Join(",", policy.WarningCodes));
        }

        // The policy's voice permission is applied, and voice hosting stops at once when AI voice
        // is no longer allowed on air.
        _liveAiVoiceAllowed = policy.AllowAiVoice;
        OnPropertyChanged(nameof(AiVoiceOnAirAllowed));
        if (!AiVoiceOnAirAllowed)
        {
            StopVoiceHost();
        }

        // Host mode has no avatar on air, so no coverage cap is applied there.
        if (!IsBroadcastModeHost && policy.CoverageCapPercent > 0)
        {
            ClampAvatarCoverageNorms(policy.CoverageCapPercent); // co đều hai trục
        }
    }

    /// <summary>Tear-down cuối phiên — trả AI voice về trạng thái mở và reset TTS cục bộ.</summary>
    private void ResetGoLivePolicyAfterStop()
    {
        // Opens AI voice again after a live session so the next preflight starts from the
        // unrestricted state.
        _liveAiVoiceAllowed = true;
        OnPropertyChanged(nameof(AiVoiceOnAirAllowed));
        ResetLocalTtsAfterLive();
    }

    /// <summary>
    /// Needs both a token and a backend URL; without them the cached or default policies stay in
    /// use.
    /// </summary>
    private async Task RefreshPoliciesFromServerAsync()
    {
        Services.AuthSessionState state = _authStore.Load();
        if (string.IsNullOrWhiteSpace(state.AccessToken) || string.IsNullOrWhiteSpace(BackendUrl))
        {
            return;
        }

        try
        {
            IReadOnlyList<WelroVex.Studio.Domain.Broadcast.PlatformPolicy> fetched =
                await _apiClient.GetPlatformPoliciesAsync(BackendUrl, state.AccessToken, PolicyRegion).ConfigureAwait(true);
            // An empty server list keeps the current policies and the cache file unchanged.
            if (fetched.Count > 0)
            {
                _platformPolicies = fetched.ToList();
                SaveCachedPolicies(_platformPolicies);
            }

            // Approvals are fetched only when the workspace id parses as a GUID. They are only
            // ever added as true and never removed here.
            if (Guid.TryParse(state.WorkspaceId, out Guid workspaceId))
            {
                IReadOnlyList<Services.ApiPolicyAttestation> approvals =
                    await _apiClient.GetPolicyApprovalsAsync(BackendUrl, state.AccessToken, workspaceId).ConfigureAwait(true);
                foreach (Services.ApiPolicyAttestation approval in approvals)
                {
                    _aiApprovals[approval.Platform] = true;
                }

                string code = WelroVex.Studio.Domain.Broadcast.PlatformPolicy.PlatformCode(_activeStreamPlatform);
                // A server approval for the active platform ticks the approval box, with
                // attestation suppressed as in PrepareGoLivePolicy.
                if (_aiApprovals.TryGetValue(code, out bool approved) && approved && !GoLiveAiApproved)
                {
                    _suppressApprovalAttest = true;
                    GoLiveAiApproved = true;
                    _suppressApprovalAttest = false;
                }
            }
        }
        catch
        {
            // Giữ quy định đang có (cache / mặc định).
            return;
        }

        // Reached only when the whole refresh succeeds; a failure returns before this and skips
        // re-evaluation.
        EvaluateGoLivePolicy();
    }

    /// <summary>
    /// Sends a policy attestation tagged with the current policy version, or 0 when no policy has
    /// been evaluated. Missing credentials or a failed call end quietly.
    /// </summary>
    private async Task AttestAsync(string platform, string kind, string detail)
    {
        if (_suppressApprovalAttest && kind == "ai_live_approved")
        {
            return; // tự động, không phải thao tác người duyệt
        }

        Services.AuthSessionState state = _authStore.Load();
        if (string.IsNullOrWhiteSpace(state.AccessToken) || string.IsNullOrWhiteSpace(BackendUrl)
            || !Guid.TryParse(state.WorkspaceId, out Guid workspaceId))
        {
            return;
        }

        int version = _goLivePolicySource?.Version ?? 0;
        try
        {
            await _apiClient.AttestPolicyAsync(BackendUrl, state.AccessToken, workspaceId,
                platform, PolicyRegion, kind, version, detail).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// An absent, unreadable, null or empty cache falls back to a fresh list copied from the
    /// built-in defaults.
    /// </summary>
    private static List<WelroVex.Studio.Domain.Broadcast.PlatformPolicy> LoadCachedPolicies()
    {
        try
        {
            if (File.Exists(PolicyCachePath))
            {
                var cached = System.Text.Json.JsonSerializer.Deserialize<List<WelroVex.Studio.Domain.Broadcast.PlatformPolicy>>(
                    File.ReadAllText(PolicyCachePath), PolicyJson);
                if (cached != null && cached.Count > 0)
                {
                    return cached;
                }
            }
        }
        catch
        {
        }

        return WelroVex.Studio.Domain.Broadcast.PlatformPolicy.Defaults.ToList();
    }

    /// <summary>
    /// Creates the cache folder first; write errors are ignored so the in-memory policies still
    /// apply.
    /// </summary>
    private static void SaveCachedPolicies(List<WelroVex.Studio.Domain.Broadcast.PlatformPolicy> list)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PolicyCachePath)!);
            File.WriteAllText(PolicyCachePath, System.Text.Json.JsonSerializer.Serialize(list, PolicyJson));
        }
        catch
        {
        }
    }
}
