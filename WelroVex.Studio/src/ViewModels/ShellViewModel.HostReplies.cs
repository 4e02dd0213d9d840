/*
 * Turns live-stream comments into product clip switches or AI replies, and keeps the review list,
 * session statistics and layer animation choices that the studio shell shows. A comment reaches
 * HandleClipComment or HandleVoiceComment. The voice path checks the script settings and the rate
 * limits, then claims the single in-flight slot and starts GenerateVoiceReplyAsync. That method
 * asks RequestHostReplyAsync for text, then either speaks it through SpeakHostReplyAsync or holds
 * it as a suggestion for ApproveHostSuggestionAsync. The paths share the cooldown dictionaries,
 * the timestamp queues, the _hostReplyInFlight flag, HostSuggestions and _hostStats, which
 * ResetHostBrain and ResetHostStats clear separately.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    // ---- Comment → clip sản phẩm ----

    private Guid? HandleClipComment(string author, string message, SessionProductVm? product, bool isTest)
    {
        // Every branch returns null except the one that returns the product id. A null product
        // means no product was matched, and the clip path only reacts to comments that name a
        // product.
        if (product == null)
        {
            if (isTest)
            {
                HostActivity = "Không nhận ra sản phẩm trong comment (cơ chế Clip chỉ phản ứng khi khách nhắc sản phẩm).";
            }
            return null;
        }

        if (!product.CanPlay)
        {
            if (isTest)
            {
                HostActivity = product.Name + ": chưa có video gán sản phẩm này.";
            }
            return null;
        }

        var now = DateTime.UtcNow;
        // A clip suggestion already waiting for this product takes the comment as one more ask
        // instead of adding a second suggestion. This check runs before the cooldown, so repeat
        // askers are still counted.
        var pending = HostSuggestions.FirstOrDefault(s => s.IsClip && s.ProductId == product.Id);
        if (pending != null)
        {
            pending.AskCount++;
            HostActivity = product.Name + ": thêm 1 lượt hỏi (@" + author + ").";
            return null;
        }

        // Test comments skip the per-product cooldown so the seller can retry at once. Real
        // comments on a product switched within HostProductClipCooldown are dropped without a
        // message.
        if (!isTest && _hostProductCooldown.TryGetValue(product.Id, out var last) && now - last < HostProductClipCooldown)
        {
            return null;
        }

        if (!_sessionAi.AutoSwitchClip)
        {
            if (isTest)
            {
                HostActivity = "Kịch bản đang tắt “Tự chuyển clip phù hợp” — AI không đổi clip theo comment.";
            }
            return null;
        }

        // While the role cycle runs, comments never change the clip here; the reply is left to the
        // cycle's next reply turn.
        if (_cycleActive)
        {
            if (isTest)
            {
                HostActivity = "Phát theo vai trò — giữ chu trình, AI trả lời ở lượt trả lời kế tiếp (" + product.Name + ").";
            }
            return null;
        }

        // A section switch is needed when the playlist is running and another product will be
        // held, or the same product is held but a different switch is already queued.
        var (heldId, pendingSwitch) = HeldAfterQueue();
        if (_playlist.IsRunning && heldId.HasValue && (heldId != product.Id || pendingSwitch))
        {
            // The cooldown is stamped before either outcome, so this product is not retried until
            // the cooldown ends, even if queuing the section fails.
            _hostProductCooldown[product.Id] = now;
            // Returning the product id is the only non-null result. It tells the caller to voice
            // the reply first and switch afterwards. This needs automatic voice replies, no block
            // reason and a ready answer clip.
            if (VoiceReplyIsAuto && VoiceReplyBlockReason() == null && AnswerClipReady())
            {
                HostActivity = $"Trả lời @{author} rồi chuyển sang {product.Name}.";
                return product.Id;
            }
            if (QueueProductSection(product.Id, AuthorMention.At(author) + ": " + message))
            {
                HostActivity = $"Chuyển sang {product.Name} — @{author} hỏi “{Short(message, 40)}”.";
            }
            return null;
        }

        // The same product is already held and no switch is pending, so playback stays as it is.
        if (_playlist.IsRunning && heldId == product.Id)
        {
            if (isTest)
            {
                HostActivity = product.Name + " đang phát — giữ nguyên, AI trả lời theo chế độ trả lời của kịch bản.";
            }
            return null;
        }

        // With nothing held or the playlist stopped, the clip is queued directly. Unlike the
        // running-playlist branch, the cooldown is stamped only when queuing succeeds.
        if (QueueProductClip(product.Id, AuthorMention.At(author) + ": " + message))
        {
            _hostProductCooldown[product.Id] = now;
            HostActivity = $"Chuyển clip {product.Name} — @{author} hỏi “{Short(message, 40)}”.";
        }
        return null;
    }

    /// <summary>
    /// Handles an explicit switch request with no AI reply. In cycle mode it jumps the cycle.
    /// Otherwise the &amp;&amp; short-circuit skips QueueProductSection when the product is already
    /// held with no pending switch, so switched is false. The product cooldown is stamped on every
    /// path.
    /// </summary>
    private void SwitchProductOnRequest(string author, string message, SessionProductVm product, CommentFeedRowVm? row)
    {
        var note = AuthorMention.At(author) + ": " + message;
        bool switched;
        if (_cycleActive)
        {
            switched = CycleJumpTo(product.Id);
        }
        else
        {
            var (heldId, pendingSwitch) = HeldAfterQueue();
            switched = (heldId != product.Id || pendingSwitch) && QueueProductSection(product.Id, note);
        }

        HostActivity = switched
            ? $"Chuyển sang {product.Name} sau video hiện tại — @{author}: “{Short(message, 40)}” (không cần trả lời)."
            : $"{product.Name} đang phát — @{author}: “{Short(message, 40)}” (không cần trả lời).";
        if (row != null)
        {
            row.AiState = switched ? "✓ Chuyển sang " + product.Name : "✓ " + product.Name + " đang phát";
        }
        _hostProductCooldown[product.Id] = DateTime.UtcNow;
    }

    /// <summary>
    /// Cuts over-long text and adds an ellipsis. With max 40, a 50-character message becomes its
    /// first 40 characters plus "…". A message of exactly 40 characters is returned unchanged.
    /// </summary>
    private static string Short(string text, int max = 40) =>
        text.Length > max ? text.Substring(0, max) + "…" : text;

    // ---- Comment → trả lời bằng giọng ----

    private void HandleVoiceComment(string author, string message, SessionProductVm? product, bool isTest, bool sellerReads = false)
    {
        // sellerReads bypasses the script's voice-reply switch, because the seller reads the text
        // aloud instead of the AI voice.
        if (!_sessionVoiceReply && !sellerReads)
        {
            if (isTest)
            {
                HostActivity = "Kịch bản đang tắt \"Trả lời bằng giọng\" — AI không trả lời comment (bật trong trình sửa kịch bản).";
            }
            return;
        }

        // Comments that name no product and don't look like a question are dropped before any
        // backend call, so they cost no credit.
        if (product == null && !HostCommentMatcher.LooksLikeQuestion(message))
        {
            if (isTest)
            {
                HostActivity = "Comment không phải câu hỏi / không nhắc sản phẩm — AI bỏ qua (không tốn credit).";
            }
            return;
        }

        var now = DateTime.UtcNow;
        // Only automatic replies the seller doesn't read count against the hourly cap.
        var hourlyCapped = _sessionReplyMode == AutoReplyMode && !sellerReads;
        // The limits apply only to real comments: a per-author cooldown, at most 6 replies in a
        // sliding minute and, for automatic replies, the hourly cap.
        if (!isTest)
        {
            if (_hostAuthorCooldown.TryGetValue(author, out var last) && now - last < HostAuthorCooldown)
            {
                return;
            }

            // Timestamps are enqueued in time order, so the front is always the oldest. Example:
            // entries 70 s, 50 s and 10 s old lose only the first, leaving 2, which is under the
            // limit of 6.
            while (_hostReplyTimes.Count > 0 && now - _hostReplyTimes.Peek() > TimeSpan.FromMinutes(1))
            {
                _hostReplyTimes.Dequeue();
            }
            if (_hostReplyTimes.Count >= 6)
            {
                return;
            }

            if (hourlyCapped)
            {
                while (_hostAutoReplyHour.Count > 0 && now - _hostAutoReplyHour.Peek() > TimeSpan.FromHours(1))
                {
                    _hostAutoReplyHour.Dequeue();
                }
                // Math.Max makes a configured rate of 0 or less still allow one automatic reply
                // per hour, though the message shows the raw configured value.
                if (_hostAutoReplyHour.Count >= Math.Max(1, _sessionAi.ReplyRatePerHour))
                {
                    HostActivity = $"Đã đủ {_sessionAi.ReplyRatePerHour} câu trả lời tự động trong giờ qua — AI tạm bỏ qua comment.";
                    return;
                }
            }
        }

        // CompareExchange sets the flag to 1 only if it was 0, so one reply is generated at a
        // time. Later comments are rejected, not queued, until GenerateVoiceReplyAsync clears the
        // flag in its finally block.
        if (Interlocked.CompareExchange(ref _hostReplyInFlight, 1, 0) != 0)
        {
            if (isTest)
            {
                HostActivity = "AI đang soạn câu trả lời khác — thử lại sau giây lát.";
            }
            return;
        }

        // The author cooldown, the minute window and the hourly cap are stamped only after the
        // in-flight slot is won, so rejected comments don't use them up.
        _hostAuthorCooldown[author] = now;
        // Test replies are also added to the minute window, although tests never check it, so they
        // can fill it for real comments that come right after.
        _hostReplyTimes.Enqueue(now);
        if (!isTest && hourlyCapped)
        {
            _hostAutoReplyHour.Enqueue(now);
        }
        // Fire-and-forget keeps this method synchronous. GenerateVoiceReplyAsync catches its own
        // exceptions and shows them in HostActivity.
        _ = GenerateVoiceReplyAsync(author, message, product, isTest);
    }

    private async Task<HostReply?> RequestHostReplyAsync(string author, string message, SessionProductVm? product, int? maxChars = null, string? preferredLanguage = null)
    {
        // Needs an access token, a workspace id that parses as a Guid and a backend URL. Without
        // them it returns null before any knowledge is gathered.
        var auth = _authStore.Load();
        if (string.IsNullOrWhiteSpace(auth.AccessToken) || !Guid.TryParse(auth.WorkspaceId, out var workspaceId) || string.IsNullOrWhiteSpace(BackendUrl))
        {
            HostActivity = "Chưa đăng nhập máy chủ.";
            return null;
        }

        // Knowledge comes from each session clip's transcript and note, cut into 380-character
        // chunks. Clips whose product is switched off are skipped; clips with no product are kept.
        // The avatar script lines are chunked the same way. Rank then keeps the 8 passages that
        // best match the comment and the matched product.
        var passages = _sessionClips
            .Where(c => c.ProductId is not { } pid || !IsProductOff(pid))
            .SelectMany(c => new[] { c.Transcript, c.Note }
                .SelectMany(t => HostKnowledgeRanker.Chunk(t, 380))
                .Select(t => new HostKnowledgePassage(c.ProductId, t)))
            .Concat((_sessionAvatarScript?.Lines ?? Array.Empty<RemoteAvatarScriptLine>())
                .SelectMany(l => HostKnowledgeRanker.Chunk(l.Text, 380)
                    .Select(t => new HostKnowledgePassage(l.ProductId, t))));

        var notes = HostKnowledgeRanker.Rank(message, product?.Id, passages, 8)
            .Select(p => new ApiHostKnowledgeNote(p.ProductId, p.Text))
            .ToList();
        var prices = (_sessionLiveScript?.ProductPrices ?? Array.Empty<RemoteLiveScriptProductPrice>())
            .Select(p => new ApiHostPriceOverride(p.ProductId, p.PriceLabel))
            .ToList();

        // ConfigureAwait(true) resumes on the captured context, so the HostActivity updates after
        // the await run where they began.
        var result = await _apiClient.AiHostReplyAsync(
            BackendUrl, auth.AccessToken, workspaceId, message, author,
            LiveSessionProducts().Select(p => p.Id).ToList(), product?.Id, notes,
            default, prices, maxChars, SessionProductLanguage, preferredLanguage ?? SessionLanguage).ConfigureAwait(true);

        // Credits are refreshed only when the call charged some. _runLastCredits is overwritten
        // every time, even with 0.
        if (result.CreditsCharged > 0)
        {
            _ = RefreshCreditsAsync();
        }
        _runLastCredits = result.CreditsCharged;

        // The backend can decline to reply. The intent is shown and the caller gets null, just as
        // when not signed in.
        if (!result.ShouldReply || string.IsNullOrWhiteSpace(result.Reply))
        {
            HostActivity = $"AI: không cần trả lời @{author} ({result.Intent}).";
            return null;
        }

        // Only high-severity flags count as risky. A risky-word warning takes priority over
        // NeedsHuman. The empty string means neither applies, and callers test Length == 0 to
        // allow automatic speech.
        var risky = (result.Flags ?? Array.Empty<ApiAiComplianceFlag>())
            .Where(f => f.Severity == "high")
            .Select(f => f.Text)
            .ToList();
        var warning = result.NeedsHuman || risky.Count > 0
            ? risky.Count > 0
                ? "Có từ ngữ rủi ro: " + string.Join(", ", risky) + " — sửa trước khi gửi."
                : "AI không đủ dữ liệu để trả lời chắc chắn — kiểm tra trước khi gửi."
            : "";

        // The product the backend resolved takes priority, and the comment's matched product fills
        // any gap.
        return new HostReply(
            result.Reply.Trim(),
            result.ProductId ?? product?.Id,
            result.ProductName ?? product?.Name,
            warning,
            result.FromCache,
            result.CreditsCharged);
    }

    private async Task GenerateVoiceReplyAsync(string author, string message, SessionProductVm? product, bool isTest)
    {
        HostActivity = "AI đang soạn trả lời @" + author + "…";
        try
        {
            // A null reply has already set HostActivity, so nothing more is shown here.
            var reply = await RequestHostReplyAsync(author, message, product).ConfigureAwait(true);
            if (reply == null)
            {
                return;
            }

            var warning = reply.Warning;
            var replyProductId = reply.ProductId;
            var replyProductName = reply.ProductName;
            var text = reply.Text;

            if (!isTest)
            {
                // Counts the reply, its credits and whether it carries a warning.
                RecordHostStat(s => s.RecordReply(reply.Credits, warning.Length > 0));
            }

            // Any warning, manual mode or on-air voice not being allowed sends the reply to
            // review. If speaking fails here, the method returns without adding a suggestion, so
            // that reply is not kept.
            if (_sessionReplyMode == AutoReplyMode && warning.Length == 0 && AiVoiceOnAirAllowed)
            {
                HostActivity = "Đang tạo giọng trả lời @" + author + "…";
                if (await SpeakHostReplyAsync(text, replyProductId, replyProductName, isTest, author).ConfigureAwait(true))
                {
                    HostActivity = $"Tự trả lời @{author}{(reply.FromCache ? " (đã có sẵn)" : "")} sau câu hiện tại: {text}";
                    if (!isTest)
                    {
                        RunLogReply(author, message, text, "voice", replyProductId, replyProductName, null);
                    }
                }
                return;
            }

            // When the AI voice may not go on air, the suggestion is marked for the seller to
            // read. Approving it then only records the reply and never synthesizes speech.
            var sellerReads = !AiVoiceOnAirAllowed;
            AddHostSuggestion(new HostSuggestionVm("voice", author, message, replyProductId, replyProductName)
            {
                ReplyText = CommenterName.Greet(text, author, SessionLanguage),
                Warning = warning,
                IsTest = isTest,
                ReadBySeller = sellerReads,
            });
            if (!isTest)
            {
                RunLogReply(author, message, text, "held", replyProductId, replyProductName, warning);
            }
            HostActivity = sellerReads
                ? "Gợi ý trả lời @" + author + " — đọc to rồi bấm Đã trả lời."
                : warning.Length > 0
                    ? "Cần bạn duyệt trả lời @" + author + "."
                    : "Gợi ý trả lời @" + author + " — bấm Đọc để duyệt.";
        }
        catch (Exception ex)
        {
            HostActivity = ex.Message;
        }
        finally
        {
            // Runs on every path, including the null-reply return and exceptions, so the in-flight
            // slot is always released.
            Interlocked.Exchange(ref _hostReplyInFlight, 0);
        }
    }

    /// <summary>
    /// Both language properties fall back to "vi" when no live script is loaded.
    /// </summary>
    private string SessionLanguage => _sessionLiveScript?.Language ?? "vi";

    private string SessionProductLanguage => _sessionLiveScript?.EffectiveProductLanguage ?? "vi";

    /// <summary>
    /// Loads the workspace products, forced reload if asked, and localizes each one into the
    /// session product language.
    /// </summary>
    private async Task<IReadOnlyList<ApiWorkspaceProduct>> LoadSessionLibraryAsync(bool force = false)
    {
        var lang = SessionProductLanguage;
        return (await LoadWorkspaceProductsAsync(force).ConfigureAwait(true))
            .Select(p => p.Localized(lang))
            .ToList();
    }

    /// <summary>
    /// Reads only the cached products. Returns null when the cache isn't loaded or the id isn't in
    /// it.
    /// </summary>
    private ApiWorkspaceProduct? SessionProductData(Guid id) =>
        _workspaceProductsCache?.FirstOrDefault(x => x.Id == id)?.Localized(SessionProductLanguage);

    /// <summary>
    /// The greeting is added before speaking, so both paths voice the commenter's name. In clip
    /// mode the reply goes to the video reply path and stats are recorded only when it was spoken.
    /// Otherwise the reply is queued, and false means the queue was full or building the voice
    /// threw.
    /// </summary>
    private async Task<bool> SpeakHostReplyAsync(string text, Guid? productId, string? productName, bool isTest, string? author = null)
    {
        text = CommenterName.Greet(text, author, SessionLanguage);
        if (_sessionHostMode == "clip")
        {
            bool spoken;
            try
            {
                spoken = await SpeakVideoReplyAsync(text, productName, productId).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                HostActivity = "Không tạo được giọng trả lời: " + ex.Message;
                return false;
            }
            if (spoken && !isTest)
            {
                RecordHostStat(s => s.RecordReplySpoken(productId, productName));
            }
            return spoken;
        }

        try
        {
            if (!await QueueVoiceReplyAsync(text, productName, productId).ConfigureAwait(true))
            {
                HostActivity = "Hàng đợi trả lời đang đầy — bỏ qua câu này.";
                return false;
            }
        }
        catch (Exception ex)
        {
            HostActivity = "Không tạo được giọng trả lời: " + ex.Message;
            return false;
        }

        if (!isTest)
        {
            RecordHostStat(s => s.RecordReplySpoken(productId, productName));
        }

        // If the voice host is stopped while the broadcast is connected, it is started with
        // freshly built script lines once the reply is queued.
        if (!IsVoiceHostRunning && _broadcast.IsConnected)
        {
            await EnsureHostVoiceOptionsAsync().ConfigureAwait(true);
            var lines = await BuildVoiceScriptLinesAsync().ConfigureAwait(true);
            StartVoiceHost(lines);
        }
        return true;
    }

    // ---- Gợi ý chờ duyệt ----

    private void AddHostSuggestion(HostSuggestionVm suggestion)
    {
        // The newest suggestion goes first, and trimming from the end drops the oldest ones beyond
        // HostMaxSuggestions.
        HostSuggestions.Insert(0, suggestion);
        while (HostSuggestions.Count > HostMaxSuggestions)
        {
            HostSuggestions.RemoveAt(HostSuggestions.Count - 1);
        }
        OnPropertyChanged(nameof(HasHostSuggestions));
        OnPropertyChanged(nameof(HasHostFeed));
        OnPropertyChanged(nameof(HostReviewCount));
        // The view jumps to the review tab unless it is already shown or the playlist tab shows
        // video.
        if (!IsHostReviewTab && !PlaylistTabIsVideo)
        {
            HostTab = "review";
        }
    }

    [RelayCommand]
    private async Task ApproveHostSuggestionAsync(HostSuggestionVm? s)
    {
        if (s == null)
        {
            return;
        }

        // A clip suggestion whose queuing fails is still removed at the end, and no cooldown is
        // stamped.
        if (s.IsClip && s.ProductId is { } productId)
        {
            if (QueueProductClip(productId, AuthorMention.At(s.Author) + ": " + s.Comment))
            {
                _hostProductCooldown[productId] = DateTime.UtcNow;
                HostActivity = $"Đã xếp video {s.ProductName} (@{s.Author} hỏi).";
            }
        }
        else if (s.IsVoice && (s.ReadBySeller || !AiVoiceOnAirAllowed))
        {
            if (!s.IsTest)
            {
                RecordHostStat(st => st.RecordReplySpoken(s.ProductId, s.ProductName));
                RunLogSeller("Đã tự đọc câu trả lời", s.ProductId, s.ProductName);
            }
            HostActivity = "Đã trả lời @" + s.Author + ".";
        }
        else if (s.IsText && !string.IsNullOrWhiteSpace(s.ReplyText))
        {
            await SendTextReplyAsync(s.ReplyText.Trim(), s.Author, s.IsTest).ConfigureAwait(true);
            if (!s.IsTest)
            {
                RunLogSeller("Duyệt câu trả lời chữ", s.ProductId, s.ProductName);
                RunLogReply(s.Author, s.Comment, s.ReplyText.Trim(), "text", s.ProductId, s.ProductName, null);
            }
        }
        else if (s.IsVoice && !string.IsNullOrWhiteSpace(s.ReplyText))
        {
            HostActivity = "Đang tạo giọng trả lời @" + s.Author + "…";
            if (!await SpeakHostReplyAsync(s.ReplyText.Trim(), s.ProductId, s.ProductName, s.IsTest, s.Author).ConfigureAwait(true))
            {
                // If synthesis fails, returning early keeps the suggestion in the list so it can
                // be approved again. Every other outcome removes it below.
                return;
            }
            if (!s.IsTest)
            {
                RunLogSeller("Duyệt câu trả lời giọng", s.ProductId, s.ProductName);
                RunLogReply(s.Author, s.Comment, s.ReplyText.Trim(), LastReplyMode, s.ProductId, s.ProductName, null);
            }
            // In voice mode the reply waits in the queue until the current line ends, so the
            // message says so.
            if (_sessionHostMode == "voice")
            {
                HostActivity = "Sẽ đọc trả lời @" + s.Author + " sau câu hiện tại.";
            }
        }

        RemoveHostSuggestion(s);
    }

    [RelayCommand]
    private void DismissHostSuggestion(HostSuggestionVm? s)
    {
        if (s != null)
        {
            RemoveHostSuggestion(s);
        }
    }

    private void RemoveHostSuggestion(HostSuggestionVm s)
    {
        HostSuggestions.Remove(s);
        OnPropertyChanged(nameof(HasHostSuggestions));
        OnPropertyChanged(nameof(HasHostFeed));
        OnPropertyChanged(nameof(HostReviewCount));
    }

    [RelayCommand]
    private void TestHostComment()
    {
        // Empty input is ignored. The box is cleared before the comment is sent through
        // OnHostComment as a test comment from the author "Thử".
        var text = (HostTestComment ?? "").Trim();
        if (text.Length == 0)
        {
            return;
        }
        HostTestComment = "";
        OnHostComment("Thử", text, true, null);
    }

    /// <summary>
    /// Clears suggestions, every cooldown and timestamp window, including the clip-reply ones, and
    /// the live assist. _hostStats is left alone; ResetHostStats clears it.
    /// </summary>
    private void ResetHostBrain()
    {
        HostSuggestions.Clear();
        OnPropertyChanged(nameof(HasHostSuggestions));
        OnPropertyChanged(nameof(HasHostFeed));
        OnPropertyChanged(nameof(HostReviewCount));
        _hostProductCooldown.Clear();
        _hostAuthorCooldown.Clear();
        _hostReplyTimes.Clear();
        _hostAutoReplyHour.Clear();
        _clipReplyAuthorCooldown.Clear();
        _clipReplyHour.Clear();
        ResetLiveAssist();
        HostActivity = "";
    }

    // ---- Thống kê phiên ----

    public ObservableCollection<HostStatRowVm> HostStatsTop { get; } = new();

    public bool HasHostStats => !_hostStats.IsEmpty;

    /// <summary>
    /// Each stat change goes through here so the summary and top list are rebuilt straight away.
    /// </summary>
    private void RecordHostStat(Action<HostSessionStats> record)
    {
        record(_hostStats);
        RefreshHostStatsUi();
    }

    private void RefreshHostStatsUi()
    {
        var stats = _hostStats;
        // The optional parts are added only when non-zero. Example: 12 comments, 3 questions and 1
        // of 2 requested clips played give "12 comment · 3 câu hỏi · 1/2 video theo yêu cầu đã
        // phát".
        var parts = new List<string> { $"{stats.Comments} comment", $"{stats.Questions} câu hỏi" };
        if (stats.ClipRequests > 0 || stats.ClipPlays > 0)
        {
            parts.Add($"{stats.ClipPlays}/{stats.ClipRequests} video theo yêu cầu đã phát");
        }
        if (stats.Replies > 0 || stats.RepliesHeld > 0)
        {
            parts.Add($"{stats.Replies} câu AI đọc · {stats.RepliesHeld} chờ duyệt");
        }
        if (stats.VoiceLines > 0)
        {
            parts.Add($"{stats.VoiceLines} câu giọng AI");
        }
        if (stats.Credits > 0)
        {
            parts.Add($"{stats.Credits} credit");
        }
        HostStatsSummary = string.Join(" · ", parts);

        HostStatsTop.Clear();
        // Takes at most five top products and drops rows with no asks, clip plays or replies. A
        // blank name gets a generic label.
        foreach (var p in stats.TopProducts(5).Where(static p => p.Asks + p.ClipPlays + p.Replies > 0))
        {
            var detail = new List<string> { $"{p.Asks} lượt hỏi" };
            if (p.ClipPlays > 0)
            {
                detail.Add($"{p.ClipPlays} video");
            }
            if (p.Replies > 0)
            {
                detail.Add($"{p.Replies} trả lời");
            }
            HostStatsTop.Add(new HostStatRowVm(string.IsNullOrWhiteSpace(p.Name) ? "Sản phẩm" : p.Name, string.Join(" · ", detail)));
        }
        OnPropertyChanged(nameof(HasHostStats));
        NotifyHostStatTiles();
    }

    private void LoadHostStats(HostSessionStats? saved)
    {
        // A null saved value starts the session with empty stats.
        _hostStats = saved?.Clone() ?? new HostSessionStats();
        RefreshHostStatsUi();
    }

    /// <summary>
    /// Returns null when nothing was recorded.
    /// </summary>
    private HostSessionStats? SnapshotHostStats() => _hostStats.IsEmpty ? null : _hostStats.Clone();

    [RelayCommand]
    private void ResetHostStats()
    {
        _hostStats.Reset();
        RefreshHostStatsUi();
    }

    // ---- Hiệu ứng lớp ----

    private List<LayerAnimationDocument> LayerAnims => _sceneLayout.LayerAnimations ??= new List<LayerAnimationDocument>();

    /// <summary>
    /// The enter effects are a fixed list of five, with "none" first.
    /// </summary>
    public IReadOnlyList<LayerOption> LayerAnimEnterOptions { get; } = new LayerOption[]
    {
        new(LayerAnimations.None, "Không"),
        new(LayerAnimations.EnterFade, "Hiện dần"),
        new(LayerAnimations.EnterSlide, "Trượt vào"),
        new(LayerAnimations.EnterPop, "Bật ra"),
        new(LayerAnimations.EnterZoom, "Phóng to"),
    };

    /// <summary>
    /// A new list is built on each read. When Ken Burns is shown, it is the only loop besides
    /// "none". Otherwise four loops are offered, and shine is added only when LayerAnimShowShine is
    /// true.
    /// </summary>
    public IReadOnlyList<LayerOption> LayerAnimLoopOptions
    {
        get
        {
            var options = new List<LayerOption> { new LayerOption("none", "Không") };
            if (LayerAnimShowKenBurns)
            {
                options.Add(new LayerOption("kenburns", "Phóng to chậm"));
                return options;
            }
            options.Add(new LayerOption("pulse", "Nhịp đập"));
            options.Add(new LayerOption("float", "Lơ lửng"));
            options.Add(new LayerOption("wiggle", "Lắc nhẹ"));
            options.Add(new LayerOption("blink", "Nhấp nháy"));
            if (LayerAnimShowShine)
            {
                options.Add(new LayerOption("shine", "Vệt sáng"));
            }
            return options;
        }
    }

    /// <summary>
    /// True only when the animation section is shown and the image setup tab is "anim".
    /// </summary>
    public bool ImageSetupTabIsAnim => ShowLayerAnimSection && ImageSetupTab == "anim";
}
