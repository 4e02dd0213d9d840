using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>Cài đặt phông xanh RIÊNG của từng sản phẩm. Sản phẩm KHÔNG có trong đây dùng cài đặt của
    /// cả phiên (<see cref="SessionChroma"/>).</summary>
    private readonly Dictionary<Guid, ChromaProfile> _productChroma = new();

    /// <summary>Bản ánh theo đường dẫn clip <b>để luồng làm video ĐỌC ĐỒNG BỘ</b> lúc tách phông. Thế hệ
    /// mới ghi bằng CẢ DICTIONARY MỚI rồi gán một lần — đọc không bao giờ thấy bản đang sửa nên không
    /// khoá.</summary>
    private volatile Dictionary<string, ChromaProfile> _chromaByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary><see cref="SessionChroma"/> giống nhau ở mọi clip → tính MỘT LẦN, không tính theo clip.</summary>
    private volatile ChromaProfile? _sessionChromaLive;
    /// <summary>Cài đặt của cả phiên TRƯỚC lúc chuyển sang sửa sản phẩm cụ thể — để khi bỏ tick “Cài
    /// riêng” thì hiện lại <b>cài đặt đang dùng</b>, không roll về 0 (sẽ tưởng mất thay đổi vừa làm).
    /// <c>null</c> khi đang thao tác cài đặt cả phiên.</summary>
    private ChromaProfile? _sessionChromaAside;

    /// <summary>Đang NẠP giá trị lên thanh chỉnh ảnh — lúc đó không được tưởng người dùng vừa sửa.</summary>
    private bool _loadingChromaControls;
    private List<ApiWorkspaceProduct>? _workspaceProductsCache;

    private IReadOnlyList<SessionClipInfo> _sessionClips = new List<SessionClipInfo>();

    private readonly ModeAPlaylistRunner _playlist;
    private RemoteLiveScript? _sessionLiveScript;

    private async Task<IReadOnlyList<ApiWorkspaceProduct>> LoadWorkspaceProductsAsync(bool force = false)
    {
        if (_workspaceProductsCache is not null && !force) return _workspaceProductsCache;

        var auth = _authStore.Load();
        // Missing login, workspace or backend returns empty without caching, so the next call
        // tries again.
        if (string.IsNullOrWhiteSpace(auth.AccessToken)
            || !Guid.TryParse(auth.WorkspaceId, out var ws)
            || string.IsNullOrWhiteSpace(BackendUrl))
            return Array.Empty<ApiWorkspaceProduct>();

        try
        {
            var page = await _apiClient.ListWorkspaceProductsAsync(BackendUrl, auth.AccessToken, ws, null, cancellationToken: default).ConfigureAwait(true);
            _workspaceProductsCache = [.. page.Items];
        }
        catch
        {
            // On failure the previous list is kept. If nothing was cached yet, an empty list is
            // cached, and later non-forced calls return it without retrying.
            _workspaceProductsCache ??= new List<ApiWorkspaceProduct>();
        }

        return _workspaceProductsCache;
    }

    // ── Teleprompter ──────────────────────────────────────────────────────
    public ObservableCollection<TeleprompterLineVm> TeleprompterLines { get; } = [];

    public TeleprompterLineVm? TeleprompterCurrent =>
        TeleprompterIndex >= 0 && TeleprompterIndex < TeleprompterLines.Count
            ? TeleprompterLines[TeleprompterIndex] : null;

    public TeleprompterLineVm? TeleprompterNextLine =>
        TeleprompterIndex + 1 < TeleprompterLines.Count
            ? TeleprompterLines[TeleprompterIndex + 1] : null;

    public string TeleprompterCounter =>
        TeleprompterLines.Count > 0
            ? $"{TeleprompterIndex + 1}/{TeleprompterLines.Count}" : "0/0";

    public bool HasTeleprompterLines => TeleprompterLines.Count > 0;

    private void RebuildTeleprompter()
    {
        TeleprompterLines.Clear();
        var n = 0;

        var script = _sessionLiveScript;
        foreach (var line in script?.Lines ?? [])
        {
            if (string.IsNullOrWhiteSpace(line.Text)) continue;
            // Blank lines are skipped and get no number, so numbers stay consecutive.
            TeleprompterLines.Add(new TeleprompterLineVm(++n, line.Text.Trim(), line.ProductName));
        }

        // Kịch bản không có lời thoại → lấy lời của từng clip.
        if (TeleprompterLines.Count == 0)
        {
            foreach (var clip in _sessionClips)
            {
                foreach (var sentence in SplitSentences(clip.Transcript))
                    TeleprompterLines.Add(new TeleprompterLineVm(++n, sentence, clip.ProductName));
            }
        }

        TeleprompterIndex = 0;
        // Setting the index to 0 raises no change when it was already 0. The lines behind it have
        // changed, so the index-change handling is run explicitly.
        OnTeleprompterIndexChanged(0);
        OnPropertyChanged(nameof(HasTeleprompterLines));
    }

    private static IEnumerable<string> SplitSentences(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        var buf = new System.Text.StringBuilder();
        foreach (var ch in text.Trim())
        {
            buf.Append(ch);
            // Pattern "or" binds tighter than "&&", so this splits only at a terminator and only
            // once the trimmed buffer holds at least 12 characters. Shorter pieces keep growing:
            // "Dạ. Chị ơi mua đi." stays one line because "Dạ." is only 3 characters.
            if (ch is '.' or '?' or '!' or '\n' && buf.ToString().Trim().Length >= 12)
            {
                yield return buf.ToString().Trim();
                buf.Clear();
            }
        }
        // Trailing text without a terminator is still emitted, even if it is under 12 characters.
        if (buf.ToString().Trim() is { Length: > 0 } rest) yield return rest;
    }

    [RelayCommand]
    private void OpenTeleprompter()
    {
        RebuildTeleprompter();
        ShowTeleprompter = true;
    }

    [RelayCommand]
    private void CloseTeleprompter() => ShowTeleprompter = false;

    [RelayCommand]
    private void TeleprompterNext()
    {
        // Stays on the last line instead of wrapping.
        if (TeleprompterIndex + 1 < TeleprompterLines.Count)
            TeleprompterIndex++;
    }

    [RelayCommand]
    private void TeleprompterPrevious()
    {
        if (TeleprompterIndex > 0)
            TeleprompterIndex--;
    }

    /// <summary>Cài đặt phông xanh ĐANG nhập trên thanh chỉnh (áp dụng cho cả phiên / cho sản phẩm
    /// đang chọn tuỳ chế độ).</summary>
    private ChromaProfile ChromaFromControls() => new(ChromaEnabled, ChromaColor, ChromaSimilarity, ChromaSmoothness,
        ChromaSpill, ChromaOpacity, ChromaContrast, ChromaBrightness, ChromaGamma);

    /// <summary>Cài đặt của CẢ PHIÊN.</summary>
    private ChromaProfile SessionChroma => _sessionChromaAside ?? ChromaFromControls();

    /// <summary>Clip nào dùng cài đặt nào: của sản phẩm nếu sản phẩm đó cài riêng, ngược lại của phiên.</summary>
    private ChromaProfile ResolveChromaProfile(string? path)
        => path is not null && _chromaByPath.TryGetValue(path, out var own) ? own! : _sessionChromaLive!;

    /// <summary>Tính lại phạm vi từng cài đặt một lần cho cả hàng nghìn clip.</summary>
    private void RefreshChromaRouting()
    {
        // Readers fall back to this for any path not in the map, so this must be set at least once
        // before ResolveChromaProfile is called.
        _sessionChromaLive = SessionChroma;
        var map = new Dictionary<string, ChromaProfile>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in _sessionClips)
        {
            // Clips without a local file or a product never get an entry, so they always use the
            // session profile.
            if (c.LocalPath is not { } path || c.ProductId is not { } pid) continue;
            if (_productChroma.TryGetValue(pid, out var own)) map[path] = own;
        }
        // The complete map is published with one reference write. Readers on the video thread see
        // either the old map or the new one, never a half-built one.
        _chromaByPath = map;
    }


    // ── Phông xanh: từng sản phẩm tự chỉnh riêng ──────────────────────────

    /// <summary>Mục TRONG Ô CHỌN: “Cả phiên” + mọi sản phẩm (kèm dấu đánh dấu ai đang cài riêng).</summary>
    public IReadOnlyList<SettingsOption> ChromaTargetOptions
    {
        get
        {
            var list = new List<SettingsOption> { new("", "Cả phiên") };
            list.AddRange(SessionProducts.Select(p => new SettingsOption(p.Id.ToString("D"),
                p.Name + (_productChroma.ContainsKey(p.Id) ? " · cài riêng" : ""))));
            // A new collection is built on each get, so raising change for this property redraws
            // the "cài riêng" marks.
            return new CompactObservableCollection<SettingsOption>(list);
        }
    }


    /// <summary>
    /// An empty or non-GUID code means the whole session is targeted.
    /// </summary>
    private Guid? ChromaTargetProductId => Guid.TryParse(ChromaTargetCode, out var id) ? id : null;

    public bool ChromaTargetHasOwn
    {
        get => ChromaTargetProductId is { } id && _productChroma.ContainsKey(id);
        set
        {
            // Nothing happens when no product is targeted or the value is unchanged.
            if (ChromaTargetProductId is not { } id || value == ChromaTargetHasOwn) return;
            if (value)
            {
                // Tách RIÊNG: nhân cài đặt đang dùng cho sản phẩm này rồi mới cho sửa — không bắt
                // dựng lại từ 0.
                _productChroma[id] = SessionChroma;
            }
            else
            {
                _productChroma.Remove(id);
                // Bỏ tick thì phải HIỆN lại cài đặt đang thật sự dùng — nếu không bảng chỉnh vẫn hiện
                // giá trị vừa sửa, ai cũng tưởng vẫn còn riêng.
                LoadChromaControls(SessionChroma);
            }
            // Overrides change first, then routing, so ApplyChromaAsync sees the new per-clip
            // profiles.
            NotifyChromaTarget();
            RefreshChromaRouting();
            ApplyChromaAsync();
        }
    }

    /// <summary>Sửa được GIÁ TRỊ khi đang sửa cả phiên, hoặc đã tách riêng sản phẩm đang chọn.</summary>
    public bool CanEditChromaValues => !ChromaTargetIsProduct || ChromaTargetHasOwn;

    public string ChromaTargetHint
    {
        get
        {
            if (ChromaTargetProductId is not { } id)
                return _productChroma.Count == 0
                    ? "Mọi sản phẩm dùng cài đặt này."
                    : $"Sản phẩm không cài riêng dùng cài đặt này ({_productChroma.Count} sản phẩm đang cài riêng).";
            var name = SessionProducts.FirstOrDefault(p => p.Id == id)?.Name ?? "sản phẩm này";
            return ChromaTargetHasOwn
                ? "Áp dụng cho các clip của " + name + " (khi clip đó lên sóng)."
                : name + " đang dùng cài đặt của cả phiên. Bật “Cài riêng” khi clip của sản phẩm này quay phông màu khác.";
        }
    }

    private void NotifyChromaTarget()
    {
        OnPropertyChanged(nameof(ChromaTargetIsProduct));
        OnPropertyChanged(nameof(ChromaTargetHasOwn));
        OnPropertyChanged(nameof(CanEditChromaValues));
        OnPropertyChanged(nameof(ChromaTargetHint));
        OnPropertyChanged(nameof(ChromaTargetOptions));
        OnPropertyChanged(nameof(ChromaKeySwatch));
    }

    /// <summary>Nạp giá trị thanh chỉnh khi đổi SẢN PHẨM CHỈNH. Cờ chặn ở đây vì nạp bằng gán thuộc tính
    /// thường — cộng với bắt sự kiện gõ — sẽ GHI ĐÈ giá trị vừa đọc bằng đúng giá trị vừa nạp.</summary>
    private void LoadChromaControls(ChromaProfile p)
    {
        // The flag is reset in finally. If it stayed set after an exception, every later edit
        // would be silently dropped.
        _loadingChromaControls = true;
        try
        {
            ChromaEnabled = p.Enabled;
            ChromaColor = p.Color;
            ChromaSimilarity = p.Similarity;
            ChromaSmoothness = p.Smoothness;
            ChromaSpill = p.Spill;
            ChromaOpacity = p.Opacity;
            ChromaContrast = p.Contrast;
            ChromaBrightness = p.Brightness;
            ChromaGamma = p.Gamma;
        }
        finally { _loadingChromaControls = false; }
    }

    /// <summary>Gõ/kéo là ghi vào cài đặt riêng của sản phẩm đang chọn (nếu có) rồi tính lại phạm vi.</summary>
    private void CommitChromaEdit()
    {
        if (_loadingChromaControls) return;
        if (ChromaTargetProductId is { } id && _productChroma.ContainsKey(id))
            _productChroma[id] = ChromaFromControls(); // chỉ ghi khi đã tách riêng — không tự tách theo click
        // Routing is refreshed for session edits too, because SessionChroma may read the controls
        // directly.
        RefreshChromaRouting();
    }

    /// <summary>Clip bắt đầu xem thử = <b>của sản phẩm đang sửa phông xanh</b>, không lấy mặc định
    /// <c>[0]</c> — chỉnh sản phẩm nào thì THẤY chính sản phẩm đó đổi.</summary>
    private string? ChromaPreviewPath
    {
        get
        {
            if (ChromaTargetProductId is { } pid)
            {
                if (_sessionClips.FirstOrDefault(c => c.ProductId == pid && c.LocalPath is not null) is { } c)
                    return c.LocalPath;
                // A product with no local clip gives no preview. It does not fall back to another
                // product's clip.
                return null;
            }
            // Preview order for the session: the clip playing now, then the first library avatar,
            // then AvatarPath.
            return (_playlist.IsRunning ? _playlist.CurrentPath : null)
                ?? AvatarLibrary.FirstOrDefault()?.LocalPath ?? AvatarPath;
        }
    }

    /// <summary>Nạp từng sản phẩm tự phông xanh RIÊNG <b>lên session</b>. <paramref name="saved"/>
    /// null/rỗng (phiên cũ chưa có) = để mặc định ở mỗi sản phẩm.</summary>
    private void LoadProductChroma(Dictionary<string, ChromaProfile>? saved)
    {
        // Đang giữ cài đặt cả phiên bên ngoài (lúc sửa một sản phẩm) → nạp lại lên thanh chỉnh, không
        // thì thanh chỉnh cứ giữ giá trị của sản phẩm cũ.
        if (_sessionChromaAside is { } hadAside)
        {
            // The aside is cleared first so that, once the controls are reloaded, SessionChroma
            // reads them again.
            _sessionChromaAside = null;
            LoadChromaControls(hadAside);
        }
        // Every override is replaced by the saved set. Keys that are not GUIDs and null profiles
        // are skipped.
        _productChroma.Clear();
        foreach (var (key, p) in saved ?? new())
        {
            if (!Guid.TryParse(key, out var id) || p is null) continue;
            // Vẫn giữ cài đặt RIÊNG của sản phẩm này dù sản phẩm đó KHÔNG nằm trong phiên mới.
            _productChroma[id] = p;
        }
        // The backing field is written directly, which skips the generated setter and its change
        // hooks. Notification is raised by hand on the next line.
        _chromaTargetCode = "";
        OnPropertyChanged(nameof(ChromaTargetCode));
        NotifyChromaTarget();
        RefreshChromaRouting();
    }

    /// <summary>Cài đặt vừa tách riêng — ghi đủ từng sản phẩm TỪNG CÓ, để lưu đủ trong phiên.</summary>
    private Dictionary<string, ChromaProfile>? SnapshotProductChroma()
    {
        // The values on the controls for the product being edited are written first, so the
        // snapshot includes edits not yet committed.
        if (ChromaTargetProductId is { } cur && _productChroma.ContainsKey(cur))
            _productChroma[cur] = ChromaFromControls();
        // Null when there are no overrides. Keys use the "D" GUID format, which LoadProductChroma
        // parses back.
        return _productChroma.Count == 0 ? null
            : _productChroma.ToDictionary(kv => kv.Key.ToString("D"), kv => kv.Value);
    }

    /// <summary>Khoá so khớp tên: bỏ dấu tiếng Việt, chữ thường, ký tự khác chữ/số thành một dấu cách.</summary>
    private static string ClipMatchKey(string text)
    {
        // 'đ' and 'Đ' have no FormD decomposition, so they are mapped to 'd' and 'D' before
        // decomposing. Other accents split into base letter plus marks, and the marks are dropped
        // below.
        var decomposed = text.Replace('đ', 'd').Replace('Đ', 'D').Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (var ch in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');
        }
        // Runs of separators collapse to one space. "Dâu G1 · Mở đầu" gives "dau g1 mo dau", and
        // "dau_g1" gives "dau g1".
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    [RelayCommand]
    private async Task UpdateSessionClipsFromFolderAsync()
    {
        var script = _sessionLiveScript;
        if (script is null || string.IsNullOrWhiteSpace(script.AvatarId))
        {
            LastError = "Phiên chưa có kịch bản video.";
            return;
        }

        var dlg = new OpenFolderDialog
        {
            Title = "Thư mục chứa video đã làm lại (tên file = mã clip, vd dau_g1.mp4)",
        };
        if (dlg.ShowDialog() != true) return;

        // Only the top level of the folder is scanned. The extension check ignores case.
        var files = Directory.EnumerateFiles(dlg.FolderName)
            .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".mp4" or ".mov" or ".webm")
            .ToList();

        // Mỗi file khớp ĐÚNG MỘT clip: phần đầu tên file = mã clip.
        var plan = new List<(string ClipId, string Title, string FilePath)>();
        var unmatched = new List<string>();
        string Key(string s) => ClipMatchKey(s);
        foreach (var file in files)
        {
            var key = Key(Path.GetFileNameWithoutExtension(file));
            var candidates = script.Clips
                .Where(c => c.AvatarClipId is not null && (Key(c.Title) + " ").StartsWith(key + " ", StringComparison.Ordinal))
                .GroupBy(c => c.AvatarClipId!).Select(g => g.First())
                .ToList();
            // This list is only for the log. It also includes clips with no avatar clip id, which
            // can never be replaced.
            var allCandidates = script.Clips
                .Where(c => (Key(c.Title) + " ").StartsWith(key + " ", StringComparison.Ordinal))
                .ToList();
            LogAvatarBind($"CLIP FOLDER {Path.GetFileName(file)} → {string.Join(" | ", allCandidates.Select(c => $"{c.Title} src={c.Source} avatarClip={c.AvatarClipId ?? "-"} asset={c.AssetId}"))}");
            // A file is used only when exactly one avatar clip matches. Zero or several matches
            // both count as unmatched.
            if (candidates.Count == 1) plan.Add((candidates[0].AvatarClipId!, candidates[0].Title, file));
            else unmatched.Add(Path.GetFileName(file));
        }

        if (plan.Count == 0)
        {
            await RequestConfirmAsync("Không khớp video nào",
                "Tên file phải trùng phần đầu tên clip (vd dau_g1.mp4 ↔ “Dâu G1 · …”).", "Đóng", "", false, "");
            return;
        }
        if (await RequestConfirmAsync("Cập nhật video của phiên?",
                $"Thay {plan.Count} video bằng file trong thư mục (clip giữ nguyên vai trò, lời thoại, chủ đề)."
                + (unmatched.Count > 0 ? $"\n\nBỏ qua {unmatched.Count} file không khớp: {string.Join(", ", unmatched.Take(6))}" : ""),
                "Cập nhật", "Hủy", false, "") != StudioConfirmResult.Primary) return;

        var done = 0;
        var failed = new List<string>();
        // Busy state is cleared in finally, so a failure does not leave the screen blocked.
        IsBusy = true;
        try
        {
            foreach (var (clipId, title, filePath) in plan)
            {
                BusyMessage = $"Đang tải video {done + 1}/{plan.Count}: {title}";
                try
                {
                    // Each upload is independent. A false result or an exception is recorded and
                    // the loop continues, so done counts only successes.
                    var ok = await _remoteLibrary.ReplaceAiAvatarClipVideoAsync(script.AvatarId, clipId, filePath);
                    if (ok) done++;
                    else failed.Add(title);
                }
                catch (Exception ex) { failed.Add($"{title} ({ex.Message})"); }
            }
        }
        finally { IsBusy = false; BusyMessage = ""; }

        LogAvatarBind($"CLIP FOLDER update {done}/{plan.Count} from {dlg.FolderName}");
        // The script is reloaded even if every upload failed, so the session shows what the server
        // now holds.
        await ReloadSessionLiveScriptAsync(script.Id);
        HostActivity = $"Đã cập nhật {done}/{plan.Count} video từ thư mục."
            + (failed.Count > 0 ? " Lỗi: " + string.Join("; ", failed.Take(3)) : "");
    }
    /// <summary>Loại clip dùng khi xếp lịch: clip của một sản phẩm mà chưa gắn loại (hoặc “khác”) được
    /// coi là giới thiệu sản phẩm; clip không gắn sản phẩm thì không thể là giới thiệu sản phẩm.</summary>
    internal static string PlacementKind(string kind, Guid? productId)
    {
        if (productId is not null)
            return kind is null or "" or "other" ? "product" : kind;
        // A clip with no product is never "product", and a null kind becomes "other".
        return kind == "product" ? "other" : kind ?? "other";
    }

    /// <summary>The clip kinds a video can be tagged with, in the order the pickers show them.</summary>
    private static readonly IReadOnlyList<ClipKindOption> ClipKindOptionList =
    [
        new("intro", "Mở đầu"),
        new("product", "Giới thiệu"),
        new("cta", "Chốt đơn"),
        new("faq", "Trả lời"),
        new("filler", "Câu nối"),
        new("idle", "Chờ"),
        new("outro", "Hạ"),
        new("transition", "Chuyển SP"),
        new("reply_open", "Mở lời trả lời"),
        new("switch_open", "Chuyển theo yêu cầu"),
        new("reply_promo", "Trả lời: khuyến mãi"),
        new("reply_ai", "Trả lời: hỏi AI"),
        new("reply_general", "Trả lời: hỏi chung"),
        new("welcome", "Chào khách"),
        new("other", "Khác"),
    ];

    internal static string ClipKindLabelOf(string code)
        => ClipKindOptionList.FirstOrDefault(k => k.Code == code)?.Label ?? "Khác";

    public IReadOnlyList<ClipKindOption> ClipKindOptions => ClipKindOptionList;

    /// <summary>Gắn lại cho từng clip của bảng tạo avatar dữ liệu gắn clip lấy từ kho.</summary>
    private async Task ApplyClipBindingsToModalAsync(string avatarId)
    {
        var bindings = await _remoteLibrary.ListAvatarClipBindingsAsync(avatarId);
        foreach (var item in CreateAvatarMediaItems.Where(i => i.HasClip && i.AvatarId == avatarId))
            item.ApplyBinding(bindings.FirstOrDefault(b => string.Equals(b.ClipId, item.ClipId, StringComparison.Ordinal)));
    }

    public ObservableCollection<SessionProductVm> SessionProducts { get; } = new();
    public bool SessionProductsEmpty => SessionProducts.Count == 0;
}
