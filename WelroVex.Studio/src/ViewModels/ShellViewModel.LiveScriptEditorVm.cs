/*
 * Holds the state and commands of the window for creating or editing a live script, in one of two
 * modes, video or lipsync, fixed when the object is built. Option lists pair with string-valued
 * observable properties for reply, voice, clip-insertion and play-order settings, and computed
 * flags and captions turn those strings into values the view binds to. Avatar selection runs
 * through RebuildAvatarChoices for the cards, ChooseAvatarAsync for confirmation and the reset,
 * and OnAvatarCreatedAsync, which sends a freshly created lipsync avatar back into the same path.
 * Voice handling reassigns AI lines with ApplyVoice and regenerates mismatched audio in
 * UnifyVoicesAsync. Most computed properties are recalculated on each read, so the view only sees
 * new values when a change notification is raised, as NotifyVoiceMismatch does.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Cửa sổ «Tạo / Chỉnh sửa kịch bản live» cho AI live (video + nhép miệng).
    /// </summary>
    public sealed partial class LiveScriptEditorVm : ObservableObject
    {
        private List<ApiWorkspaceProduct> _products = [];
        private IReadOnlyList<RemoteAvatarClipBinding> _bindings = [];
        /// <summary>
        /// Thumbnail cache keyed without regard to case; a null value is allowed, so a key can be
        /// present without an image.
        /// </summary>
        private readonly Dictionary<string, ImageSource?> _thumbs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys whose thumbnails are still being fetched, compared ignoring case like the cache.
        /// </summary>
        private readonly HashSet<string> _thumbsPending = new(StringComparer.OrdinalIgnoreCase);
        private string _savedSignature = "";

        /// <summary>
        /// Every value other than AutoReplyMode counts as manual, so exactly one of
        /// ReplyIsManual and ReplyIsAuto is true.
        /// </summary>
        public bool ReplyIsManual => ReplyMode != AutoReplyMode;
        public bool ReplyIsAuto => ReplyMode == AutoReplyMode;

        /// <summary>
        /// Any value other than the three named orders, including unrecognised text, reads as
        /// sequential, so this flag is the fallback.
        /// </summary>
        public bool OrderIsSequential =>
            !(PlayOrder == PlayOrderShuffle || PlayOrder == PlayOrderCycle || PlayOrder == PlayOrderClipReply);
        public bool OrderIsShuffle => PlayOrder == PlayOrderShuffle;
        public bool OrderIsCycle => PlayOrder == PlayOrderCycle;
        public bool OrderIsClipReply => PlayOrder == PlayOrderClipReply;

        // ---- Câu trả lời comment ----
        [ObservableProperty] private string _replyMode = "auto";
        public IReadOnlyList<LiveScriptOption> ReplyModeOptions { get; } =
        [
            new("auto", "Tự động"),
            new("manual", "Nhập tay"),
        ];
        /// <summary>
        /// Replies per hour for comment replies; the starting value is 60.
        /// </summary>
        [ObservableProperty] private int _replyRatePerHour = 60;

        /// <summary>
        /// Changing the voice reply mode also raises VoiceReplyIsAuto, because that flag is derived
        /// from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(VoiceReplyIsAuto))]
        private string _voiceReplyMode = "manual";
        public IReadOnlyList<LiveScriptOption> VoiceReplyModeOptions { get; } =
        [
            new("auto", "Tự động"),
            new("manual", "Duyệt tay"),
        ];
        /// <summary>
        /// Three-way choice shown in lipsync mode; LipsyncVoiceMode maps it onto the VoiceReply
        /// switch plus VoiceReplyMode.
        /// </summary>
        public IReadOnlyList<LiveScriptOption> LipsyncVoiceModeOptions { get; } =
        [
            new("auto", "Tự động"),
            new("manual", "Duyệt tay"),
            new("off", "Tắt"),
        ];
        [ObservableProperty] private int _voiceReplyRatePerHour = 20;

        // ---- Chen câu trả lời giữa lúc phát clip ----
        /// <summary>Giọng gốc của clip khi câu thoại AI phát chồng lên.</summary>
        public IReadOnlyList<LiveScriptOption> InsertVoiceClipVolumeOptions { get; } =
        [
            new("0", "Tắt tiếng"),
            new("10", "10%"),
            new("20", "20%"),
            new("30", "30%"),
            new("40", "40%"),
            new("50", "50%"),
        ];
        /// <summary>
        /// Stored as the option's string value, so it must match one of the entries above (0 to 50,
        /// in steps of 10) for the selector to show it.
        /// </summary>
        [ObservableProperty] private string _insertVoiceClipVolume = "0";

        /// <summary>Độ dài clip trả lời comment thời gian thực (6/8/10 giây).</summary>
        public IReadOnlyList<LiveScriptOption> AnswerClipSecondsOptions { get; } =
        [
            new("6", "6 giây"),
            new("8", "8 giây"),
            new("10", "10 giây"),
        ];
        /// <summary>
        /// Starts at the middle option, 8 seconds, and is kept as the option string rather than a
        /// number.
        /// </summary>
        [ObservableProperty] private string _answerClipSeconds = "8";

        [ObservableProperty] private bool _voiceReply = true;

        [ObservableProperty] private string _playOrder = "sequential";

        /// <summary>
        /// The first entry has an empty code and means following the live session's language; the
        /// constructor selects it by default.
        /// </summary>
        public IReadOnlyList<LiveScriptOption> ProductLanguageOptions { get; } =
        [
            new("", "Theo ngôn ngữ live"),
            new("vi", "Tiếng Việt"),
            new("en", "Tiếng Anh"),
            new("fil", "Tiếng Philippines"),
            new("ms", "Tiếng Mã Lai"),
        ];

        // ---- Giọng đọc avatar ----

        public string LipsyncVoiceMode
        {
            // When VoiceReply is off the result is "off" whatever VoiceReplyMode holds, so the
            // stored mode survives switching off and back on.
            get => !VoiceReply ? "off" : VoiceReplyMode;
            set
            {
                // "off" only clears VoiceReply; any other value switches replies on and becomes
                // AutoReplyMode or "manual", so unknown text counts as manual.
                if (value == "off") { VoiceReply = false; }
                else { VoiceReply = true; VoiceReplyMode = value == AutoReplyMode ? AutoReplyMode : "manual"; }
                // Both notifications are raised here because the value is derived from VoiceReply
                // and VoiceReplyMode rather than stored.
                OnPropertyChanged();
                OnPropertyChanged(nameof(VoiceReplyIsAuto));
            }
        }

        /// <summary>
        /// In video mode VoiceReply is ignored and only the mode counts; in lipsync mode the reply
        /// must also be switched on, for example mode auto with VoiceReply false gives false.
        /// </summary>
        public bool VoiceReplyIsAuto => VoiceReplyMode == AutoReplyMode && (IsVideo || VoiceReply);

        public IReadOnlyList<LiveScriptOption> LanguageOptions { get; } =
        [
            new("vi", "Tiếng Việt"),
            new("en", "Tiếng Anh"),
            new("fil", "Tiếng Philippines"),
            new("ms", "Tiếng Mã Lai"),
        ];

        public IReadOnlyList<LiveScriptOption> CategoryOptions { get; } =
        [
            new("opening", "Mở đầu"),
            new("intro", "Giới thiệu"),
            new("highlight", "Điểm nổi bật"),
            new("offer", "Ưu đãi · chốt đơn"),
            new("closing", "Kết thúc"),
            new("other", "Khác"),
        ];

        /// <summary>
        /// Avatar cards, rebuilt by RebuildAvatarChoices with the create-new card always last.
        /// </summary>
        public ObservableCollection<LiveScriptAvatarChoiceVm> AvatarChoices { get; } = [];
        /// <summary>
        /// Product groups of the script; counts such as SilentClipCount and AvatarVideoCountLabel
        /// sum over them on each read.
        /// </summary>
        public ObservableCollection<AvatarProductGroupVm> Groups { get; } = [];
        public ObservableCollection<CreateAvatarMediaItemVm> AvatarVideos { get; } = [];

        // ---------------------------------------------------------------
        // Tạo avatar mới ngay khi tạo kịch bản (nhép miệng).
        // ---------------------------------------------------------------
        /// <summary>Giới tính cho avatar nhép miệng mới.</summary>
        public IReadOnlyList<string> NewAvatarGenderOptions { get; } = ["Nữ", "Nam", "Khác"];

        /// <summary>Độ tuổi cho avatar nhép miệng mới.</summary>
        public IReadOnlyList<string> NewAvatarAgeOptions { get; } =
            ["Thanh niên (18-24)", "Trưởng thành (25-34)", "Trung niên (35-49)", "Lớn tuổi (50+)"];

        // ---- Preview sản phẩm ----
        [ObservableProperty] private string _workingText = "";
        public ObservableCollection<DiagramSectionVm> DiagramSections { get; } = [];
        public ObservableCollection<DiagramPickVm> PickItems { get; } = [];
        private readonly List<CreateAvatarMediaItemVm> _localVideos = [];
        public ObservableCollection<DiagramPickVm> LibraryItems { get; } = [];

        // ---- Tạo avatar AI mới ----
        [ObservableProperty] private string _newAvatarName = "";
        [ObservableProperty] private string _newAvatarGender = "Nữ";

        /// <summary>
        /// The scriptId passed in decides create (null) or edit, and the mode string decides the
        /// channel for the whole lifetime of the editor.
        /// </summary>
        public LiveScriptEditorVm(ShellViewModel shell, Guid? scriptId, string mode, string? playOrder = null)
        {
            _shell = shell;
            ScriptId = scriptId;
            // Anything other than AvatarModeLipsync, including null or misspelled text, becomes
            // "video".
            Mode = mode == AvatarModeLipsync ? AvatarModeLipsync : "video";
            // Tạo mới: điền sẵn tên mặc định. Sửa: để trống.
            _name = scriptId is null ? LiveScriptDefaultName : "";
            _language = LanguageOptions[0];
            _productLanguage = ProductLanguageOptions[0];
            if (playOrder is not null)
            {
                // Runs after Mode is set because IsLipsync reads Mode; the requested order is
                // normalized for that mode rather than stored as given.
                _playOrder = NormalizePlayOrder(playOrder, IsLipsync);
            }

            // Only video scripts build the product diagram; lipsync scripts never schedule it
            // here.
            if (IsVideo)
            {
                ScheduleDiagram();
            }
        }

        /// <summary>null = tạo mới, có giá trị = sửa.</summary>
        public Guid? ScriptId { get; private set; }

        /// <summary>Kênh của avatar chọn — kịch bản nhép miệng dùng avatar nhép miệng, ngược lại.</summary>
        public string Mode { get; }   // "video" | AvatarModeLipsync
        public bool IsLipsync => Mode == AvatarModeLipsync;
        public bool IsVideo => !IsLipsync;

        public string ModeLabel => IsLipsync ? "Nhép miệng · Giọng đọc" : "Video sản phẩm";
        /// <summary>
        /// Edit or create wording depends only on whether ScriptId has a value; for example,
        /// editing a lipsync script joins the edit title, a dot separator and the lipsync label.
        /// </summary>
        public string WindowTitle => (ScriptId.HasValue ? "Chỉnh sửa kịch bản live" : "Tạo kịch bản live")
                                     + " · " + ModeLabel;
        public string SaveLabel => ScriptId.HasValue ? "Lưu kịch bản" : "Tạo kịch bản";

        /// <summary>Số clip im lặng có trong kịch bản.</summary>
        public int SilentClipCount => Groups.Sum(g => g.Videos.Count(v => v.IsSilent));
        /// <summary>Số video Chờ của avatar nhép miệng.</summary>
        public int IdleVideoCount => AvatarVideos.Count(v => v.IsIdle);
        /// <summary>Mô tả cách avatar trả lời comment thay host.</summary>
        public string AssistantCaption => IsLipsync
            ? IdleVideoCount > 0
                ? $"Avatar phát video Chờ, giọng trợ lý trả lời thay host · {IdleVideoCount} video Chờ"
                : "Avatar phát video Chờ, giọng trợ lý trả lời thay host · avatar chưa có video Chờ (đặt ở Avatar AI) — khi đó avatar vẫn nhép miệng"
            : SilentClipCount > 0
                ? $"Phát clip im lặng + giọng trợ lý trả lời thay host · {SilentClipCount} clip im lặng"
                : "Phát clip im lặng + giọng trợ lý trả lời thay host · chưa có clip im lặng (bật ở bảng video bên dưới)";
        /// <summary>
        /// Both titles come from LiveScriptAiControl so the editor and that control use the same
        /// wording for each mode.
        /// </summary>
        public string AutoSwitchTitle => LiveScriptAiControl.AutoSwitchTitle(IsLipsync);
        public string InsertTitle => LiveScriptAiControl.InsertTitle(IsLipsync);
        public string AutoSwitchTip => IsLipsync
            ? "Comment hỏi sản phẩm nào → avatar đọc câu thoại của sản phẩm đó ngay sau câu hiện tại."
            : "Comment hỏi gì → avatar phát clip có nội dung đó ngay sau video hiện tại.";
        public string InsertTip => IsLipsync
            ? "Bật: câu trả lời đợi avatar đọc xong câu thoại của sản phẩm đang giới thiệu rồi mới đọc (không cắt ngang đoạn giới thiệu). Tắt: đọc ngay sau câu hiện tại."
            : "Câu thoại AI 6–8 giây phát trên clip kế tiếp — avatar vẫn nhép miệng theo clip. Ô bên cạnh: tiếng gốc của clip lúc đó (tắt tiếng hoặc giảm còn 10–50%).";
        public string AssistantTip => IsLipsync
            ? "Avatar chuyển sang video Chờ (không nhép miệng), giọng trợ lý đọc câu trả lời comment thay host rồi avatar đọc tiếp kịch bản."
            : "Avatar phát clip im lặng, giọng trợ lý trả lời comment thay host. Bật “Clip im lặng” cho video ở bảng bên dưới (dùng chung hoặc theo từng sản phẩm).";
        /// <summary>
        /// Lipsync has a single caption whatever the order; in video mode cycle gets the role-based
        /// text, clip reply its own text, and sequential and shuffle share the generic one.
        /// </summary>
        public string PlayOrderCaption => IsLipsync
            ? "Thứ tự đọc câu thoại: Ngẫu nhiên xáo trộn các sản phẩm (câu chung vẫn đọc trước)."
            : !OrderIsCycle
                ? (OrderIsClipReply
                    ? "Trả lời bằng clip: mỗi sản phẩm phát các video Giới thiệu rồi clip Chuyển sản phẩm. Comment chỉ được trả lời bằng clip quay sẵn (Mở lời → clip Khuyến mãi / Hỏi AI / Hỏi chung), hỏi sản phẩm khác thì chuyển sang, chào thì phát clip Chào khách — không dùng giọng AI."
                    : "Thứ tự phát các video của kịch bản trong phiên live.")
                : "Theo vai trò: mỗi sản phẩm Mở đầu → Giới thiệu → (Trả lời khi có comment) → (Trợ lý) → Hạ sản phẩm; câu nối chọn ngẫu nhiên.";

        // ---- Giọng đọc AI nhép miệng ----
        public ObservableCollection<ApiAiVoice> VoiceOptions => _shell.AvatarScriptVoiceOptions;

        /// <summary>
        /// Any answer other than the primary button keeps the old voice; voiced is only used in the
        /// message.
        /// </summary>
        private async Task ConfirmVoiceChangeAsync(ApiAiVoice? oldValue, ApiAiVoice? newValue, int voiced)
        {
            var result = await _shell.RequestConfirmAsync(
                "Đổi giọng đọc?",
                $"{voiced} câu đã có giọng AI cũ — đổi giọng sẽ bỏ các audio này, cần tạo lại bằng giọng mới.",
                "Đổi giọng", "Giữ giọng cũ");
            if (result == StudioConfirmResult.Primary)
            {
                ApplyVoice(newValue!);
            }
            else
            {
                // The flag is raised only for the duration of the assignment so the resulting
                // Voice change can be told apart from a change made by the user.
                _revertingVoice = true;
                Voice = oldValue;
                _revertingVoice = false;
            }
        }

        /// <summary>
        /// Only AI lines not already on the new voice are touched, and each has its code and name
        /// replaced and its AI audio invalidated.
        /// </summary>
        private void ApplyVoice(ApiAiVoice value)
        {
            var voiced = 0;
            foreach (var line in AllLines.Where(l => l.IsAi && !UsesVoice(l, value.Code)))
            {
                line.VoiceCode = value.Code;
                line.VoiceName = value.Name;
                // HasVoice is checked before InvalidateAiAudio, so the count is lines that had
                // audio before the switch; for example 5 AI lines, 2 already on the new voice, 3
                // reassigned of which 2 had audio, report 2.
                if (line.HasVoice)
                {
                    voiced++;
                }

                line.InvalidateAiAudio();
            }

            if (voiced > 0)
            {
                Notify.Info($"Đã đổi giọng đọc — {voiced} câu cần tạo lại audio.");
            }

            // Reassignment changes the mismatch count, so the mismatch flag and the button label
            // are refreshed afterwards.
            NotifyVoiceMismatch();
        }

        public bool VoiceReplyOff => !VoiceReply;

        /// <summary>
        /// Null or any value other than AutoReplyMode becomes "manual".
        /// </summary>
        [RelayCommand]
        private void SetReplyMode(string? mode) =>
            ReplyMode = mode == AutoReplyMode ? AutoReplyMode : "manual";

        /// <summary>
        /// Goes through NormalizePlayOrder with the editor's mode, the same rule the constructor
        /// applies.
        /// </summary>
        [RelayCommand]
        private void SetPlayOrder(string? order) => PlayOrder = NormalizePlayOrder(order, IsLipsync);

        private void MarkSelectedAvatar()
        {
            foreach (var choice in AvatarChoices)
            {
                // The create-new card is never marked, and when no avatar is chosen no card
                // matches because every sample card has a non-blank Id.
                choice.IsSelected = !choice.IsCreateNew && choice.Id == Avatar?.Id;
            }
        }

        public bool HasAvatar => Avatar is not null;

        /// <summary>Số video của kịch bản theo avatar đã chọn.</summary>
        public string AvatarVideoCountLabel
        {
            get
            {
                // Lipsync counts the avatar's own videos, video mode counts videos across all
                // product groups; for example 3 groups with 2, 0 and 4 videos give 6.
                var count = IsLipsync ? AvatarVideos.Count : Groups.Sum(g => g.Videos.Count);
                return count > 0 ? $"{count} video trong kịch bản" : "Chưa có video";
            }
        }

        public string AvatarHint => IsLipsync
            ? "Chọn avatar nhép miệng làm host — video của avatar phát lặp khi đọc câu thoại, video “Chờ” khi im lặng."
            : "Chọn avatar (host) cho kịch bản — video của avatar được xếp theo sản phẩm đã gắn.";

        /// <summary>
        /// Only samples of the editor's mode with a non-blank Id are listed, private avatars first
        /// and then by name ignoring case.
        /// </summary>
        private void RebuildAvatarChoices()
        {
            AvatarChoices.Clear();
            // Null before the first card, so the first card always gets a section title; later
            // cards get one only where the private flag changes. For example two private then
            // three sample avatars put titles on the first and third cards.
            bool? addedMy = null;
            foreach (var avatar in _shell.HomeAvatarSamples
                         .Where(a => !a.IsAddSlot && !string.IsNullOrWhiteSpace(a.Id) && a.IsLipsync == IsLipsync)
                         .OrderByDescending(a => a.IsPrivate)
                         .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var choice = LiveScriptAvatarChoiceVm.FromSample(avatar);
                if (addedMy != avatar.IsPrivate)
                {
                    choice.SectionTitle = avatar.IsPrivate ? "Của tôi" : "Mẫu";
                }

                addedMy = avatar.IsPrivate;
                AvatarChoices.Add(choice);
            }

            // The create-new card is added after the sorted samples, so it stays last.
            AvatarChoices.Add(LiveScriptAvatarChoiceVm.CreateNew());
            MarkSelectedAvatar();
        }

        /// <summary>
        /// Rebuilds the cards first so an avatar created a moment ago is listed; if it still is
        /// not, a card from any matching sample is used, and as a last resort a bare card named by
        /// name or "Avatar".
        /// </summary>
        private LiveScriptAvatarChoiceVm ChoiceFor(string avatarId, string? name)
        {
            RebuildAvatarChoices();
            var existing = AvatarChoices.FirstOrDefault(c => c.Id == avatarId);
            if (existing is not null)
            {
                return existing;
            }

            var sample = _shell.HomeAvatarSamples.FirstOrDefault(a => a.Id == avatarId);
            return sample is not null
                ? LiveScriptAvatarChoiceVm.FromSample(sample)
                : new LiveScriptAvatarChoiceVm(avatarId, name ?? "Avatar", "", "", null, false);
        }

        [RelayCommand]
        private async Task ChooseAvatarAsync(LiveScriptAvatarChoiceVm? choice)
        {
            // Ignored while busy so a second pick cannot start another reset during one already
            // running.
            if (choice is null || IsBusy)
            {
                return;
            }

            if (choice.IsCreateNew)
            {
                if (IsLipsync)
                {
                    // Lipsync opens the new-avatar form and returns; when the form reports an id
                    // the callback starts OnAvatarCreatedAsync without awaiting it.
                    _shell.OpenNewAvatarFormForLiveScript(Mode, id => _ = OnAvatarCreatedAsync(id));
                    return;
                }

                // Video: «Thêm mới» = bỏ avatar hiện tại, thêm video từ máy cho avatar mới.
                if (Avatar is null)
                {
                    return;
                }

                // The confirmation is only asked when there is content; declining keeps everything
                // as it is.
                if (HasContent && await _shell.RequestConfirmAsync(
                        "Dùng avatar mới?",
                        $"Video của {Avatar.Name} trong sơ đồ sẽ bị bỏ — thêm video từ máy cho avatar mới.",
                        "Dùng avatar mới", "Giữ avatar hiện tại", primaryIsDanger: true) != StudioConfirmResult.Primary)
                {
                    return;
                }

                // Videos are cleared in every group but the groups themselves stay, then the
                // avatar, its detail and clip bindings are dropped and the diagram is rebuilt
                // empty.
                SelectedVideo = null;
                foreach (var g in Groups)
                {
                    g.Videos.Clear();
                }

                _avatarDetail = null;
                _bindings = [];
                Avatar = null;
                ScheduleDiagram();
                return;
            }

            // Picking the avatar already chosen does nothing.
            if (choice.Id == Avatar?.Id)
            {
                return;
            }

            // A lipsync script that had no avatar yet keeps its lines and skips the confirmation.
            var keepLines = IsLipsync && Avatar is null;
            // With a content baseline, only changes since that baseline count as content to lose;
            // without one, any content counts.
            var hasContent = _contentBaseline is null ? HasContent : ContentSignature() != _contentBaseline;
            if (!keepLines
                && (Avatar is not null ? hasContent : HasContent)
                && await _shell.RequestConfirmAsync(
                    "Đổi avatar?",
                    $"Kịch bản sẽ làm mới theo video của {choice.Name}: sản phẩm, video" + (IsLipsync ? " và câu thoại" : "")
                    + " đang có sẽ bị thay. Đóng cửa sổ không lưu để giữ kịch bản cũ.",
                    "Đổi avatar", Avatar is null ? "Hủy" : "Giữ avatar hiện tại", primaryIsDanger: true) != StudioConfirmResult.Primary)
            {
                return;
            }

            // Avatar is set before the reset so the reset and any bindings see the new choice.
            Avatar = choice;
            await ResetForAvatarAsync(choice.Id, keepLines);
        }

        /// <summary>Chọn avatar từ combo trên thẻ — làm lại đúng luồng chọn thẻ bên dưới.</summary>
        public async Task PickAvatarFromSelectAsync(LiveScriptAvatarChoiceVm choice)
        {
            await ChooseAvatarAsync(choice);
            OnPropertyChanged(nameof(AvatarSelectKey));
        }

        /// <summary>
        /// Resolves the card through ChoiceFor and then takes the normal selection path, including
        /// its confirmation.
        /// </summary>
        private Task OnAvatarCreatedAsync(string avatarId) => ChooseAvatarAsync(ChoiceFor(avatarId, null));

        /// <summary>Yêu cầu cửa sổ phát lại preview từ đầu.</summary>
        public event Action? PreviewRestartRequested;

        /// <summary>
        /// Product info takes priority: the video-info, empty and avatar-videos panels below all
        /// require InfoProduct to be null, so at most one of them shows with it.
        /// </summary>
        public bool ShowProductInfo => InfoProduct is not null;

        /// <summary>
        /// In video mode exactly one of these two shows when no product is open, depending on
        /// whether a clip is selected.
        /// </summary>
        public bool ShowVideoInfo => IsVideo && InfoProduct is null && SelectedVideo is not null;
        public bool ShowInfoEmpty => IsVideo && InfoProduct is null && SelectedVideo is null;
        public bool ShowAvatarVideosInfo => IsLipsync && InfoProduct is null;

        [RelayCommand]
        private void CloseProductDetail() => InfoProduct = null;

        // ---- Cột phải: trình xem video + thông tin của cái đang chọn ----
        public string PreviewCaption => IsLipsync
            ? (PlayingLine is { } line
                ? $"Câu {line.IndexLabel} · {Groups.FirstOrDefault(g => g.Lines.Contains(line))?.Name}"
                : SelectedVideoTitle)
            : (SelectedVideo is { } v ? $"Clip {v.OrderIndex} · {v.ClipKindLabel}" : "");

        /// <summary>
        /// Empty when no voice is chosen; lines with blank text are left out, so they never count
        /// as mismatched.
        /// </summary>
        private List<AvatarScriptLineVm> MismatchedVoiceLines()
        {
            var voice = Voice;
            return voice is null
                ? []
                : AllLines.Where(l => l.IsAi && !string.IsNullOrWhiteSpace(l.Text) && !UsesVoice(l, voice.Code)).ToList();
        }

        /// <summary>A blank VoiceCode counts as DefaultHostVoice, and codes compare ignoring case.</summary>
        private static bool UsesVoice(AvatarScriptLineVm line, string code) => string.Equals(
            string.IsNullOrWhiteSpace(line.VoiceCode) ? DefaultHostVoice : line.VoiceCode,
            code, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only lipsync scripts report a mismatch, and the list is rebuilt on each read.
        /// </summary>
        public bool HasVoiceMismatch => IsLipsync && MismatchedVoiceLines().Count > 0;

        public string UnifyVoicesLabel => $"Đồng nhất giọng ({MismatchedVoiceLines().Count})";

        [RelayCommand]
        private async Task UnifyVoicesAsync()
        {
            var voice = Voice;
            if (voice is null || IsWorking)
            {
                return;
            }

            // Taken before ApplyVoice, because after reassignment these lines would no longer
            // count as mismatched; the same list is passed to GenerateVoicesAsync.
            var todo = MismatchedVoiceLines();
            if (todo.Count == 0)
            {
                return;
            }

            if (await _shell.RequestConfirmAsync(
                    "Đồng nhất giọng đọc",
                    $"{todo.Count} câu đang dùng giọng khác “{voice.Name}”. Tạo lại audio các câu này bằng giọng của kịch bản "
                    + $"(khoảng {todo.Sum(l => l.Text.Trim().Length):N0} ký tự, credit tính theo số ký tự)?",
                    "Đồng nhất giọng", "Hủy") != StudioConfirmResult.Primary)
            {
                return;
            }

            // Câu đang phát nằm trong số cần tạo lại — dừng phát trước.
            var playing = PlayingLine;
            // Playback is stopped only when the line being played is one whose audio is about to
            // be replaced.
            if (playing is not null && todo.Contains(playing))
            {
                StopAudio();
            }

            ApplyVoice(voice);
            await GenerateVoicesAsync(todo);

            NotifyVoiceMismatch();
        }

        private void NotifyVoiceMismatch()
        {
            OnPropertyChanged(nameof(HasVoiceMismatch));
            OnPropertyChanged(nameof(UnifyVoicesLabel));
        }

        /// <summary>
        /// Lists all lines on each read; for example 3 of 5 voiced gives the count plus the warning
        /// that lines without audio are not played live.
        /// </summary>
        public string AllVoiceSummary
        {
            get
            {
                var lines = AllLines.ToList();
                if (lines.Count == 0)
                {
                    return "Chưa có câu thoại";
                }

                var voiced = lines.Count(l => l.HasVoice);
                return voiced == lines.Count
                    ? $"{voiced}/{lines.Count} câu có audio"
                    : $"{voiced}/{lines.Count} câu có audio · câu chưa có audio không phát trong phiên live";
            }
        }

        /// <summary>
        /// Returns an empty string both when nothing is selected and when no group contains the
        /// selected video.
        /// </summary>
        public string? SelectedVideoGroupName => SelectedVideo is { } v
            ? Groups.FirstOrDefault(g => g.Videos.Contains(v))?.Name ?? ""
            : "";

        /// <summary>
        /// True while loading or busy; CanEdit is its negation, so editing is blocked during
        /// either.
        /// </summary>
        public bool IsWorking => IsLoading || IsBusy;

        public event Action<bool>? CloseRequested;
        public event Action? AvatarPickerRequested;

        public bool CanEdit => !IsWorking;
        /// <summary>
        /// Counts only groups that are not the unassigned bucket, so a script holding only
        /// unassigned videos has no products.
        /// </summary>
        public bool HasProducts => Groups.Any(g => !g.IsUnassigned);
        /// <summary>
        /// The empty-products message is only shown in lipsync mode.
        /// </summary>
        public bool ShowProductsEmpty => IsLipsync && Groups.Count == 0;
        public bool HasAvatarVideos => AvatarVideos.Count > 0;
    }
}
