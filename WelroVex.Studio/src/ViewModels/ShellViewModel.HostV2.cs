using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Voice;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    public ObservableCollection<HostActivityItemVm> HostActivityLog { get; } = new();

    public bool HasHostActivityLog => HostActivityLog.Count > 0;

    // Tab của Bình luận trong Phiên — nút 3 trạng thái ở rail hội thoại.
    // review = Duyệt trả lời · feed = Nhiễu cần hiện comment · insight = Sau phiên.
    public bool IsHostReviewTab
    {
        get => HostTab == "review";
        set => SetHostTabFromToggle("review", value);
    }

    public bool IsHostFeedTab
    {
        get => HostTab == "feed";
        set => SetHostTabFromToggle("feed", value);
    }

    public bool IsHostInsightTab
    {
        get => HostTab == "insight";
        set => SetHostTabFromToggle("insight", value);
    }

    // Toggle chỉ bật khi được check; bỏ check giữ nguyên tab (giống cách tab cũ hoạt động).
    private void SetHostTabFromToggle(string tab, bool on)
    {
        // Unchecking never changes HostTab. Raising the change makes the bound toggle read true
        // again, so one tab always stays checked.
        if (on) HostTab = tab;
        else OnPropertyChanged(tab switch
        {
            "feed" => nameof(IsHostFeedTab),
            "insight" => nameof(IsHostInsightTab),
            "control" => nameof(IsHostControlTab),
            "video" => nameof(PlaylistTabIsVideo),
            _ => nameof(IsHostReviewTab),
        });
    }

    public int HostReviewCount => HostSuggestions.Count;

    [RelayCommand]
    private void SetHostTab(string? tab)
        => HostTab = tab is "feed" or "insight" or "control" or "video" ? tab! : "review";

    public string HostPauseTip =>
        IsHostPaused ? "Tiếp tục cho AI xử lý comment" : "Tạm dừng mọi việc AI tự làm";

    [RelayCommand]
    private void ToggleHostPause()
    {
        IsHostPaused = !IsHostPaused;
        HostActivity = IsHostPaused
            ? "Đã tạm dừng AI — comment vẫn được ghi nhận."
            : "AI tiếp tục xử lý comment.";
        RunLogSeller(IsHostPaused ? "Tạm dừng AI" : "Tiếp tục AI");
    }

    private void LogHostActivity(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // A repeat of the newest entry is skipped. The log keeps the 60 newest, newest first.
        if (HostActivityLog.Count > 0 && HostActivityLog[0].Text == text) return;

        HostActivityLog.Insert(0, new HostActivityItemVm(DateTime.Now.ToString("HH:mm"), text));
        while (HostActivityLog.Count > 60) HostActivityLog.RemoveAt(HostActivityLog.Count - 1);
        OnPropertyChanged(nameof(HasHostActivityLog));
        RefreshAiChips();
    }

    public string AiTextChip => ReplyModeIsAuto
        ? $"Chữ: Tự động · {CountLastHour(_hostAutoReplyHour)}/{_sessionAi.ReplyRatePerHour} câu/giờ"
        : "Chữ: Nhập tay";

    public bool AiTextAuto => ReplyModeIsAuto;

    public string AiVoiceChip => VoiceReplyBlockReason() is not null
        ? "Voice: Tắt"
        : VoiceReplyIsAuto
            ? $"Voice: Tự động · {CountLastHour(_voiceReplyHour)}/{VoiceReplyRate} câu/giờ"
            : "Voice: Duyệt tay";

    public bool AiVoiceAuto => VoiceReplyIsAuto && VoiceReplyBlockReason() is null;

    public string AiAssistantChip
    {
        get
        {
            if (!_sessionAi.AssistantReply) return "Trợ lý: Tắt";
            return HostModeIsClip
                ? $"Trợ lý: Bật · {SilentClipCount} clip im lặng"
                : $"Trợ lý: Bật · {IdleClipCount} video Chờ";
        }
    }

    // Chip trợ lý luôn hiện — không còn ẩn khi trợ lý tắt.
    public bool ShowAiAssistantChip => true;

    private void RefreshAiChips()
    {
        OnPropertyChanged(nameof(AiTextChip));
        OnPropertyChanged(nameof(AiTextAuto));
        OnPropertyChanged(nameof(AiVoiceChip));
        OnPropertyChanged(nameof(AiVoiceAuto));
        OnPropertyChanged(nameof(AiAssistantChip));
        OnPropertyChanged(nameof(ShowAiAssistantChip));
        OnPropertyChanged(nameof(AiStatusCompactAuto));
        OnPropertyChanged(nameof(AiStatusCompactChip));
        OnPropertyChanged(nameof(AiStatusCompactTip));
    }

    private static int CountLastHour(Queue<DateTime> times)
    {
        var now = DateTime.UtcNow;
        while (times.Count > 0 && now - times.Peek() > TimeSpan.FromHours(1)) times.Dequeue();
        return times.Count;
    }

    // AI Realtime › thẻ thống kê theo bộ đếm phiên — không đếm DB.
    public int HostStatComments => _hostStats.Comments;

    public int HostStatQuestions => _hostStats.Questions;

    public int HostStatTextReplies => _hostStats.TextReplies;

    public int HostStatVoiceReplies => _hostStats.Replies;

    public int HostStatClipPlays => _hostStats.ClipPlays;

    private void NotifyHostStatTiles()
    {
        OnPropertyChanged(nameof(HostStatComments));
        OnPropertyChanged(nameof(HostStatQuestions));
        OnPropertyChanged(nameof(HostStatTextReplies));
        OnPropertyChanged(nameof(HostStatVoiceReplies));
        OnPropertyChanged(nameof(HostStatClipPlays));
    }

    // Gửi chữ lên kênh — gửi chỗ nào phụ thuộc phiên (Facebook / YouTube / chưa nối).
    [RelayCommand]
    private async Task SendHubTextAsync()
    {
        var text = (VoiceSayText ?? "").Trim();
        if (text.Length == 0) return;
        // The input is cleared before awaiting, so a second press finds it empty and returns.
        VoiceSayText = "";

        var sentTo = await PostCommentTextAsync(text).ConfigureAwait(true);
        HostActivity = "Bạn gửi chữ" + PlatformSuffix(sentTo) + ": " + text;
    }

    private static string PlatformSuffix(string sentTo) => sentTo switch
    {
        "fb" => " lên Facebook",
        "yt" => " lên YouTube",
        _ => " (chưa nối nền tảng — chỉ hiện trong Studio)",
    };

    // Câu hỏi có nhắc tên một sản phẩm đang bật trong phiên ⇒ ngữ cảnh trả lời.
    private SessionProductVm? MatchSessionProduct(string message)
    {
        if (SessionProducts.Count == 0) return null;
        var onAir = SessionProducts
            .Select((p, i) => new HostProduct(p.Id, p.Name, i + 1))
            .Where(p => !IsProductOff(p.Id))
            .ToList();
        var id = HostCommentMatcher.MatchProduct(message, onAir);
        return id is null ? null : SessionProducts.FirstOrDefault(p => p.Id == id);
    }

    [RelayCommand]
    private async Task AiDraftCommentAsync(CommentFeedRowVm? row)
    {
        // IsAiBusy stops two drafts running for the same row.
        if (row is null || row.IsAiBusy) return;

        row.IsAiBusy = true;
        HostActivity = "AI đang soạn tin trả lời @" + row.Author + "…";
        try
        {
            var reply = await RequestHostReplyAsync(
                row.Author, row.Message, MatchSessionProduct(row.Message),
                preferredLanguage: "auto").ConfigureAwait(true);

            if (reply is null) { row.AiState = "AI không soạn được câu trả lời"; return; }

            // A mention is added only if the reply does not already start with '@'.
            var text = reply.Text.StartsWith('@') ? reply.Text : AuthorMention.At(row.Author) + " " + reply.Text;
            CommentComposerText = text;
            _composerDraftRow = row;
            row.AiState = reply.Warning.Length > 0 ? "⚠ Đã soạn — kiểm tra trước khi gửi" : "✦ Đã soạn — chờ bạn gửi";
            HostActivity = "AI soạn tin trả lời @" + row.Author + " — sửa nếu cần rồi bấm gửi.";
            RequestFocusCommentComposer?.Invoke();
        }
        catch (Exception ex)
        {
            row.AiState = "Lỗi AI";
            HostActivity = AiLiveRoomViewModel.Describe(ex);
        }
        finally { row.IsAiBusy = false; }
    }

    /// <summary>Bấm AI soạn xong ⇒ đặt con trỏ vào ô Comment để gửi ngay (Enter).</summary>
    public event Action? RequestFocusCommentComposer;

    [RelayCommand]
    private async Task AiVoiceReplyCommentAsync(CommentFeedRowVm? row)
    {
        if (row is null || row.IsAiBusy) return;

        var blocked = VoiceReplyBlockReason();
        if (blocked is not null)
        {
            row.AiState = "Không trả lời voice được";
            HostActivity = blocked;
            return;
        }

        row.IsAiBusy = true;
        HostActivity = "AI đang soạn voice trả lời @" + row.Author + "…";
        try
        {
            var product = MatchSessionProduct(row.Message);
            var reply = await RequestHostReplyAsync(
                row.Author, row.Message, product,
                AnswerClipReady() ? AnswerReplyBudget : (int?)null,
                preferredLanguage: null).ConfigureAwait(true);

            if (reply is null) { row.AiState = "AI không soạn được câu trả lời"; return; }

            if (!row.IsTest)
                RecordHostStat(s => s.RecordReply(reply.Credits, reply.Warning.Length > 0));

            // Only unwarned replies in auto mode are spoken directly. Warned replies, and ones
            // that could not be spoken, go to review.
            if (VoiceReplyIsAuto && reply.Warning.Length == 0)
            {
                if (await SpeakHostReplyAsync(
                        reply.Text, reply.ProductId, reply.ProductName, row.IsTest, row.Author)
                    .ConfigureAwait(true))
                {
                    // Test rows also use the voice hourly quota, though they are kept out of the
                    // stats.
                    _voiceReplyHour.Enqueue(DateTime.UtcNow);
                    if (!row.IsTest)
                    {
                        RunLogSeller("Bấm AI trả lời voice", reply.ProductId, reply.ProductName);
                        RunLogReply(row.Author, row.Message, reply.Text, LastReplyMode,
                            reply.ProductId, reply.ProductName, null);
                    }
                    row.AiState = "🔊 Đã xếp voice trả lời";
                    return;
                }
            }

            AddHostSuggestion(new HostSuggestionVm("voice", row.Author, row.Message,
                reply.ProductId, reply.ProductName)
            {
                ReplyText = CommenterName.Greet(reply.Text, row.Author, SessionLanguage),
                Warning = reply.Warning,
                IsTest = row.IsTest,
            });
            row.AiState = "🔊 Chờ duyệt ở AI Realtime";
            HostActivity = "Voice trả lời @" + row.Author + " chờ bạn duyệt.";
        }
        catch (Exception ex)
        {
            row.AiState = "Lỗi AI";
            HostActivity = AiLiveRoomViewModel.Describe(ex);
        }
        finally
        {
            row.IsAiBusy = false;
            RefreshAiChips();
        }
    }

    // ── Trả lời ở chế độ video ──────────────────────────────
    // bật chữ auto ⇒ comment rớt vào chữ → AI đọc → tự gửi comment.
    // + bật câu thoại vào clip / trợ lý trả lời ⇒ comment rớt vào voice →
    //   AI đọc → phát thoại chen vào ngay.

    private bool VoiceReplyIsAuto =>
        _sessionAi.VoiceReplyMode == AutoReplyMode;

    private int VoiceReplyRate => _sessionAi.VoiceReplyRatePerHour;

    /// <summary>Lý do không trả lời voice được (null = được phép).</summary>
    private string? VoiceReplyBlockReason()
    {
        if (!IsBroadcastModeAi) return "Chỉ chế độ AI host mới phát giọng AI.";
        if (!AiVoiceOnAirAllowed)
            return "Quy định nền tảng của phiên này không cho phát giọng AI.";
        if (HostModeIsVoice)
        {
            if (!_sessionVoiceReply) return "Kịch bản đang tắt “Trả lời bằng voice”.";
            return null;
        }
        // Outside voice mode, a voice reply needs clip insertion or the assistant turned on.
        if (!_sessionAi.InsertVoiceNextClip && !_sessionAi.AssistantReply)
            return "Bật “Chèn câu thoại vào video tiếp theo” hoặc “Trợ lý trả lời” trong kịch bản để AI trả lời bằng voice.";
        return null;
    }

    private bool HandleVideoModeReplies(
        string author, string message, SessionProductVm? product, bool isTest,
        bool allowVoice = true, CommentFeedRowVm? row = null)
    {
        var wantText = ReplyModeIsAuto;
        // Voice is attempted only when the caller allows it, voice is auto, and no block reason
        // applies.
        var wantVoice = allowVoice && VoiceReplyIsAuto && VoiceReplyBlockReason() is null;
        if (!wantText && !wantVoice) return false;

        // Không nhắc tên sản phẩm mà cũng chẳng phải câu hỏi ⇒ bỏ qua.
        if (product is null && !ClipReplyRouter.LooksLikeQuestion(message)) return false;

        var now = DateTime.UtcNow;
        if (!isTest)
        {
            if (_hostAuthorCooldown.TryGetValue(author, out var last) && now - last < HostAuthorCooldown) return false;

            // Math.Max(1, …) lets a rate of zero or less still allow one reply per hour. Hitting
            // the text cap drops only the text reply; voice can still go ahead.
            if (wantText && CountLastHour(_hostAutoReplyHour) >= Math.Max(1, _sessionAi.ReplyRatePerHour))
            {
                wantText = false;
                HostActivity = $"Đã đủ {_sessionAi.ReplyRatePerHour} câu trả lời chữ trong giờ qua — bỏ qua @{author}.";
            }

            if (wantVoice && CountLastHour(_voiceReplyHour) >= Math.Max(1, _sessionAi.VoiceReplyRatePerHour))
                wantVoice = false;

            if (!wantText && !wantVoice) return false;
        }

        // Chỉ một lượt trả lời chạy cùng lúc — comment đến khi đang bận bị bỏ qua.
        if (Interlocked.CompareExchange(ref _videoReplyInFlight, 1, 0) != 0) return false;

        // The cooldown is stamped only after the in-flight slot is won, so a dropped comment does
        // not start the author's cooldown. A reply that later fails or is held still counts. Test
        // comments set it but never check it.
        _hostAuthorCooldown[author] = now;

        // The row is marked early. The finally block in RunVideoModeRepliesAsync undoes this
        // unless the reply was spoken.
        if (wantVoice && row is not null)
        {
            row.VoiceAnswered = true;
            row.AiState = "🔊 AI đang tự trả lời…";
        }
        // The result is not awaited, since the method handles its own errors and always releases
        // the slot. Returning true means this comment was taken.
        _ = RunVideoModeRepliesAsync(author, message, product, isTest, wantText, wantVoice, row);
        return true;
    }

    // Phiên tiếng Việt ⇒ comment có dấu tiếng Việt coi là cùng ngôn ngữ;
    // còn lại coi là khác ngôn ngữ.
    private bool CommentInSessionLanguage(string message)
    {
        // Only Vietnamese sessions can match. U+1EA0–U+1EF9 covers the precomposed Vietnamese
        // letters. Any other session always counts as a different language, so stored replies
        // apply there only to voice.
        if (SessionLanguage is "vi")
            return message.Any(ch => "ăâđêôơưĂÂĐÊÔƠƯàáảãạèéẻẽẹìíỉĩịòóỏõọùúủũụỳýỷỹỵÀÁÈÉÌÍÒÓÙÚÝ".Contains(ch)
                                     || (ch >= '\u1EA0' && ch <= '\u1EF9'));
        return false;
    }

    private async Task RunVideoModeRepliesAsync(
        string author, string message, SessionProductVm? product, bool isTest,
        bool wantText, bool wantVoice, CommentFeedRowVm? row)
    {
        // spoken ⇒ voice trả lời THỰC SỰ được phát; không thì row được trả về
        // trạng thái cũ ở finally.
        var spoken = false;
        try
        {
            // With no product named, the on-air product gives the context.
            var onAirId = product?.Id ?? OnAirProductId;
            if (product is null && onAirId is { } oa)
                product = SessionProducts.FirstOrDefault(p => p.Id == oa);

            // Voice: độ dài câu trả lời giới hạn theo clip trả lời / clip trợ lý.
            var budget = wantVoice
                ? (AnswerClipReady() ? AnswerReplyBudget : AssistantReplyBudget(product?.Id))
                : (int?)null;

            // Câu trả lời có sẵn ⇒ không gọi AI. Chỉ dùng khi trả lời voice hoặc
            // comment cùng ngôn ngữ phiên.
            var sameLanguage = CommentInSessionLanguage(message);
            // Stored replies are used only for voice or same-language comments, because a stored
            // text may be in the session language. A null budget uses 160 both here and when
            // remembering, so both keys match.
            var banked = (wantVoice || sameLanguage) ? BankedReply(message, product?.Id, budget ?? 160) : null;
            var reply = banked is not null
                ? new HostReply(banked, product!.Id, product.Name, "", true, 0)
                : await RequestHostReplyAsync(
                    author, message, product, budget,
                    preferredLanguage: wantVoice ? null : "auto").ConfigureAwait(true);

            if (reply is null) return;

            if (banked is not null)
                HostActivity = $"Trả lời có sẵn cho @{author} ({product!.Name}) — không gọi AI.";
            else if (reply.Warning.Length == 0 && (wantVoice || sameLanguage))
                RememberReply(message, reply.ProductId ?? product?.Id, budget ?? 160, reply.Text);

            if (!isTest)
                RecordHostStat(s => s.RecordReply(reply.Credits, reply.Warning.Length > 0));

            // A warned reply goes to the review tray as "text" whenever text was wanted, even if
            // voice was too. It returns before anything is sent or spoken.
            if (reply.Warning.Length > 0)
            {
                // Có cảnh báo ⇒ vào khay duyệt trả lời AI Realtime, cả khi
                // chạy thật (IsTest=false).
                AddHostSuggestion(new HostSuggestionVm(
                    wantText ? "text" : "voice", author, message,
                    reply.ProductId, reply.ProductName)
                {
                    ReplyText = wantText
                        ? (reply.Text.StartsWith('@') ? reply.Text : AuthorMention.At(author) + " " + reply.Text)
                        : CommenterName.Greet(reply.Text, author, SessionLanguage),
                    Warning = reply.Warning,
                    IsTest = isTest,
                });
                HostActivity = "Cần bạn duyệt trả lời @" + author + ".";
                if (row is not null) row.AiState = "Chờ duyệt ở AI Realtime";
                if (!isTest) RunLogReply(author, message, reply.Text, "held", reply.ProductId, reply.ProductName, reply.Warning);
                return;
            }

            if (wantText)
            {
                // Câu voice soạn theo ngôn ngữ phiên; comment khác ngôn ngữ ⇒
                // soạn lại chữ theo ngôn ngữ comment, có cảnh báo thì bỏ.
                var text = reply;
                // The voice draft was requested with no preferred language. For a comment in
                // another language the text is drafted again in the comment's language. If that
                // second draft has a warning, no text is sent.
                if (wantVoice && !sameLanguage)
                {
                    var sameLang = await RequestHostReplyAsync(
                        author, message, product, preferredLanguage: "auto")
                        .ConfigureAwait(true);
                    text = sameLang is { Warning.Length: 0 } ? sameLang : null;
                }
                if (text is not null)
                {
                    // The hourly slot is recorded before sending, so a failed send still uses up
                    // quota.
                    _hostAutoReplyHour.Enqueue(DateTime.UtcNow);
                    await SendTextReplyAsync(
                        text.Text.StartsWith('@') ? text.Text : AuthorMention.At(author) + " " + text.Text,
                        author, isTest).ConfigureAwait(true);
                    if (!isTest) RunLogReply(author, message, text.Text, "text", text.ProductId, text.ProductName, null);
                }
            }

            if (wantVoice && await SpeakHostReplyAsync(
                    reply.Text, reply.ProductId, reply.ProductName, isTest, author).ConfigureAwait(true))
            {
                spoken = true;
                _voiceReplyHour.Enqueue(DateTime.UtcNow);
                if (!isTest)
                    RunLogReply(author, message, reply.Text, LastReplyMode, reply.ProductId, reply.ProductName, null);
            }
            else if (wantVoice)
            {
                // Không phát được ngay ⇒ vào khay trả lời AI Realtime.
                AddHostSuggestion(new HostSuggestionVm("voice", author, message,
                    reply.ProductId, reply.ProductName)
                {
                    ReplyText = CommenterName.Greet(reply.Text, author, SessionLanguage),
                    IsTest = isTest,
                });
                if (row is not null) row.AiState = "Chờ duyệt ở AI Realtime";
                if (!isTest)
                    RunLogReply(author, message, reply.Text, "held", reply.ProductId,
                        reply.ProductName, "Clip trả lời đang bận");
            }
        }
        catch (Exception ex)
        {
            HostActivity = AiLiveRoomViewModel.Describe(ex);
        }
        finally
        {
            // row LUÔN kết ở một trạng thái (không treo "đang tự trả lời")
            if (wantVoice && row is not null)
            {
                if (spoken) row.AiState = "🔊 AI đã tự trả lời";
                else
                {
                    row.VoiceAnswered = false;
                    // The row is cleared only if it still shows the in-progress text. A "Chờ
                    // duyệt" state set earlier stays as it is.
                    if (row.AiState == "🔊 AI đang tự trả lời…") row.AiState = "";
                }
            }

            // The slot is released in finally so that an exception or a null reply cannot block
            // all later comments.
            Interlocked.Exchange(ref _videoReplyInFlight, 0);
            // Đợt chuyển sản phẩm đang chờ (nếu có) được xử lý kèm comment này.
            FlushPendingSectionSwitch(AuthorMention.At(author) + ": " + message);
            RefreshAiChips();
        }
    }

    private async Task SendTextReplyAsync(string text, string author, bool isTest)
    {
        if (isTest)
        {
            HostActivity = "(Thử) AI sẽ trả lời chữ @" + author + ": " + text;
            return;
        }

        var sentTo = await PostCommentTextAsync(text).ConfigureAwait(true);
        RecordHostStat(s => s.RecordTextReply());
        HostActivity = $"Trả lời chữ @{author}{PlatformSuffix(sentTo)}: {text}";
    }

    private string LastReplyMode => _lastReplyAssistant ? "assistant" : "voice";

    private int SilentClipCount => _sessionClips.Count(c => c.IsSilent);

    /// <summary>
    /// Giới hạn số ký tự cho câu trả lời bằng voice theo clip trợ lý.
    /// null ⇒ không có clip trợ lý phù hợp.
    /// </summary>
    private int? AssistantReplyBudget(Guid? productId)
    {
        // Chế độ Vòng tự phát ⇒ clip voice kế tiếp của vòng, không có thì clip
        // trợ lý đúng sản phẩm.
        if (_cycleActive)
        {
            // In cycle mode the next assistant voice clip of the cycle is preferred. Otherwise the
            // assistant clip for the product, or the on-air product, is used.
            if (!_sessionAi.AssistantReply) return null;
            var cycleClip = RoleCyclePlanner.NextVoiceClip(PlannerClips(), _cycleOnAir, CycleSlot.Assistant, CycleOpts)
                            ?? RoleCyclePlanner.AssistantVoiceClip(PlannerClips(), productId ?? OnAirProductId);
            return cycleClip is null ? null : CycleAssistantMaxChars(cycleClip.Path);
        }

        if (!_sessionAi.AssistantReply) return null;
        var silent = PickSilentClip(productId);
        if (silent?.LocalPath is null) return null;

        return ReplyTiming.MaxChars(ReplyTiming.ClipSeconds(silent.LocalPath, 8));
    }

    /// <summary>
    /// Trả lời bằng voice ở chế độ video: chèn qua clip trả lời, hoặc nhúng vào
    /// clip im lặng vai trợ lý, hoặc đọc chen / chèn vào clip kế tiếp.
    /// </summary>
    private async Task<bool> SpeakVideoReplyAsync(string text, string productName, Guid? productId)
    {
        var blocked = VoiceReplyBlockReason();
        if (blocked is not null)
        {
            HostActivity = blocked;
            return false;
        }

        // Chế độ Vòng tự phát — câu trả lời được xếp vào vòng.
        if (_cycleActive)
            return await CycleQueueReplyAsync(text, productName).ConfigureAwait(true);

        var silent = PickSilentClip(productId);
        var insert = _sessionAi.InsertVoiceNextClip; // clip chen HOẶC Answer
        // Có cả chèn thoại ⇒ trợ lý chỉ dùng cho câu dài.
        var useAssistant = _sessionAi.AssistantReply && silent is not null && (!insert || text.Length > 130);

        if (!useAssistant && !insert)
        {
            HostActivity = "Trợ lý trả lời cần ít nhất 1 clip im lặng — bật ở bảng video của kịch bản.";
            return false;
        }

        // Tối đa đúng 1 clip Answer chờ phát: đã có clip chưa phát xong ⇒ bỏ
        // comment này thay vì ghi đè clip đang xếp hàng.
        if (!useAssistant && _answerClipPath is not null)
        {
            HostActivity = "Đang có câu trả lời khác chờ phát — câu này vào Cần duyệt.";
            return false;
        }

        // Clip trả lời dùng khi không có trợ lý, hoặc khi câu đủ ngắn.
        var insertOk = insert && (!useAssistant || text.Length <= AnswerClipMaxChars + 10);
        if (insertOk && await TryQueueAnswerClipAsync(productName, productId, text).ConfigureAwait(true))
        {
            _lastReplyAssistant = false;
            return true;
        }

        var spoken = useAssistant
            ? ReplyTiming.Fit(text, ReplyTiming.MaxChars(ReplyTiming.ClipSeconds(silent!.LocalPath, 8)))
            : FirstSentences(text, InsertVoiceMaxChars);
        var line = VoiceLine.Create(spoken, productName, "reply");

        var path = await SynthesizeVoiceLineAsync(line, CancellationToken.None).ConfigureAwait(true);
        var voice = line with { AudioPath = path };
        EnsureReplyLane();
        // This is set before queuing so that LastReplyMode logs the route actually taken.
        _lastReplyAssistant = useAssistant;

        if (useAssistant)
        {
            _assistantVoice = voice;
            _assistantClipOnAir = false;
            _assistantClipPath = silent!.LocalPath;
            _clipQueue.Enqueue(silent.LocalPath, silent.Title, silent.ProductName, "Trợ lý trả lời");
            HostActivity = "Trợ lý sẽ trả lời trên clip im lặng: " + spoken;
        }
        else if (!_playlist.IsRunning)
        {
            // With no playlist running the line is read straight away as a priority insert.
            // Otherwise it waits for the next clip.
            VoiceHost.Inserts.EnqueuePriority(voice);
            HostActivity = "Đọc câu trả lời: " + spoken;
        }
        else
        {
            _nextClipVoices.Enqueue(voice);
            HostActivity = "Chèn câu thoại vào clip kế tiếp: " + spoken;
        }
        return true;
    }

    // Clip im lặng đúng vai trợ lý của SP; không thì bất kỳ clip im lặng.
    private SessionClipInfo? PickSilentClip(Guid? productId)
    {
        var silents = _sessionClips.Where(c => c.IsSilent && c.LocalPath is not null).ToList();
        // Clips are chosen in this order: a silent clip for this product, then one with no
        // product, then any silent clip.
        return silents.FirstOrDefault(c => productId is not null && c.ProductId == productId)
               ?? silents.FirstOrDefault(c => c.ProductId is null)
               ?? silents.FirstOrDefault();
    }

    // Cắt lời thoại về các câu ĐẦU, tối đa maxChars (câu hoàn chỉnh, không cắt giữa câu).
    private static string FirstSentences(string text, int maxChars)
    {
        var parts = VoiceLineSplitter.Split(text, minChars: 1, maxChars: 240);
        var acc = "";
        foreach (var part in parts)
        {
            var next = acc.Length == 0 ? part : acc + " " + part;
            // The first sentence is always kept even if it is longer than maxChars. With parts
            // "A." and "BB." and max 5, "A. BB." is 6 long, so only "A." is returned.
            if (next.Length > maxChars && acc.Length > 0) break;
            acc = next;
        }

        // If the splitter returns nothing, the whole text is used.
        return acc.Length > 0 ? acc : text;
    }

    // Lane voice chưa chạy ⇒ khởi động, chỉ khi broadcast đã kết nối.
    private void EnsureReplyLane()
    {
        // This does nothing when the lane is already running or the broadcast is not connected.
        if (IsVoiceHostRunning || !_broadcast.IsConnected) return;
        VoiceHost.Start(Array.Empty<VoiceLine>(), loop: true);
        IsVoiceHostRunning = true;
    }
}
