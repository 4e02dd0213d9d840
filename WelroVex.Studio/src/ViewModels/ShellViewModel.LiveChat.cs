/*
 * Handles the live-session side of the shell view model: it keeps the avatar playlist and scene in
 * step with the broadcast, pushes chroma-key settings, speaks TTS and script parts, saves product
 * knowledge, and connects YouTube live chat and sends and speaks comment replies. Commands are
 * bound through RelayCommand, and delayed or background work returns to the WPF dispatcher before
 * it touches bound properties. _liveChatConnectRequested is set by the connect commands and
 * cleared on disconnect or failed OAuth. The state-change handler, the retry scheduler and the
 * send routing all read it. Two interlocked flags let only one delayed chroma apply and one chat
 * retry be pending at a time.
 */
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Script;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Reconciles the playlist session with the avatar state first, then, only while the broadcast
    /// is connected, reconciles the live output with the edited clip list; forceSwapToSelection
    /// sends the selected card through SelectMediaCard even when the playing clip is still listed.
    /// </summary>
    private async Task RefreshLiveAvatarPlaylistAfterEditAsync(bool forceSwapToSelection)
    {
        // With no session, one is built only when an avatar is already loaded; otherwise only
        // AvatarPath is re-derived from the playlist. An existing session is re-synced in place.
        if (_playlistSession == null)
        {
            if (HasAvatarLoaded)
            {
                _playlistSession = BuildModeASession();
            }
            else
            {
                SyncAvatarPathFromPlaylist();
            }
        }
        else
        {
            SyncPlaylistSessionAvatar(_playlistSession);
        }

        // Offline edits stop here, so the session and path state are updated but nothing is sent
        // to the broadcast.
        if (!_broadcast.IsConnected)
        {
            return;
        }

        try
        {
            // When no session exists, a fresh one is built just to read the clip list and is not
            // stored.
            var clips = (_playlistSession ?? BuildModeASession()).GetClips();
            // An emptied playlist tears the avatar down: playback stops, the session and loaded
            // flag are cleared, the "avatar" source is removed (failure ignored), layers are
            // rebuilt and a scene refresh is queued after 80 ms.
            if (clips.Count == 0)
            {
                _playlist.Stop();
                _playlistSession = null;
                HasAvatarLoaded = false;
                SetPlayingAvatar(null);
                try { await _broadcast.RemoveSourceAsync("avatar").ConfigureAwait(true); } catch { /* ignore */ }
                RebuildSceneLayers();
                PlaylistStatusText = "";
                ScheduleLiveSceneRefresh(80);
                return;
            }

            // Target clip is the selected avatar's path, else the first clip. nextIndex stays 0
            // when that path is not in the list. Example: clips [a, b, c] with b selected gives
            // nextIndex 1 and the status "playlist · 2/3 · b".
            var next = SelectedAvatar?.LocalPath ?? clips[0];
            var nextIndex = 0;
            for (var i = 0; i < clips.Count; i++)
            {
                if (string.Equals(clips[i], next, StringComparison.OrdinalIgnoreCase))
                {
                    nextIndex = i;
                    break;
                }
            }

            // True only when the playlist has a current path and that path is still in the edited
            // list, compared case-insensitively.
            var playlistCurrent = !string.IsNullOrWhiteSpace(_playlist.CurrentPath)
                                  && clips.Any(c => string.Equals(c, _playlist.CurrentPath, StringComparison.OrdinalIgnoreCase));

            // With a selection, a forced swap or a removed current clip hands off to
            // SelectMediaCard; with no selection and a removed current clip, the live avatar swaps
            // to the first clip if loaded, or the scene is just refreshed; a surviving single clip
            // with an avatar loaded is swapped in again.
            if (SelectedAvatar != null && (forceSwapToSelection || !playlistCurrent))
            {
                SelectMediaCard(SelectedAvatar);
            }
            else if (!playlistCurrent)
            {
                if (HasAvatarLoaded)
                {
                    await SwapAvatarClipLiveAsync(next).ConfigureAwait(true);
                }
                else
                {
                    ScheduleLiveSceneRefresh();
                }
            }
            else if (clips.Count == 1 && HasAvatarLoaded)
            {
                await SwapAvatarClipLiveAsync(next).ConfigureAwait(true);
            }

            PlaylistStatusText = clips.Count > 1
                ? $"playlist · {nextIndex + 1}/{clips.Count} · {System.IO.Path.GetFileName(next)}"
                : $"playlist · 1/1 · {System.IO.Path.GetFileName(next)}";
        }
        catch (Exception ex)
        {
            // Any failure goes to LastError and a scene refresh is still queued so the preview
            // catches up.
            LastError = ex.Message;
            ScheduleLiveSceneRefresh();
        }
    }

    [RelayCommand]
    private async Task LoadSceneAsync()
    {
        // Ignored when disconnected or while another IsBusy operation runs; the flag is always
        // cleared in finally, which also refreshes strings.
        if (!_broadcast.IsConnected || IsBusy) return;
        IsBusy = true;
        LastError = "";
        try
        {
            // At least an avatar path or one decor item is needed; otherwise the message is shown
            // through LastError and nothing is loaded.
            if (string.IsNullOrWhiteSpace(AvatarPath) && DecorLibrary.Count == 0)
            {
                throw new InvalidOperationException(
                    "Chưa chọn avatar MP4 / media trang trí. Thêm video greenscreen rồi Apply Mode A.");
            }

            await TryLoadSceneMediaAsync().ConfigureAwait(true);
            // The status reflects whether TryLoadSceneMediaAsync left an avatar loaded, not
            // whether an avatar was requested.
            BroadcastStatus = HasAvatarLoaded
                ? $"scene: avatar keyed · {ChromaColor} · sim={ChromaSimilarity:0.00}"
                : "scene: background only (pick greenscreen avatar MP4)";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
        finally
        {
            IsBusy = false;
            RefreshStrings();
        }
    }

    [RelayCommand]
    private async Task ApplyChromaAsync()
    {
        // The edit is committed and preferences saved even when disconnected, so settings persist;
        // only the push to the broadcast needs a connection.
        CommitChromaEdit();
        SaveVideoFilterPrefs();
        if (!_broadcast.IsConnected) return;
        try
        {
            await _broadcast.SetChromaKeyAsync(BuildChromaRequest()).ConfigureAwait(true);
            BroadcastStatus = ChromaEnabled
                ? $"chroma on · {ChromaColor} · sim={ChromaSimilarity:0.00} spill={ChromaSpill:0.00}"
                : "chroma off";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
    }

    /// <summary>
    /// Debounces chroma edits. The first call flips the flag from 0 to 1 and starts a 180 ms delay;
    /// calls while it is 1 return at once, so a burst of slider moves yields one apply that reads
    /// the values current at that moment. The flag is reset after the apply has been dispatched to
    /// the UI thread.
    /// </summary>
    private void ScheduleChromaApply()
    {
        if (Interlocked.CompareExchange(ref _chromaApplyScheduled, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(180).ConfigureAwait(false);
                // No Application (for example during shutdown) means nothing to apply to, so the
                // scheduled apply is dropped.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    return;
                }

                await dispatcher.InvokeAsync(() => ApplyChromaAsync());
            }
            finally
            {
                Interlocked.Exchange(ref _chromaApplyScheduled, 0);
            }
        });
    }

    [RelayCommand]
    private void SelectChromaColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return;
        }

        // The auto state is compared before and after the colour change. Entering auto sets 0.15 /
        // 0.08 / 0.08, leaving it sets similarity 0.40 and spill 0.10 and keeps smoothness, and
        // staying in the same mode keeps all three values.
        var wasAuto = IsChromaAuto;
        ChromaColor = color;
        if (IsChromaAuto && !wasAuto)
        {
            ChromaSimilarity = 0.15;
            ChromaSmoothness = 0.08;
            ChromaSpill = 0.08;
        }
        else if (!IsChromaAuto && wasAuto)
        {
            // User picked a swatch while Auto was on: switch to manual mode with a sensible starter.
            ChromaSimilarity = 0.40;
            ChromaSpill = 0.10;
        }

        // Swatch clicks apply immediately, fire-and-forget, bypassing the 180 ms debounce.
        _ = ApplyChromaAsync();
    }

    [RelayCommand]
    private void SelectDecorTextColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return;
        DecorTextColor = color;
        ScheduleLiveSceneRefresh();
    }

    [RelayCommand]
    private void SelectDecorFrameColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return;
        DecorFrameColor = color;
        // Picking a frame colour also turns the frame on, so a chosen colour is visible at once.
        DecorFrameEnabled = true;
        ScheduleLiveSceneRefresh();
    }

    [RelayCommand]
    private async Task SpeakTtsAsync()
    {
        // Shares IsBusy with scene loading and reply speaking, so TTS cannot start while those
        // run.
        if (IsBusy) return;
        if (string.IsNullOrWhiteSpace(TtsDraft))
        {
            TtsStatusText = "TTS: empty text";
            return;
        }

        IsBusy = true;
        LastError = "";
        try
        {
            // SpeakAsync returns a file path. The status only differs by whether the broadcast is
            // connected, since the audio is produced either way.
            var path = await _tts.SpeakAsync(TtsDraft).ConfigureAwait(true);
            TtsStatusText = _broadcast.IsConnected
                ? $"TTS playing · {System.IO.Path.GetFileName(path)}"
                : $"TTS cached (connect Broadcast to hear on program) · {System.IO.Path.GetFileName(path)}";
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            TtsStatusText = "TTS failed";
        }
        finally
        {
            IsBusy = false;
            RefreshStrings();
        }
    }

    [RelayCommand]
    private void SaveScript()
    {
        // Rewrites each part's SortOrder to its current list position before saving, mutating the
        // parts in place. Example: after reordering to [C, A, B] they get 0, 1, 2.
        _script.Parts = ScriptParts
            .Select((p, i) =>
            {
                p.SortOrder = i;
                return p;
            })
            .ToList();
        _scriptStore.Save(_script);
        ScriptStatusText = "script saved";
    }

    [RelayCommand]
    private void AddScriptPart()
    {
        // Title and SortOrder come from the current count, so the new part is placed last and
        // numbered one past the list length.
        var part = new ScriptPart
        {
            Kind = ScriptPartKind.Content,
            Title = $"Part {ScriptParts.Count + 1}",
            Text = "Nội dung mới…",
            VoiceEnabled = true,
            SortOrder = ScriptParts.Count,
        };
        ScriptParts.Add(part);
        SelectedScriptPart = part;
    }

    [RelayCommand]
    private void RemoveScriptPart()
    {
        // After removal the selection moves to the first remaining part, or null when the list is
        // empty.
        if (SelectedScriptPart == null) return;
        // The "Chờ" placeholder part cannot be removed.
        if (SelectedScriptPart.Kind == ScriptPartKind.Cho) return;
        ScriptParts.Remove(SelectedScriptPart);
        SelectedScriptPart = ScriptParts.FirstOrDefault();
    }

    [RelayCommand]
    private void RunScript()
    {
        // Script TTS plays on the program output, so a connection is required. The script is saved
        // first so the runner gets the current order and text.
        if (!_broadcast.IsConnected)
        {
            LastError = "Connect Broadcast before running script TTS.";
            return;
        }

        try
        {
            SaveScript();
            _scriptRunner.Start(_script);
            ScriptStatusText = "script running…";
            RefreshStrings();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
    }

    [RelayCommand]
    private void StopScript()
    {
        _scriptRunner.Stop();
        ScriptStatusText = "script stopped";
        RefreshStrings();
    }

    [RelayCommand]
    private void SaveKnowledge()
    {
        // The stored record is copied with a with-expression, so fields not edited here survive;
        // ProductId falls back to "sku-local" only when the stored one is blank.
        var current = _knowledgeStore.Load();
        var fresh = current with
        {
            ProductName = KnowledgeProductName.Trim(),
            Price = KnowledgePrice.Trim(),
            Shipping = KnowledgeShipping.Trim(),
            ReturnPolicy = KnowledgeReturn.Trim(),
            Variants = KnowledgeVariants.Trim(),
            Promotion = KnowledgePromotion.Trim(),
            ProductId = string.IsNullOrWhiteSpace(current.ProductId) ? "sku-local" : current.ProductId,
        };
        _knowledgeStore.Save(fresh);
        // The comment pipeline's knowledge cache is dropped so later AI replies use the new facts,
        // then the gate text and comment settings are recomputed from the saved record.
        _comments.InvalidateKnowledgeCache();
        KnowledgeGateText = SessionKnowledgeGate.Evaluate(fresh).DisplayText;
        ApplyCommentSettings();
        CommentStatusText = "knowledge saved";
    }

    private void OnYoutubeChatStateChanged()
    {
        // Status, auth and ingest state are captured on the calling thread, then applied on the UI
        // thread at Background priority.
        var text = _youtubeChat.StatusText;
        var linked = _youtubeChat.IsAuthorized;
        var ingesting = _youtubeChat.State == Domain.Comments.Youtube.YoutubeChatAttachState.PollingIngest;
        // Nothing is dispatched when none of the three displayed values changed. The UI block
        // below re-reads State.
        if (text == YoutubeChatStatusText && linked == YoutubeLinked && ingesting == YoutubeChatIngesting)
        {
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null) return;

        dispatcher.BeginInvoke(new Action(() =>
        {
            YoutubeChatStatusText = text;
            YoutubeLinked = linked;
            // The ingest state turns ingesting on and ends the connecting spinner. States other
            // than the three handled here leave YoutubeChatIngesting unchanged.
            var st = _youtubeChat.State;
            if (st is Domain.Comments.Youtube.YoutubeChatAttachState.PollingIngest)
            {
                YoutubeChatIngesting = true;
                IsLiveChatConnecting = false;
            }
            else if (st is Domain.Comments.Youtube.YoutubeChatAttachState.AuthRequired
                         or Domain.Comments.Youtube.YoutubeChatAttachState.WaitingForBroadcast)
            {
                // Giữ cờ "đang nuốt chat" khi user đã yêu cầu kết nối để giao diện không tụt xuống LIVE CHAT OFF.
                YoutubeChatIngesting = _liveChatConnectRequested;
                // A status mentioning quota suppresses the retry, so a quota failure does not
                // trigger repeated attempts; retries also need an active stream and a user connect
                // request.
                var likelyQuota = text.Contains("quota", StringComparison.OrdinalIgnoreCase)
                                  || text.Contains("hết quota", StringComparison.OrdinalIgnoreCase);
                if (_liveChatConnectRequested && IsStreaming && !likelyQuota)
                {
                    // WaitingForBroadcast waits 12 s; AuthRequired waits 8 s before retrying.
                    var delayMs = st == Domain.Comments.Youtube.YoutubeChatAttachState.WaitingForBroadcast ? 12000 : 8000;
                    ScheduleLiveChatRetry(delayMs);
                }
            }

            SyncLiveChatChrome();
            SyncPreviewChrome();
            // Tab-separated state line with the resulting flags, for the live chat log.
            AppendLiveChatLog($"state\t{st}\tingesting={YoutubeChatIngesting}\treq={_liveChatConnectRequested}\t{text}");
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Retries chat only while the user still wants it and the rollout allows polling, with one
    /// pending retry at a time. The delay has a 2000 ms floor: 500 becomes 2000, 12000 stays 12000.
    /// After waiting, it aborts if cancelled, not streaming or no longer requested.
    /// </summary>
    private void ScheduleLiveChatRetry(int delayMs = 10000)
    {
        if (!_liveChatConnectRequested
            || !Domain.Comments.Youtube.YoutubeChatRollout.AllowAttachPoll)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _liveChatRetryScheduled, 1, 0) != 0)
        {
            return;
        }

        // Any earlier retry token is cancelled and replaced; DisconnectYoutubeAsync cancels this
        // token to cut a pending delay short.
        _liveChatRetryCts?.Cancel();
        _liveChatRetryCts = new System.Threading.CancellationTokenSource();
        var token = _liveChatRetryCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(Math.Max(2000, delayMs), token).ConfigureAwait(false);
                if (token.IsCancellationRequested
                    || !IsStreaming
                    || !_liveChatConnectRequested)
                {
                    return;
                }

                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return;

                await dispatcher.InvokeAsync(() =>
                {
                    // Re-checked on the UI thread right before connecting, so a retry that raced a
                    // successful attach does nothing.
                    if (_youtubeChat.IsAttachActive || _youtubeChat.State == Domain.Comments.Youtube.YoutubeChatAttachState.PollingIngest)
                    {
                        return;
                    }

                    YoutubeChatStatusText = "retrying chat ingest…";
                    _ = ConnectLiveChatAsync();
                });
            }
            finally
            {
                // Cleared in finally, also when the delay is cancelled, so the next state change
                // can schedule again.
                Interlocked.Exchange(ref _liveChatRetryScheduled, 0);
            }
        }, token);
    }

    /// <summary>Poll + backfill sau khi gate OAuth.</summary>
    private void BeginYoutubeChatAttach()
    {
        // When the rollout stage forbids polling, only the status is updated and no attach starts.
        if (!Domain.Comments.Youtube.YoutubeChatRollout.AllowAttachPoll)
        {
            YoutubeChatStatusText = Domain.Comments.Youtube.YoutubeChatRollout.Describe() + " — attach disabled";
            return;
        }

        // PollingIngest without active polling falls through and restarts attach. Only one still
        // polling skips.
        if (_youtubeChat.State is Domain.Comments.Youtube.YoutubeChatAttachState.PollingIngest)
        {
            if (_youtubeComments.IsPolling)
            {
                YoutubeChatStatusText = _youtubeChat.StatusText;
                AppendLiveChatLog($"attach-skip\tstate={_youtubeChat.State}\tpolling={_youtubeComments.IsPolling}");
                return;
            }
        }

        // Diagnostic event tagged with the rollout stage for lag tracing.
        Domain.Diagnostics.LagProbe.Event(
            "yt-attach",
            "BeginYoutubeChatAttach",
            null,
            "stage=" + Domain.Comments.Youtube.YoutubeChatRollout.CurrentStage);

        // Attach runs fire-and-forget; the status read right after it reflects the client's state
        // as attach begins, and later changes arrive through OnYoutubeChatStateChanged.
        _ = _youtubeChat.StartAttachAsync();
        YoutubeChatStatusText = _youtubeChat.StatusText;
    }

    /// <summary>True from the seller's "connect live chat" until disconnect; retries and the chat chrome follow it.</summary>
    private bool _liveChatConnectRequested;

    [RelayCommand]
    private async Task ConnectLiveChatAsync()
    {
        // Every click is logged with streaming, stage and auth values before any check, so failed
        // attempts can be traced.
        AppendLiveChatLog(
            $"click\tstreaming={IsStreaming}\tstage={Domain.Comments.Youtube.YoutubeChatRollout.CurrentStage}\tauth={_youtubeChat.IsAuthorized}");

        // Chat can only attach to a running stream, so connecting is refused before going live.
        if (!IsStreaming)
        {
            LastError = "Hãy bắt đầu live trước khi kết nối chat.";
            AppendLiveChatLog("fail\tnot-streaming");
            return;
        }

        if (!Domain.Comments.Youtube.YoutubeChatRollout.AllowOauth)
        {
            LastError = "YouTube chat đang tắt (stage 0). Set WELROVEX_YT_CHAT_STAGE=2 rồi mở lại app.";
            YoutubeChatStatusText = Domain.Comments.Youtube.YoutubeChatRollout.Describe();
            AppendLiveChatLog($"fail\tstage-off\t{Domain.Comments.Youtube.YoutubeChatRollout.Describe()}");
            return;
        }

        // Set before connecting so the AuthRequired/WaitingForBroadcast handler keeps the ingesting flag
        // and schedules retries.
        _liveChatConnectRequested = true;
        // IsLiveChatConnecting brackets the OAuth and attach step; ConnectYoutubeAsync handles its
        // own exceptions, so the flag is cleared after it returns.
        IsLiveChatConnecting = true;
        SyncLiveChatChrome();
        await ConnectYoutubeAsync().ConfigureAwait(true);
        IsLiveChatConnecting = false;
        SyncLiveChatChrome();
        AppendLiveChatLog($"done\tingesting={YoutubeChatIngesting}\tstatus={YoutubeChatStatusText}\terr={LastError}");
    }

    [RelayCommand]
    private async Task ConnectYoutubeAsync()
    {
        // Also bound as its own command, so it repeats the stage check that ConnectLiveChatAsync
        // does.
        if (!Domain.Comments.Youtube.YoutubeChatRollout.AllowOauth)
        {
            LastError = "YouTube chat đang tắt (stage 0). Set WELROVEX_YT_CHAT_STAGE=2 rồi mở lại app.";
            YoutubeChatStatusText = Domain.Comments.Youtube.YoutubeChatRollout.Describe();
            return;
        }

        LastError = "";
        try
        {
            // Three outcomes follow: authorized with polling allowed starts attach and marks
            // ingesting and requested; authorized without polling only links the account and
            // reports the stage; failure shows the client status.
            var ok = await _youtubeChat.EnsureAuthorizedAsync().ConfigureAwait(true);
            YoutubeLinked = _youtubeChat.IsAuthorized;
            // The client's status is copied to LastError only when it is non-blank, so a silent
            // failure does not wipe the message box with an empty string.
            if (!ok && !string.IsNullOrWhiteSpace(_youtubeChat.StatusText))
            {
                LastError = _youtubeChat.StatusText;
            }
            Domain.Diagnostics.LagProbe.Event(
                "yt-attach",
                ok ? "oauth-ok" : "oauth-fail",
                null,
                "stage=" + Domain.Comments.Youtube.YoutubeChatRollout.CurrentStage);
            AppendLiveChatLog($"oauth\tok={ok}\t{_youtubeChat.StatusText}");
            if (ok && Domain.Comments.Youtube.YoutubeChatRollout.AllowAttachPoll)
            {
                BeginYoutubeChatAttach();
                YoutubeChatIngesting = true;
                _liveChatConnectRequested = true;
                YoutubeChatStatusText = _youtubeChat.StatusText;
            }
            else if (ok)
            {
                YoutubeChatStatusText =
                    Domain.Comments.Youtube.YoutubeChatRollout.Describe() + " · đã liên kết (cần stage≥2 để poll)";
                LastError = YoutubeChatStatusText;
            }
            else
            {
                YoutubeChatStatusText = _youtubeChat.StatusText;
                // Cho phép bấm lại khi OAuth / attach lỗi — tránh nút stuck disabled.
                if (!YoutubeChatIngesting)
                {
                    _liveChatConnectRequested = false;
                }
            }

            SyncLiveChatChrome();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            YoutubeChatStatusText = ex.Message;
            AppendLiveChatLog($"oauth-ex\t{ex.Message}");
            SyncLiveChatChrome();
        }
    }

    [RelayCommand]
    private async Task DisconnectYoutubeAsync()
    {
        // The pending retry is cancelled first so it cannot reconnect mid-teardown; attach is
        // stopped before sign-out, then all chat flags reset and the status returns to the rollout
        // description.
        _liveChatRetryCts?.Cancel();
        await _youtubeChat.StopAttachAsync().ConfigureAwait(true);
        await _youtubeChat.SignOutAsync().ConfigureAwait(true);
        YoutubeLinked = false;
        YoutubeChatIngesting = false;
        _liveChatConnectRequested = false;
        IsLiveChatConnecting = false;
        YoutubeChatStatusText = Domain.Comments.Youtube.YoutubeChatRollout.Describe();
        SyncLiveChatChrome();
    }

    /// <summary>
    /// The timestamp is taken on the caller in UTC round-trip format; the write runs on the thread
    /// pool, creates the log directory each time and swallows failures so logging never disturbs
    /// the UI.
    /// </summary>
    private static void AppendLiveChatLog(string line)
    {
        var full = $"{DateTimeOffset.UtcNow:o}\t{line}\n";
        _ = Task.Run(() =>
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LiveChatLogPath)!);
                Domain.Diagnostics.LogFile.Append(LiveChatLogPath, full);
            }
            catch { /* ignore */ }
        });
    }

    [RelayCommand]
    private void ReplyWithAi(CommentFeedRowVm? row)
    {
        if (row == null) return;
        try
        {
            var comment = new LiveComment(row.Id, row.Author, row.Message, "manual", DateTimeOffset.UtcNow);
            var plan = _comments.Inject(comment);
            var suggestion = plan.Draft.Suggestion?.Trim() ?? "";
            CommentComposerText = string.IsNullOrWhiteSpace(suggestion)
                ? AuthorMention.At(row.Author) + " "
                : suggestion;
            SelectedComment = new CommentItemVm(plan);
            CommentStatusText = "AI · @" + row.Author;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            CommentComposerText = AuthorMention.At(row.Author) + " ";
        }
    }

    [RelayCommand]
    private async Task SendCommentAsync()
    {
        // Null composer text is treated as empty; the composer is cleared before posting so the
        // send does not wait on a stale draft.
        var text = (CommentComposerText ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text)) return;

        CommentComposerText = "";
        await PostCommentTextAsync(text).ConfigureAwait(true);
        // A row drafted from the feed is marked as answered once, then released.
        if (_composerDraftRow != null)
        {
            _composerDraftRow.AiState = "✓ Đã gửi trả lời";
            _composerDraftRow = null;
        }

        // When the sent text equals the selected comment's suggestion after trimming (ordinal),
        // the reply is also spoken without taking IsBusy.
        if (SelectedComment != null && !string.IsNullOrWhiteSpace(SelectedComment.Suggestion)
            && string.Equals(SelectedComment.Suggestion.Trim(), text, StringComparison.Ordinal))
        {
            SelectedComment.Suggestion = text;
            _ = SpeakCommentReplyAsync(SelectedComment, false);
        }
    }

    /// <summary>
    /// Echoes the comment locally first, then tries channels in order: Facebook, Shopee, YouTube
    /// (when polling is allowed, authorized, and chat was requested or is ingesting), else local
    /// only. Returns "fb", "shopee", "yt" or "local"; a failed YouTube send stays "local".
    /// </summary>
    private async Task<string> PostCommentTextAsync(string text)
    {
        var author = "Bạn";
        CommentRows.Insert(0, new CommentFeedRowVm(author, text));
        while (CommentRows.Count > 40) CommentRows.RemoveAt(CommentRows.Count - 1);
        YoutubeFeedText = string.Join("\n", CommentRows.Select(r => r.Line));
        UnseenCommentCount = 0;
        RefreshNewCommentsButton();
        _commentFeedAtTop = true;
        RequestScrollCommentFeedToTop?.Invoke();
        SyncLiveChatChrome();

        var sentTo = "local";
        if (await TrySendFacebookCommentAsync(text).ConfigureAwait(true))
        {
            sentTo = "fb";
            AppendCommentPipelineLog($"send\tfb\t{author}\t{SanitizeLog(text)}");
        }
        else if (await TrySendShopeeCommentAsync(text).ConfigureAwait(true))
        {
            sentTo = "shopee";
            AppendCommentPipelineLog($"send\tshopee\t{author}\t{SanitizeLog(text)}");
        }
        else if (Domain.Comments.Youtube.YoutubeChatRollout.AllowAttachPoll
                 && _youtubeChat.IsAuthorized
                 && (_liveChatConnectRequested || YoutubeChatIngesting))
        {
            try
            {
                await _youtubeChat.SendTextAsync(text).ConfigureAwait(true);
                sentTo = "yt";
                CommentStatusText = "sent · YouTube";
                AppendCommentPipelineLog($"send\tyt\t{author}\t{SanitizeLog(text)}");
            }
            catch (Exception ex)
            {
                // Long errors are cut for the status line: a 100-character message shows its first
                // 80 characters plus an ellipsis, while LastError keeps the full text.
                CommentStatusText = "local · " + (ex.Message.Length > 80 ? ex.Message[..80] + "…" : ex.Message);
                LastError = "Gửi YouTube chat: " + ex.Message;
                AppendCommentPipelineLog($"send\tyt-fail\t{SanitizeLog(ex.Message)}");
            }
        }
        else
        {
            CommentStatusText = "sent · local";
            AppendCommentPipelineLog($"send\tlocal\t{author}\t{SanitizeLog(text)}");
        }

        return sentTo;
    }

    [RelayCommand]
    private async Task ApproveReplyAsync()
    {
        // Approval clears the gate and speaks with IsBusy held; rejection instead disables
        // speaking for that item.
        if (SelectedComment == null) return;
        SelectedComment.NeedsApproval = false;
        SelectedComment.StatusLine = "manual · approved";
        await SpeakCommentReplyAsync(SelectedComment);
    }

    [RelayCommand]
    private void RejectReply()
    {
        if (SelectedComment == null) return;
        SelectedComment.NeedsApproval = false;
        SelectedComment.CanSpeak = false;
        SelectedComment.StatusLine = "manual · rejected";
        CommentStatusText = "reply rejected";
    }

    private async Task SpeakCommentReplyAsync(CommentItemVm item, bool markBusy = true)
    {
        // Already-spoken items return at once, so approving after a send does not replay the
        // reply.
        if (item.Spoken) return;
        if (!_broadcast.IsConnected)
        {
            await SetCommentUiAsync(() => LastError = "Connect Broadcast trước khi đọc reply.").ConfigureAwait(false);
            return;
        }

        // Continuations run with ConfigureAwait(false) and may leave the UI thread, so every bound
        // property is set through SetCommentUiAsync.
        try
        {
            if (markBusy)
            {
                await SetCommentUiAsync(() => IsBusy = true).ConfigureAwait(false);
            }

            await SetCommentUiAsync(() => CommentStatusText = "speaking @" + item.Author + "…").ConfigureAwait(false);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Domain.Diagnostics.LagProbe.Event("tts", "speak-start", null, item.Author);
            // TTS runs on the thread pool and is timed between the speak-start and speak-done
            // probe events.
            await Task.Run(async () =>
            {
                await _tts.SpeakAsync(item.Suggestion).ConfigureAwait(false);
            }).ConfigureAwait(false);
            Domain.Diagnostics.LagProbe.Event("tts", "speak-done", sw.ElapsedMilliseconds, item.Author);
            await SetCommentUiAsync(() =>
            {
                // Spoken is set only after TTS succeeds, so a failed attempt can be retried.
                item.Spoken = true;
                item.CanSpeak = false;
                CommentStatusText = "spoken @" + item.Author;
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await SetCommentUiAsync(() =>
            {
                LastError = ex.Message;
                CommentStatusText = "speak failed";
            }).ConfigureAwait(false);
        }
        finally
        {
            // IsBusy is released only when this call took it.
            if (markBusy)
            {
                await SetCommentUiAsync(() => IsBusy = false).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread or when there is no Application;
    /// otherwise it queues the action on the dispatcher and returns that operation's task.
    /// </summary>
    private static Task SetCommentUiAsync(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    private ChromaKeyRequest BuildChromaRequest()
    {
        // A temporary ModeASession carries the current chroma values, the colour detector and the
        // profile resolver, so the request is built by the same code the session uses.
        var session = new ModeASession
        {
            ChromaEnabled = ChromaEnabled,
            ChromaColor = ChromaColor,
            ChromaSimilarity = ChromaSimilarity,
            ChromaSmoothness = ChromaSmoothness,
            ChromaSpill = ChromaSpill,
            DetectChromaColor = Media.ChromaKeyDetector.Detect,
            ChromaProfileFor = ResolveChromaProfile,
        };
        ApplyChromaExtras(session);
        // Key source: the playing clip while the playlist runs, otherwise the first library
        // avatar's path, then AvatarPath.
        var avatarSource = _playlist.IsRunning ? _playlist.CurrentPath : null;
        avatarSource ??= AvatarLibrary.FirstOrDefault()?.LocalPath ?? AvatarPath;
        return session.ChromaRequestFor("avatar", avatarSource);
    }

    /// <summary>
    /// Returns the first candidate, in argument order, that is non-blank and exists on disk;
    /// returns "" when none qualifies or none is given.
    /// </summary>
    private static string FirstExistingPath(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            if (System.IO.File.Exists(candidate)) return candidate;
        }

        return "";
    }
}
