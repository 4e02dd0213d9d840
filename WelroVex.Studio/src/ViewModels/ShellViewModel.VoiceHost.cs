using System.IO;
using System.Net.WebSockets;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    private async Task<string> SynthesizeVoiceLineAsync(Domain.Voice.VoiceLine line, CancellationToken ct)
    {
        if (line.AudioPath is { } pinned && File.Exists(pinned)) return pinned;

        var voice = HostVoiceCode;
        // Live-script audio is cached under its own key, "voice|live-script", so the same text in
        // the plain voice doesn't reuse it.
        var isLive = HostModeIsVoice && UsesLiveScripts && _sessionLiveScriptId != null;
        var purpose = isLive ? "live-script" : null;
        var voiceKey = purpose == null ? voice : voice + "|" + purpose;
        var path = VoiceCachePath(voiceKey, line.Text);
        if (IsCachedWav(path)) return path;

        // Lời trả lời khách: ghép lời chào (cache chung) + cơ thể câu trả lời —
        // câu trả lời lặp lại không tốn lượt TTS thứ hai.
        if (await TryComposeFromBodyAsync(line, voiceKey, path, ct).ConfigureAwait(false)) return path;

        // Another call is already making this same file. Wait for it and ignore its failure, but
        // let cancellation through. If the file still isn't cached, make it here.
        if (_pendingVoiceLines.TryGetValue(path, out var pending))
        {
            try { await pending.WaitAsync(ct).ConfigureAwait(false); } catch (Exception ex) when (ex is not OperationCanceledException) { }
            if (IsCachedWav(path)) return path;
        }

        var session = _authStore.Load();
        // The server call needs a token, a Guid workspace id and a backend URL. Otherwise it
        // throws before any request.
        if (string.IsNullOrWhiteSpace(session.AccessToken) ||
            !Guid.TryParse(session.WorkspaceId, out var workspaceId) ||
            string.IsNullOrWhiteSpace(BackendUrl))
        {
            throw new InvalidOperationException("Chưa đăng nhập máy chủ.");
        }

        ApiAiSpeech speech;
        try
        {
            speech = await _apiClient
                .AiSynthesizeSpeechAsync(
                    BackendUrl, session.AccessToken, workspaceId, line.Text, voice, 1,
                    ct, purpose: purpose, language: SessionLanguage)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The credit codes are found in the message text. The original exception stays as the
            // inner exception.
            throw new InvalidOperationException(
                ex.Message.Contains("STAFF_CREDIT_LIMIT", StringComparison.OrdinalIgnoreCase) ? "Tài khoản nhân viên đã dùng hết hạn mức credit AI hôm nay — AI tạm dừng tới ngày mai, hoặc nhờ chủ shop nâng hạn mức." :
                ex.Message.Contains("INSUFFICIENT_CREDITS", StringComparison.OrdinalIgnoreCase) ? "Không đủ credit để tạo giọng." :
                ex is LocalTtsException ? ex.Message + " — bỏ qua câu này." : "Không tạo được giọng AI.",
                ex);
        }

        // The bytes go to a .tmp file first and are then moved. The cache path therefore appears
        // only after the whole WAV is written.
        var tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, speech.Wav, ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
        // Credits are refreshed on the UI thread, and only when this call was charged.
        if (speech.CreditsCharged > 0) RunOnUi(() => _ = RefreshCreditsAsync());
        return path;
    }

    /// <summary>
    /// Ghép câu trả lời khách từ hai mảnh đã có giọng: lời chào (cache chung, mọi câu trả lời dùng lại)
    /// + cơ thể câu trả lời. Cơ thể chưa có giọng → trả false để tạo giọng cho cả câu.
    /// </summary>
    private async Task<bool> TryComposeFromBodyAsync(Domain.Voice.VoiceLine line, string voiceKey, string path, CancellationToken ct)
    {
        // Only "reply" lines are composed. "assistant" replies (see QueueVoiceReplyAsync) are
        // always made as one whole line.
        if (line.Source != "reply") return false;

        if (ReplyGreeting.Split(line.Text) is { } split)
        {
            var (greeting, body) = split;
            var bodyPath = VoiceCachePath(voiceKey, body);
            if (!IsCachedWav(bodyPath)) return false;
            // AudioPath is cleared so the recursive call doesn't return this line's pinned file.
            // The greeting is cached under the same voiceKey and shared by every reply.
            var greetingPath = await SynthesizeVoiceLineAsync(line with { Text = greeting, AudioPath = null }, ct).ConfigureAwait(false);
            WavFile.Concat([greetingPath, bodyPath], 120, path + ".tmp");
            File.Move(path + ".tmp", path, overwrite: true);
            return true;
        }

        // Không tách được lời chào: dùng lại bản giọng của dạng cơ thể nếu đã có.
        var bodyPath2 = VoiceCachePath(voiceKey, ReplyGreeting.BodyForm(line.Text));
        if (!IsCachedWav(bodyPath2)) return false;
        // The body file is copied, not moved, so its cache entry stays for later replies.
        File.Copy(bodyPath2, path, overwrite: true);
        return true;
    }

    /// <summary>Kịch bản đọc: kịch bản live/avatar trước; không có → ghép từ kịch bản AI của các sản phẩm
    /// trong phiên (chỉ đoạn không gắn sản phẩm hoặc gắn đúng sản phẩm đó).</summary>
    private async Task<List<Domain.Voice.VoiceLine>> BuildVoiceScriptLinesAsync()
    {
        // A live or avatar script with lines wins. Product scripts are used only when it gives
        // null or is empty.
        var avatarScript = await BuildAvatarScriptVoiceLinesAsync().ConfigureAwait(true);
        if (avatarScript is { Count: > 0 }) return avatarScript;

        var work = await LoadSessionLibraryAsync(true).ConfigureAwait(true);
        var lines = new List<Domain.Voice.VoiceLine>();
        foreach (var sp in SessionProducts)
        {
            var plan = work.FirstOrDefault(p => p.Id == sp.Id)?.Plan;
            if (plan?.Script == null) continue;
            foreach (var segment in plan.Script)
            {
                // A segment is kept if it names no product, names this product exactly (trimmed,
                // ignoring case), or names part of it. For example, "Serum" keeps a segment for
                // "Serum C 30ml", but the reverse doesn't match.
                if (!string.IsNullOrWhiteSpace(segment.Product) &&
                    !string.Equals(segment.Product.Trim(), sp.Name.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    !sp.Name.Contains(segment.Product.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var part in Domain.Voice.VoiceLineSplitter.Split(segment.Text))
                    lines.Add(Domain.Voice.VoiceLine.Create(part, sp.Name, "script"));
            }
        }
        return lines;
    }

    /// <summary>Tính lại tập đường dẫn clip nghỉ (idle) và clip câm từ danh sách clip của phiên.</summary>
    private void RefreshIdleClipPaths()
    {
        // Matching ignores case, and clips without a LocalPath are left out.
        _idleClipPaths = _sessionClips.Where(c => c.IsIdle && c.LocalPath != null).Select(c => c.LocalPath!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _silentClipPaths = _sessionClips.Where(c => c.IsSilent && c.LocalPath != null).Select(c => c.LocalPath!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        RefreshSequenceOnlyPaths();
        RefreshChromaRouting();
    }

    /// <summary>Bộ lọc clip khi có giọng host:
    /// — bộ lọc vòng quyết định trước nếu có;
    /// — clip của sản phẩm đang tắt → KHÔNG phát;
    /// — clip câm chỉ phát khi là clip trợ lý;
    /// — chế độ voice: clip nghỉ (idle) phát khi host im, clip khác phát khi host đang nói.</summary>
    private bool VoiceClipFilter(string path)
    {
        // Order of precedence: cycle filter, then products that are switched off, then the
        // sequence, then silent clips, then idle or speaking. The first filter that gives an
        // answer wins.
        if (CycleClipFilter(path) is { } cycled) return cycled;
        // Clip gắn sản phẩm đang tắt không phát.
        if (_pausedProducts is { Count: > 0 } off && ProductIdOfClip(path) is { } owner && off.Contains(owner)) return false;
        // Dàn seq quyết định nếu clip thuộc dàn.
        if (SequenceClipFilter(path) is { } seq) return seq;
        if (_silentClipPaths.Contains(path))
            return string.Equals(path, _assistantClipPath, StringComparison.OrdinalIgnoreCase);
        var idle = _idleClipPaths;
        // With voice mode off, or with no idle clips in the session, every clip that reaches this
        // point plays.
        if (!_voiceModeActive || idle.Count == 0) return true;
        // Rule: an idle clip plays only while the host is silent, and any other clip plays only
        // while the host is speaking. For example, an idle clip while speaking gives true != true,
        // which is false.
        return idle.Contains(path) != _voiceSpeakingNow;
    }

    /// <summary>Câu của kịch bản live hoặc kịch bản avatar: câu có audio dựng sẵn được tải vào cache và phát thẳng;
    /// câu chưa có audio được tách để tạo giọng theo yêu cầu (kịch bản live thì bỏ qua câu đó).
    /// Không có kịch bản → null.</summary>
    private async Task<List<Domain.Voice.VoiceLine>?> BuildAvatarScriptVoiceLinesAsync()
    {
        string voice;
        // Sản phẩm bị ẩn trong kịch bản live thì không đọc.
        var hidden = new HashSet<Guid>();
        var liveScript = false;
        string cacheKey;
        Func<string, string, Task> download;
        IReadOnlyList<Domain.Library.RemoteAvatarScriptLine> rows;
        try
        {
            // Kịch bản live: tải theo liveScriptId, kèm danh sách sản phẩm bị ẩn.
            if (UsesLiveScripts && _sessionLiveScriptId is { } lsid)
            {
                // ConfigureAwait(true): tiếp tục trên luồng UI sau khi tải.
                var live = await _remoteLibrary.GetLiveScriptAsync(lsid).ConfigureAwait(true);
                voice = live.Voice;
                rows = live.Lines;
                hidden = live.HiddenProductIds?.ToHashSet() ?? [];
                cacheKey = LiveScriptAudioKey(lsid);
                download = (lineId, path) => _remoteLibrary.DownloadLiveScriptAudioAsync(lsid, lineId, path);
                liveScript = true;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(BoundCatalogAvatarId)) return null;
                var avatarId = BoundCatalogAvatarId!;
                var script = await _remoteLibrary.GetAvatarScriptAsync(avatarId).ConfigureAwait(true);
                voice = script.Voice;
                rows = script.Lines;
                cacheKey = avatarId;
                download = (lineId, path) => _remoteLibrary.DownloadAvatarScriptAudioAsync(avatarId, lineId, path);
            }
        }
        catch { return null; }
        if (rows.Count == 0) return null;

        // Kịch bản live: giọng của kịch bản là giọng chính; đếm câu đã dựng bằng giọng khác để nhắc người dùng.
        if (liveScript && !string.IsNullOrWhiteSpace(voice))
        {
            UseScriptVoice(voice);
            // Lines with a blank VoiceCode count as DefaultHostVoice. Mismatched lines are only
            // counted for the warning and are still played.
            var drift = rows.Count(l => l.HasAudio && l.VoiceSource == "ai" &&
                                        !string.Equals(string.IsNullOrWhiteSpace(l.VoiceCode) ? DefaultHostVoice : l.VoiceCode, voice, StringComparison.OrdinalIgnoreCase));
            if (drift > 0) HostActivity = $"{drift} câu thoại dùng giọng khác giọng của kịch bản — mở trình sửa kịch bản, bấm “Đồng nhất giọng”.";
        }
        else if (string.IsNullOrWhiteSpace(_sessionHostVoice) && !string.IsNullOrWhiteSpace(voice))
        {
            _sessionHostVoice = voice;
        }
        var lines = new List<Domain.Voice.VoiceLine>();
        foreach (var l in rows)
        {
            if (l.ProductId is { } pl && hidden.Contains(pl)) continue;
            // Live script: a line without audio is dropped and never synthesized.
            if (liveScript && !l.HasAudio) continue; // kịch bản live: dòng thiếu audio bỏ qua, không tạo giọng mặc định
            if (l.HasAudio)
            {
                try
                {
                    var path = ScriptLineCachePath(cacheKey, l.Id, l.AudioFileName, l.AudioUpdatedAt);
                    if (!File.Exists(path))
                        await download(l.Id, path).ConfigureAwait(true);
                    lines.Add(new Domain.Voice.VoiceLine(Guid.NewGuid().ToString("N"), l.Text, l.ProductName, "script", path, l.ProductId));
                    continue;
                }
                catch { if (liveScript) continue; /* kịch bản live: bỏ dòng lỗi, không tách TTS */ }
            }
            foreach (var part in Domain.Voice.VoiceLineSplitter.Split(l.Text))
                lines.Add(Domain.Voice.VoiceLine.Create(part, l.ProductName, "script") with { ProductId = l.ProductId });
        }
        // Sắp thứ tự câu theo cách phát của phiên (tuần tự hoặc xáo trộn).
        return LipsyncScriptFlow.Order(lines, SessionPlayOrderIsShuffle, null);
    }

    [RelayCommand]
    private async Task ToggleVoiceHostAsync()
    {
        if (IsVoiceHostRunning)
        {
            StopVoiceHost();
            return;
        }
        if (!_broadcast.IsConnected)
        {
            VoiceHostStatus = "Media Runtime chưa kết nối.";
            return;
        }
        VoiceHostStatus = "Đang chuẩn bị kịch bản…";
        await EnsureHostVoiceOptionsAsync().ConfigureAwait(true);
        var lines = await BuildVoiceScriptLinesAsync().ConfigureAwait(true);
        // Prefetch runs only when some line has no audio yet.
        if (lines.Any(l => l.AudioPath is null))
        {
            VoiceHostStatus = $"Đang tạo giọng cho {lines.Count(l => l.AudioPath is null)} câu…";
            await PrefetchVoiceLinesAsync(lines).ConfigureAwait(true);
        }
        StartVoiceHost(lines);
        VoiceHostStatus = lines.Count > 0
            ? $"Đang đọc {lines.Count} câu từ kịch bản {SessionProducts.Count} sản phẩm · giọng {HostVoice?.Name ?? HostVoiceCode}."
            : "Chưa có kịch bản: soạn kịch bản trong AI Studio và lưu sản phẩm vào kho. Vẫn có thể dùng \"Nói ngay\".";
    }

    private void UseScriptVoice(string code)
    {
        _sessionHostVoice = code;
        var match = HostVoiceOptions.FirstOrDefault(v => string.Equals(v.Code, code, StringComparison.OrdinalIgnoreCase));
        // HostVoice is set only when the match is a different instance. An unlisted code changes
        // only _sessionHostVoice.
        if (match is not null && !ReferenceEquals(HostVoice, match)) HostVoice = match;
    }

    /// <summary>Đẩy tuỳ chọn giữ câu trả lời tới hết đoạn vào runner giọng đang có.</summary>
    private void ApplyLipsyncRunnerOptions()
    {
        // Replies are held to the end of the section only in voice mode with InsertVoiceNextClip
        // on.
        if (_voiceHost is { } host) host.HoldRepliesToSectionEnd = HostModeIsVoice && _sessionAi.InsertVoiceNextClip;
    }

    private void StartVoiceHost(IReadOnlyList<Domain.Voice.VoiceLine> lines)
    {
        if (!AiVoiceOnAirAllowed) return;
        // The original KeepVideoAudio is saved only once, so a second start doesn't overwrite it
        // with false.
        if (_keepVideoAudioBeforeVoice is null)
        {
            _keepVideoAudioBeforeVoice = KeepVideoAudio;
            KeepVideoAudio = false; // giọng host thay tiếng video trong lúc chạy
        }
        SetVoiceLineRows(lines);
        VoiceHost.Start(lines, enableSellerChat: true);
        IsVoiceHostRunning = true;
    }

    private void StopVoiceHost()
    {
        _voiceHost?.Stop();
        // Queued inserts are cleared so seller and reply lines don't carry over to the next start.
        _voiceHost?.Inserts.Clear();
        OnVoiceHostStopped();
    }

    private void OnVoiceHostStopped()
    {
        // This does nothing while the runner still reports it is running.
        if (_voiceHost?.IsRunning == true) return;
        _voiceSpeakingNow = false; // host đã dừng → clip nghỉ được phát lại
        IsVoiceHostRunning = false;
        IsVoiceSpeaking = false;
        VoiceNowLine = "";
        foreach (var row in VoiceLineRows) row.IsCurrent = false;
        NotifyPlaylistTitle();
        if (_keepVideoAudioBeforeVoice is { } keep)
        {
            _keepVideoAudioBeforeVoice = null;
            // In voice mode, video audio stays off whatever was saved.
            if (HostModeIsVoice) keep = false;
            KeepVideoAudio = keep;
        }
        DuckAvatarForReply(false);
    }

    [RelayCommand]
    private async Task SayNowAsync()
    {
        var text = (VoiceSayText ?? "").Trim();
        if (text.Length == 0) return;
        if (!_broadcast.IsConnected)
        {
            VoiceHostStatus = "Media Runtime chưa kết nối.";
            return;
        }
        foreach (var part in Domain.Voice.VoiceLineSplitter.Split(text, 1, 240))
            VoiceHost.Inserts.Enqueue(Domain.Voice.VoiceLine.Create(part, "", source: "seller"));
        VoiceSayText = "";
        RunLogSeller($"Nói ngay: {(text.Length > 200 ? text[..200] + "…" : text)}");
        // Clip mode: the insert is queued but no runner is started.
        if (_sessionHostMode == "clip")
        {
            // Chế độ clip không có runner nền — chỉ mở lane nói.
            EnsureReplyLane();
            HostActivity = $"Nói ngay: {text}";
            return;
        }
        if (!IsVoiceHostRunning)
        {
            // Runner chưa chạy → dựng kịch bản rồi khởi động để câu chèn được đọc.
            await EnsureHostVoiceOptionsAsync().ConfigureAwait(true);
            var lines = await BuildVoiceScriptLinesAsync().ConfigureAwait(true);
            StartVoiceHost(lines);
        }
        VoiceHostStatus = "Sẽ đọc sau câu hiện tại.";
    }

    /// <summary>AI trả lời khách bằng giọng ở chế độ voice: tạo giọng cho câu trả lời rồi xếp ưu tiên
    /// vào hàng chèn. Trả false khi không ở chế độ voice hoặc câu rỗng.</summary>
    internal async Task<bool> QueueVoiceReplyAsync(
        string text, string? productName, Guid? productId = null)
    {
        if (_sessionHostMode != "voice" || string.IsNullOrWhiteSpace(text)) return false;
        // "assistant" is used only when assistant replies are on and idle clips exist.
        var source = _sessionAi.AssistantReply && IdleClipCount > 0 ? "assistant" : "reply";
        var line = Domain.Voice.VoiceLine.Create(text, productName, source) with { ProductId = productId };
        // There is no cancellation. Synthesis errors such as "not logged in" or "no credits"
        // propagate to the caller.
        var audioPath = await SynthesizeVoiceLineAsync(line, CancellationToken.None).ConfigureAwait(true);
        return VoiceHost.Inserts.EnqueuePriority(line with { AudioPath = audioPath });
    }

    [RelayCommand]
    private void RemoveVoiceInsert(VoiceInsertVm item)
    {
        if (item != null) _voiceHost?.Inserts.Remove(item.Id);
    }

    private async Task EnsureHostVoiceOptionsAsync()
    {
        // Voices are fetched only while the list is empty. A failed fetch is ignored and leaves
        // the list empty.
        if (HostVoiceOptions.Count == 0)
        {
            var session = _authStore.Load();
            if (!string.IsNullOrWhiteSpace(session.AccessToken) && !string.IsNullOrWhiteSpace(BackendUrl))
            {
                try
                {
                    foreach (var v in await _apiClient.GetAiVoicesAsync(BackendUrl, session.AccessToken).ConfigureAwait(true))
                        HostVoiceOptions.Add(v);
                }
                catch { }
            }
        }
        var code = HostVoiceCode;
        // If the code isn't listed, the first option is used. With no options, HostVoice becomes
        // null.
        HostVoice = HostVoiceOptions.FirstOrDefault(v => v.Code == code) ?? HostVoiceOptions.FirstOrDefault();
    }
}
