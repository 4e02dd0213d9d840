/*
 * Handles per-line audio for the live script editor: it generates AI voices in batches, clears a
 * line's audio, and plays one line at a time through a shared MediaPlayer. Playback goes through
 * EnsureLineAudioAsync, which tries an existing local file first, then a cached server download,
 * then on-demand synthesis. The end of a line is detected by MediaEnded or by a fallback
 * DispatcherTimer, and both lead to OnAudioEnded, which moves to the next line with text while a
 * play-all group is set. PlayingLine, _player, _lineEndTimer and _playAllGroup are shared state
 * that StopAudio resets. Signature and ContentSignature flatten settings and content into one
 * string, and IsDirty compares it with _savedSignature.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    public sealed partial class LiveScriptEditorVm : ObservableObject
    {
        [RelayCommand]
        private async Task GenerateTabVoicesAsync(AvatarProductGroupVm? group)
        {
            // When no group is passed, the selected tab is used, and nothing runs while IsWorking
            // is set.
            var target = group ?? SelectedTab;
            if (target == null || IsWorking)
            {
                return;
            }
            SelectedTab = target;
            // Only AI lines that still need a voice, are not already generating and have text are
            // queued. For example, a tab of 4 lines with one already voiced and one blank queues
            // 2.
            var todo = target.Lines
                .Where(l => l.IsAi && l.NeedsVoice && !l.IsGeneratingVoice && !string.IsNullOrWhiteSpace(l.Text))
                .ToList();
            if (todo.Count == 0)
            {
                // An empty queue reports either an empty tab or a tab whose lines all have audio.
                Notify.Info(target.Lines.Count == 0
                    ? $"{target.Name} chưa có câu nào."
                    : $"Mọi câu của {target.Name} đã có audio.");
                return;
            }

            // The trimmed character count is shown only as an estimate in the confirmation,
            // because credit is charged per character.
            var chars = todo.Sum(l => l.Text.Trim().Length);
            // Any result other than Primary, including dismissing the dialog, cancels the batch.
            if (await _shell.RequestConfirmAsync("Tạo audio hàng loạt",
                    $"Tạo giọng AI ({Voice?.Name ?? ShellViewModel.DefaultHostVoice}) cho {todo.Count} câu chưa có audio của {target.Name} — " +
                    $"khoảng {chars:N0} ký tự, credit tính theo số ký tự (câu đã tạo trước đó không tính lại).",
                    primaryText: "Tạo audio", secondaryText: "Hủy") != StudioConfirmResult.Primary)
            {
                return;
            }
            var playing = PlayingLine;
            // A playing line that is about to be regenerated is stopped first, because generation
            // replaces its LocalAudioPath.
            if (playing != null && todo.Contains(playing))
            {
                StopAudio();
            }
            await GenerateVoicesAsync(todo);
        }

        [RelayCommand]
        private void ClearLineAudio(AvatarScriptLineVm? line)
        {
            // There is nothing to clear unless the line has a file or an AI voice. Lines being
            // generated are skipped so the batch can still write their result.
            if (line == null || IsWorking || line.IsGeneratingVoice || (!line.IsFile && !line.HasAiVoice))
            {
                return;
            }
            if (PlayingLine == line)
            {
                StopAudio();
            }
            // Resets the line to an AI source with no local, server or duration data, so it needs
            // a voice again.
            line.VoiceSource = "ai";
            line.LocalAudioPath = null;
            line.AudioFileName = null;
            line.HasServerAudio = false;
            line.IsAudioDirty = false;
            line.DurationMs = null;
            NotifyLineVoice(line);
        }

        private void NotifyLineVoice(AvatarScriptLineVm line)
        {
            // Only the group holding the line refreshes its lines. The tab label, summary and
            // voice mismatch state are then recomputed.
            Groups.FirstOrDefault(g => g.Lines.Contains(line))?.NotifyLines();
            OnPropertyChanged(nameof(TabLinesLabel));
            OnPropertyChanged(nameof(AllVoiceSummary));
            NotifyVoiceMismatch();
        }

        private static void SetLineAudioFile(AvatarScriptLineVm line, FileInfo info)
        {
            line.VoiceSource = "file";
            line.LocalAudioPath = info.FullName;
            line.AudioFileName = info.Name;
            // The duration is read from the file itself. IsAudioDirty lets ContentSignature
            // include the local path, so the editor reports unsaved changes.
            line.DurationMs = WavDurationMs(info.FullName);
            line.HasServerAudio = false;
            line.IsAudioDirty = true;
        }

        /// <summary>Demo-22-thang4_02h40m25s.m4a / "Hello_world.wav" → "Demo 22 thang4 02h40m25s" / "Hello world".</summary>
        private static string TextOfAudioFile(string fileName)
        {
            var stem = Path.GetFileNameWithoutExtension(fileName);
            // Empty pieces are dropped, so runs of separators collapse to one space, e.g.
            // "a__b-.c" gives "a b c".
            return string.Join(' ', stem.Split(['_', '-', '.'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        [RelayCommand]
        private async Task PlayLineAsync(AvatarScriptLineVm? line)
        {
            if (line == null)
            {
                return;
            }
            // Activating the line that is already playing toggles it off.
            if (PlayingLine == line)
            {
                StopAudio();
                return;
            }
            // Any other playing line is stopped before the new one starts.
            StopAudio();
            try
            {
                // ConfigureAwait(true) keeps the rest on the UI thread, where MediaPlayer and the
                // bound properties are used.
                var path = await EnsureLineAudioAsync(line).ConfigureAwait(true);
                if (path == null)
                {
                    return;
                }
                // The player is created once and reused. Each handler is removed before being
                // added so repeated plays do not stack subscriptions.
                _player ??= new MediaPlayer();
                _player.MediaEnded -= OnAudioEnded;
                _player.MediaEnded += OnAudioEnded;
                _player.MediaFailed -= OnAudioFailed;
                _player.MediaFailed += OnAudioFailed;
                _player.Open(new Uri(path, UriKind.Absolute));
                _player.Play();
                PlayingLine = line;
                line.IsPlaying = true;
                // The fallback timer uses the stored duration, or otherwise reads it from the
                // file.
                StartLineEndTimer(line, line.DurationMs ?? WavDurationMs(path));
                // In lipsync mode, an idle or missing clip selection switches to the first
                // non-idle clip. If there is none, the selection stays as it is.
                if (IsLipsync && (SelectedVideo == null || SelectedVideo.IsIdle))
                {
                    SelectedVideo = AvatarVideos.FirstOrDefault(v => !v.IsIdle) ?? SelectedVideo;
                }
            }
            catch (Exception ex)
            {
                Notify.Error(ex.Message, "Không phát được audio");
            }
        }

        /// <summary>
        /// MP3/M4A có thể không báo MediaEnded khi đóng gói: vẫn cập nhật trạng thái câu đang nghe xong.
        /// </summary>
        private void StartLineEndTimer(AvatarScriptLineVm line, long? durationMs)
        {
            // Any earlier timer is stopped so only one end check is pending.
            _lineEndTimer?.Stop();
            // A null or non-positive duration starts no timer, and the end of playback then
            // depends on MediaEnded alone.
            if (durationMs is not > 0)
            {
                return;
            }
            // 500 ms of slack lets MediaEnded normally come first. For example, a 3200 ms line
            // ticks at 3700 ms.
            _lineEndTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs.Value + 500) };
            _lineEndTimer.Tick += (_, _) =>
            {
                _lineEndTimer?.Stop();
                // The line check keeps a late tick from ending a different line that started
                // afterwards.
                if (PlayingLine == line)
                {
                    OnAudioEnded(null, EventArgs.Empty);
                }
            };
            _lineEndTimer.Start();
        }

        private void OnAudioFailed(object? sender, ExceptionEventArgs e)
        {
            StopAudio();
            Notify.Error(e.ErrorException?.Message ?? "", "Không phát được audio");
        }

        private void OnAudioEnded(object? sender, EventArgs e)
        {
            // MediaEnded and the timer can both arrive, and once PlayingLine is cleared the second
            // one does nothing.
            if (PlayingLine == null)
            {
                return;
            }
            _lineEndTimer?.Stop();
            // Đang "Đi suốt tab" → tự qua câu kế tiếp còn chữ.
            if (_playAllGroup is { } group && PlayingLine is { } ended)
            {
                var index = group.Lines.IndexOf(ended);
                // The next line after the ended one with non-blank text is chosen. If the ended
                // line is not in the group, the index is -1 and playback simply stops.
                var next = index < 0 ? null : group.Lines.Skip(index + 1).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l.Text));
                if (next != null)
                {
                    ended.IsPlaying = false;
                    PlayingLine = null;
                    // This runs fire-and-forget. ContinuePlayAllAsync sets _playAllGroup and
                    // IsPlayingAll again after PlayLineAsync, whose StopAudio may call StopPlayAll
                    // in lipsync mode.
                    _ = ContinuePlayAllAsync(group, next);
                    return;
                }
            }
            StopAudio();
        }

        private async Task ContinuePlayAllAsync(AvatarProductGroupVm group, AvatarScriptLineVm next)
        {
            await PlayLineAsync(next).ConfigureAwait(true);
            // If the next line produced no playback, because it had no audio or an error occurred,
            // play-all ends.
            if (PlayingLine != next)
            {
                StopPlayAll();
                return;
            }
            _playAllGroup = group;
            group.IsPlayingAll = true;
        }

        public void StopAudio()
        {
            try
            {
                // Exceptions from stopping or closing the player are ignored so the state reset
                // below always runs.
                _player?.Stop();
                _player?.Close();
            }
            catch
            {
            }
            _lineEndTimer?.Stop();
            if (PlayingLine is { } previous)
            {
                previous.IsPlaying = false;
            }
            PlayingLine = null;
            // Play-all is cancelled here only in lipsync mode.
            if (IsLipsync)
            {
                StopPlayAll();
            }
        }

        private async Task<string?> EnsureLineAudioAsync(AvatarScriptLineVm line)
        {
            if (line.LocalAudioPath is { } local && File.Exists(local))
            {
                return local;
            }
            if (line.HasServerAudio && !string.IsNullOrWhiteSpace(line.ServerId) && ScriptId is { } scriptId)
            {
                // The cache path depends on the script, the line's server id, the file name and
                // the update time. A file is downloaded only when missing and is reused
                // afterwards.
                var path = ScriptLineCachePath(LiveScriptAudioKey(scriptId), line.ServerId!, line.AudioFileName, line.AudioUpdatedAt);
                if (!File.Exists(path))
                {
                    await _shell._remoteLibrary.DownloadLiveScriptAudioAsync(scriptId, line.ServerId!, path).ConfigureAwait(true);
                }
                // Storing the path on the line lets the next play take the first branch without
                // checking the server.
                line.LocalAudioPath = path;
                return path;
            }

            if (string.IsNullOrWhiteSpace(line.Text))
            {
                Notify.Warning("Nhập câu thoại trước khi nghe thử.");
                return null;
            }
            if (!line.IsAi)
            {
                Notify.Warning("Câu này dùng file ghi âm nhưng chưa có file.");
                return null;
            }
            if (line.IsGeneratingVoice)
            {
                Notify.Info("Câu này đang được tạo giọng, vui lòng đợi.");
                return null;
            }
            // This generates a voice for the single line. A missing result or a failure leaves
            // LocalAudioPath unset or stale, and the file check then returns null.
            await GenerateVoicesAsync(new[] { line });
            return line.LocalAudioPath is { } generated && File.Exists(generated) ? generated : null;
        }

        /// <summary>
        /// Tạo giọng AI cho câu thoại "Giọng host AI" — tối đa 5 câu mỗi lần gọi (batch); câu nào máy tự kiểm tra
        /// thấy có thể đọc sai sẽ được báo để nghe lại.
        /// </summary>
        private async Task<bool> GenerateVoicesAsync(IReadOnlyList<AvatarScriptLineVm> lines)
        {
            var state = _shell._authStore.Load();
            // Synthesis needs an access token, a workspace id that parses as a GUID, and a backend
            // URL.
            if (string.IsNullOrWhiteSpace(state.AccessToken) || !Guid.TryParse(state.WorkspaceId, out var ws) ||
                string.IsNullOrWhiteSpace(_shell.BackendUrl))
            {
                Notify.Error("Chưa đăng nhập máy chủ.");
                return false;
            }

            var credits = 0;
            var made = 0;
            var local = false;
            var toCheck = 0;
            foreach (var line in lines)
            {
                // All lines are flagged first so other commands skip them. The finally block
                // clears the flag even on failure.
                line.IsGeneratingVoice = true;
            }
            try
            {
                // Mỗi giọng một nhóm — trong nhóm chia batch ≤5 câu.
                foreach (var byVoice in lines.GroupBy(l => string.IsNullOrWhiteSpace(l.VoiceCode) ? DefaultHostVoice : l.VoiceCode))
                {
                    foreach (var chunk in byVoice.Chunk(5))
                    {
                        var result = await _shell._apiClient.AiSynthesizeSpeechBatchAsync(
                            _shell.BackendUrl!,
                            state.AccessToken!,
                            ws,
                            chunk.Select(l => l.Text.Trim()).ToList(),
                            byVoice.Key,
                            1d,
                            default,
                            "script",
                            Language?.Code).ConfigureAwait(true);
                        credits += result.CreditsCharged;
                        local |= result.IsLocal;
                        foreach (var line in chunk)
                        {
                            // Results are matched by trimmed text, not position. A line with no
                            // matching item keeps its old audio and is not counted.
                            var item = result.Items.FirstOrDefault(i => i.Text == line.Text.Trim());
                            if (item == null)
                            {
                                continue;
                            }
                            if (item.Check == "warn")
                            {
                                toCheck++;
                            }
                            // Each result becomes a new WAV file with a random name in the pending
                            // directory.
                            var path = Path.Combine(ScriptAudioDir("pending"), Guid.NewGuid().ToString("N") + ".wav");
                            await File.WriteAllBytesAsync(path, Convert.FromBase64String(item.AudioBase64)).ConfigureAwait(true);
                            line.LocalAudioPath = path;
                            line.AudioFileName = null;
                            line.DurationMs = item.DurationMs;
                            line.IsAudioDirty = true;
                            line.HasServerAudio = false;
                            line.IsGeneratingVoice = false;
                            made++;
                        }
                    }
                }

                // A check warning takes priority. A single successful line shows no message.
                if (toCheck > 0)
                {
                    Notify.Warning(
                        $"Đã tạo giọng {made} câu bằng TTS máy này · {toCheck} câu nên nghe lại trước khi live (máy tự kiểm tra thấy có thể đọc sai).");
                }
                else if (lines.Count > 1)
                {
                    Notify.Success(
                        $"Đã tạo giọng {made} câu" + (local ? " bằng TTS máy này." : credits > 0 ? $" · −{credits} credit." : " (có sẵn, không tốn credit)."));
                }
                if (credits > 0)
                {
                    // The credit balance is refreshed only when something was charged, and the
                    // call is not awaited.
                    _shell.RefreshCreditsAsync();
                }
                return true;
            }
            catch (Exception ex)
            {
                Notify.Error(AiLiveRoomViewModel.Describe(ex), "Không tạo được giọng AI");
                return false;
            }
            finally
            {
                foreach (var line in lines)
                {
                    line.IsGeneratingVoice = false;
                }
                // Every group is refreshed because the batch may hold lines from several groups.
                foreach (var group in Groups)
                {
                    group.NotifyLines();
                }
                OnPropertyChanged(nameof(TabLinesLabel));
            }
        }

        /// <summary>
        /// The voice code and voice reply only count in lipsync mode, so changing them elsewhere
        /// does not mark the script dirty.
        /// </summary>
        private string Signature() => string.Join("\n",
            (Name ?? "").Trim(), ReplyMode, PlayOrder,
            Language?.Code, ProductLanguage?.Code, IsLipsync ? Voice?.Code : "", IsLipsync && VoiceReply, Avatar?.Id,
            $"{ReplyRatePerHour}|{VoiceReplyMode}|{VoiceReplyRatePerHour}|{AutoSwitchClip}|{InsertVoiceNextClip}|{InsertVoiceClipVolume}|{AssistantReply}|{AnswerClipSeconds}|{DisablePromoReply}|{DisableAiReply}",
            ContentSignature());

        /// <summary>
        /// Chữ ký phía nội dung (sản phẩm, câu thoại, clip chung).
        /// </summary>
        private string ContentSignature() => string.Join("\n",
            Groups.Select(g => $"{g.ProductId}{(g.IsHiddenInScript ? "!" : "")}${(g.LivePrice ?? "").Trim()}:" + string.Join(",", g.Videos.Select(v => $"{v.AvatarClipId ?? v.ScriptAssetId}{(v.IsSilent ? "~" : "")}{(v.IsHiddenInScript ? "!" : "")}#{v.Note}")))
                .Concat(AllLines.Select(l => $"{l.ProductId}|{l.Category}|{l.Text}|{l.VoiceSource}|{(l.IsFile && l.IsAudioDirty ? l.LocalAudioPath : "")}"))
                .Concat(AvatarVideos.Select(v => v.AvatarClipId ?? v.ScriptAssetId ?? "")));

        /// <summary>
        /// The full signature is rebuilt on every read of IsDirty.
        /// </summary>
        public bool IsDirty => Signature() != _savedSignature;
    }
}
