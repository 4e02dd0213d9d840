/*
 * Drives the home hub of the shell: switching between its pages, filtering sessions, products and
 * voices, building the onboarding step list, probing the backend health endpoint, and routing
 * viewer comments to the AI host. Setting HomeHubSection leads to OnHomePageChanged, which
 * re-raises the page-dependent bindings, clears the search box and starts that page's loads. Many
 * loads are started with "_ =" and not awaited, so their data arrives after the caller returns.
 * RefreshHomePageStrings gives each filter collection's bound selection its first option as a
 * default. Comments enter through OnHostComment, which picks the product the comment refers to and
 * then hands off to the voice, clip or lipsync handler according to the session's mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Services;
using System.Windows.Media;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Raises change notifications for every page-dependent property so the view swaps its visible
    /// panel, title, subtitle and search hint; it reads the new section but never sets
    /// HomeHubSection itself.
    /// </summary>
    private void OnHomePageChanged(HomeHubSection value)
    {
        OnPropertyChanged(nameof(ShowScriptsPage));
        OnPropertyChanged(nameof(ShowAvatarsPage));
        OnPropertyChanged(nameof(ShowProductsPage));
        OnPropertyChanged(nameof(ShowVoicesPage));
        OnPropertyChanged(nameof(ShowAnalyticsPage));
        OnPropertyChanged(nameof(ShowValraLinImport));
        OnPropertyChanged(nameof(ShowPageSearch));
        OnPropertyChanged(nameof(HomePageTitle));
        OnPropertyChanged(nameof(HomePageSubtitle));
        OnPropertyChanged(nameof(ShowLibraryHubContent));
        OnPropertyChanged(nameof(LibrarySearchPlaceholder));
        // A status message from the previous page is cleared so it is not shown on the new one.
        LibraryStatus = "";
        // Mỗi trang có ô tìm kiếm riêng (mảng tìm tách bạch) — đổi trang là xóa chữ dở dang,
        // nếu không sẽ lọc bằng từ khóa của trang cũ mà ô nhập lại trống.
        if (LibrarySearchText.Length > 0)
        {
            // Gán qua thuộc tính sẽ đi qua OnLibrarySearchTextChanged và dựng lại danh sách;
            // gán thẳng trường nền sẽ làm danh sách còn hiển thị kết quả của trang cũ.
            LibrarySearchText = "";
        }
        EnsureLibraryTracking();
        // Each page loads only what it shows; the "_ =" calls run in the background, so the switch
        // returns before their data arrives. Home and any other section fall to the default and
        // only refresh the library lists.
        switch (value)
        {
            case HomeHubSection.Scripts:
                _ = LoadLibraryLiveScriptsAsync();
                RefreshVisibleTemplates();
                break;
            case HomeHubSection.Avatars:
                RefreshLibraryLists();
                _ = PrepareExploreAvatarTabAsync();
                break;
            case HomeHubSection.Products:
                _ = LoadLibraryProductsAsync();
                break;
            case HomeHubSection.Voices:
                RebuildExploreVoiceGroups();
                break;
            case HomeHubSection.Analytics:
                OnAnalyticsPageShown();
                break;
            default:
                RefreshLibraryLists();
                break;
        }
        // Nav counts are re-notified last, after the page's synchronous refresh above has run.
        NotifyHomeNavCounts();
    }

    [RelayCommand]
    private void SelectHomePage(string? page)
    {
        // The match is trimmed and case-insensitive and accepts singular or plural; null, empty or
        // any unknown word selects Home. Example: " Voice " becomes "voice", which selects Voices.
        HomeHubSection = (page ?? "").Trim().ToLowerInvariant() switch
        {
            "scripts" or "script" => HomeHubSection.Scripts,
            "avatars" or "avatar" => HomeHubSection.Avatars,
            "product" or "products" => HomeHubSection.Products,
            "voices" or "voice" => HomeHubSection.Voices,
            "stats" or "analytics" => HomeHubSection.Analytics,
            _ => HomeHubSection.Home
        };
    }

    /// <summary>
    /// Probing the server and flushing pending runs happen in the background while the lists
    /// refresh synchronously; scripts and products are fetched only while their loaded flags are
    /// false, so repeat calls skip them unless a caller clears the flags first, as
    /// RetryHomeServerAsync does.
    /// </summary>
    private void EnsureHomePagesData()
    {
        _ = CheckHomeServerAsync();
        _ = FlushPendingLiveRunsAsync();
        EnsureLibraryTracking();
        RefreshLibraryLists();
        if (!_libraryScriptsLoaded)
            _ = LoadLibraryLiveScriptsAsync();
        if (!_libraryProductsLoaded)
            _ = LoadLibraryProductsAsync();
    }

    // ── Lọc phiên ở Trang chủ ──
    public ObservableCollection<HomeAvatarFilterOption> HomeSessionFilterOptions { get; } =
        [HomeAvatarFilterOption.All, new("lived", "Đã live"), new("draft", "Nháp")];

    /// <summary>
    /// A null selection behaves as "all", so every session passes until a filter is chosen.
    /// </summary>
    private string HomeSessionFilterValue => SelectedHomeSessionFilter?.Value ?? "all";

    /// <summary>
    /// Any value other than "lived" or "draft", including "all", matches every session.
    /// </summary>
    private bool HomeSessionFilterMatches(HomeSessionCardVm s) => HomeSessionFilterValue switch
    {
        "lived" => s.HasLived,
        "draft" => !s.HasLived,
        _ => true,
    };

    // ── Lọc & sắp xếp Sản phẩm ──
    public ObservableCollection<HomeAvatarFilterOption> ProductCategoryFilterOptions { get; } = [new(null!, "Mọi danh mục")];

    /// <summary>Dựng lại danh mục; nếu danh mục đang chọn không còn thì chọn về "Mọi danh mục",
    /// thay vì danh sách trống mà người dùng không hiểu vì sao lại trống.</summary>
    private void RebuildProductCategoryFilter()
    {
        // The current value is captured before Clear because the old option objects are discarded
        // and the selection is restored below by value, not by reference.
        var keep = SelectedProductCategoryFilter?.Value;
        // Categories are trimmed, blanks are dropped, and the rest are deduplicated and sorted
        // ignoring case in the current culture; for example " Shoes", "shoes" and "" yield a
        // single entry spelled the way Distinct met it first.
        var categories = _libraryProductSource
            .Select(p => p.Category?.Trim())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(c => c!, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        ProductCategoryFilterOptions.Clear();
        ProductCategoryFilterOptions.Add(new HomeAvatarFilterOption(null, "Mọi danh mục"));
        foreach (var c in categories)
            ProductCategoryFilterOptions.Add(new HomeAvatarFilterOption(c, c!));
        // Reselects by value ignoring case; a null kept value matches the all-categories option
        // itself, and a category that no longer exists falls back to option 0.
        SelectedProductCategoryFilter = ProductCategoryFilterOptions
                                            .FirstOrDefault(o => string.Equals(o.Value, keep, StringComparison.CurrentCultureIgnoreCase))
                                        ?? ProductCategoryFilterOptions[0];
    }

    // ── Lọc giọng ──
    public ObservableCollection<HomeAvatarFilterOption> VoiceGenderFilterOptions { get; } =
        [HomeAvatarFilterOption.All, new("Nữ", "Nữ"), new("Nam", "Nam")];

    // ── Tạo AI từ giọng trên Kho ──
    [RelayCommand]
    private void UseHomeVoice(HomeVoiceSampleVm? voice)
    {
        // The permission check runs before the null check, so a denied user gets DenyWithout's
        // handling even when no voice was passed.
        if (DenyWithout(PermAvatarsEdit))
            return;
        if (voice is null)
            return;
        OpenCreateAvatarModalCommand.Execute(null);
        SelectCreateAvatarVoice(voice);
    }

    // ── Lộ trình thiết lập (màn "Bắt đầu" của trang chủ) ──
    public ObservableCollection<HomeOnboardingStepVm> HomeSteps { get; } = new();

    private void RefreshHomeSteps()
    {
        var productCount = _libraryProductSource.Count;
        var avatarCount = LibraryAvatarCount;
        var scriptCount = _libraryScriptSource.Count;
        // Template sessions are left out of both counts, and a session counts as lived only when
        // HasLived is set.
        var sessionCount = MySessions.Count(s => !s.IsTemplate);
        var livedCount = MySessions.Count(s => !s.IsTemplate && s.HasLived);

        // Each step is judged on its own count, so a later step can be done while an earlier one
        // is not; firstUndone marks only the earliest unfinished step as next.
        bool[] done = [productCount > 0, avatarCount > 0, scriptCount > 0, sessionCount > 0, livedCount > 0];
        var firstUndone = Array.IndexOf(done, false); // -1 nếu đã xong tất cả

        (string Key, string Title, string Desc, string Action, string Stat, string Icon, string A0, string A1)[] defs =
        [
            ("products", "Thêm sản phẩm",
             "Tên, giá, ảnh, điểm nổi bật — nhập Excel hoặc để AI điền giúp.",
             "Quản lý sản phẩm →", $"{productCount} sản phẩm",
             "PackageVariantClosed", "#FFFF5E7E", "#FFFF8A3D"),
            ("avatars", "Tạo avatar",
             "Chọn host mẫu hoặc tạo từ video của bạn, gán giọng đọc.",
             "Xem avatar →", $"{avatarCount} avatar",
             "AccountBoxOutline", "#FFFF8A3D", "#FFFFC24A"),
            ("scripts", "Tạo kịch bản",
             "Gắn video và câu thoại của avatar cho từng sản phẩm.",
             "Xem kịch bản →", $"{scriptCount} kịch bản",
             "MovieOpenPlayOutline", "#FFB04BFF", "#FF7B5CFF"),
            ("decor", "Trang trí live",
             "Nền, sticker, chữ, khung và vị trí avatar trên khung hình.",
             "Mở phiên để trang trí →", $"{sessionCount} phiên",
             "PaletteOutline", "#FF4F7CFF", "#FF38BDF8"),
            ("live", "Lên live",
             "Chọn nền tảng TikTok, Shopee, Facebook, YouTube — kiểm tra rồi Go Live.",
             "Lên live →", $"{livedCount} phiên đã live",
             "Broadcast", "#FF19C37D", "#FF22D3EE"),
        ];

        // The list is rebuilt on every call, so each step's state always reflects the counts taken
        // above.
        HomeSteps.Clear();
        for (var i = 0; i < defs.Length; i++)
        {
            var d = defs[i];
            // Dải màu gradient dùng chung: icon tròn, thanh bên, điểm mốc trên đường, vòng tiến
            var accent = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString(d.A0),
                (Color)ColorConverter.ConvertFromString(d.A1), 45);
            // Freezing makes the brush immutable, so WPF can share it across bindings and use it
            // from any thread.
            accent.Freeze();
            // Step numbers are 1-based. Example: counts 2, 0, 1, 0, 0 give stats for steps 1 and
            // 3, "Bước tiếp theo" for step 2, and blank state text for steps 4 and 5.
            HomeSteps.Add(new HomeOnboardingStepVm(d.Key, i + 1, d.Title, d.Desc, d.Action)
            {
                Icon = d.Icon,
                Accent = accent,
                IsDone = done[i],
                IsNext = i == firstUndone,
                StateText = done[i] ? d.Stat : i == firstUndone ? "Bước tiếp theo" : "",
                IsLast = i == defs.Length - 1,
            });
        }

        // In that example two of five steps are done, which gives "Đã xong 2/5" and "2/5".
        var doneCount = done.Count(x => x);
        HomeStepsProgress = $"Đã xong {doneCount}/{done.Length}";
        HomeStepsDoneText = $"{doneCount}/{done.Length}";
        // Vòng tiến trên thẻ tóm tắt — độ dài cung bằng số bước đã xong
        const double ringCircumference = 30.967127585385104;
        // The dash pattern is a dash proportional to the done steps, then a gap of 1000 that
        // leaves the rest of the ring empty; 2 of 5 gives a first dash of about 12.39, and 0 done
        // gives no visible arc.
        HomeStepsRingDash = new DoubleCollection { ringCircumference * doneCount / done.Length, 1000 };
    }

    /// <summary>Banner offline: kiểm tra nhanh server có đang chạy — khi server chưa bật thì báo ngay
    /// kèm hướng dẫn, thay vì trang trống trơn.</summary>
    private async Task CheckHomeServerAsync()
    {
        // Trailing slashes are removed so "/health" is appended exactly once; an empty URL skips
        // the probe and leaves the offline flag as it was.
        var url = (BackendUrl ?? "").Trim().TrimEnd('/');
        if (url.Length == 0)
            return;

        var reachable = false;
        // Any exception, such as a refused connection or a timeout, counts as unreachable, and so
        // does a non-success status code.
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound properties below
            // are set on the UI thread.
            using var response = await HealthHttp.GetAsync(url + "/health").ConfigureAwait(true);
            reachable = response.IsSuccessStatusCode;
        }
        catch
        {
            reachable = false;
        }

        IsHomeServerOffline = !reachable;
        HomeServerOfflineText = reachable
            ? ""
            : "Không kết nối được máy chủ (" + url + "). Dữ liệu của bạn vẫn còn trên máy chủ — "
              + "phiên, kịch bản, sản phẩm, avatar sẽ hiện lại khi kết nối.";
    }

    [RelayCommand]
    private async Task RetryHomeServerAsync()
    {
        // Stops while the server is still unreachable; otherwise it reloads home data, clears both
        // loaded flags so EnsureHomePagesData fetches scripts and products again, and rebuilds the
        // voice groups.
        await CheckHomeServerAsync().ConfigureAwait(true);
        if (IsHomeServerOffline)
            return;

        await RefreshHomeFromApiAsync().ConfigureAwait(true);
        _libraryScriptsLoaded = false;
        _libraryProductsLoaded = false;
        EnsureHomePagesData();
        RebuildExploreVoiceGroups();
    }

    [RelayCommand]
    private void HomeStepAction(HomeOnboardingStepVm? step)
    {
        // A null step or an unknown key does nothing.
        switch (step?.Key)
        {
            case "products":
                SelectHomePage("products");
                break;
            case "avatars":
                SelectHomePage("avatars");
                break;
            case "scripts":
                SelectHomePage("scripts");
                break;
            case "decor":
            case "live":
                // Trang trí & lên live nằm trong studio của một phiên — mở phiên đầu tiên không phải mẫu,
                // hoặc tạo phiên mới.
                var opened = MySessions.FirstOrDefault(s => !s.IsTemplate);
                // Only the first non-template session is tried; if there is none or it cannot be
                // opened, a new session is created, and if creating is not allowed either, nothing
                // happens.
                if (opened is not null && OpenSessionCommand.CanExecute(opened))
                    OpenSessionCommand.Execute(opened);
                else if (CreateSessionCommand.CanExecute(null))
                    CreateSessionCommand.Execute(null);
                break;
        }
    }

    /// <summary>Name given to a new live script.</summary>
    public const string LiveScriptDefaultName = "Kịch bản";

    /// <summary>
    /// Each filter gets a default selection only when none is set, so an existing choice survives a
    /// refresh; the onboarding steps are rebuilt afterwards.
    /// </summary>
    private void RefreshHomePageStrings()
    {
        NavScriptsLabel = "Kịch bản";
        NavAvatarsLabel = "Avatar AI";
        NavProductsLabel = "Sản phẩm";
        NavVoicesLabel = "Giọng nói";
        SelectedHomeSessionFilter ??= HomeSessionFilterOptions[0];
        SelectedProductCategoryFilter ??= ProductCategoryFilterOptions[0];
        SelectedVoiceGenderOption ??= VoiceGenderFilterOptions[0];
        RefreshHomeSteps();
    }

    // ── Giọng nói explore ──
    public ObservableCollection<HomeVoiceGroupVm> ExploreVoiceGroups { get; } = new();
    public ObservableCollection<HomeVoiceSampleVm> ExploreVoices { get; } = new();
    public bool IsVoiceSearching => !string.IsNullOrWhiteSpace(VoiceSearchText);
    public bool VoiceGenderIsAll => VoiceGenderFilter == "all";
    public bool VoiceGenderIsFemale => VoiceGenderFilter == "Nữ";
    public bool VoiceGenderIsMale => VoiceGenderFilter == "Nam";
    /// <summary>
    /// True only when voices exist but the gender filter or search hid all of them, unlike the case
    /// where there are no voice samples at all.
    /// </summary>
    public bool ExploreVoicesEmpty => ExploreVoiceGroups.Count == 0 && HomeVoiceSamples.Count > 0;

    [RelayCommand]
    private void SetVoiceGenderFilter(string? gender)
    {
        // Only the two exact gender values are kept; any other input, including null, resets the
        // filter to "all".
        VoiceGenderFilter = gender is "Nữ" or "Nam" ? gender : "all";
    }

    private void RebuildExploreVoiceGroups()
    {
        // The search text and each voice's name plus language are normalised the same way and
        // compared ordinally, so what matches depends on HostDomainNormalize.
        var keyword = HostDomainNormalize(VoiceSearchText);
        // The gender filter is checked as a case-insensitive prefix of the voice's Language value.
        var filtered = HomeVoiceSamples
            .Where(v => VoiceGenderFilter == "all" || v.Language.StartsWith(VoiceGenderFilter, StringComparison.OrdinalIgnoreCase))
            .Where(v => keyword.Length == 0
                        || HostDomainNormalize(v.Name + " " + v.Language).Contains(keyword, StringComparison.Ordinal));

        var ranked = filtered.Select(v =>
        {
            // Names that match VoiceFamilyNumber are split into a family key from group 1 and a
            // number from group 2; every other voice goes to VoiceGroupNamed with number 0.
            var m = VoiceFamilyNumber.Match(v.Name.Trim());
            return m.Success
                ? (Voice: v, Group: m.Groups[1].Value, N: int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))
                : (Voice: v, Group: VoiceGroupNamed, N: 0);
        });

        // VoiceGroupNamed is pushed to the end and the other group keys sort by Vietnamese
        // collation ignoring case; inside a group voices sort by number and then by name, so 2
        // comes before 10 where a plain text sort would not.
        var viCollation = CultureInfo.GetCultureInfo("vi-VN").CompareInfo;
        var grouped = ranked
            .GroupBy(r => r.Group)
            .OrderBy(g => g.Key == VoiceGroupNamed ? 1 : 0) // Giọng khác về cuối
            .ThenBy(g => g.Key, Comparer<string>.Create(
                (a, b) => viCollation.Compare(a, b, CompareOptions.IgnoreCase)))
            .Select(g => new HomeVoiceGroupVm(
                g.Key,
                g.OrderBy(r => r.N).ThenBy(r => r.Voice.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(r => r.Voice).ToList()))
            .ToList();

        // ExploreVoices is the flattened list in group order and is rebuilt together with the
        // groups so the two stay in step.
        ExploreVoiceGroups.Clear();
        ExploreVoices.Clear();
        foreach (var group in grouped)
        {
            ExploreVoiceGroups.Add(group);
            foreach (var voice in group.Voices)
                ExploreVoices.Add(voice);
        }

        OnPropertyChanged(nameof(ExploreVoicesEmpty));
        OnPropertyChanged(nameof(ExploreVoiceCount));
        NotifyHomeSkeletons();
    }

    public ObservableCollection<HostSuggestionVm> HostSuggestions { get; } = new();
    public bool HasHostSuggestions => HostSuggestions.Count > 0;
    public bool HasHostActivity => !string.IsNullOrWhiteSpace(HostActivity);
    public bool HasHostFeed => HasHostActivity || HasHostSuggestions;
    /// <summary>
    /// The AI host counts as active whenever the session has at least one product.
    /// </summary>
    private bool IsAiHostActive => SessionProducts.Count > 0;

    /// <summary>
    /// Handles one viewer comment. Comments outside the studio and blank comments are ignored. The
    /// product is matched among products that are not off, stats and the run log are recorded, and
    /// the comment is dispatched by mode. Test comments skip stats and logging and explain each
    /// outcome in HostActivity instead of staying silent.
    /// </summary>
    private void OnHostComment(string author, string message, bool isTest = false, CommentFeedRowVm? row = null)
    {
        if (!ShowStudio || string.IsNullOrWhiteSpace(message)) return;

        // Phiên chưa có sản phẩm → không biết chèn vào đâu; Caldaza giữ im để nghe lại khi đã gán.
        if (SessionProducts.Count == 0)
        {
            if (isTest)
                HostActivity = "Phiên chưa có sản phẩm — gán sản phẩm cho video avatar hoặc bấm + ở khối Sản phẩm.";
            return;
        }

        // A blank author is shown as "khách" so the mentions below always have a name.
        author = string.IsNullOrWhiteSpace(author) ? "khách" : author.Trim();

        // Products are numbered from 1 in session order before being passed to the matcher, and
        // the matcher sees only products that are not off.
        var indexed = SessionProducts
            .Select((p, i) => new HostProduct(p.Id, p.Name, i + 1))
            .ToList();
        var live = indexed.Where(p => !IsProductOff(p.Id)).ToList();
        // The matched id is mapped back to the session product; no match, or an id no longer in
        // the session, leaves product null.
        var product = HostCommentMatcher.MatchProduct(message, live)
            is { } matchedId && SessionProducts.FirstOrDefault(p => p.Id == matchedId) is { } pv
                ? pv
                : null;
        // Comment khớp một sản phẩm đã dừng trong phiên → bỏ qua, không chuyển sang sản phẩm đó.
        if (product == null && live.Count < indexed.Count)
        {
            // The comment is checked against stopped products only when nothing live matched and
            // at least one product is off; a hit marks the feed row as skipped and ends handling,
            // so the host never switches to a stopped product.
            var soldOutId = HostCommentMatcher.MatchProduct(message, indexed.Where(p => IsProductOff(p.Id)).ToList());
            if (soldOutId is { } oid)
            {
                var offName = SessionProducts.FirstOrDefault(p => p.Id == oid)?.Name ?? "sản phẩm";
                if (row != null) row.AiState = "Bỏ qua · " + offName + " đã dừng";
                HostActivity = $"Bỏ qua comment @{author} về {offName} (đã dừng trong phiên): “{Short(message, 40)}”.";
                return;
            }
        }

        // Stats and the run log are written before the pause check, so comments are still counted
        // while the AI is paused.
        if (!isTest) RecordHostStat(s => s.RecordComment(product?.Id, product?.Name, HostCommentMatcher.LooksLikeQuestion(message)));
        if (!isTest) RunLogComment(author, message, product, HostCommentMatcher.LooksLikeQuestion(message));
        if (IsHostPaused)
        {
            if (isTest)
                HostActivity = "AI đang tạm dừng — bấm ▶ ở AI Realtime để AI xử lý comment.";
            return;
        }

        // Outside AI broadcast mode every comment goes to the voice handler, and the mode checks
        // below are not reached.
        if (!IsBroadcastModeAi)
        {
            HandleVoiceComment(author, message, product, isTest, true);
            return;
        }

        // Clip mode tries, in order: an active clip reply, a switch request while the playlist
        // runs, a topic clip, and finally the generic clip handler.
        if (_sessionHostMode == "clip")
        {
            if (_clipReplyActive)
            {
                HandleClipReplyComment(author, message, product, isTest, row);
                HandleVideoModeReplies(author, message, product, isTest, allowVoice: false, row);
                return;
            }
            // Xin đổi sản phẩm → chuyển sang video của sản phẩm đó.
            if (product != null && _playlist.IsRunning && HostCommentMatcher.IsSwitchRequest(message))
            {
                SwitchProductOnRequest(author, message, product, row);
                return;
            }
            if (TryQueueTopicClip(author, message, product))
            {
                if (!isTest) RunLogReply(author, message, "Phát video đúng chủ đề", "topic-clip", product?.Id, product?.Name, null);
                HandleVideoModeReplies(author, message, product, isTest, allowVoice: false, row);
                return;
            }
            // The section switch is stored as pending; when HandleVideoModeReplies returns false,
            // it is flushed at once with the author mention and the message.
            _pendingSectionSwitch = HandleClipComment(author, message, product, isTest);
            if (!HandleVideoModeReplies(author, message, product, isTest, allowVoice: true, row)) { FlushPendingSectionSwitch(AuthorMention.At(author) + ": " + message); return; }
        }
        else
        {
            // Any other mode switches script lines with the lipsync handler and may also reply
            // with voice.
            HandleLipsyncComment(author, message, product, isTest);
            HandleVideoModeReplies(author, message, product, isTest, allowVoice: true, row);
        }
    }

    /// <summary>
    /// Moves the voice host to the product's script lines only when every gate passes in this
    /// order: a matched product, auto-switch enabled, script lines for that product, no per-product
    /// cooldown (tests bypass it), and a running voice host.
    /// </summary>
    private void HandleLipsyncComment(string author, string message, SessionProductVm? product, bool isTest)
    {
        if (product == null) return;
        if (!_sessionAi.AutoSwitchClip)
        {
            if (isTest) HostActivity = "Kịch bản đang tắt “Tự chuyển câu thoại phù hợp” — AI không đổi câu thoại theo comment.";
            return;
        }
        if (!(_sessionLiveScript?.Lines ?? Array.Empty<RemoteAvatarScriptLine>()).Any(l => l.ProductId == product.Id))
        {
            if (isTest) HostActivity = $"{product.Name}: kịch bản chưa có câu thoại của sản phẩm này.";
            return;
        }
        var now = DateTime.UtcNow;
        if (!isTest && _hostProductCooldown.TryGetValue(product.Id, out var last)
            && now - last < HostProductClipCooldown)
            return;

        if (!IsVoiceHostRunning)
        {
            if (isTest) HostActivity = $"Chưa đọc kịch bản — bấm Bắt đầu đọc rồi thử lại ({product.Name}).";
            return;
        }

        // The cooldown timestamp is stored before the already-reading check, so a comment about
        // the product being read still restarts its cooldown.
        _hostProductCooldown[product.Id] = now;
        // When the current script line already belongs to this product, only the activity text
        // changes; otherwise a jump to the product is requested, which takes effect after the
        // current line.
        if (VoiceHost.Current is { Source: "script", ProductId: { } cur } && cur == product.Id)
        {
            HostActivity = $"Đang đọc câu thoại {product.Name} — @{author} hỏi “{Short(message, 40)}”.";
            return;
        }
        VoiceHost.RequestJumpToProduct(product.Id);
        HostActivity = $"Chuyển sang câu thoại {product.Name} sau câu hiện tại — @{author} hỏi “{Short(message, 40)}”.";
    }
}
