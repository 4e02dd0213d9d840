using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public sealed partial class AvatarProductGroupVm : ObservableObject
{
    [ObservableProperty] private string _name;

    /// <summary>Mã sản phẩm (VD "AO01") — dùng để đặt tên mã clip: AO01_M1 = sản phẩm AO01, clip M1.</summary>
    public string ShortCode { get; init; } = "";

    [ObservableProperty] private string _priceLabel;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasImage))] private string _imageUrl;

    [ObservableProperty] private bool _isSelected;

    [ObservableProperty] private bool _isDropTarget;

    /// <summary>Ẩn nhóm khỏi kịch bản — ẩn cả bảng video lẫn phần câu lời.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowVideoTable), nameof(IsShownInScript), nameof(CanPlayAll), nameof(ShowLinesTable), nameof(ShowLinesEmpty), nameof(CanPlayLines))]
    private bool _isHiddenInScript;

    [ObservableProperty] private bool _isLast;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PlayAllLabel))] private bool _isPlayingAll;

    /// <summary>
    /// Backing fields are set directly, so construction raises no change notifications and
    /// OnPriceLabelChanged does not run. Handlers are attached while both collections are still
    /// empty, so every later item passes through them.
    /// </summary>
    public AvatarProductGroupVm(Guid? productId, string name, string priceLabel = "")
    {
        ProductId = productId;
        _name = name;
        _priceLabel = priceLabel;
        Videos.CollectionChanged += OnVideosChanged;
        Lines.CollectionChanged += OnLinesChanged;
    }

    // ── Câu lời (Lines) ──────────────────────────────────────────────────────

    /// <summary>Các câu lời của nhóm.</summary>
    public ObservableCollection<AvatarScriptLineVm> Lines { get; } = new();

    private void OnLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        foreach (AvatarScriptLineVm old in e.OldItems ?? Array.Empty<AvatarScriptLineVm>())
            old.PropertyChanged -= OnLinePropertyChanged;
        foreach (AvatarScriptLineVm added in e.NewItems ?? Array.Empty<AvatarScriptLineVm>())
            added.PropertyChanged += OnLinePropertyChanged;
        // Same rule as for Videos: Reset gives no OldItems, and re-subscribing each remaining line
        // keeps one handler per line.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            foreach (AvatarScriptLineVm line in Lines)
            {
                line.PropertyChanged -= OnLinePropertyChanged; // tránh double-subscribe
                line.PropertyChanged += OnLinePropertyChanged;
            }

        NotifyLines();
    }

    private void OnLinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Chỉ những property ảnh hưởng phần tóm tắt mới làm nó tính lại.
        if (e.PropertyName is nameof(AvatarScriptLineVm.HasVoice) or nameof(AvatarScriptLineVm.Text)
            or nameof(AvatarScriptLineVm.VoiceSource) or nameof(AvatarScriptLineVm.DurationMs)
            or nameof(AvatarScriptLineVm.IsGeneratingVoice))
            NotifyLines();
    }

    /// <summary>ProductId của nhóm; null = nhóm chưa gán sản phẩm.</summary>
    public Guid? ProductId { get; }
    public bool IsUnassigned => ProductId is null;
    public bool IsAssigned => ProductId is not null;

    // ── Hiện/Ẩn phần câu lời ────────────────────────────────────────────────
    // `ShowLines*` gộp việc có câu với `IsHiddenInScript` — ẩn nhóm thì ẩn luôn câu lời.

    public bool HasLines => Lines.Count > 0;
    public bool ShowLinesTable => HasLines && !IsHiddenInScript;
    public bool ShowLinesEmpty => !HasLines && !IsHiddenInScript;
    public bool CanPlayLines => HasLines && !IsHiddenInScript; // chỉ CÂU (giống CanPlayAll cho video)

    /// <summary>Nhãn ngắn — số câu lời của nhóm.</summary>
    public string LineCountLabel => Lines.Count == 0 ? "Chưa có câu" : $"{Lines.Count} câu";

    /// <summary>Câu AI có nội dung nhưng chưa có giọng — thứ "Tạo giọng (N)" phải xử lý.</summary>
    public int LinesNeedingVoice => Lines.Count(l => l.IsAi && l.NeedsVoice && !string.IsNullOrWhiteSpace(l.Text));
    public bool HasLinesNeedingVoice => LinesNeedingVoice > 0;
    public string GenerateVoicesLabel => $"Tạo giọng ({LinesNeedingVoice})";

    /// <summary>Tóm tắt ngắn — "X/N câu có audio".</summary>
    public string VoiceSummary => $"{Lines.Count(l => l.HasVoice)}/{Lines.Count} câu có audio";

    /// <summary>Nhãn nút «Tạo audio hàng loạt» — kèm số câu còn thiếu giọng nếu có.</summary>
    public string BatchVoicesLabel =>
        LinesNeedingVoice > 0 ? $"Tạo audio hàng loạt ({LinesNeedingVoice})" : "Tạo audio hàng loạt";

    /// <summary>Đang tạo giọng cho bất kỳ câu nào của nhóm.</summary>
    public bool IsGeneratingVoices => Lines.Any(l => l.IsGeneratingVoice);

    /// <summary>Nhãn "N câu · M có giọng", kèm tổng thời lượng các câu có giọng.</summary>
    public string LinesLabel
    {
        get
        {
            if (Lines.Count == 0) return "Chưa có câu";
            // Only voiced lines are summed, a null duration counts as 0, and integer division
            // drops the milliseconds. For example, 125,400 ms gives 125 s, shown as "~2:05". Under
            // one second in total gives no duration part.
            long seconds = Lines.Where(l => l.HasVoice).Sum(l => l.DurationMs ?? 0) / 1000;
            string dur = seconds > 0 ? $" · ~{seconds / 60}:{seconds % 60:00}" : "";
            return $"{Lines.Count} câu · {Lines.Count(l => l.HasVoice)} có giọng{dur}";
        }
    }

    /// <summary>
    /// Each of these getters enumerates Lines again, so one change re-counts the whole list once
    /// per bound property.
    /// </summary>
    public void NotifyLines()
    {
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(ShowLinesTable));
        OnPropertyChanged(nameof(ShowLinesEmpty));
        OnPropertyChanged(nameof(CanPlayLines));
        OnPropertyChanged(nameof(LineCountLabel));
        OnPropertyChanged(nameof(LinesNeedingVoice));
        OnPropertyChanged(nameof(HasLinesNeedingVoice));
        OnPropertyChanged(nameof(GenerateVoicesLabel));
        OnPropertyChanged(nameof(VoiceSummary));
        OnPropertyChanged(nameof(BatchVoicesLabel));
        OnPropertyChanged(nameof(IsGeneratingVoices));
        OnPropertyChanged(nameof(LinesLabel));
    }

    public bool HasImage => !string.IsNullOrWhiteSpace(ImageUrl);
    public bool IsShownInScript => !IsHiddenInScript;
    public bool CanPlayAll => HasVideos && !IsHiddenInScript;
    public bool ShowVideoTable => HasVideos && !IsHiddenInScript;
    /// <summary>
    /// ProductId is get-only, so a group stays assigned or unassigned for life. Only the price can
    /// change this label, which is why OnPriceLabelChanged raises it.
    /// </summary>
    public string ScriptSubLabel => IsUnassigned ? "Dùng cho cả phiên" : PriceLabel;
    public string PlayAllLabel => IsPlayingAll ? "Đang phát" : "Phát tất cả";

    partial void OnPriceLabelChanged(string value)
    {
        OnPropertyChanged(nameof(HasPrice));
        OnPropertyChanged(nameof(ScriptSubLabel));
    }
    public bool HasPrice => !string.IsNullOrWhiteSpace(PriceLabel);

    public ObservableCollection<CreateAvatarMediaItemVm> Videos { get; } = new();

    /// <summary>Giá hiện tại của sản phẩm; rỗng = chưa có.</summary>
    [ObservableProperty] private string _livePrice = "";

    private void OnVideosChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        foreach (CreateAvatarMediaItemVm old in e.OldItems ?? Array.Empty<CreateAvatarMediaItemVm>())
            old.PropertyChanged -= OnVideoPropertyChanged;
        foreach (CreateAvatarMediaItemVm added in e.NewItems ?? Array.Empty<CreateAvatarMediaItemVm>())
            added.PropertyChanged += OnVideoPropertyChanged;
        // A Reset carries no OldItems, so handlers on removed items can't be detached here.
        // Removing then re-adding on each remaining item leaves exactly one subscription each,
        // because -= on a handler that isn't attached does nothing.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            foreach (CreateAvatarMediaItemVm video in Videos)
            {
                video.PropertyChanged -= OnVideoPropertyChanged; // tránh double-subscribe nếu Reset gọi nhiều lần
                video.PropertyChanged += OnVideoPropertyChanged;
            }
        // OrderIndex is 1-based and rewritten for every clip on every change, moves included. Role
        // codes follow list position, not OrderIndex.
        for (int i = 0; i < Videos.Count; i++) Videos[i].OrderIndex = i + 1;
        RenumberRoleCodes();
        NotifyRoles();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasVideos));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(CountLabel));
        OnPropertyChanged(nameof(ShowVideoTable));
        OnPropertyChanged(nameof(CanPlayAll));
    }

    public bool IsEmpty => Videos.Count == 0;
    public bool HasVideos => Videos.Count > 0;

    /// <summary>True khi nhóm đã gán sản phẩm và không còn video.</summary>
    public bool CanRemove => !IsUnassigned && Videos.Count == 0;

    /// <summary>Nhãn ngắn — số video của nhóm.</summary>
    public string CountLabel => Videos.Count == 0 ? "Chưa có video" : $"{Videos.Count} video";

    // ── Kịch bản theo VAI ────────────────────────────────────────────────────

    public string RoleSummary
    {
        get
        {
            // Hidden clips are left out of the summary but still get a role code.
            var visible = Videos.Where(v => !v.IsHiddenInScript).ToList();
            if (visible.Count == 0) return "";
            var parts = new List<string>();
            Add("Mở đầu", visible.Count(v => v.ClipKind == "intro"));
            // The pattern binds before &&, so this reads as (kind is product, other or empty) and
            // not silent. Silent clips of these kinds are counted under "Chờ" instead.
            Add("Giới thiệu", visible.Count(v => v.ClipKind is "product" or "other" or "" && !v.IsSilent));
            Add("Chốt đơn", visible.Count(v => v.ClipKind == "cta"));
            Add("Trả lời", visible.Count(v => v.ClipKind == "faq"));
            Add("Câu nối", visible.Count(v => v.ClipKind == "filler"));
            Add("Chờ", visible.Count(v => v.IsSilent || v.ClipKind == "idle"));
            Add("Hạ", visible.Count(v => v.ClipKind == "outro"));
            Add("Chuyển SP", visible.Count(v => v.ClipKind == "transition"));
            Add("Mở lời", visible.Count(v => v.ClipKind is "reply_open" or "switch_open"));
            Add("Clip trả lời", visible.Count(v => v.ClipKind is "reply_promo" or "reply_ai" or "reply_general"));
            Add("Chào khách", visible.Count(v => v.ClipKind == "welcome"));
            return string.Join(" · ", parts);
            void Add(string label, int n) { if (n > 0) parts.Add($"{label} {n}"); }
        }
    }

    public bool HasRoleSummary => RoleSummary.Length > 0;

    /// <summary>Chữ cái vai trò cho mã clip; clip im lặng luôn là C, vai không rõ là G.</summary>
    internal static string RoleLetterOf(string kind, bool silent) => silent ? "C" : kind switch
    {
        "intro" => "M",
        "faq" => "T",
        "filler" => "N",
        "idle" => "C",
        "outro" => "H",
        "transition" => "CT",
        "reply_open" => "XT",
        "switch_open" => "CY",
        "reply_promo" => "KM",
        "reply_ai" => "AI",
        "reply_general" => "HC",
        "welcome" => "CK",
        _ => "G"
    };

    /// <summary>Đánh lại mã của toàn nhóm theo vai (AO01_G1, AO01_G2, AO01_M1...);
    /// không có ShortCode thì mã chỉ gồm chữ cái vai và số thứ tự (G1, M1...).</summary>
    private void RenumberRoleCodes()
    {
        var counters = new Dictionary<string, int>();
        foreach (var video in Videos)
        {
            string letter = RoleLetterOf(video.ClipKind, video.IsSilent);
            // The first clip of a letter finds no entry, so GetValueOrDefault gives 0 and the
            // count starts at 1.
            counters[letter] = counters.GetValueOrDefault(letter) + 1;
            // Codes count per letter in Videos order, so moving a clip renumbers the group. Silent
            // clips and "idle" clips both take C and share one counter. For example, with
            // ShortCode "AO01" and clips [intro, product, idle, silent product], the codes are
            // AO01_M1, AO01_G1, AO01_C1, AO01_C2.
            video.RoleCode = (ShortCode.Length > 0 ? ShortCode + "_" : "") + letter + counters[letter];
        }
    }

    /// <summary>
    /// Hide or show changes on a clip don't come through here, so they neither renumber nor refresh
    /// the summary.
    /// </summary>
    private void OnVideoPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Chỉ khi vai của clip đổi mới đánh lại mã.
        if (e.PropertyName is nameof(CreateAvatarMediaItemVm.ClipKind) or nameof(CreateAvatarMediaItemVm.IsSilent))
            RenumberRoleCodes();
    }

    /// <summary>
    /// This only raises the summary properties. It does not recompute role codes.
    /// </summary>
    public void NotifyRoles()
    {
        OnPropertyChanged(nameof(RoleSummary));
        OnPropertyChanged(nameof(HasRoleSummary));
    }
}
