using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    public sealed partial class LiveScriptEditorVm : ObservableObject
    {
        [RelayCommand]
        private async Task SaveAsync()
        {
            // Prevents a second save from starting while one is in progress.
            if (IsWorking) return;
            // Saving while audio is still being generated would send lines whose audio is not
            // final yet.
            if (AllLines.Any(line => line.IsGeneratingVoice))
            {
                await ShowSaveBlockedAsync("Đang tạo audio — đợi tạo xong rồi lưu.");
                return;
            }

            var name = (Name ?? "").Trim();
            if (name.Length == 0)
            {
                await ShowSaveBlockedAsync("Nhập tên kịch bản.");
                return;
            }
            // Tên avatar mới ở bất kỳ khối nhập thường nào → khối ③ tạo avatar trước,
            // lưu KHÔNG bao giờ âm thầm tạo avatar (avatar là tài sản, xóa được, không
            // tạo ngầm).
            if (IsNewAvatar && string.IsNullOrWhiteSpace(NewAvatarName))
            {
                await ShowSaveBlockedAsync("Chọn avatar có sẵn, hoặc nhập tên avatar mới ở khối ③.");
                return;
            }
            // A new-avatar entry skips this prompt and is checked above. Either answer ends this
            // save attempt.
            if (Avatar?.Id is null && !IsNewAvatar)
            {
                var pick = await _shell.RequestConfirmAsync("Chưa chọn avatar",
                    HasContent
                        ? "Kịch bản cần một avatar (host) để lưu. Kịch bản này được tạo trước khi cần avatar; chọn avatar sẽ xếp lại video theo avatar đó."
                        : "Kịch bản cần một avatar (host) để lưu.",
                    "Chọn avatar", "Để sau", false);
                if (pick == StudioConfirmResult.Primary)
                {
                    if (IsVideo)
                        Notify.Info("Chọn avatar ở khung “Chọn avatar” bên trái.");
                    else
                        AvatarPickerRequested?.Invoke();
                }
                return;
            }
            // Lipsync scripts play the avatar's own videos; video scripts play the videos under
            // their product groups.
            var videos = IsLipsync
                ? AvatarVideos.ToList()
                : Groups.SelectMany(g => g.Videos).ToList();
            if (videos.Count == 0)
            {
                await ShowSaveBlockedAsync(IsLipsync
                    ? "Avatar chưa có video — thêm video ở Chỉnh sửa avatar."
                    : "Kịch bản chưa có video — thêm sản phẩm có video của avatar.");
                return;
            }
            if (videos.Count > MaxLiveScriptVideos)
            {
                await ShowSaveBlockedAsync($"Tối đa {MaxLiveScriptVideos} video trong kịch bản " +
                                           $"(đang có {videos.Count}).");
                return;
            }

            // B5: dừng audio đang nghe trước khi lưu.
            StopAudio();

            var makeVoices = new List<AvatarScriptLineVm>();
            // Giọng lệch giọng kịch bản là LỖI MỀM — phiên live nghe hai giọng khi
            // câu đang chiếu đổi: hỏi "đồng nhất rồi lưu?", giữ nguyên vẫn lưu được.
            if (IsLipsync && Voice is { } scriptVoice)
            {
                var mixed = MismatchedVoiceLines();
                if (mixed is { Count: > 0 })
                {
                    var answer = await _shell.RequestConfirmAsync("Giọng đọc chưa đồng nhất",
                        $"{mixed.Count} câu đang dùng giọng khác “{scriptVoice.Name}” — phiên live sẽ nghe " +
                        $"hai giọng. Tạo lại các câu này bằng giọng của kịch bản rồi lưu?",
                        "Đồng nhất rồi lưu", "Lưu luôn", false, "Hủy");
                    if (answer == StudioConfirmResult.Cancel) return;
                    if (answer == StudioConfirmResult.Primary)
                    {
                        // The script voice is applied before these lines are regenerated, so the
                        // new audio uses that voice.
                        ApplyVoice(scriptVoice);
                        makeVoices.AddRange(mixed);
                    }
                }
            }

            if (IsLipsync)
            {
                // Chỉ hỏi về câu hiện có trên danh sách phát. Câu chỉ-chữ phát bằng TTS
                // máy ⇒ hỏi tạo audio cho cả chúng là không cần thiết.
                var silent = AllLines.Where(line => !line.HasVoice).ToList();
                if (silent.Count > 0)
                {
                    var answer = await _shell.RequestConfirmAsync("Câu chưa có audio",
                        $"{silent.Count} câu chưa có audio sẽ không phát trong phiên live " +
                        $"(chỉ câu có voice mới vào danh sách phát). " +
                        $"Tạo giọng AI cho các câu này rồi lưu, hay lưu luôn?",
                        "Tạo audio rồi lưu", "Lưu luôn", false, "Hủy");
                    if (answer == StudioConfirmResult.Cancel) return;
                    if (answer == StudioConfirmResult.Primary)
                        makeVoices.AddRange(silent.Where(line => line.CanMakeVoice));
                }
            }

            // Busy is set only after every confirmation dialog, so cancelling any of them leaves
            // the editor idle.
            IsBusy = true;
            WorkingText = ScriptId.HasValue ? "Đang lưu kịch bản…" : "Đang tạo kịch bản…";
            try
            {
                var allLines = AllLines.ToList();
                if (makeVoices.Count > 0)
                {
                    WorkingText = $"Đang tạo giọng AI cho {makeVoices.Count} câu…";
                    await GenerateVoicesAsync(makeVoices).ConfigureAwait(true);
                }
                // When materialising local videos fails, the save stops without a warning here.
                if (IsVideo && !await MaterializeLocalVideosAsync(EnsureRemoteScriptAsync)
                        .ConfigureAwait(true))
                {
                    IsBusy = false;
                    return;
                }

                // Lưu avatar TRƯỚC kịch bản: sản phẩm của câu dẫn/hội thoại có thể thuộc
                // avatar khác (sản phẩm là tài nguyên DÙNG CHUNG) — avatar chưa có trên
                // server thì server từ chối NotOwned (lúc lưu mới của một avatar mới).
                var savedAvatarId = Avatar?.Id ??
                    throw new InvalidOperationException("Chưa có avatar.");
                WorkingText = "Đang lưu kịch bản…";
                // The returned value is what identifies the script in both the save call and the
                // audio uploads below.
                var scriptId = await EnsureRemoteScriptAsync().ConfigureAwait(true);
                // The title number is the group's 1-based position. A video whose group is not in
                // Groups (lip-sync videos) gets "Video 0".
                AvatarProductGroupVm? GroupOf(CreateAvatarMediaItemVm v) => Groups.FirstOrDefault(g => g.Videos.Contains(v));
                var clips = videos.Select(v => new RemoteSaveLiveScriptClip(
                    v.ClipId ?? "", v.ScriptSource ?? "avatar", v.AvatarClipId ?? "",
                    "Video " + (Groups.IndexOf(GroupOf(v)!) + 1),
                    ClipKindIn(v, GroupOf(v)!), GroupOf(v)?.ProductId,
                    v.TopicsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    v.Note, v.Transcript, v.ScriptAssetId, v.IsSilent, v.IsHiddenInScript)).ToList();
                // Rates are clamped to 1..MaxRatePerHour. A clip volume that does not parse is
                // sent as 0, and answer seconds default to 8. Voice, lines and voice reply are
                // sent only in lipsync mode.
                var saved = await _shell._remoteLibrary.SaveLiveScriptAsync(scriptId, new RemoteSaveLiveScript(
                    name, savedAvatarId, IsLipsync ? Voice?.Code ?? DefaultHostVoice : null, clips,
                    Groups.Where(g => !g.IsUnassigned).Select(g => g.ProductId!.Value).ToList(),
                    IsLipsync
                        ? allLines.Select(line => new RemoteSaveAvatarScriptLine(
                            line.ServerId ?? "", line.Text, line.ProductId,
                            line.VoiceSource, line.VoiceCode,
                            line.HasServerAudio && !line.IsAudioDirty, line.Category))
                        .ToList()
                        : null,
                    null,
                    ReplyMode, PlayOrder, Language?.Code ?? "vi", IsLipsync ? VoiceReply : null,
                    new RemoteLiveScriptAiSettings(
                        Math.Clamp(ReplyRatePerHour, 1, MaxRatePerHour),
                        VoiceReplyMode,
                        Math.Clamp(VoiceReplyRatePerHour, 1, MaxRatePerHour),
                        AutoSwitchClip,
                        InsertVoiceNextClip,
                        AssistantReply,
                        int.TryParse(InsertVoiceClipVolume, out var clipVolume) ? clipVolume : 0,
                        int.TryParse(AnswerClipSeconds, out var answerSeconds) ? answerSeconds : 8,
                        DisablePromoReply,
                        DisableAiReply),
                    Groups.Where(g => !g.IsUnassigned && g.IsHiddenInScript).Select(g => g.ProductId!.Value).ToList(),
                    // Chỉ sản phẩm đã gõ giá mới gửi — existing tự giữ giá cũ
                    // (mở màn hàng không gửi lại mới giá xóa sạch).
                    Groups.Where(g => !g.IsUnassigned)
                        .Where(g => !string.IsNullOrWhiteSpace(g.LivePrice))
                        .Select(g => new RemoteLiveScriptProductPrice(
                            g.ProductId!.Value, g.LivePrice.Trim()))
                        .ToList(),
                    ProductLanguage?.Code ?? ""), CancellationToken.None).ConfigureAwait(true);

                // Clip IDs are paired with the local videos by position, stopping at the shorter
                // list. This relies on the server returning clips in the order they were sent.
                for (var i = 0; i < videos.Count && i < saved.Clips.Count; i++)
                    videos[i].ClipId = saved.Clips[i].Id;

                if (IsLipsync)
                {
                    var audioLines = allLines.Where(line => line.HasVoice).ToList();
                    // ServerIds are paired by position with only the lines that have playable
                    // audio, not with every line sent. The filter is evaluated here, after voice
                    // generation, so lines that just got audio are included.
                    for (var i = 0; i < audioLines.Count && i < saved.Lines.Count; i++)
                        audioLines[i].ServerId = saved.Lines[i].Id;

                    // Uploads must run after ServerIds are assigned, because each upload addresses
                    // its line by ServerId. A line's dirty flag is cleared only after its own
                    // upload returns, so a failure part-way leaves the remaining lines dirty.
                    var uploads = audioLines.Where(line => line.IsAudioDirty).ToList();
                    for (var index = 0; index < uploads.Count; index++)
                    {
                        WorkingText = $"Đang tải lên giọng đọc {index + 1}/{uploads.Count}…";
                        var line = uploads[index];
                        var remoteLine = await _shell._remoteLibrary.UploadLiveScriptAudioAsync(
                            scriptId, line.ServerId, line.LocalAudioPath, line.VoiceSource,
                            line.VoiceCode, line.DurationMs,
                            CancellationToken.None).ConfigureAwait(true);
                        line.IsAudioDirty = false;
                        line.HasServerAudio = remoteLine.HasAudio;
                        line.AudioUpdatedAt = remoteLine.AudioUpdatedAt;
                    }
                }

                // The signature is taken after Name is set to its trimmed value, so closing with
                // true does not trigger the unsaved-changes prompt.
                Name = name;
                _savedSignature = Signature();
                IsBusy = false;
                CloseRequested?.Invoke(true);
            }
            catch (Exception ex)
            {
                // On failure the editor stays open with the message. Lines already uploaded keep
                // their cleared dirty flags.
                IsBusy = false;
                await ShowSaveBlockedAsync("Không lưu được kịch bản: " + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Đưa giá về DẠNG <b>2.999.000đ</b> ngay lúc rời ô khi ô chỉ gồm số, dấu cách,
        /// "." "," và "đ": lấy SỐ (2999000), nhóm 3 số bằng "." rồi nối "đ". Nội dung khác
        /// (ví dụ "Liên hệ", "2999k") giữ nguyên để khách vẫn thấy đúng nội dung mình gõ.
        /// </summary>
        internal static string FormatLivePrice(string text)
        {
            var trimmed = (text ?? "").Trim();
            var number = new string(trimmed.Where(char.IsDigit).ToArray());
            // Text with no digits, such as "Liên hệ", is returned trimmed; null becomes "".
            if (number.Length == 0) return trimmed;
            // Chỉ xử lý khi cả ô chỉ gồm số, dấu cách, dấu phân cách và đ;
            // có chữ khác → trả nguyên văn.
            static bool IsPriceChar(char c) => char.IsDigit(c) || c is ' ' or ',' or '.' or 'Đ' or 'đ';
            // Example: "2,999,000 đ" gives the digits 2999000, which becomes "2.999.000đ". Running
            // it again on that result gives the same text. More digits than a long can hold fail
            // to parse, and the text is returned unchanged.
            if (!trimmed.All(IsPriceChar) || !long.TryParse(number, out var value)) return trimmed;
            return value.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("vi-VN")) + "đ";
        }

        /// <summary>Lost focus trên ô giá: chuẩn hóa giá để người dùng thấy giá
        /// đã chuẩn trước khi lưu.</summary>
        [RelayCommand]
        private void NormalizeLivePrice(AvatarProductGroupVm group)
        {
            // A null group is ignored.
            if (group is not null)
                group.LivePrice = FormatLivePrice(group.LivePrice);
        }

        /// <summary>Avatar đang chọn — null = chưa chọn avatar có sẵn.</summary>
        public string? AvatarId => Avatar?.Id;

        /// <summary>Khóa của ô chọn avatar; avatar mới dùng khóa "" (khớp item `{ Id = "" }`).</summary>
        public string AvatarSelectKey => Avatar?.Id ?? "";

        // Notify.Warning là toast nên màn lưu không bị khóa;
        // ConfirmDialog mở ngoài UI thread (từ Task hub) làm cả app đóng/treo.
        private static Task ShowSaveBlockedAsync(string message)
        {
            Notify.Warning(message, "Chưa lưu được kịch bản");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Phân loại clip theo nhóm trước khi gửi server. Thuộc nhóm sản phẩm →
        /// "other"/"" thành "product"; không giao SẢN PHẨM → "product" cũ rớt xuống "other".
        /// </summary>
        private static string ClipKindIn(CreateAvatarMediaItemVm v, AvatarProductGroupVm group)
        {
            // Example: "" in a product group becomes "product". "product" outside a product group
            // becomes "other". Any other kind is kept as it is.
            if (group is not null && !group.IsUnassigned)
                return v.ClipKind is "other" or "" ? "product" : v.ClipKind;
            return v.ClipKind == "product" ? "other" : v.ClipKind;
        }

        public async Task<bool> ConfirmCloseAsync()
        {
            // Closing is refused while a save is running.
            if (IsBusy) return false;
            if (!IsDirty) return true;
            return await _shell.RequestConfirmAsync(
                "Đóng không lưu?",
                "Các thay đổi của kịch bản chưa được lưu sẽ mất.",
                "Đóng không lưu", "Tiếp tục chỉnh sửa", primaryIsDanger: true) == StudioConfirmResult.Primary;
        }

        [RelayCommand]
        private async Task CancelAsync()
        {
            if (await ConfirmCloseAsync().ConfigureAwait(true))
            {
                // The signature is reset so the close that follows does not ask a second time.
                _savedSignature = Signature();
                CloseRequested?.Invoke(false);
            }
        }

        public ScriptTemplate Template => ScriptDiagram.TemplateFor(Mode, PlayOrder);
        public string TemplateTitle => Template.Title;

        public string TemplateDescription => Template.Description;

        public PlayFlowGuide PlayFlowGuide => ScriptPlayFlowGuides.ForTemplate(Template);

        public string PlayFlowGuideHeading => "Sơ đồ phát · " + PlayFlowGuide.Title;

        [RelayCommand]
        private void OpenPlayFlowGuide()
        {
            ShowPlayFlowGuide = true;
        }

        [RelayCommand]
        private void ClosePlayFlowGuide()
        {
            ShowPlayFlowGuide = false;
        }

        /// <summary>
        /// The list is built once, on first read. Which choices are enabled, and their
        /// descriptions, reflect the Mode and ScriptId at that moment. A saved script can only pick
        /// templates of its own mode.
        /// </summary>
        public IReadOnlyList<ScriptTemplateChoiceVm> TemplateChoices => _templateChoices ??=
            ScriptDiagram.Templates.Select(t => new ScriptTemplateChoiceVm(
                t, t.Mode == Mode || !ScriptId.HasValue,
                t.Mode == Mode ? t.Description
                : !ScriptId.HasValue
                    ? "Đổi sang kiểu này sẽ mở lại trình soạn (nội dung chưa lưu sẽ mất)."
                    : IsLipsync
                        ? "Kịch bản nhép miệng không đổi sang kiểu video được — tạo kịch bản mới."
                        : "Kịch bản video không đổi sang nhép miệng được — tạo kịch bản mới.")).ToList();

        public ScriptTemplateChoiceVm? SelectedTemplateChoice
        {
            get => TemplateChoices.FirstOrDefault(c => c.Template.Code == Template.Code);
            set
            {
                // Also ignores disabled choices, so a mode switch is never started for a script
                // that already has an ID.
                if (value is null || value.Template.Code == Template.Code || !value.IsEnabled)
                    return; // getter tính từ Template: a→b→a (setter lại khớp) không spam notify
                if (value.Template.Mode != Mode)
                {
                    // Not awaited, so the setter returns at once. The raise below snaps the
                    // dropdown back, because the getter still resolves to the current Template
                    // until the editor reopens.
                    _ = SwitchModeAsync(value.Template); // hỏi xác nhận + đóng mở lại editor
                    OnPropertyChanged(nameof(SelectedTemplateChoice)); // dropdown về lại kiểu hiện tại
                    return;
                }
                // Chỉ đổi "sau khi xong": Tuần tự↔Ngẫu nhiên là phát-lặp.
                PlayOrder = value.Template.PlayOrder == PlayOrderSequential
                            && PlayOrder == PlayOrderShuffle
                    ? PlayOrderShuffle : value.Template.PlayOrder;
            }
        }

        /// <summary>
        /// Đổi loại kịch bản (NH ↔ Video) khi chưa có ScriptId: đóng rồi mở lại
        /// editor theo kiểu mới.
        /// </summary>
        public ScriptTemplate? ReopenWith { get; private set; }

        private async Task SwitchModeAsync(ScriptTemplate template)
        {
            // Switching mode is only allowed before the first save.
            if (ScriptId.HasValue) return;
            if (IsDirty && await _shell.RequestConfirmAsync("Đổi kiểu kịch bản?",
                    $"Đổi sang “{template.Title}” sẽ mở lại trình soạn — nội dung chưa lưu sẽ mất.",
                    "Đổi kiểu", "Ở lại", primaryIsDanger: true) != StudioConfirmResult.Primary)
                return;
            ReopenWith = template;
            // Unsaved content is dropped on purpose; the user has already confirmed, or nothing
            // had changed.
            _savedSignature = Signature(); // thoát không safety-dialog, mất = sẽ mất
            CloseRequested?.Invoke(false);
        }

        /// <summary>Thứ tự 2 tùy chọn — ẩn khi PlayOrder là kiểu lồng (dialogue/behavior).</summary>
        public bool ShowOrderToggle =>
            IsLipsync || PlayOrder is PlayOrderSequential or PlayOrderShuffle;

        /// <summary>
        /// These properties are all derived from Template and must be raised together whenever Mode
        /// or PlayOrder changes.
        /// </summary>
        private void NotifyTemplate()
        {
            OnPropertyChanged(nameof(Template));
            OnPropertyChanged(nameof(TemplateTitle));
            OnPropertyChanged(nameof(TemplateDescription));
            OnPropertyChanged(nameof(SelectedTemplateChoice));
            OnPropertyChanged(nameof(ShowOrderToggle));
            OnPropertyChanged(nameof(PlayFlowGuide));
            OnPropertyChanged(nameof(PlayFlowGuideHeading));
        }

        // Dựng lại sơ đồ theo DEBOUNCE qua vòng dispatcher: kịch bản nhiều câu mà mỗi
        // thay đổi dựng lại cả sơ đồ sẽ làm UI treo.
        private void ScheduleDiagram()
        {
            EnsureDiagramTracking();
            // Many changes arriving before the dispatcher runs are coalesced into a single
            // rebuild.
            if (_diagramScheduled) return;
            _diagramScheduled = true;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Without an application dispatcher, the rebuild runs synchronously and the flag is
            // reset so later calls are not blocked.
            if (dispatcher is null) { _diagramScheduled = false; RebuildDiagram(); return; }
            dispatcher.BeginInvoke(() => { _diagramScheduled = false; RebuildDiagram(); },
                System.Windows.Threading.DispatcherPriority.Background);
        }

        // Theo dõi Videos của từng nhóm (và nhóm thêm/bớt) để dựng lại sơ đồ; không theo
        // dõi audio từng câu: tạo giọng hàng loạt sẽ rebuild liên tục.
        private void EnsureDiagramTracking()
        {
            // Subscriptions are made only once. Groups added or removed later are hooked or
            // unhooked by the handler below.
            if (_diagramTracking) return;
            _diagramTracking = true;
            foreach (var group in Groups) group.Videos.CollectionChanged += OnDiagramVideosChanged;
            Groups.CollectionChanged += (_, e) =>
            {
                // NewItems and OldItems can be null depending on the change action, so an empty
                // array stands in for them.
                foreach (AvatarProductGroupVm group in e.NewItems ?? System.Array.Empty<AvatarProductGroupVm>())
                    group.Videos.CollectionChanged += OnDiagramVideosChanged;
                foreach (AvatarProductGroupVm group in e.OldItems ?? System.Array.Empty<AvatarProductGroupVm>())
                    group.Videos.CollectionChanged -= OnDiagramVideosChanged;
                ScheduleDiagram();
            };
        }

        private void OnDiagramVideosChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => ScheduleDiagram();
    }
}
