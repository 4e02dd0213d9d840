/*
 * Builds readable summary lines from session-settings JSON, loads admin workspace limits and
 * devices into the admin form, queues a spoken answer to a comment onto the running clip playlist,
 * and shortens reply audio that runs past its clip. TryQueueAnswerClipAsync plans a clip sequence:
 * an optional product switch, the answer, an optional bridge and an optional pending switch. It
 * then stores the synthesized voice and the answer clip path in shared fields.
 * RefitReplyVoiceAsync later replaces a stored voice only while that voice is still the current
 * one. While _answerClipPath is set, no further answer is queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Lazy iterator: each summary line is produced only as the caller enumerates, and a setting
    /// that is missing or blank produces no line at all.
    /// </summary>
    private static IEnumerable<string> DescribeSessionSettings(JsonElement settings)
    {
        string script = ReadString("script", ref settings);
        if (script != null)
        {
            yield return "Kịch bản: " + script;
        }
        string avatar = ReadString("avatar", ref settings);
        if (avatar != null)
        {
            yield return "Avatar: " + avatar;
        }
        string hostMode = ReadString("hostMode", ref settings);
        if (hostMode != null)
        {
            // Only the exact value "voice" gets the lip-sync label; any other non-blank host mode
            // is labelled as product video.
            yield return "Chế độ host: " + ((hostMode == "voice") ? "Nhép miệng (đọc câu thoại)" : "Video sản phẩm");
        }
        // The auto label is shown only for the AutoReplyMode value, and "manual" for
        // manual review. Any other value is shown as-is, and a missing value skips the line.
        string replyMode = ((ReadString("replyMode", ref settings) == AutoReplyMode) ? $"Tự động ({ReadNumber("replyRatePerHour", ref settings)} câu/giờ)" : ((!(ReadString("replyMode", ref settings) == "manual")) ? ReadString("replyMode", ref settings) : "Duyệt tay"));
        if (replyMode != null)
        {
            yield return "Trả lời comment bằng chữ: " + replyMode;
        }
        // Same mapping as the text reply mode, read from the voice keys; for example, if
        // voiceReplyMode equals AutoReplyMode and voiceReplyRatePerHour is 30, the value becomes
        // "Tự động (30 câu/giờ)".
        string voiceReplyMode = ((ReadString("voiceReplyMode", ref settings) == AutoReplyMode) ? $"Tự động ({ReadNumber("voiceReplyRatePerHour", ref settings)} câu/giờ)" : ((!(ReadString("voiceReplyMode", ref settings) == "manual")) ? ReadString("voiceReplyMode", ref settings) : "Duyệt tay"));
        if (voiceReplyMode != null)
        {
            yield return "Trả lời bằng giọng: " + voiceReplyMode;
        }
        // Only flags that are explicitly true are collected; false, missing or non-boolean values
        // are skipped, and no line is produced when none are on.
        List<string> enabled = new List<string>();
        bool? isOn = ReadBool("autoSwitchClip", ref settings);
        if (isOn.GetValueOrDefault())
        {
            enabled.Add("tự chuyển clip");
        }
        isOn = ReadBool("insertVoiceNextClip", ref settings);
        if (isOn.GetValueOrDefault())
        {
            enabled.Add("chèn câu thoại vào clip");
        }
        isOn = ReadBool("assistantReply", ref settings);
        if (isOn.GetValueOrDefault())
        {
            enabled.Add("trợ lý trả lời");
        }
        if (enabled.Count > 0)
        {
            yield return "Bật: " + string.Join(", ", enabled);
        }
        string voice = ReadString("voice", ref settings);
        if (voice != null)
        {
            yield return "Giọng AI: " + voice;
        }
        // Each product with a non-blank name yields its own line; the price is appended after an
        // em dash only when it is a non-blank JSON string, so numeric prices are left out.
        if (settings.TryGetProperty("products", out var products) && products.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement product in products.EnumerateArray())
            {
                string name = (product.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null);
                string price = ((product.TryGetProperty("price", out var priceElement) && priceElement.ValueKind == JsonValueKind.String) ? priceElement.GetString() : null);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    yield return "Sản phẩm: " + name + (string.IsNullOrWhiteSpace(price) ? "" : " — " + price);
                }
            }
        }
    }

    /// <summary>The named string property, or null when it is missing, not a string, or blank.</summary>
    private static string? ReadString(string name, ref JsonElement settings) =>
        settings.ValueKind == JsonValueKind.Object && settings.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;

    /// <summary>The named number property, or null when it is missing or not a number.</summary>
    private static double? ReadNumber(string name, ref JsonElement settings) =>
        settings.ValueKind == JsonValueKind.Object && settings.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number
            : null;

    /// <summary>The named true/false property, or null when it is missing or not a boolean.</summary>
    private static bool? ReadBool(string name, ref JsonElement settings) =>
        settings.ValueKind == JsonValueKind.Object && settings.TryGetProperty(name, out var value) &&
        value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// Every admin field except AdminStatus is cleared first, so a null workspace or a missing
    /// access token leaves an empty form while the previous status text remains.
    /// </summary>
    private async Task LoadAdminWorkspaceAsync(ApiAdminWorkspace ws)
    {
        AdminMaxDevices = "";
        AdminStorageGb = "";
        AdminMonthlyCredits = "";
        AdminContractEnd = null;
        AdminNote = "";
        AdminWorkspaceDevices.Clear();
        AdminReason = "";
        if (ws != null)
        {
            string accessToken = _authStore.Load().AccessToken;
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                try
                {
                    // The captured context is kept, so the property and collection updates after
                    // each await run on the context that started the load.
                    ApiWorkspaceLimitOverride limits = await _apiClient.AdminGetWorkspaceLimitsAsync(BackendUrl, accessToken, ws.WorkspaceId).ConfigureAwait(continueOnCapturedContext: true);
                    // Falls back to the workspace's own device limit when there is no override, or
                    // when the override has no device value.
                    AdminMaxDevices = (limits?.MaxDevices ?? ws.MaxDevices).ToString();
                    // Bytes are shown as gigabytes using 1073741824 bytes per GB, with at most two
                    // decimals; for example, 1610612736 bytes becomes "1.5".
                    AdminStorageGb = limits?.StorageLimitBytes == null ? "" : ((double)limits.StorageLimitBytes.Value / 1073741824.0).ToString("0.##");
                    AdminMonthlyCredits = (limits?.MonthlyCredits?.ToString() ?? "");
                    AdminContractEnd = limits?.ContractEnd?.LocalDateTime.Date;
                    AdminNote = limits?.Note ?? "";
                    // Devices are fetched only after the limit fields have been filled, so a
                    // failure here leaves the limits shown and puts the error in AdminStatus.
                    ApiDeviceList deviceList = await _apiClient.AdminListWorkspaceDevicesAsync(BackendUrl, accessToken, ws.WorkspaceId).ConfigureAwait(continueOnCapturedContext: true);
                    foreach (ApiActiveDevice device in deviceList.Devices)
                    {
                        AdminWorkspaceDevices.Add(new DeviceRowVm(device));
                    }
                    // Status reads as owner · plan code (plan status) · used/maximum devices,
                    // using the device list's own maximum.
                    AdminStatus = $"{ws.OwnerEmail} · gói {ws.EffectivePlanCode} ({ws.PlanStatus}) · {deviceList.Devices.Count}/{deviceList.MaxDevices} thiết bị";
                }
                catch (Exception ex)
                {
                    AdminStatus = ex.Message;
                }
            }
        }
    }

    /// <summary>
    /// Returns false without queueing when the playlist is stopped, when an earlier answer clip is
    /// still pending, or when the planner has no answer clip.
    /// </summary>
    private async Task<bool> TryQueueAnswerClipAsync(string productName, Guid? productId, string text)
    {
        if (!_playlist.IsRunning || _answerClipPath != null)
        {
            return false;
        }
        List<PlannerClip> clips = PlannerClips();
        // Checks for an answer clip for the on-air product before spending time on voice
        // synthesis.
        if (ReplyClipPlanner.Answer(clips, OnAirProductId, _answerTurn) == null)
        {
            return false;
        }
        string fittedText = ReplyTiming.Fit(text, AnswerClipMaxChars);
        VoiceLine answerLine = VoiceLine.Create(fittedText, productName, "reply");
        string audioPath = await SynthesizeVoiceLineAsync(answerLine, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: true);
        // The same guard is repeated because the playlist may have stopped, or another answer may
        // have been queued, while synthesis was running.
        if (!_playlist.IsRunning || _answerClipPath != null)
        {
            return false;
        }
        List<SequenceClip> sequence = new List<SequenceClip>();
        (Guid? currentProduct, bool held) = HeldAfterQueue();
        // When held, the sequence opens a section start clip chosen from the pending switch, then
        // the product matching the name, then the next session product. ContinueAfter lets
        // playback run straight on into the answer.
        if (held)
        {
            Guid? sectionTarget = _pendingSectionSwitch ?? SessionProducts.FirstOrDefault((SessionProductVm s) => s.Name == productName)?.Id ?? NextSessionProduct(currentProduct);
            if (sectionTarget.HasValue)
            {
                Guid sectionId = sectionTarget.Value;
                PlannerClip sectionStart = ReplyClipPlanner.SectionStart(clips, sectionId);
                if (sectionStart != null)
                {
                    sequence.Add(new SequenceClip(sectionStart.Path, "Chuyển sản phẩm", ProductNameOf(sectionId), "Mở sản phẩm trước khi trả lời", ContinueAfter: true));
                    if (_pendingSectionSwitch == sectionId)
                    {
                        _pendingSectionSwitch = null;
                    }
                    currentProduct = sectionId;
                }
            }
        }
        Guid? askedProduct = productId ?? SessionProducts.FirstOrDefault((SessionProductVm s) => s.Name == productName)?.Id;
        // The switch to the product the customer asked about happens only when not held and only
        // if that product differs from the current one.
        if (!held && askedProduct.HasValue)
        {
            Guid askedId = askedProduct.Value;
            if (currentProduct.HasValue && askedId != currentProduct)
            {
                IReadOnlyList<PlannerClip> switchClips = ReplyClipPlanner.Switch(clips, currentProduct, askedId);
                if (switchClips != null && switchClips.Count > 0)
                {
                    sequence.AddRange(SwitchSequence(switchClips, askedId, "Mở sản phẩm khách hỏi trước khi trả lời"));
                    if (_pendingSectionSwitch == askedId)
                    {
                        _pendingSectionSwitch = null;
                    }
                    currentProduct = askedId;
                }
            }
        }
        // The answer clip is chosen for the product in effect after any switch, and _answerTurn
        // rotates the choice; checked arithmetic throws on overflow rather than wrapping.
        PlannerClip answerClip = ReplyClipPlanner.Answer(clips, currentProduct, _answerTurn);
        if (answerClip == null)
        {
            return false;
        }
        _answerTurn = checked(_answerTurn + 1);
        sequence.Add(new SequenceClip(answerClip.Path, "Trả lời", productName, "Trả lời comment", ContinueAfter: false));
        // The bridge clip is optional, and it uses its own turn counter, independent of the answer
        // rotation.
        PlannerClip bridgeClip = ReplyClipPlanner.Bridge(clips, currentProduct, _bridgeTurn);
        if (bridgeClip != null)
        {
            _bridgeTurn = checked(_bridgeTurn + 1);
            sequence.Add(new SequenceClip(bridgeClip.Path, "Câu nối", productName, "Nối sau trả lời", ContinueAfter: false));
        }
        // A switch still pending after the answer is played last, and is cleared only when the
        // planner returns switch clips for it.
        if (_pendingSectionSwitch.HasValue)
        {
            Guid pendingId = _pendingSectionSwitch.Value;
            if (pendingId != currentProduct)
            {
                IReadOnlyList<PlannerClip> pendingClips = ReplyClipPlanner.Switch(clips, currentProduct, pendingId);
                if (pendingClips != null && pendingClips.Count > 0)
                {
                    sequence.AddRange(SwitchSequence(pendingClips, pendingId, "Khách hỏi sản phẩm này"));
                    _pendingSectionSwitch = null;
                }
            }
        }
        EnsureReplyLane();
        // Pairs the synthesized audio with the line. Setting _answerClipPath marks an answer as in
        // flight, so the guards above refuse new answers until it is cleared.
        _answerVoice = answerLine with { AudioPath = audioPath };
        _answerClipPath = answerClip.Path;
        // The sequence's clip paths are allowed before the sequence is placed in the clip queue.
        AllowSequenceClips(sequence.Select((SequenceClip s) => s.Path));
        _clipQueue.EnqueueSequence(sequence);
        HostActivity = "Trả lời trên clip trả lời sau video hiện tại: " + fittedText;
        return true;
    }

    /// <summary>
    /// Tries up to three times to resynthesize a shorter line until the WAV fits the clip's voice
    /// window plus 0.3 s.
    /// </summary>
    private async Task RefitReplyVoiceAsync(string clipPath, VoiceLine voice, bool assistant)
    {
        double voiceWindow = CycleVoiceWindow(clipPath, assistant);
        VoiceLine current = voice;
        try
        {
            for (int attempt = 0; attempt < 3; attempt = checked(attempt + 1))
            {
                double? seconds = ReplyTiming.WavSeconds(current.AudioPath);
                // Stops when the duration is unknown or within tolerance. For example, with a 6.0
                // s window, audio of 6.2 s is kept and audio of 6.5 s is shortened.
                if (!seconds.HasValue || !(seconds.Value > voiceWindow + 0.3))
                {
                    break;
                }
                string shorter = ReplyTiming.Shorter(current.Text);
                // A null result means the text cannot be shortened further, so the last
                // synthesized version is kept.
                if (shorter == null)
                {
                    break;
                }
                VoiceLine shorterLine = VoiceLine.Create(shorter, current.ProductName, "reply");
                current = shorterLine with { AudioPath = await SynthesizeVoiceLineAsync(shorterLine, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: true) };
                LogAvatarBind($"REPLY refit to {Path.GetFileName(clipPath)} ({voiceWindow:0.0}s): {shorter}");
            }
        }
        catch (Exception ex)
        {
            LogAvatarBind("REPLY refit fail: " + ex.Message);
            // Any failure abandons all shortened attempts, and the stored voice stays unchanged.
            return;
        }
        // The refit line is stored only when the answer or assistant slot still holds the original
        // voice for the same clip path (case-insensitive). A reply queued in the meantime is
        // therefore not overwritten.
        if (!ReferenceEquals(current, voice))
        {
            if (!assistant && ReferenceEquals(_answerVoice, voice) && string.Equals(_answerClipPath, clipPath, StringComparison.OrdinalIgnoreCase))
            {
                _answerVoice = current;
            }
            else if (assistant && ReferenceEquals(_assistantVoice, voice) && string.Equals(_assistantClipPath, clipPath, StringComparison.OrdinalIgnoreCase))
            {
                _assistantVoice = current;
            }
        }
    }
}
