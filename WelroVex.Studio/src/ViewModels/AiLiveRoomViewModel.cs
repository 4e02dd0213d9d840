using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

using WelroVex.Studio.Media;
using WelroVex.Studio.Services;
using WpfBitmap = System.Windows.Media.Imaging.BitmapImage;
using WpfCacheOption = System.Windows.Media.Imaging.BitmapCacheOption;
using WpfImageSource = System.Windows.Media.ImageSource;

namespace WelroVex.Studio.ViewModels;

/// <summary>Composer tạo phòng live AI — nội dung là câu trả lời gắn với sản phẩm, không phải một nút bấm.</summary>
public sealed partial class AiLiveRoomViewModel : ObservableObject
{
    /// <summary>Thư mục lưu ảnh AI tạo — trong user profile nên hợp lệ với quyền sandbox/AppContainer.</summary>
    public static string WorkDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "ai-live-room");

    private readonly IWelroVexApiClient _api;
    private readonly string _baseUrl;
    private readonly string _token;
    private readonly Guid _workspaceId;
    private readonly Func<AiLiveRoomResult, Task> _createRoom;

    /// <summary>Sticker giảm giá (preset) — nạp từ local cache.</summary>
    public ObservableCollection<StickerOptionVm> Stickers { get; } = [];
    private readonly Func<Task<IReadOnlyList<StickerOptionVm>>> _loadStickers;

    // ── Voice: chọn giọng + nghe thử (human-like TTS) ────────────────────────
    public ObservableCollection<ApiAiVoice> Voices { get; } = [];
    public bool HasVoices => Voices.Count > 0;

    [ObservableProperty] private ApiAiVoice? _selectedVoice;
    [ObservableProperty] private double _voiceSpeed = 1;
    [ObservableProperty] private string _voiceStatus = "";
    // Chỉ một câu đang phát tại một thời điểm — double-triggered .wav phát chồng nhau là hỏng trải nghiệm.
    private string? _playKey; // nguồn âm đang phát: "sample" (giọng mẫu) hoặc "segment:<đường dẫn>"
    [ObservableProperty] private bool _isPreviewingVoice;
    private DateTime _playStarted;
    private double _playSeconds;
    private AiScriptSegmentVm? _playing;
    private readonly DispatcherTimer _playTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    [RelayCommand]
    private async Task PreviewVoiceAsync()
    {
        var voice = SelectedVoice;
        if (voice is null) return;
        // A second press while previewing stops the sample. The flag then drops through the
        // Changed handler, not here.
        if (IsPreviewingVoice) { VoicePreviewPlayer.Shared.Stop(); return; }
        // Stop any segment playback first, so the sample and a script segment never sound
        // together.
        StopPlayback();
        try
        {
            IsPreviewingVoice = true;
            await VoicePreviewPlayer.Shared.PlayAsync(voice.Code,
                () => _api.GetAiVoiceSampleAsync(_baseUrl, _token, voice.Code));
        }
        catch (Exception ex) { IsPreviewingVoice = false; ErrorText = "Không tải được giọng mẫu: " + Describe(ex); }
    }

    /// <summary>Đầu phát dùng chung đổi trạng thái: đồng bộ nút nghe thử và đoạn đang phát.</summary>
    private void OnSharedPlayerChanged(object? sender, EventArgs e)
    {
        var playing = VoicePreviewPlayer.Shared.Playing;
        // This is what clears the preview button after a sample ends or is replaced, because
        // PreviewVoiceAsync does not reset it on success.
        if (IsPreviewingVoice && playing != SelectedVoice?.Code) IsPreviewingVoice = false;
        // Another source, such as the voice sample, now owns the shared player. Only the progress
        // UI is reset; that source's sound is left alone.
        if (_playKey is not null && playing != _playKey) StopPlayback(stopSound: false); // nguồn khác đã chiếm đầu phát
    }

    // Giọng đã chọn nhớ qua các lần mở app.
    private static string VoicePrefPath => Path.Combine(WorkDir, "voice.txt");

    partial void OnSelectedVoiceChanged(ApiAiVoice? value)
    {
        if (value is null) return;
        try
        {
            Directory.CreateDirectory(WorkDir);
            // A failed write is ignored, and the app then starts next time with the first server
            // voice.
            File.WriteAllText(VoicePrefPath, value.Code);
        }
        catch { /* không lưu được giọng đã chọn: bỏ qua */ }
    }

    /// <summary>Tạo giọng AI cho một đoạn kịch bản rồi phát ngay.</summary>
    [RelayCommand]
    private Task VoiceSegmentAsync(AiScriptSegmentVm segment) => VoiceAsync(segment, playWhenReady: true);

    [RelayCommand]
    private async Task VoiceAllSegmentsAsync()
    {
        // Segments that already have audio are skipped, so rerunning the batch charges only for
        // the rest.
        var todo = Script.Where(s => s.AudioPath is null && !string.IsNullOrWhiteSpace(s.Text)).ToList();
        foreach (var segment in todo)
        {
            // The batch stops at the first false, whether the call failed or the segment was
            // already being voiced. Later segments are not sent and not charged.
            if (!await VoiceAsync(segment, playWhenReady: false)) break; // hỏng thì dừng, đừng gọi tiếp
        }
    }

    private async Task<bool> VoiceAsync(AiScriptSegmentVm? segment, bool playWhenReady)
    {
        // IsVoicing blocks a second request for the same segment while the first is still running.
        if (segment is null || segment.IsVoicing || string.IsNullOrWhiteSpace(segment.Text)) return false;
        // Falls back to the first server voice when none is selected. With no voices at all,
        // nothing is sent.
        var voice = SelectedVoice?.Code ?? Voices.FirstOrDefault()?.Code;
        if (voice is null) { ErrorText = "Máy chủ chưa bật giọng nói AI."; return false; }
        segment.IsVoicing = true;
        segment.VoiceInfo = "Đang tạo giọng…";
        ErrorText = "";
        try
        {
            var speech = await _api.AiSynthesizeSpeechAsync(_baseUrl, _token, _workspaceId, segment.Text.Trim(), voice, VoiceSpeed, default, "script", null);
            // File names are timestamp plus 6 hex characters of a GUID, so segments voiced in the
            // same second do not overwrite each other.
            var path = Path.Combine(WorkDir, "voice", $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.wav");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, speech.Wav);
            segment.AudioPath = path;
            // Example: DurationMs 12340 gives "12.3 giây". A local voice shows no credit figure. A
            // cached result is marked as free.
            segment.VoiceInfo = $"{speech.DurationMs / 1000.0:0.#} giây · "
                + (speech.IsLocal ? "TTS máy này" + (speech.Check == "warn" ? " · ⚠ nên nghe lại trước khi live" : "")
                                  : speech.FromCache ? "không trừ credit" : $"{speech.CreditsCharged} credit · còn {speech.CreditBalance}");
            VoiceStatus = segment.VoiceInfo;
            Spent(speech.CreditsCharged);
            if (playWhenReady) Play(segment);
            return true;
        }
        catch (Exception ex)
        {
            segment.VoiceInfo = "";
            ErrorText = Describe(ex);
            return false;
        }
        finally { segment.IsVoicing = false; }
    }

    [RelayCommand]
    private void PlaySegmentVoice(AiScriptSegmentVm? segment)
    {
        if (segment?.AudioPath is null || segment.IsPlaying) return;
        Play(segment);
    }

    [RelayCommand]
    private void StopSegmentVoice(AiScriptSegmentVm? segment) => StopPlayback();

    private void Play(AiScriptSegmentVm segment)
    {
        StopPlayback(); // một đầu phát: bấm câu khác thì câu trước dừng
        var key = "segment:" + segment.AudioPath;
        try
        {
            // Tạm gỡ handler để việc đổi nguồn phát không tự dừng đoạn này.
            VoicePreviewPlayer.Shared.Changed -= OnSharedPlayerChanged;
            // The key is set before PlayFile and the Changed handler is detached around it. The
            // player's own change event for this switch then cannot make OnSharedPlayerChanged see
            // a mismatched key and stop this segment.
            _playKey = key;
            VoicePreviewPlayer.Shared.PlayFile(segment.AudioPath!, key);
            VoicePreviewPlayer.Shared.Changed += OnSharedPlayerChanged;
        }
        catch (Exception ex) { _playKey = null; ErrorText = "Không phát được giọng: " + ex.Message; return; }
        _playing = segment;
        // The 0.5 s floor keeps a header read that returned 0 from ending the progress display at
        // once. In that case the UI stops after half a second while the sound plays on.
        _playSeconds = Math.Max(0.5, WavSeconds(segment.AudioPath!)); // tổng thời lượng cho thanh tiến độ
        _playStarted = DateTime.UtcNow;
        segment.IsPlaying = true;
        UpdatePlayStatus();
        // Removing before adding keeps exactly one tick subscription no matter how many times Play
        // runs.
        _playTimer.Tick -= OnPlayTick;
        _playTimer.Tick += OnPlayTick;
        _playTimer.Start();
    }

    private void OnPlayTick(object? sender, EventArgs e)
    {
        // Only the UI state ends here (stopSound: false). The audio finishes by itself at the end
        // of the file.
        if ((DateTime.UtcNow - _playStarted).TotalSeconds >= _playSeconds) { StopPlayback(stopSound: false); return; } // hết giờ đọc nghe là đủ — tiếng tự hết ở cuối file
        UpdatePlayStatus();
    }

    private void UpdatePlayStatus()
    {
        if (_playing is null) return;
        var played = Math.Min(_playSeconds, (DateTime.UtcNow - _playStarted).TotalSeconds);
        _playing.PlayStatus = $"🔊 Đang phát {played:0}/{_playSeconds:0} giây";
    }

    private void StopPlayback(bool stopSound = true)
    {
        _playTimer.Stop();
        var key = _playKey;
        _playKey = null;
        // The sound is stopped only while the shared player still plays this view model's key, so
        // a voice sample started elsewhere is not cut off.
        if (stopSound && key is not null && VoicePreviewPlayer.Shared.Playing == key) VoicePreviewPlayer.Shared.Stop();
        if (_playing is not null) { _playing.IsPlaying = false; _playing.PlayStatus = ""; }
        _playing = null;
    }

    /// <summary>Thời gian đọc một câu: bytes còn lại ÷ byte-rate (WAV PCM) — sai số vài chục ms.</summary>
    private static double WavSeconds(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var reader = new BinaryReader(fs);
            fs.Position = 28; // byte-rate nằm ở offset 28 của header WAV
            var bytesPerSec = reader.ReadInt32();
            // Everything after byte 44 counts as audio. Example: a 88,244-byte file at 88,200
            // bytes/s gives (88,244 − 44) / 88,200 = 1.0 s. A zero or negative rate returns 0
            // rather than dividing by it.
            return bytesPerSec > 0 ? (fs.Length - 44) / (double)bytesPerSec : 0;
        }
        catch (Exception) { return 0; } // không đọc được header → không hiển thị tổng thời gian; giọng vẫn phát như thường
    }

    /// <summary>Offer card cho AI soạn phòng live.</summary>
    public ObservableCollection<AiOfferVm> Offers { get; } = [];

    /// <summary>Offer card VÀ sticker do AI sinh + hiện ảnh preview của chúng (bấm để dùng sticker).</summary>
    public ObservableCollection<ApiAiOfferAsset> OfferAssets { get; } = [];
    public bool HasOfferAssets => OfferAssets.Count > 0;

    private void SetOffers(IEnumerable<ApiAiOffer>? offers)
    {
        Offers.Clear();
        foreach (var o in offers ?? [])
            Offers.Add(new AiOfferVm
            {
                Kind = OfferKinds.FirstOrDefault(k => k.Code == o.Kind) ?? OfferKinds[0],
                Title = o.Title ?? "", Value = o.Value ?? "", Condition = o.Condition ?? "",
                Code = o.Code ?? "", Product = o.Product ?? "",
            });
    }

    /// <summary>
    /// The condition groups as (Kind set AND some text) OR freeship, so a freeship card is sent
    /// even with empty title, value and code, while any other empty card is dropped.
    /// </summary>
    private IReadOnlyList<ApiAiOffer> OfferValues() =>
        Offers.Where(o => o.Kind is not null && (o.Title + o.Value + o.Code).Trim().Length > 0 || o.Kind?.Code == "freeship").Select(o => o.ToApi()).ToList();

    [RelayCommand]
    private void AddOffer() => Offers.Add(new AiOfferVm { Kind = OfferKinds[0] });

    [RelayCommand]
    private void RemoveOffer(AiOfferVm? offer)
    {
        if (offer is not null) Offers.Remove(offer);
    }

    /// <summary>Thẻ “Giảm 50k đơn từ 200k” không phải sticker riêng lẻ — nó cho bộ sticker tương ứng (gift →
    /// “Quà tặng”, freeship → “Freeship”, giảm giá → “Giảm 10/20/30%”…). Gắn thẳng vào preset đó.</summary>
    [RelayCommand]
    private void UseOfferSticker(ApiAiOfferAsset? asset)
    {
        if (asset is null) return;
        StickerKind = asset.Sticker.Kind;
        StickerText = asset.Sticker.Text;
        // Chọn preset tương ứng với kiểu sticker; không có thì giữ sticker đang chọn.
        var preset = DefaultStickerFor(asset.Sticker.Kind);
        // If the preset is not in the loaded catalog, the current sticker stays selected while the
        // kind and text still change.
        SelectedSticker = Stickers.FirstOrDefault(x => x.Id == preset) ?? SelectedSticker;
    }

    /// <summary>Kho sản phẩm của workspace — sản phẩm cũ lưu lại thay vì dán link mỗi lần.</summary>
    public ObservableCollection<LibraryProductVm> Library { get; } = [];
    public bool HasLibrary => Library.Count > 0;

    /// <summary>Trường ngành hiện tại — ô dán link / lọc kho / AI đọc.</summary>
    public ObservableCollection<IndustryOptionVm> SourceIndustries { get; } = [new("", "Tự nhận diện", null)];

    /// <summary>Trường ngành dùng CHO SẢN PHẨM đã đọc (AI gợi ý, chỉnh tự do) — thang điểm và FAQ theo trường này.</summary>
    public ObservableCollection<IndustryOptionVm> Industries { get; } = [];
    public ObservableCollection<AiAttributeVm> Attributes { get; } = [];
    public bool HasAttributes => Attributes.Count > 0;
    [ObservableProperty] private IndustryOptionVm? _sourceIndustry;
    [ObservableProperty] private IndustryOptionVm? _selectedIndustry;
    [ObservableProperty] private string _industryHint = "";
    [ObservableProperty] private string _libraryQuery = "";
    [ObservableProperty] private string _libraryStatus = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasExtraProducts))] private string _extraProductsText = "";
    public bool HasExtraProducts => ExtraProductsText.Length > 0;
    private Guid? _libraryProductId;
    private IReadOnlyList<ApiAiFaq> _libraryFaq = [];
    private int _galleryVersion;
    /// <summary>Mã hồ sơ ngành mặc định khi không khớp ngành nào.</summary>
    private const string IndustryProfilesGeneral = "general";

    partial void OnSelectedIndustryChanged(IndustryOptionVm? value)
    {
        // Đổi ngành: dựng lại thuộc tính theo hồ sơ mới, giữ giá trị đã nhập cho khoá trùng.
        var kept = Attributes.Where(a => a.Value.Length > 0).ToDictionary(a => a.Key, a => a.Value);
        Attributes.Clear();
        foreach (var attribute in value?.Profile?.Attributes ?? [])
            Attributes.Add(new AiAttributeVm
            {
                Key = attribute.Key, Label = attribute.Label, Hint = attribute.Hint,
                Value = kept.GetValueOrDefault(attribute.Key, ""),
            });
        var profile = value?.Profile;
        IndustryHint = profile is not null
            ? "AI sẽ soạn FAQ theo: " + string.Join("; ", profile.FaqTopics ?? []) + (profile.PrefersDemoVideo ? " · Ngành này nên có video demo." : "")
            : "";
        OnPropertyChanged(nameof(HasAttributes));
    }

    private void SetIndustry(string? code, IReadOnlyDictionary<string, string>? values)
    {
        // An unknown or null code falls back to the general profile. If that is also missing, the
        // industry is cleared along with all attributes.
        var profile = Industries.FirstOrDefault(i => i.Code == code) ?? Industries.FirstOrDefault(i => i.Code == IndustryProfilesGeneral);
        // Setting the same option again raises no change, so attributes are not rebuilt. The loop
        // below still applies the saved values.
        SelectedIndustry = profile;
        foreach (var attribute in Attributes)
        {
            // Keys missing from the saved values keep whatever OnSelectedIndustryChanged carried
            // over.
            attribute.Value = values is not null && values.TryGetValue(attribute.Key, out var saved) ? saved : attribute.Value;
        }
    }

    private IReadOnlyDictionary<string, string> AttributeValues() =>
        Attributes.Where(a => !string.IsNullOrWhiteSpace(a.Value)).ToDictionary(a => a.Key, a => a.Value.Trim());
    /// <summary>Sản phẩm 2–5 trong phòng live (sản phẩm chính là SourceUrl/Product hiện tại) — lấy từ kho, tích chọn ở picker.</summary>
    public const int MaxRoomProducts = 5;
    /// <summary>Chữ trang ít hơn thế thì gửi kèm ảnh chụp cho AI đọc; nhiều hơn thì chữ đã đủ.</summary>
    public const int ScreenshotTextThreshold = 1500;
    public ObservableCollection<string> ScreenshotPaths { get; } = [];
    public ObservableCollection<GalleryImageVm> Gallery { get; } = [];
    [ObservableProperty] private string _galleryStatus = "";
    public bool HasGallery => Gallery.Count > 0;
    public event EventHandler? CloseRequested;
    public event EventHandler? CreditsChanged;
    private void Spent(int credits)
    {
        if (credits > 0) CreditsChanged?.Invoke(this, EventArgs.Empty);
    }
    public ObservableCollection<AiScriptSegmentVm> Script { get; } = [];
    public ObservableCollection<AiFaqVm> Faq { get; } = [];
    public ObservableCollection<ApiAiComplianceFlag> Compliance { get; } = [];
    public bool HasCompliance => Compliance.Count > 0;
    public bool HasScreenshots => ScreenshotPaths.Count > 0;
    public bool HasBackground => BackgroundPreview is not null;
    public bool HasProductImage => ProductPreview is not null;
    public bool HasProductSource => ProductSourcePreview is not null;
    public bool IsSourceStep => Step == AiLiveRoomStep.Source;
    public bool IsReviewStep => Step == AiLiveRoomStep.Review;
    public bool IsPlanStep => Step == AiLiveRoomStep.Plan;
    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProduct), nameof(IsSourceStep), nameof(IsReviewStep), nameof(IsPlanStep))]
    private AiLiveRoomStep _step;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowInlineBusy))] private bool _isBusy;
    [ObservableProperty] private bool _isBrowserOpen;
    [ObservableProperty] private bool _isSimulated;
    [ObservableProperty] private ProductBriefVm? _product;
    [ObservableProperty] private string _busyText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string _errorText = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _productUrl = "";
    [ObservableProperty] private string _pastedText = "";
    [ObservableProperty] private string _costText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEvidence))] private string _evidenceText = "";
    [ObservableProperty] private string _missingText = "";
    [ObservableProperty] private string _sourceLabel = "";
    [ObservableProperty] private string _tone = "Thân thiện, năng động";
    [ObservableProperty] private int _durationMinutes = 60;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _roomTitle = "";
    [ObservableProperty] private string _industry = "";
    [ObservableProperty] private string _forbiddenTopicsText = "";
    [ObservableProperty] private string _headline = "";
    [ObservableProperty] private string _priceTag = "";
    [ObservableProperty] private string _promoBanner = "";
    [ObservableProperty] private string _pinnedComment = "";
    [ObservableProperty] private bool _hasPlan;
    [ObservableProperty] private string _backgroundIdea = "";
    [ObservableProperty] private string _stickerText = "";
    [ObservableProperty] private string _stickerKind = "";
    [ObservableProperty] private string _imageCostText = "";
    [ObservableProperty] private bool _imagesEnabled = true;
    [ObservableProperty] private string? _backgroundPath;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBackground))]
    private WpfImageSource? _backgroundPreview;
    [ObservableProperty] private string? _productSourcePath;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProductSource))]
    private WpfImageSource? _productSourcePreview;
    [ObservableProperty] private string? _productImagePath;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProductImage))]
    private WpfImageSource? _productPreview;
    [ObservableProperty] private string _assetStatus = "";
    [ObservableProperty] private HomeAvatarSampleVm? _selectedAvatar;
    [ObservableProperty] private StickerOptionVm? _selectedSticker;
    [ObservableProperty] private bool _isLinkModalOpen;
    [ObservableProperty] private bool _isLibraryModalOpen;
    [ObservableProperty] private bool _libraryPickExtras;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowInlineBusy))] private bool _isProcessing;
    [ObservableProperty] private string _processingTitle = "";
    [ObservableProperty] private bool _needsMarketplaceLogin;

    public AiLiveRoomViewModel(IWelroVexApiClient api, string baseUrl, string token, Guid workspaceId,
        string? initialUrl, Func<AiLiveRoomResult, Task> createRoom, IReadOnlyList<HomeAvatarSampleVm> avatars,
        Func<Task<IReadOnlyList<StickerOptionVm>>> loadStickers)
    {
        _api = api;
        _baseUrl = baseUrl;
        _token = token;
        _workspaceId = workspaceId;
        _createRoom = createRoom;
        _loadStickers = loadStickers;
        // The add-new slot and avatars without an id cannot be used for a room, so they are
        // filtered out.
        Avatars = avatars.Where(a => !a.IsAddSlot && !string.IsNullOrWhiteSpace(a.Id)).ToList();
        ProductUrl = initialUrl ?? "";
        // Subscribes to the shared player's event so this view model follows changes made by any
        // other user of the player.
        VoicePreviewPlayer.Shared.Changed += OnSharedPlayerChanged;
    }

    /// <summary>Avatar trong kho đã hydrate sẵn như trang chủ (bỏ ô thêm mới).</summary>
    public IReadOnlyList<HomeAvatarSampleVm> Avatars { get; }

    public static IReadOnlyList<OfferKindOption> OfferKinds { get; } =
    [
        new("discount", "Giảm giá"), new("flash_sale", "Flash sale"), new("combo", "Combo"),
        new("voucher", "Voucher / mã"), new("freeship", "Freeship"), new("gift", "Quà tặng"),
    ];

    public async Task LoadAsync()
    {
        try
        {
            var status = await _api.GetAiStatusAsync(_baseUrl, _token);
            IsSimulated = status.Simulated;
            CostText = $"Đọc sản phẩm: {Range(status.ProductExtractMinCredits, status.ProductExtractCredits)} credit · " +
                       $"Soạn phòng live: {Range(status.LiveRoomPlanMinCredits, status.LiveRoomPlanCredits)} credit (theo độ dài nội dung AI xử lý)" +
                       (status.Simulated ? " · MÁY CHỦ ĐANG GIẢ LẬP AI (chưa có Gemini key)" : "");
            ImagesEnabled = status.ImagesEnabled;
            ImageCostText = status.ImagesEnabled
                ? "Mỗi ảnh AI: " + Range(status.ImageMinCredits, status.ImageCredits) + " credit"
                : "Máy chủ chưa bật tạo ảnh AI.";
            if (!string.IsNullOrWhiteSpace(status.FallbackProvider))
            {
                CostText = CostText + " · dự phòng: " + status.FallbackProvider;
            }
            if (!status.Enabled) ErrorText = "Máy chủ chưa bật AI.";
        }
        catch (Exception ex) { ErrorText = Describe(ex); }

        // Sticker giảm giá: catalog + cache cục bộ.
        try { foreach (var sticker in await _loadStickers()) Stickers.Add(sticker); }
        catch { /* catalog tải lỗi: vẫn dùng được AI sinh, chỉ mất preset tĩnh */ }

        // Giọng AI: server cấp danh sách giọng.
        try
        {
            foreach (var voice in await _api.GetAiVoicesAsync(_baseUrl, _token)) Voices.Add(voice);
            string? saved = null;
            try { saved = File.Exists(VoicePrefPath) ? File.ReadAllText(VoicePrefPath).Trim() : null; }
            catch { /* không đọc được giọng đã lưu: dùng giọng đầu tiên */ }
            // Setting the voice here also triggers OnSelectedVoiceChanged, which writes the same
            // code back to the preference file.
            SelectedVoice = Voices.FirstOrDefault(v => v.Code == saved) ?? Voices.FirstOrDefault();
            OnPropertyChanged(nameof(HasVoices));
        }
        catch { /* không có giọng AI: không có section Giọng nói, mọi thứ vẫn chạy */ }

        // Trường ngành thật của shop (bán quần áo/mỹ phẩm/đồ điện tử/thực phẩm chức năng — mỗi ngành một rubric sản phẩm và FAQ).
        try
        {
            foreach (var profile in await _api.GetIndustryProfilesAsync(_baseUrl, _token))
            {
                var option = new IndustryOptionVm(profile.Code, profile.Name, profile);
                Industries.Add(option);
                SourceIndustries.Add(option);
            }
        }
        catch { /* trường ngành không tải được: app vẫn chạy */ }

        // The "Tự nhận diện" option is always at index 0, so this index exists even when profiles
        // fail to load.
        SourceIndustry = SourceIndustries[0];
        await RefreshLibraryAsync();
    }

    /// <summary>Hiện spinner ở đầu màn mỗi khi AI bận (tạo ảnh phòng live mất vài chục giây).</summary>
    public bool ShowInlineBusy => IsBusy && !IsProcessing;
    public bool HasEvidence => !string.IsNullOrWhiteSpace(EvidenceText);
    /// <summary>
    /// Any step after Source means a product is loaded.
    /// </summary>
    public bool HasProduct => Step != AiLiveRoomStep.Source;

    [RelayCommand]
    private void OpenLinkModal()
    {
        ErrorText = "";
        NeedsMarketplaceLogin = false;
        IsLibraryModalOpen = false;
        IsLinkModalOpen = true;
    }

    [RelayCommand]
    private void CloseLinkModal()
    {
        IsLinkModalOpen = false;
        ErrorText = "";
    }

    [RelayCommand]
    private async Task AnalyzeLinkAsync()
    {
        // Guards against a second read starting while a read or a plan is in progress.
        if (IsBusy || IsProcessing) return;
        // Tự tách link khi dán cả đoạn (chia sẻ app có kèm lời nhắn / chữ bị gộp dính dòng).
        var extracted = ExtractUrl(ProductUrl);
        if (extracted is not null && extracted != ProductUrl) ProductUrl = extracted;
        if (!Uri.TryCreate(ProductUrl?.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http"))
        {
            ErrorText = "Dán link sản phẩm hợp lệ (http/https).";
            return;
        }
        // Link trang tìm kiếm/danh mục: nhắc mở trang chi tiết của một sản phẩm.
        var searchPageReason = WelroVex.Studio.Application.Products.ProductLinkClassifier.SearchPageReason(uri);
        if (searchPageReason is not null)
        {
            ErrorText = searchPageReason +
                        " Mở trang chi tiết của MỘT sản phẩm (trên shop, Shopee, TikTok Shop, Lazada…) rồi dán link trang đó — hoặc dùng ảnh chụp / dán nội dung.";
            NeedsMarketplaceLogin = false;
            return;
        }

        ErrorText = "";
        NeedsMarketplaceLogin = false;
        IsLinkModalOpen = false;
        IsProcessing = true;
        ProcessingTitle = "AI đang phân tích sản phẩm";
        // Thất bại bất kỳ → mở lại modal link để user còn bấm "Đăng nhập vào sàn" (đăng nhập xong app lưu phiên).
        var ok = false;
        try { ok = await AnalyzeUrlAsync(uri); }
        finally { IsProcessing = false; }
        // Any failure reopens the link modal, so the error and the marketplace login button are
        // visible.
        if (!ok) IsLinkModalOpen = true;
    }

    /// <summary>Từ một câu/đoạn bất kỳ (chia sẻ app còn kèm “Mua: https://…”, xuống dòng, nhắn lời) lấy ra DUY NHẤT link sản phẩm.</summary>
    public static string? ExtractUrl(string? text)
    {
        // \S+ sẽ ăn luôn dấu câu kèm theo (“https://x/y.”, “)…” ), làm app tải nhầm trang — dừng ở khoảng trắng VÀ ở . , ) ] ; cuối link (link của sàn không bao giờ kết thúc bằng dấu câu).
        var match = System.Text.RegularExpressions.Regex.Match(text ?? "", @"https?://[^\s""'<>]+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? match.Value.TrimEnd('.', ',', ')', ']', ';') : null;
    }

    [RelayCommand]
    private async Task LoginAndAnalyzeAsync()
    {
        // Login needs the in-app page reader and a parseable link; otherwise the command does
        // nothing.
        if (PageReader is null || !Uri.TryCreate(ProductUrl?.Trim(), UriKind.Absolute, out var uri)) return;
        IsLinkModalOpen = false;
        // Mở trang để user đăng nhập; xong thì đọc lại link.
        if (await PageReader.ShowForLoginAsync(uri.ToString()))
            await AnalyzeLinkAsync();
        else IsLinkModalOpen = true; // user bỏ ngang cửa sổ đăng nhập: mở lại modal
    }

    /// <summary>Đọc thẳng nội dung/ảnh user vừa dán — bỏ qua đường dẫn.</summary>
    [RelayCommand]
    private async Task AnalyzeInputsAsync()
    {
        if (IsBusy || IsProcessing) return;
        if (ScreenshotPaths.Count == 0 && string.IsNullOrWhiteSpace(PastedText))
        {
            ErrorText = "Thêm ảnh chụp hoặc dán nội dung trang trước.";
            return;
        }
        IsLinkModalOpen = false;
        IsProcessing = true;
        ProcessingTitle = "AI đang đọc ảnh / nội dung";
        var ok = false;
        try { ok = await ReadInputsCoreAsync(); }
        finally { IsProcessing = false; }
        if (!ok) IsLinkModalOpen = true;
    }

    /// <summary>Hai điểm vào kho: “Chọn sản phẩm” (thay SP chính) và nút thêm sản phẩm (mode "extra" → 2–5 SP phòng live).</summary>
    [RelayCommand]
    private async Task OpenLibraryModalAsync(string? mode)
    {
        // In extra mode, picking toggles ticks for extra products. Otherwise a pick replaces the
        // main product and closes the modal.
        LibraryPickExtras = mode == "extra";
        IsLinkModalOpen = false;
        IsLibraryModalOpen = true;
        await RefreshLibraryAsync();
    }

    [RelayCommand]
    private void CloseLibraryModal() => IsLibraryModalOpen = false;

    [RelayCommand]
    private void PickLibraryProduct(LibraryProductVm? item)
    {
        if (item is null) return;
        if (LibraryPickExtras)
        {
            // The main product cannot also be an extra; ExtraProductIds and UpdateExtraProducts
            // exclude it by id as well.
            if (item.Product.Id == _libraryProductId) return; // sản phẩm chính, không thêm vào SP phụ
            // Chặn trước khi tích thêm khi đã đủ số sản phẩm phụ.
            if (!item.IsSelected && ExtraProductIds().Count >= MaxRoomProducts - 1)
            {
                LibraryStatus = $"Một phòng tối đa {MaxRoomProducts} sản phẩm.";
                return;
            }
            item.IsSelected = !item.IsSelected;
            UpdateExtraProducts();
            return;
        }
        LoadLibraryProduct(item.Product);
        IsLibraryModalOpen = false;
    }

    [RelayCommand]
    private void ClearExtraProducts()
    {
        foreach (var item in Library) item.IsSelected = false;
        UpdateExtraProducts();
    }

    [RelayCommand]
    private void StartManualProduct()
    {
        ClearRoomContent();
        Product = new ProductBriefVm { NeedsReview = false, Status = "ready" };
        _libraryProductId = null;
        _libraryFaq = [];
        SetIndustry(IndustryProfilesGeneral, null);
        SetOffers(null);
        // An empty list clears the gallery and the product source photo.
        LoadGalleryAsync([], null, []);
        SourceLabel = "Nhập thủ công";
        EvidenceText = "";
        MissingText = "";
        ErrorText = "";
        Step = AiLiveRoomStep.Review;
    }

    private void ClearRoomContent()
    {
        // Playback stops before segments are removed, so the timer does not keep updating a
        // segment that is gone.
        StopPlayback();
        Script.Clear();
        Faq.Clear();
        Compliance.Clear();
        OfferAssets.Clear();
        // Offers, gallery and the selected sticker and avatar are not reset here; callers that
        // switch products reset offers and gallery themselves.
        RoomTitle = Industry = ForbiddenTopicsText = PromoBanner = PinnedComment = PriceTag = Headline = BackgroundIdea = StickerText = StickerKind = "";
        BackgroundPath = null;
        BackgroundPreview = null;
        ProductImagePath = null;
        ProductPreview = null;
        HasPlan = false;
        OnPropertyChanged(nameof(HasCompliance));
        OnPropertyChanged(nameof(HasOfferAssets));
    }

    /// <summary>Mở một sản phẩm trong kho từ bên ngoài — đóng các modal rồi nạp sản phẩm.</summary>
    public void OpenLibraryProduct(ApiWorkspaceProduct p)
    {
        IsLibraryModalOpen = false;
        IsLinkModalOpen = false;
        LoadLibraryProduct(p);
    }

    private void LoadLibraryProduct(ApiWorkspaceProduct p)
    {
        ClearRoomContent();
        // PriceAmount from the library is wider than the draft's int field. Values above
        // int.MaxValue are capped, not wrapped.
        Product = ProductBriefVm.FromApi(new ApiProductImportDraft(
            p.Platform, p.ExternalId, p.SourceUrl, null, p.Name, p.Category, p.PriceLabel, // ApiProductImportDraft.PriceAmount là int — clamp
            (int)Math.Min(p.PriceAmount, int.MaxValue), p.Promotion, p.Description, p.SellingPoints, p.ShippingInfo,
            p.AfterSalesPolicy, p.Variants, false, null, "library", null, p.Currency, "ready"));
        // Later saves go to this id, so editing and saving overwrites this record instead of
        // adding a copy.
        _libraryProductId = p.Id; // sửa-và-lưu sau đó ghi ĐÈ đúng bản ghi này (API theo id+workspace)
        _libraryFaq = p.Faq ?? [];
        ProductUrl = p.SourceUrl ?? "";
        SetIndustry(p.IndustryCode, p.Attributes);
        SetOffers(p.Offers);
        LoadGalleryAsync(p.ImageUrls ?? [], p.SourceUrl, []);
        SourceLabel = "Từ kho sản phẩm";
        EvidenceText = "";
        MissingText = "";
        ErrorText = "";
        // Kịch bản đã lưu trong kho: mở lại là dùng ngay, không cần AI soạn lại.
        if (p.Plan is { } plan)
        {
            Tone = string.IsNullOrWhiteSpace(plan.Tone) ? Tone : plan.Tone;
            DurationMinutes = plan.DurationMinutes;
            Notes = plan.Notes ?? "";
            ApplyPlanContent(plan.Title, "", plan.Script, plan.Faq, [], plan.ForbiddenTopics,
                plan.Overlays, plan.Offers, plan.BackgroundIdea, plan.Sticker);
            StatusText = $"Đã mở kịch bản đã lưu ({plan.SavedAt?.ToLocalTime():dd/MM HH:mm}) — không tốn credit";
        }
        else
        {
            StatusText = "Sản phẩm chưa có kịch bản đã lưu — bấm “AI soạn kịch bản & FAQ”.";
        }
        UpdateExtraProducts();
        // A stored plan opens straight on the plan step. Otherwise the user reviews facts before
        // asking AI for a plan.
        Step = HasPlan ? AiLiveRoomStep.Plan : AiLiveRoomStep.Review;
    }

    private void ApplyPlanContent(string? title, string? industry, IReadOnlyList<ApiAiScriptSegment> script,
        IReadOnlyList<ApiAiFaq> faq, IReadOnlyList<ApiAiComplianceFlag> compliance, IReadOnlyList<string> forbidden,
        ApiAiOverlays overlays, IReadOnlyList<ApiAiOfferAsset> offers, string? backgroundIdea, ApiAiSticker? sticker)
    {
        RoomTitle = title;
        Industry = industry;
        StopPlayback(); // kịch bản mới thay bộ cũ — đừng để timer đuổi theo một đoạn đã bị xoá
        Script.Clear();
        foreach (var s in script) Script.Add(new AiScriptSegmentVm { Kind = s.Kind, Title = s.Title, Text = s.Text, Seconds = s.Seconds, Product = s.Product ?? "" });
        Faq.Clear();
        foreach (var f in faq ?? []) Faq.Add(new AiFaqVm { Question = f.Question, Answer = f.Answer });
        Compliance.Clear();
        foreach (var c in compliance ?? []) Compliance.Add(c);
        ForbiddenTopicsText = string.Join("\n", forbidden ?? []);
        Headline = overlays.Headline;
        PriceTag = overlays.PriceTag;
        PromoBanner = overlays.PromoBanner;
        PinnedComment = overlays.PinnedComment;
        OfferAssets.Clear();
        foreach (var o in offers ?? []) OfferAssets.Add(o);
        // An idea the user already typed is kept over the AI's. ClearRoomContent empties it first
        // when a different product is loaded.
        if (string.IsNullOrWhiteSpace(BackgroundIdea)) BackgroundIdea = backgroundIdea ?? "";
        if (sticker is not null)
        {
            StickerKind = sticker.Kind;
            StickerText = sticker.Text;
            // ??= keeps a sticker the user already chose. Otherwise the preset for the plan's
            // sticker kind is used, then the first sticker.
            SelectedSticker ??= Stickers.FirstOrDefault(x => x.Id == DefaultStickerFor(sticker.Kind)) ?? Stickers.FirstOrDefault();
        }
        SelectedAvatar ??= Avatars.FirstOrDefault();
        // A plan counts as present only when it has at least one script segment; CreateRoom and
        // the library save depend on this.
        HasPlan = Script.Count > 0;
        OnPropertyChanged(nameof(HasCompliance));
        OnPropertyChanged(nameof(HasOfferAssets));
    }

    /// <summary>Kịch bản hiện tại dạng lưu kho — null khi chưa có kịch bản.</summary>
    private ApiSavedPlan? CurrentSavedPlan()
    {
        if (!HasPlan) return null;
        return new ApiSavedPlan(
            RoomTitle.Trim(),
            Script.Where(s => !string.IsNullOrWhiteSpace(s.Text))
                .Select(s => new ApiAiScriptSegment(s.Kind, s.Title.Trim(), s.Text.Trim(), s.Seconds, s.Product)).ToList(),
            Faq.Where(f => !string.IsNullOrWhiteSpace(f.Question))
                .Select(f => new ApiAiFaq(f.Question.Trim(), f.Answer.Trim())).ToList(),
            ForbiddenTopicsText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            new ApiAiOverlays(Headline.Trim(), PriceTag.Trim(), PromoBanner.Trim(), PinnedComment.Trim()),
            BackgroundIdea.Trim(),
            string.IsNullOrWhiteSpace(StickerText) ? null : new ApiAiSticker(StickerKind, StickerText.Trim()),
            [.. OfferAssets],
            Tone, DurationMinutes, Notes, null);
    }

    // ── Kho sản phẩm: sản phẩm đã đọc xong có thể lưu để dùng lại, và mở lại mà không phải dán link ──
    [RelayCommand]
    private async Task RefreshLibraryAsync()
    {
        try
        {
            var page = await _api.ListWorkspaceProductsAsync(_baseUrl, _token, _workspaceId, LibraryQuery);
            // Ticked extras are kept across a reload or a search by product id. Items missing from
            // the new page drop out of the selection.
            var kept = Library.Where(l => l.IsSelected).Select(l => l.Product.Id).ToHashSet();
            Library.Clear();
            foreach (var p in page.Items) Library.Add(new LibraryProductVm { Product = p, IsSelected = kept.Contains(p.Id) });
            LibraryStatus = page.Total == 0
                ? "Kho trống — sản phẩm AI đọc xong bấm “Lưu vào kho” để dùng lại."
                : $"{page.Total} sản phẩm trong kho";
        }
        catch (Exception ex) { LibraryStatus = "Không tải được kho sản phẩm: " + Describe(ex); }
        OnPropertyChanged(nameof(HasLibrary));
    }

    [RelayCommand]
    private void UseLibraryProducts()
    {
        var picked = Library.Where(l => l.IsSelected).ToList();
        if (picked.Count == 0) { ErrorText = "Tích chọn ít nhất một sản phẩm trong kho."; return; }
        // picked may hold more than 5 items when selections survive earlier reloads, so the room
        // limit is checked again here.
        if (picked.Count > MaxRoomProducts) { ErrorText = $"Một phòng tối đa {MaxRoomProducts} sản phẩm."; return; }
        // The first ticked item becomes the main product. The rest stay ticked and become extras,
        // because ExtraProductIds skips the main one by id.
        ClearRoomContent();
        var p = picked[0].Product; // sản phẩm đầu là chính; còn lại là phụ (bán kèm ở phòng live)
        Product = ProductBriefVm.FromApi(new ApiProductImportDraft(
            p.Platform, p.ExternalId, p.SourceUrl, null, p.Name, p.Category, p.PriceLabel,
            // ApiProductImportDraft.PriceAmount là int — clamp
            (int)Math.Min(p.PriceAmount, int.MaxValue), p.Promotion, p.Description, p.SellingPoints, p.ShippingInfo,
            p.AfterSalesPolicy, p.Variants, false, null, "library", null, p.Currency, "ready"));
        _libraryProductId = p.Id;
        _libraryFaq = p.Faq ?? [];
        SetIndustry(p.IndustryCode, p.Attributes);
        SetOffers(p.Offers);
        LoadGalleryAsync(p.ImageUrls ?? [], p.SourceUrl, []);
        SourceLabel = "Từ kho sản phẩm";
        EvidenceText = "";
        MissingText = "";
        ErrorText = "";
        UpdateExtraProducts();
        Step = AiLiveRoomStep.Review;
    }

    [RelayCommand]
    private async Task SaveToLibraryAsync()
    {
        if (Product is null || IsBusy) return;
        if (string.IsNullOrWhiteSpace(Product.Name)) { ErrorText = "Cần tên sản phẩm trước khi lưu vào kho."; return; }
        IsBusy = true;
        BusyText = "Đang lưu vào kho sản phẩm…";
        ErrorText = "";
        try
        {
            await SaveLibraryCoreAsync();
            StatusText = HasPlan ? "Đã lưu sản phẩm + kịch bản vào kho." : "Đã lưu vào kho sản phẩm.";
            await RefreshLibraryAsync();
            UpdateExtraProducts();
        }
        catch (Exception ex) { ErrorText = Describe(ex); }
        finally { IsBusy = false; }
    }

    /// <summary>Lưu nền kịch bản vào kho khi sản phẩm đã có trong kho — không hỏi, không tốn credit.</summary>
    private async Task SaveLibraryQuietAsync()
    {
        if (_libraryProductId is null || Product is null) return;
        // Save errors are ignored so the plan result already on screen is not replaced by an error
        // message.
        try { await SaveLibraryCoreAsync(); StatusText += " · đã lưu kịch bản vào kho"; }
        catch (Exception) { /* lưu nền: không che kết quả AI đang hiển thị */ }
    }

    private async Task SaveLibraryCoreAsync()
    {
        var product = Product!;
        var saved = await _api.SaveWorkspaceProductAsync(_baseUrl, _token, _workspaceId, _libraryProductId, new ApiUpsertWorkspaceProduct(
            product.Name.Trim(), product.Category.Trim(), SelectedIndustry?.Code, product.PriceLabel.Trim(), product.PriceAmount, product.Currency,
            product.Promotion.Trim(), product.Description.Trim(), product.SellingPointsList, product.ShippingInfo.Trim(),
            product.AfterSalesPolicy.Trim(), product.Variants.Trim(), AttributeValues(), _libraryFaq, // FAQ chuẩn của sản phẩm (theo ngành) — soạn phòng live ưu tiên
            // Ảnh gallery trước, rồi media của sản phẩm; chỉ link http, tối đa 12.
            [.. Gallery.Select(g => g.Url).Concat(product.Media.Select(m => m.Url)).Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)).Distinct().Take(12)],
            product.SourceUrl, product.Platform, product.ExternalId, OfferValues(),
            CurrentSavedPlan(), null, null, null, null, null)); // Kịch bản đi CÙNG (CurrentSavedPlan): sửa bước soạn rồi lưu = nhớ luôn kịch bản
        // After the first save the product is linked to its record, and later quiet saves
        // overwrite it.
        _libraryProductId = saved.Id;
    }

    /// <summary>Phân bổ sản phẩm trong phòng live (1–5): sản phẩm chính luôn dẫn, combo bán kèm = sản phẩm tích trong kho.</summary>
    private List<Guid> ExtraProductIds() =>
        [.. Library.Where(l => l.IsSelected && l.Product.Id != _libraryProductId).Select(l => l.Product.Id).Take(MaxRoomProducts - 1)];

    private void UpdateExtraProducts()
    {
        // Uses the same filter and the same 4-item cap as ExtraProductIds, so the label lists
        // exactly the products sent with the plan.
        var names = Library.Where(l => l.IsSelected && l.Product.Id != _libraryProductId).Take(MaxRoomProducts - 1).Select(l => l.Name).ToList();
        ExtraProductsText = names.Count == 0 ? "" : $"Bán kèm {names.Count} sản phẩm từ kho: {string.Join(", ", names)}";
    }

    /// <summary>Trình đọc trang trong app — gán từ code-behind của Window (giữ ViewModel thuần WPF).</summary>
    public IInAppPageReader? PageReader { get; set; }

    /// <summary>Lệnh đọc sản phẩm — cùng luồng với phân tích link.</summary>
    [RelayCommand] private Task ReadProductAsync() => AnalyzeLinkAsync();

    /// <summary>Đọc link: thử trang mở trong app trước, không được thì để backend đọc link.</summary>
    private async Task<bool> AnalyzeUrlAsync(Uri uri)
    {
        if (IsBusy) return false;
        ErrorText = "";
        InAppPage? page = null;
        if (PageReader is not null)
        {
            // IsBusy is cleared before ExtractAsync runs below, because ExtractAsync returns false
            // at once while IsBusy is set.
            IsBusy = true;
            BusyText = "Đang mở trang sản phẩm…";
            try
            {
                // The in-app read gives up after 30 s. A timeout or any error counts as "no page",
                // and the backend is tried instead.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                page = await PageReader.LoadAndReadAsync(uri.ToString(), cts.Token);
            }
            catch (Exception) { page = null; }
            finally { IsBusy = false; }
        }

        // Trang bị chặn (đăng nhập / xác minh bot): xử lý NGAY, không để backend đọc tiếp rồi mới báo lỗi chung.
        if (page is not null && page.Blocked)
        {
            var host = uri.Host.Replace("www.", "");
            ErrorText = $"{host} đang yêu cầu đăng nhập / xác minh chống bot (không trừ credit). "
                      + "Bấm “Mở trang để đăng nhập”, đăng nhập một lần — app nhớ phiên.";
            NeedsMarketplaceLogin = PageReader is not null;
            return false;
        }

        var browserReadable = page is not null && IsUsablePage(page.Text);
        if (browserReadable && await ExtractFromBrowserAsync(page!.Url, page.Text, page.Screenshot, page.ImageUrls))
            return true;

        // Clears any message from the browser attempt so the backend attempt starts clean. The
        // specific message is chosen below only if the backend also fails.
        ErrorText = ""; // đọc trong trình duyệt không xong thì để backend đọc link — báo lỗi chung ở dưới
        if (await ExtractAsync(uri.ToString(), null, null, "Đang đọc link sản phẩm…", "AI đọc từ link", null))
            return true;
        if (page is not null && !page.Loaded)
            ErrorText = "Không mở được link này — kiểm tra lại link (sai địa chỉ, trang đã gỡ hoặc mất mạng).";
        else if (browserReadable)
        {
            // WebView2 đã mở và có chữ, nhưng backend không thấy một sản phẩm cụ thể.
            ErrorText = "Trang này mở được nhưng không thấy thông tin của một sản phẩm cụ thể (có thể là trang danh mục, tìm kiếm hoặc bài viết). Dán link trang chi tiết sản phẩm — hoặc dùng ảnh chụp / dán nội dung.";
            NeedsMarketplaceLogin = false;
        }
        else if (page is not null)
        {
            ErrorText = "Chưa đọc được sản phẩm từ trang này. Nếu sàn yêu cầu đăng nhập / xác minh, bấm “Mở trang để đăng nhập” — hoặc dùng ảnh chụp / dán nội dung.";
            NeedsMarketplaceLogin = PageReader is not null;
        }
        return false;
    }

    // Trang đủ chữ để đọc: có giá, hoặc không có dấu hiệu bị chặn, hoặc đủ dài.
    public static bool IsUsablePage(string? text)
    {
        var clean = (text ?? "").Trim();
        // Text under 300 characters is never usable. Above that, a page passes if it shows a price
        // like "1.250.000đ", has none of the login or captcha words, or reaches 2000 characters,
        // since a long page may mention "đăng nhập" only in its header.
        if (clean.Length < 300) return false;
        var lower = clean.ToLowerInvariant();
        // The price pattern needs at least one group of thousands, so "99đ" does not count as a
        // price, while "199.000 ₫" and "1,5" followed by three digits do.
        var hasPrice = System.Text.RegularExpressions.Regex.IsMatch(clean, @"\d{1,3}([.,]\d{3})+\s*(đ|₫|vnd)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var blocked = lower.Contains("captcha") || lower.Contains("xác minh bạn") || lower.Contains("verify you are")
                      || lower.Contains("đăng nhập") || lower.Contains("log in") || lower.Contains("sign in");
        return hasPrice || !blocked || clean.Length >= 2000;
    }

    /// <summary>Đọc thẳng link sản phẩm qua backend.</summary>
    [RelayCommand]
    private Task ReadLinkAsync()
    {
        if (string.IsNullOrWhiteSpace(ProductUrl)) { ErrorText = "Dán link sản phẩm trước."; return Task.CompletedTask; }
        return ExtractAsync(ProductUrl, null, null, "AI đang đọc link…", "AI đọc từ link", null);
    }

    [RelayCommand]
    private void OpenBrowser()
    {
        if (!Uri.TryCreate(ProductUrl?.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http"))
        {
            ErrorText = "Link không hợp lệ (cần http/https).";
            return;
        }
        ErrorText = "";
        IsBrowserOpen = true;
    }

    [RelayCommand]
    private void CloseBrowser() => IsBrowserOpen = false;

    /// <summary>Đọc sản phẩm từ trang đang mở trong app: gửi chữ trang, ảnh chụp (khi ít chữ) và link ảnh trên trang.</summary>
    public Task<bool> ExtractFromBrowserAsync(string currentUrl, string? pageText, byte[]? screenshotJpeg, IReadOnlyList<string>? pageImageUrls = null)
    {
        if (!string.IsNullOrWhiteSpace(currentUrl)) ProductUrl = currentUrl;
        // A screenshot is attached only when the page text is under 1500 characters. Longer text
        // already carries enough, and leaving the image out keeps the request small.
        var useScreenshot = screenshotJpeg is { Length: > 0 } && (pageText ?? "").Trim().Length < ScreenshotTextThreshold;
        return ExtractAsync(ProductUrl, pageText,
            useScreenshot ? [new ApiAiImage("image/jpeg", Convert.ToBase64String(screenshotJpeg!))] : null,
            "AI đang đọc trang bạn đang mở…", "AI đọc từ trang bạn mở trong app", pageImageUrls);
    }

    [RelayCommand]
    private void AddScreenshots()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Chọn ảnh chụp trang sản phẩm / ảnh sản phẩm",
            Filter = "Ảnh|*.png;*.jpg;*.jpeg;*.webp",
            Multiselect = true,
        };
        if (dialog.ShowDialog() != true) return;
        foreach (var file in dialog.FileNames)
        {
            // At most 4 screenshots and 4 MB each, the same limits the server reports as
            // TOO_MANY_IMAGES and IMAGE_TOO_LARGE. Only the last oversized file's name is shown. A
            // path already in the list is skipped.
            if (ScreenshotPaths.Count >= 4) break;
            if (new FileInfo(file).Length > 4 * 1024 * 1024)
                ErrorText = Path.GetFileName(file) + ": ảnh lớn hơn 4MB.";
            else if (!ScreenshotPaths.Contains(file)) ScreenshotPaths.Add(file);
        }
        OnPropertyChanged(nameof(HasScreenshots));
    }

    [RelayCommand]
    private void RemoveScreenshot(string? path)
    {
        if (path is not null) ScreenshotPaths.Remove(path);
        OnPropertyChanged(nameof(HasScreenshots));
    }

    /// <summary>Đọc ảnh chụp / nội dung dán, kèm link đang nhập nếu có.</summary>
    private async Task<bool> ReadInputsCoreAsync()
    {
        if (ScreenshotPaths.Count == 0 && string.IsNullOrWhiteSpace(PastedText))
        {
            ErrorText = "Thêm ảnh chụp hoặc dán nội dung trang trước.";
            return false;
        }
        var images = new List<ApiAiImage>();
        foreach (var path in ScreenshotPaths)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // Any extension other than .png or .webp is sent as JPEG.
            var mime = ext switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
            byte[] bytes;
            try { bytes = await File.ReadAllBytesAsync(path); }
            catch (Exception ex) { ErrorText = Path.GetFileName(path) + ": " + ex.Message; return false; }
            images.Add(new ApiAiImage(mime, Convert.ToBase64String(bytes)));
        }
        return await ExtractAsync(ProductUrl, PastedText, images,
            "AI đang đọc ảnh / nội dung…", images.Count > 0 ? "AI đọc từ ảnh chụp" : "AI đọc từ nội dung bạn dán", null);
    }

    private async Task<bool> ExtractAsync(string? url, string? pageText, IReadOnlyList<ApiAiImage>? images,
        string busy, string sourceLabel, IReadOnlyList<string>? pageImageUrls = null)
    {
        if (IsBusy) return false;
        IsBusy = true;
        BusyText = busy;
        ErrorText = "";
        try
        {
            var result = await _api.AiExtractProductAsync(_baseUrl, _token, _workspaceId,
                string.IsNullOrWhiteSpace(url) ? null : url.Trim(), pageText, images, string.IsNullOrEmpty(SourceIndustry?.Code) ? null : SourceIndustry!.Code);
            var product = ProductBriefVm.FromApi(result.Draft);
            StatusText = result.FromCache
                ? "Dùng lại kết quả vừa đọc — không trừ credit"
                : result.CreditsCharged > 0 ? $"Đã dùng {result.CreditsCharged} credit · còn {result.CreditBalance}" : "Không trừ credit";
            // Credits are reported before the NeedsBrowser and unreadable checks, so a charge is
            // still announced when those branches return false.
            Spent(result.CreditsCharged);
            if (result.NeedsBrowser)
            {
                ErrorText = "Sàn này chỉ hiện sản phẩm trong trình duyệt (không trừ credit). Bấm “Mở trang để đăng nhập” nếu sàn yêu cầu đăng nhập.";
                NeedsMarketplaceLogin = PageReader is not null;
                return false;
            }
            if (!result.PageReadable && string.IsNullOrWhiteSpace(product.Name))
            {
                ErrorText = result.Source == "url"
                    ? "Không đọc được trang tự động — thử “Mở trang để đăng nhập”, hoặc dùng ảnh chụp / dán nội dung."
                    : "Không thấy thông tin sản phẩm — thử ảnh chụp rõ hơn hoặc dán nội dung.";
                return false;
            }

            // The previous room content is cleared only after a usable result, so a failed read
            // leaves the current product and plan in place.
            ClearRoomContent();
            Product = product;
            // A freshly read product is not linked to a library record, so the next save creates a
            // new one instead of overwriting.
            _libraryProductId = null;
            _libraryFaq = [];
            SetIndustry(result.IndustryCode, result.Attributes);
            SetOffers(result.Offers);
            UpdateExtraProducts();
            SourceLabel = sourceLabel;
            EvidenceText = result.Evidence is { Count: > 0 }
                ? string.Join("\n", result.Evidence.Select(e => $"• {FieldName(e.Field)}: “{e.Quote}”"))
                : "";
            MissingText = result.MissingFields is { Count: > 0 }
                ? "Còn thiếu: " + string.Join(", ", result.MissingFields.Select(FieldName)) + " — điền tay trước khi tiếp tục."
                : "";
            Step = AiLiveRoomStep.Review;
            // A copy of ScreenshotPaths is passed, so later edits to that list do not change the
            // gallery being built.
            LoadGalleryAsync([.. pageImageUrls ?? [], .. result.Draft.Media?.Select(m => m.Url) ?? []], url, [.. ScreenshotPaths]);
            return true;
        }
        catch (Exception ex)
        {
            ErrorText = Describe(ex);
            return false;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void BackToSource() => Step = AiLiveRoomStep.Source;

    [RelayCommand]
    private async Task GeneratePlanAsync()
    {
        if (Product is null || IsBusy) return;
        // A price label or a positive amount is enough. Facts builds the label from the amount
        // when the label is empty.
        if (string.IsNullOrWhiteSpace(Product.Name) || (string.IsNullOrWhiteSpace(Product.PriceLabel) && Product.PriceAmount <= 0))
        {
            ErrorText = "Cần tên sản phẩm và giá trước khi soạn phòng live.";
            return;
        }
        IsBusy = true;
        IsProcessing = true;
        ProcessingTitle = "AI đang soạn kịch bản & FAQ";
        BusyText = "Kịch bản từng đoạn, FAQ, chữ trên màn hình, bình luận ghim…";
        ErrorText = "";
        try
        {
            var extraIds = ExtraProductIds();
            var plan = await _api.AiPlanLiveRoomAsync(_baseUrl, _token, _workspaceId, Facts(), Tone, DurationMinutes, Notes, extraIds.Count > 0 ? extraIds : null);
            ApplyPlanContent(plan.Title, plan.Industry, plan.Script, plan.Faq, plan.Compliance, plan.ForbiddenTopics, plan.Overlays, plan.Offers, plan.BackgroundIdea, plan.Sticker);
            StatusText = $"Đã dùng {plan.CreditsCharged} credit · còn {plan.CreditBalance}";
            Spent(plan.CreditsCharged);
            Step = AiLiveRoomStep.Plan;
        }
        catch (Exception ex) { ErrorText = Describe(ex); }
        finally { IsBusy = false; IsProcessing = false; }

        // Runs after the finally block so the busy flags are already cleared. It saves only when
        // the product came from, or was saved to, the library.
        if (!HasPlan) return;
        // Sản phẩm đã có trong kho thì lưu kịch bản ngay.
        await SaveLibraryQuietAsync();
    }

    [RelayCommand]
    private void BackToReview() => Step = AiLiveRoomStep.Review;

    [RelayCommand]
    private async Task CreateRoomAsync()
    {
        if (Product is null || !HasPlan || IsBusy) return;
        IsBusy = true;
        BusyText = "Đang tạo phòng live…";
        try
        {
            var result = new AiLiveRoomResult(
                Product,
                string.IsNullOrWhiteSpace(RoomTitle) ? "Live " + Product.Name : RoomTitle.Trim(),
                Industry,
                Script.Where(s => !string.IsNullOrWhiteSpace(s.Text)).ToList(),
                Faq.Where(f => !string.IsNullOrWhiteSpace(f.Question)).ToList(),
                ForbiddenTopicsText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                Headline.Trim(),
                PriceTag.Trim(),
                PromoBanner.Trim(),
                PinnedComment.Trim(),
                BackgroundPath,
                ProductImagePath,
                SelectedAvatar?.Id,
                string.IsNullOrWhiteSpace(StickerText) ? null : SelectedSticker?.LocalPath,
                StickerText.Trim(),
                [.. OfferAssets]);
            // The window is asked to close before the room is created. An error from _createRoom
            // still lands in ErrorText on this view model.
            CloseRequested?.Invoke(this, EventArgs.Empty);
            await _createRoom(result);
        }
        catch (Exception ex) { ErrorText = Describe(ex); }
        finally { IsBusy = false; }
    }

    private ApiAiProductFacts? Facts() => Product is null ? null : new ApiAiProductFacts(
        Product.Name.Trim(), Product.Category.Trim(),
        string.IsNullOrWhiteSpace(Product.PriceLabel) ? $"{Product.PriceAmount:N0}đ" : Product.PriceLabel.Trim(),
        Product.Promotion.Trim(), Product.Description.Trim(), Product.SellingPointsList,
        Product.ShippingInfo.Trim(), Product.AfterSalesPolicy.Trim(), Product.Variants.Trim(),
        SelectedIndustry?.Code, AttributeValues(),
        _libraryFaq.Count > 0 ? _libraryFaq : null, OfferValues());

    [RelayCommand]
    private async Task GenerateBackgroundAsync()
    {
        if (IsBusy || Product is null) return;
        IsBusy = true;
        BusyText = "AI đang vẽ background 9:16…";
        ErrorText = "";
        try
        {
            var img = await _api.AiGenerateImageAsync(_baseUrl, _token, _workspaceId, "background", Facts(), BackgroundIdea, null);
            var bytes = Convert.FromBase64String(img.Base64);
            BackgroundPath = SaveWork(bytes, img.MimeType.Contains("png") ? ".png" : ".jpg");
            BackgroundPreview = Load(BackgroundPath, 480);
            AssetStatus = $"Background: đã dùng {img.CreditsCharged} credit · còn {img.CreditBalance}";
            Spent(img.CreditsCharged);
        }
        catch (Exception ex) { ErrorText = Describe(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void PickProductPhoto()
    {
        var dialog = new OpenFileDialog { Title = "Chọn ảnh sản phẩm (ảnh thật của sản phẩm)", Filter = "Ảnh|*.png;*.jpg;*.jpeg;*.webp" };
        if (dialog.ShowDialog() != true) return;
        if (new FileInfo(dialog.FileName).Length > 4 * 1024 * 1024)
        {
            ErrorText = "Ảnh lớn hơn 4MB.";
            return;
        }
        AddGalleryImage(dialog.FileName, "", select: true);
    }

    [RelayCommand]
    private void SelectGalleryImage(GalleryImageVm? image)
    {
        if (image is null) return;
        // Exactly one gallery item is marked selected, compared by reference, not by path.
        foreach (var item in Gallery) item.IsSelected = ReferenceEquals(item, image);
        SetProductSource(image.Path);
    }

    private GalleryImageVm? AddGalleryImage(string path, string url, bool select)
    {
        // A file that cannot be decoded is not added to the gallery, and the method returns null.
        var thumbnail = Load(path, 160);
        if (thumbnail is null) return null;
        var item = new GalleryImageVm { Path = path, Url = url, Thumbnail = thumbnail };
        Gallery.Add(item);
        OnPropertyChanged(nameof(HasGallery));
        if (select) SelectGalleryImage(item);
        return item;
    }

    /// <summary>Tải ảnh sản phẩm từ trang — chạy nền, dựng lưới thumbnail, ảnh đầu tiên làm ảnh gốc.
    /// Nguồn đổi trong lúc tải thì bỏ kết quả cũ.</summary>
    private async Task LoadGalleryAsync(IReadOnlyList<string> urls, string? referer, IReadOnlyList<string> localFiles)
    {
        // Each call takes a new version number. A slower earlier download that finishes later sees
        // a newer version and drops its images, so the gallery always matches the latest product
        // source.
        var version = ++_galleryVersion;
        Gallery.Clear();
        ProductSourcePath = null;
        // Cleared at once so the previous product's photo is never used for this product while the
        // download runs.
        ProductSourcePreview = null; // xoá luôn ảnh gốc của sản phẩm trước
        OnPropertyChanged(nameof(HasGallery));
        GalleryStatus = urls.Count > 0 ? "Đang tải ảnh sản phẩm từ trang…" : "";
        IReadOnlyList<(string Url, string Path)> downloaded = [];
        try { if (urls.Count > 0) downloaded = await ProductImageFetcher.DownloadAsync(urls, referer, WorkDir); }
        catch (Exception) { /* không lấy được ảnh sản phẩm từ trang */ }
        // Callers do not await this method, so this check is the only guard against a stale
        // download overwriting the current gallery.
        if (version != _galleryVersion) return; // link/nguồn đã đổi trong lúc chờ — ảnh cũ bị bỏ
        foreach (var (url, path) in downloaded) AddGalleryImage(path, url, select: false);
        foreach (var file in localFiles) AddGalleryImage(file, "", select: false);
        // The first image becomes the product source automatically. With no images, the source
        // stays cleared from above.
        if (Gallery.Count > 0) SelectGalleryImage(Gallery[0]);
        GalleryStatus = Gallery.Count > 0
            ? $"{Gallery.Count} ảnh sản phẩm — chọn ảnh rõ sản phẩm nhất làm ảnh gốc."
            : "Không lấy được ảnh sản phẩm từ trang — bấm “Chọn ảnh sản phẩm”.";
    }

    // ── Ảnh sản phẩm: có ý thức, không AI bừa ────────────────────────────────
    // Ảnh thật → TÁCH NỀN TẠI MÁY, miễn phí (chỉnh được). Không có ảnh thật →
    // mới gọi AI VẼ.
    [RelayCommand]
    private async Task GenerateProductImageAsync()
    {
        if (IsBusy || Product is null) return;
        // A real photo is keyed locally for free first. Only when local keying returns null does
        // this fall through to the AI redraw, which costs credits.
        if (ProductSourcePath is not null && File.Exists(ProductSourcePath))
        {
            var bytes = await File.ReadAllBytesAsync(ProductSourcePath);
            // Chạy ảnh tách nền trên thread pool, không block UI.
            var keyed = await Task.Run(() => PlainBackgroundKeyer.TryKeyToPng(bytes, 8));
            if (keyed is not null)
            {
                ProductImagePath = SaveWork(keyed, ".png");
                ProductPreview = Load(ProductImagePath, 480);
                AssetStatus = "Ảnh sản phẩm: tách nền trơn tại máy — không tốn credit. Chưa ưng? Bấm “AI vẽ lại”.";
                return;
            }
        }
        await RedrawProductWithAiAsync();
    }

    /// <summary>AI VẼ LẠI từ ảnh thật — có chủ đích (nền phức, muốn đẹp hơn); sinh trên nền
    /// XANH rồi client tách ra PNG trong suốt.</summary>
    [RelayCommand]
    private async Task RedrawProductWithAiAsync()
    {
        if (IsBusy || Product is null) return;
        // Không có ảnh thật thì không vẽ — AI chỉ vẽ lại đúng sản phẩm trong ảnh.
        if (ProductSourcePath is null || !File.Exists(ProductSourcePath))
        {
            ErrorText = "Chọn ảnh thật của sản phẩm trước — AI chỉ vẽ lại đúng sản phẩm trong ảnh.";
            return;
        }
        IsBusy = true;
        BusyText = "AI đang tách ảnh sản phẩm…";
        ErrorText = "";
        try
        {
            var ext = Path.GetExtension(ProductSourcePath).ToLowerInvariant();
            var mime = ext switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
            var sourceImage = new ApiAiImage(mime, Convert.ToBase64String(await File.ReadAllBytesAsync(ProductSourcePath)));
            var img = await _api.AiGenerateImageAsync(_baseUrl, _token, _workspaceId, "product", Facts(), null, sourceImage);
            var bytes = Convert.FromBase64String(img.Base64);
            // Only output marked as green-screen is keyed to transparency. Other output is saved
            // as returned.
            var keyed = img.ChromaKeyGreen ? await Task.Run(() => GreenScreenKeyer.KeyToPng(bytes, 8)) : bytes;
            ProductImagePath = SaveWork(keyed, ".png");
            ProductPreview = Load(ProductImagePath, 480);
            AssetStatus = $"Ảnh sản phẩm: đã dùng {img.CreditsCharged} credit · còn {img.CreditBalance}";
            Spent(img.CreditsCharged);
        }
        catch (Exception ex) { ErrorText = Describe(ex); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void ClearBackground() { BackgroundPath = null; BackgroundPreview = null; }

    [RelayCommand]
    private void ClearProductImage() { ProductImagePath = null; ProductPreview = null; }

    [RelayCommand]
    private void SelectAvatar(HomeAvatarSampleVm? avatar) => SelectedAvatar = avatar;

    [RelayCommand]
    private void SelectSticker(StickerOptionVm? sticker) => SelectedSticker = sticker;

    partial void OnSelectedStickerChanged(StickerOptionVm? oldValue, StickerOptionVm? newValue)
    {
        // Keeps each sticker's IsSelected flag in step with the single SelectedSticker.
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }

    private void SetProductSource(string path)
    {
        ProductSourcePath = path;
        ProductSourcePreview = Load(path, 480);
    }

    /// <summary>Preset sticker mặc định theo kiểu khuyến mãi.</summary>
    public static string DefaultStickerFor(string? kind) => kind switch
    {
        "discount" => "stk-sticker-10",
        "sale" => "stk-sticker-25",
        "voucher" => "stk-sticker-19",
        "gift" => "stk-sticker-1",
        "freeship" => "stk-sticker-30",
        _ => "stk-sticker-10",
    };

    private static string SaveWork(byte[] bytes, string ext)
    {
        Directory.CreateDirectory(WorkDir);
        var path = Path.Combine(WorkDir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}{ext}");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Nạp ảnh preview (đã freeze); file thiếu hoặc hỏng trả null.</summary>
    private static WpfImageSource? Load(string? path, int decodeWidth = 480)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var img = new WpfBitmap();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not left locked. Freeze
            // makes the image usable from any thread.
            img.CacheOption = WpfCacheOption.OnLoad;
            // Decoding at the display width keeps large photos from filling memory just for a
            // preview.
            img.DecodePixelWidth = decodeWidth; // không nạp full kích thước cho preview
            img.UriSource = new Uri(path, UriKind.Absolute);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; } // định dạng ảnh hỏng không làm sập app
    }

    /// <summary>
    /// Shows a range only when the minimum is positive and below the maximum. Example: Range(2, 5)
    /// gives "2–5"; Range(0, 5) and Range(5, 5) give "5".
    /// </summary>
    private static string Range(int min, int max) => min <= 0 || min >= max ? $"{max}" : $"{min}–{max}";

    private static string FieldName(string field) => field switch
    {
        "name" => "tên",
        "priceLabel" or "priceAmount" or "price" => "giá",
        "promotion" => "khuyến mãi",
        "sellingPoints" => "điểm nổi bật",
        "shippingInfo" => "vận chuyển",
        "afterSalesPolicy" => "đổi trả/bảo hành",
        "variants" => "phân loại",
        "category" => "ngành hàng",
        "description" => "mô tả",
        _ => field,
    };

    /// <summary>Dịch mã lỗi của máy chủ sang thông báo tiếng Việt thân thiện.</summary>
    internal static string Describe(Exception ex) => ex.Message switch
    {
        "INSUFFICIENT_CREDITS" => "Không đủ credit — mua thêm credit trong “Gói & thanh toán”.",
        "STAFF_CREDIT_LIMIT" => "Tài khoản nhân viên đã dùng hết hạn mức credit AI hôm nay — AI tạm dừng tới ngày mai, hoặc nhờ chủ shop nâng hạn mức.",
        "AI_NOT_CONFIGURED" => "Máy chủ chưa cấu hình AI.",
        "AI_PROVIDER_BUSY" => "AI đang quá tải — thử lại sau ít phút.",
        "AI_BUDGET_EXCEEDED" => "Hệ thống AI tạm ngưng nhận yêu cầu mới trong hôm nay — vui lòng thử lại sau hoặc liên hệ hỗ trợ.",
        "AI_RATE_LIMITED" => "Bạn đã dùng AI quá nhiều lần trong 1 giờ — thử lại sau ít phút.",
        "AI_PROVIDER_AUTH" => "Key AI trên máy chủ không hợp lệ — báo quản trị viên.",
        "AI_PROVIDER_ERROR" or "AI_BAD_OUTPUT" => "AI trả kết quả lỗi — thử lại.",
        "AI_TIMEOUT" => "AI phản hồi quá lâu — thử lại.",
        "INVALID_INPUT" => "Cần link hợp lệ, ảnh chụp hoặc nội dung trang.",
        "TOO_MANY_IMAGES" => "Tối đa 4 ảnh.",
        "IMAGE_TOO_LARGE" => "Ảnh quá lớn (tối đa 4MB).",
        "INVALID_IMAGE" => "Chỉ hỗ trợ ảnh PNG/JPG/WEBP.",
        "NEED_PRODUCT_IMAGE" => "Cần ảnh thật của sản phẩm để AI tách ảnh.",
        "AI_IMAGE_BLOCKED" => "AI từ chối tạo ảnh này (bộ lọc an toàn) — đổi ý tưởng / ảnh khác.",
        "FORBIDDEN" => "Bạn không có quyền trong workspace này.",
        "PRODUCT_NOT_FOUND" => "Sản phẩm trong kho không còn — tải lại kho.",
        "TEXT_TOO_LONG" => "Đoạn quá dài cho giọng AI (tối đa 3.000 ký tự) — tách thành nhiều đoạn.",
        "TOO_MANY_PRODUCTS" => "Một phòng tối đa 5 sản phẩm.",
        "PRODUCT_LIMIT" => "Kho sản phẩm đã đầy (1.000 SKU).",
        "NAME_REQUIRED" => "Cần tên sản phẩm.",
        _ when ex.Message.Contains("429") => "Thao tác quá nhanh — đợi một phút rồi thử lại.",
        _ => ex.Message,
    };

}
