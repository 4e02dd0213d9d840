/*
 * Drives the shell's avatar create/edit/detail modal, the "add avatar" tile on the home rail, and
 * clip-based replies to live comments. Form state lives in CreateAvatarMediaItems and a few mode
 * flags. Many derived properties read that state, so every change has to be followed by
 * NotifyCreateAvatarMediaUi or NotifyCreateAvatarPreviewUi to refresh the bindings. Video
 * thumbnails are captured on a worker thread and written back through the WPF dispatcher. For live
 * comments, HandleClipReplyComment records demands (switch, reply, welcome) in _clipPending.
 * ClipReplyReplan then discards the queued next clip while it can still change, and
 * ClipReplyPlanNext asks ClipReplyCycle for a new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain.Library;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Infrastructure;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// ViewModel chính của shell.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>Mode host nhép miệng.</summary>
    public const string AvatarModeLipsync = "lipsync";

    /// <summary>Hàng đầu rail "Tạo mới" — ô tạo avatar luôn nằm đầu hàng, bên trái avatar mẫu.</summary>
    public const string AddAvatarSlotId = "__add_avatar__";

    /// <summary>
    /// Last first-video path seen by NotifyCreateAvatarMediaUi; the preview epoch is bumped only
    /// when this changes.
    /// </summary>
    private string? _createAvatarPreviewFirstPath;

    /// <summary>
    /// Tag that marks the add slot as the seller variant; EnsureAddAvatarSlot compares against it
    /// to tell the two slot variants apart.
    /// </summary>
    private const string SellerAddAvatarTag = "Avatar riêng của bạn";

    private const string TemplateEditorEmail = "editor@studio-vendor.example";

    // Quyền/vai trò của người dùng đăng nhập — dùng để xét quyền sửa avatar catalog.
    private readonly List<string> _authPermissions = new();
    /// <summary>
    /// Role names checked case-insensitively by IsAvatarCatalogEditor, alongside _authPermissions.
    /// </summary>
    private readonly List<string> _authRoles = new();

    // Lần chuyển clip gần nhất theo sản phẩm — chống chuyển dồn dập (HostProductClipCooldown).
    private readonly Dictionary<Guid, DateTime> _hostProductCooldown = [];
    /// <summary>
    /// Per-product minimum gap between automatic clip switches; for example, a switch at 10:00:00
    /// blocks another switch to that product until 10:01:00.
    /// </summary>
    private static readonly TimeSpan HostProductClipCooldown = TimeSpan.FromSeconds(60);

    /// <summary>Quyền được sửa/xóa/tạo avatar (catalog hoặc riêng seller).</summary>
    public const string PermAvatarsEdit = "avatars.edit";

    // ─────────────────────────────────────────────────────────────────────────
    // Lịch phát clip — thuần logic ở <see cref="ClipReplyCycle"/>, host ở đây
    // ─────────────────────────────────────────────────────────────────────────

    private const string CycleReason = "Theo vai trò";
    /// <summary>
    /// One shared random source for ClipReplyCycle.Next, so consecutive plans draw from one
    /// sequence.
    /// </summary>
    private readonly Random _cycleRng = new();

    /// <summary>
    /// Option order matters: index 0 is the fallback when a code is not found.
    /// </summary>
    public IReadOnlyList<ClipKindOption> AvatarRecommendedModeOptions { get; } =
    [
        ClipKindOption.VideoGioiThieu,
        new(AvatarModeLipsync, "Host nhép miệng"),
    ];

    /// <summary>
    /// The recommended mode can be picked only while creating a new avatar, not while editing an
    /// existing one or viewing details.
    /// </summary>
    public bool CanChangeAvatarRecommendedMode => CanEditCreateAvatar && !IsCreateAvatarEditMode;

    /// <summary>
    /// Looks up the option whose code is "video" and falls back to the first option if none
    /// matches.
    /// </summary>
    private ClipKindOption VideoLibraryMode =>
        AvatarRecommendedModeOptions.FirstOrDefault(o => o.Code == "video") ?? AvatarRecommendedModeOptions[0];

    /// <summary>
    /// A null mode counts as not lipsync, so the video captions and hints apply.
    /// </summary>
    private bool IsAvatarRecommendedLipsync => CreateAvatarRecommendedMode?.Code == AvatarModeLipsync;

    public bool ShowAvatarAddProductButton => ShowCreateAvatarEditorChrome && !IsAvatarRecommendedLipsync;

    public string AvatarVideosCaption => IsAvatarRecommendedLipsync
        ? "Video để host nhép miệng — câu thoại theo sản phẩm đặt trong kịch bản phiên live. Kéo video sang trái / phải để đổi thứ tự."
        : "Video gom theo sản phẩm — khách hỏi sản phẩm nào, phiên live phát video đó. Kéo video sang trái / phải để đổi thứ tự.";

    private string NewAvatarHint => IsAvatarRecommendedLipsync
        ? "Bấm “+ Thêm video” để thêm video host nhép miệng (cùng tỉ lệ khung hình)."
        : "Bấm “+ Thêm video” ở Giới thiệu chung, hoặc “+ Sản phẩm” để thêm video theo sản phẩm (cùng tỉ lệ khung hình).";

    public bool CreateAvatarModeIsVideo => CreateAvatarRecommendedMode?.Code != AvatarModeLipsync;

    public bool CreateAvatarModeIsLipsync => CreateAvatarRecommendedMode?.Code == AvatarModeLipsync;

    [RelayCommand]
    private void SetCreateAvatarRecommendedMode(string code)
    {
        // Ignores the command while the mode is locked, so edit and detail modes keep their loaded
        // mode.
        if (!CanChangeAvatarRecommendedMode) return;
        // An unknown code selects the first option rather than leaving the mode null.
        CreateAvatarRecommendedMode = AvatarRecommendedModeOptions.FirstOrDefault(o => o.Code == code)
            ?? AvatarRecommendedModeOptions[0];
    }

    public ObservableCollection<string> CreateAvatarGenderOptions { get; } =
    [
        "Nam",
        "Nữ",
    ];

    /// <summary>
    /// Default age buckets; SyncCreateAvatarAgeOptions replaces them with the catalog names.
    /// </summary>
    public ObservableCollection<string> CreateAvatarAgeOptions { get; } =
    [
        "16-20",
        "20-30",
        "30-40",
        "40-50",
        "Trên 50",
    ];

    /// <summary>Giọng chọn cho avatar.</summary>
    public ObservableCollection<HomeVoiceSampleVm> CreateAvatarVoiceOptions { get; } = [];

    /// <summary>Video và ảnh của avatar đang tạo/sửa.</summary>
    public ObservableCollection<CreateAvatarMediaItemVm> CreateAvatarMediaItems { get; } = [];
    /// <summary>
    /// Aspect ratio of the first video with a usable ratio, or 0 when there is none; set by
    /// RecomputeCreateAvatarCanonicalAspect.
    /// </summary>
    public double CreateAvatarCanonicalAspect { get; private set; }

    private void SyncCreateAvatarAgeOptions()
    {
        // Fallback ranges are applied first, so CatalogAvatarAgeRangeNames has something to copy
        // even without catalog data.
        ApplyFallbackAvatarAgeRanges();
        // The bound collection is cleared and refilled rather than replaced, so the view keeps its
        // binding.
        CreateAvatarAgeOptions.Clear();
        foreach (var name in CatalogAvatarAgeRangeNames)
            CreateAvatarAgeOptions.Add(name);
    }

    /// <summary>
    /// Any one of four checks grants catalog editing: two permission names, one role, or an exact
    /// email match. All comparisons ignore case.
    /// </summary>
    public bool IsAvatarCatalogEditor =>
        _authPermissions.Contains("catalog.avatar.write", StringComparer.OrdinalIgnoreCase)
        || _authPermissions.Contains("catalog.manage", StringComparer.OrdinalIgnoreCase)
        || _authRoles.Contains("catalog_editor", StringComparer.OrdinalIgnoreCase)
        || string.Equals(CurrentUserEmail, TemplateEditorEmail, StringComparison.OrdinalIgnoreCase);

    public bool HasCreateAvatarPosterPreview => CreateAvatarPosterPreview != null;
    public bool HasCreateAvatarVideos => CreateAvatarMediaItems.Any(x => x.IsVideo);
    public bool HasCreateAvatarMedia => CreateAvatarMediaItems.Count > 0;
    public bool ShowCreateAvatarPreviewPoster => !HasCreateAvatarVideos && HasCreateAvatarPosterPreview;
    public bool ShowCreateAvatarPreviewVideo => HasCreateAvatarVideos;
    /// <summary>
    /// Empty means no image at all, not just no poster: a video thumbnail also counts as an image.
    /// </summary>
    public bool ShowCreateAvatarPreviewEmpty => CreateAvatarPreviewImage == null;
    public ImageSource? CreateAvatarPreviewImage
    {
        get
        {
            // Preview source priority: the first video's large frame, then the poster, then the
            // first video's small thumbnail, else null.
            var firstVideo = CreateAvatarMediaItems.FirstOrDefault(x => x.IsVideo);
            if (firstVideo?.PreviewFrame != null) return firstVideo.PreviewFrame;
            if (HasCreateAvatarPosterPreview) return CreateAvatarPosterPreview;
            return firstVideo?.Thumb;
        }
    }
    /// <summary>
    /// While content is loading the skeleton is shown instead, so the save spinner appears only for
    /// a real save.
    /// </summary>
    public bool ShowCreateAvatarSaveBusy => CreateAvatarBusy && !IsCreateAvatarContentLoading;
    /// <summary>Skeleton nội dung avatar — nút Đóng vẫn dùng được.</summary>
    public bool ShowCreateAvatarContentSkeleton => IsCreateAvatarContentLoading;

    /// <summary>Đóng/hủy modal — kể cả lúc tải nhưng KHÔNG lúc đang lưu.</summary>
    public bool CanCloseCreateAvatar => !CreateAvatarBusy;

    /// <summary>Form inspector tương tác được — chỉ khi không skeleton.</summary>
    public bool CanInteractCreateAvatar => !CreateAvatarBusy && !IsCreateAvatarContentLoading;

    /// <summary>
    /// Editing needs the form to be outside detail mode and neither saving nor loading.
    /// </summary>
    public bool CanEditCreateAvatar => !IsCreateAvatarDetailMode && !CreateAvatarBusy && !IsCreateAvatarContentLoading;
    /// <summary>
    /// Edit mode is inferred from a loaded avatar id outside detail mode; with no id the form is
    /// creating a new avatar.
    /// </summary>
    public bool IsCreateAvatarEditMode => !IsCreateAvatarDetailMode && !string.IsNullOrWhiteSpace(CreateAvatarDetailId);
    public bool ShowCreateAvatarEditorChrome => !IsCreateAvatarDetailMode;
    /// <summary>
    /// Rights confirmation is asked only when creating, never when editing or viewing.
    /// </summary>
    public bool ShowCreateAvatarRightsConfirm => !IsCreateAvatarDetailMode && !IsCreateAvatarEditMode;
    public bool ShowCreateAvatarSaveButton => !IsCreateAvatarDetailMode;
    /// <summary>Nhãn khối Thông tin Avatar.</summary>
    public string CreateAvatarInfoHeader => "Thông tin Avatar";
    public bool ShowClearCreateAvatarPoster => !IsCreateAvatarDetailMode && HasCreateAvatarPosterPreview;

    /// <summary>
    /// The owner flag is a plain field, so the title and subtitle that read it must be raised by
    /// hand.
    /// </summary>
    private void SetCreateAvatarTarget(bool isCatalog)
    {
        _createAvatarIsCatalog = isCatalog;
        OnPropertyChanged(nameof(CreateAvatarModalTitle));
        OnPropertyChanged(nameof(CreateAvatarModalSubtitle));
    }

    /// <summary>Một tiêu đề cho modal này — cùng dùng cho tạo mới, sửa và xem chi tiết;
    /// khác nhau ở ngữ cảnh (ai sở hữu).</summary>
    public string CreateAvatarModalTitle
    {
        get
        {
            // Detail mode is checked before edit mode, so detail wins if both flags would apply.
            if (IsCreateAvatarDetailMode) return "Chi tiết Avatar";
            if (IsCreateAvatarEditMode) return "Chỉnh sửa Avatar";
            return _createAvatarIsCatalog ? "Tạo Avatar catalog" : "Tạo avatar của bạn";
        }
    }

    public string CreateAvatarModalSubtitle
    {
        get
        {
            if (IsCreateAvatarDetailMode)
                return "Avatar mẫu · các video của host (chỉ xem) — dùng avatar trong Kịch bản live";
            // The audience text depends only on the owner flag, which SetCreateAvatarTarget keeps
            // in step with the title.
            var audience = _createAvatarIsCatalog
                ? "PO · catalog"
                : "chỉ workspace của bạn thấy avatar này";
            return $"Các video của một host, cùng tỉ lệ khung hình · {audience}";
        }
    }

    public string CreateAvatarCloseLabel =>
        IsCreateAvatarDetailMode ? "Đóng" : "Hủy";

    public string CreateAvatarSaveLabel =>
        IsCreateAvatarEditMode ? "Lưu thay đổi" : "Lưu avatar";

    /// <summary>
    /// The busy title follows the same detail, then edit, then create precedence as the modal
    /// title.
    /// </summary>
    public string CreateAvatarBusyTitle =>
        IsCreateAvatarDetailMode ? "Đang tải avatar" :
        IsCreateAvatarEditMode ? "Đang cập nhật avatar" : "Đang lưu avatar";
    /// <summary>
    /// Counts only videos against MaxCreateAvatarVideos; images do not use up the limit.
    /// </summary>
    public bool CanAddCreateAvatarVideo => CanEditCreateAvatar
        && CreateAvatarMediaItems.Count(x => x.IsVideo) < MaxCreateAvatarVideos;
    public bool HasCreateAvatarRatioWarning => !string.IsNullOrWhiteSpace(CreateAvatarRatioWarning);

    public string CreateAvatarPreviewMeta
    {
        get
        {
            // With one video the meta shows its file name; with three it shows "Loop 3 video".
            var videos = CreateAvatarMediaItems.Where(x => x.IsVideo).Select(x => x.Path).ToList();
            if (videos.Count > 0)
                return videos.Count == 1
                    ? CreateAvatarMediaItems.First(x => x.IsVideo).FileName
                    : $"Loop {videos.Count} video";
            // Path.GetFileName returns null only for a null path, which falls back to the text
            // "Poster".
            if (HasCreateAvatarPosterPreview)
                return Path.GetFileName(CreateAvatarPosterPath) ?? "Poster";
            return "Chọn poster hoặc thêm video để xem preview";
        }
    }

    /// <summary>
    /// Drops entries whose file no longer exists, so this list can be shorter than the number of
    /// video items.
    /// </summary>
    public IReadOnlyList<string> GetCreateAvatarPreviewVideoPaths() =>
        CreateAvatarMediaItems.Where(x => x.IsVideo && File.Exists(x.Path)).Select(x => x.Path).ToList();

    private void NotifyCreateAvatarMediaUi()
    {
        // The aspect is recomputed before notifying, so the ratio bindings read the new value.
        RecomputeCreateAvatarCanonicalAspect();
        OnPropertyChanged(nameof(HasCreateAvatarVideos));
        OnPropertyChanged(nameof(HasCreateAvatarMedia));
        OnPropertyChanged(nameof(CanAddCreateAvatarVideo));
        OnPropertyChanged(nameof(HasCreateAvatarRatioWarning));
        NotifyCreateAvatarPreviewUi();
        // With no video the path is "". Because the field starts null, the first call always bumps
        // the epoch once.
        var firstVideo = GetCreateAvatarPreviewVideoPaths().FirstOrDefault() ?? "";
        // The comparison ignores case, so a path that differs only in letter case does not restart
        // the preview.
        if (!string.Equals(firstVideo, _createAvatarPreviewFirstPath, StringComparison.OrdinalIgnoreCase))
        {
            _createAvatarPreviewFirstPath = firstVideo;
            CreateAvatarPreviewEpoch++;
        }
    }

    /// <summary>
    /// Videos with a ratio of 0.01 or less are treated as unmeasured and skipped.
    /// </summary>
    private void RecomputeCreateAvatarCanonicalAspect()
    {
        // Clip chuẩn = video đầu tiên có tỉ lệ khung hình hợp lệ.
        var first = CreateAvatarMediaItems.FirstOrDefault(x => x.IsVideo && x.AspectRatio > 0.01);
        CreateAvatarCanonicalAspect = first?.AspectRatio ?? 0;
    }

    /// <summary>Preview thumbnail chỉ sinh khi admin upload/xem — không chạy khi mở app.</summary>
    private void QueueAvatarVideoThumbnail(CreateAvatarMediaItemVm? item)
    {
        // Returns early for images, for null items, and when a thumbnail already exists, so repeat
        // calls do no extra work.
        if (item == null || !item.IsVideo || item.HasThumb) return;
        // The path is copied before the background task starts, so the worker reads a local value
        // rather than the item.
        var path = item.Path;
        _ = Task.Run(() =>
        {
            ImageSource? thumb = null;
            // Capture failures are swallowed and treated like a missing thumbnail; the item simply
            // stays without one.
            try { thumb = MediaThumbnailGenerator.TryCaptureVideoThumbnail(path); }
            catch { }
            if (thumb == null) return;
            // Without a running WPF application there is no dispatcher to publish to, so the
            // result is dropped.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            // Khung hình lớn cho preview — chỉ với video đầu tiên.
            ImageSource? frame = null;
            // The collection belongs to the UI thread, so the first-video check runs synchronously
            // through the dispatcher. Only that item pays for the larger frame.
            if (dispatcher.Invoke(() => CreateAvatarMediaItems.FirstOrDefault(x => x.IsVideo) == item))
            {
                try
                {
                    var write = MediaThumbnailGenerator.TryWriteVideoFrame(path, 720);
                    frame = SessionThumbnailStore.LoadForUi(write, 1080);
                }
                catch { }
            }
            // Results are applied at Background priority on the UI thread, after the item is
            // checked to still be in the list.
            dispatcher.BeginInvoke(() =>
            {
                if (frame != null) item.PreviewFrame = frame;
                if (!CreateAvatarMediaItems.Contains(item)) return;
                item.Thumb = thumb;
                // Không tăng epoch — đổi nguồn video lúc đang tải sẽ làm preview đen.
                NotifyCreateAvatarPreviewUi();
            }, DispatcherPriority.Background);
        });
    }

    /// <summary>
    /// Raises every preview-derived property together, because they all read the same media list
    /// and poster.
    /// </summary>
    private void NotifyCreateAvatarPreviewUi()
    {
        OnPropertyChanged(nameof(ShowCreateAvatarPreviewPoster));
        OnPropertyChanged(nameof(ShowCreateAvatarPreviewVideo));
        OnPropertyChanged(nameof(ShowCreateAvatarPreviewEmpty));
        OnPropertyChanged(nameof(CreateAvatarPreviewMeta));
        OnPropertyChanged(nameof(CreateAvatarPreviewImage));
    }

    private void EnsureAddAvatarSlot()
    {
        // Finds the existing add slot, if there is one, so it can be reused, replaced or moved.
        var slot = HomeAvatarSamples.FirstOrDefault(a => a.IsAddSlot);
        var wantSellerCopy = !IsAvatarCatalogEditor;
        // Parsed as (Tag == SellerAddAvatarTag) != wantSellerCopy. A seller slot shown to a
        // catalog editor, or the reverse, is removed and rebuilt.
        if (slot != null && slot.Tag == SellerAddAvatarTag != wantSellerCopy)
        {
            HomeAvatarSamples.Remove(slot);
            slot = null;
        }

        // Sellers get a "Tạo avatar" tile inserted at index 0.
        if (wantSellerCopy && slot == null)
        {
            HomeAvatarSamples.Insert(0, new HomeAvatarSampleVm(
                AddAvatarSlotId,
                "Tạo avatar",
                SellerAddAvatarTag,
                "+",
                "#22C55E",
                isAddSlot: true));
            RefreshVisibleExploreAvatars();
            return;
        }

        // A slot that already matches is moved back to index 0 if other items pushed it down.
        if (slot != null)
        {
            if (HomeAvatarSamples.IndexOf(slot) != 0)
            {
                HomeAvatarSamples.Remove(slot);
                HomeAvatarSamples.Insert(0, slot);
            }
            RefreshVisibleExploreAvatars();
            return;
        }

        // Reached only by catalog editors with no slot, who get the catalog-labelled tile.
        HomeAvatarSamples.Insert(0, new HomeAvatarSampleVm(
            AddAvatarSlotId,
            "Thêm avatar",
            "PO · catalog",
            "+",
            "#22C55E",
            isAddSlot: true));
        RefreshVisibleExploreAvatars();
    }

    [RelayCommand]
    private async Task OpenCreateAvatarModalAsync(HomeAvatarSampleVm? card = null)
    {
        // A real card opens the detail view. Editing is allowed only if the card is manageable and
        // the user may edit avatars; a null card or the add slot opens an empty form.
        if (card is { IsAddSlot: false })
        {
            await OpenAvatarDetailAsync(card, editMode: card.CanManage && CanEditAvatars).ConfigureAwait(true);
        }
        else
        {
            OpenNewAvatarForm();
        }
    }

    private void OpenNewAvatarForm()
    {
        // The reset runs first, so the target, mode and status set below are not overwritten by
        // it.
        ResetCreateAvatarForm(false);
        SetCreateAvatarTarget(IsAvatarCatalogEditor);
        CreateAvatarMode = "video";
        CanEditClipTranscript = true;
        ShowCreateAvatarModal = true;
        // Bumping the epoch forces the preview to reload even though the first-video path may be
        // unchanged.
        CreateAvatarPreviewEpoch++;
        NotifyAvatarEditUi();
        // Started without awaiting, so the form opens while product groups load in the background.
        BuildAvatarProductGroupsAsync();
        // The hint is set last and depends on the recommended mode left by the reset.
        CreateAvatarStatus = NewAvatarHint;
    }

    [RelayCommand]
    private async Task EditHomeAvatarAsync(HomeAvatarSampleVm? card)
    {
        // The permission is checked before the card, so a denied user gets DenyWithout's handling
        // even for a null card.
        if (DenyWithout(PermAvatarsEdit)) return;
        if (card == null || !card.CanManage) return;
        await OpenAvatarDetailAsync(card, editMode: true).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task DeleteHomeAvatarAsync(HomeAvatarSampleVm? card)
    {
        if (DenyWithout(PermAvatarsEdit)) return;
        if (card == null || !card.CanManage || string.IsNullOrWhiteSpace(card.Id)) return;
        var choice = await RequestConfirmAsync(
            card.IsPrivate ? "Xóa avatar?" : "Xóa avatar catalog?",
            $"{(card.IsPrivate ? $"Xóa avatar {card.Name} của bạn?" : $"Xóa {card.Name} khỏi catalog?")} Thao tác không hoàn tác được.",
            "Xóa",
            "Giữ lại",
            primaryIsDanger: true);
        // Any answer other than the primary button cancels the delete.
        if (choice != StudioConfirmResult.Primary) return;
        if (!_remoteLibrary.IsConfigured) { LastError = "Chưa kết nối API."; return; }

        // The finally block always clears the busy state, whether the call fails, throws or
        // succeeds.
        IsBusy = true;
        BusyMessage = $"Đang xóa {card.Name}…";
        try
        {
            var ok = await _remoteLibrary.DeleteAiAvatarAsync(card.Id).ConfigureAwait(true);
            // A false result leaves the list as it is; the home data is reloaded only after a
            // successful delete.
            if (!ok)
                LastError = card.IsPrivate
                    ? "Không xóa được avatar."
                    : "Không xóa được avatar (kiểm tra quyền PO).";
            else
                await RefreshHomeFromApiAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { LastError = "Xóa avatar: " + ex.Message; }
        finally { IsBusy = false; BusyMessage = ""; }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Trao lượt trả lời giữa các video — xoá cảm giác host độc thoại
    // ─────────────────────────────────────────────────────────────────────────

    private ClipReplyPending _clipPending = ClipReplyPending.None;
    /// <summary>Bước chu kỳ đang phát (null = chưa phát).</summary>
    private ClipReplyStep? _clipOnAir;
    /// <summary>
    /// The step already queued after the one on air; it stays null until ClipReplyPlanNext
    /// succeeds.
    /// </summary>
    private ClipReplyStep? _clipNext;
    /// <summary>
    /// Marked volatile so reads on other threads see the latest write.
    /// </summary>
    private volatile bool _clipReplyActive;
    /// <summary>Lần chào khách gần nhất — cooldown chống chào dồn dập.</summary>
    private DateTime _clipWelcomeUtc = DateTime.MinValue;

    /// <summary>Plan video kế — thuần logic ở <see cref="ClipReplyCycle"/>.</summary>
    private void ClipReplyPlanNext()
    {
        // The planner gets the current clip set, the step on air and the pending demands, and may
        // return null when nothing can play next.
        var clips = PlannerClips();
        var step = ClipReplyCycle.Next(clips, _clipOnAir, _clipPending, _cycleRng, CycleOpts);
        if (step == null)
        {
            RefreshCycleAllowed();
            return;
        }

        // The pending state from before this step, and what the step served, are kept with it.
        // Demands the step satisfies are then cleared from _clipPending.
        var served = ClipReplyCycle.Serves(step, _clipOnAir);
        _clipNextPendingBefore = _clipPending;
        _clipNextServed = served;
        _clipPending = _clipPending with
        {
            Reply = served.Reply ? null : _clipPending.Reply,
            SwitchTo = served.Switch ? null : _clipPending.SwitchTo,
            Welcome = !served.Welcome && _clipPending.Welcome,
        };
        _clipNext = step;
        // Matches the session clip by local path, ignoring case, to get a title and product name;
        // otherwise the file name without extension is used.
        var sessionClip = _sessionClips.FirstOrDefault(c =>
            c.LocalPath is not null && string.Equals(c.LocalPath, step.Path, StringComparison.OrdinalIgnoreCase));
        _clipQueue.Enqueue(step.Path,
            sessionClip?.Title ?? Path.GetFileNameWithoutExtension(step.Path),
            sessionClip?.ProductName, CycleReason);
        RefreshCycleAllowed();
    }

    /// <summary>Plan lại clip kế khi nhu cầu thay đổi — chỉ khi clip kế còn đổi được.</summary>
    private void ClipReplyReplan()
    {
        // Nothing to replan until the cycle is active and something is on air.
        if (!_clipReplyActive || _clipOnAir == null) return;
        if (_clipNext != null)
        {
            // A next step already past its waiting slots is committed, so the call returns and the
            // new demand waits in _clipPending.
            if (_clipNext.Slot is not (ClipReplySlot.WaitingOnAir or ClipReplySlot.WaitingCrossfade)) return;
            // The planned step is being discarded, so the demands it would have served are
            // restored before it is dropped.
            RestoreServed();
        }
        RemoveCycleQueueItems();
        _clipNext = null;
        // Cleared together with _clipNext, so no served flags remain from a step that no longer
        // exists.
        _clipNextServed = default;
        ClipReplyPlanNext();
    }

    /// <summary>Tùy chọn chu kỳ đổi — đang phát thì plan lại, không thì bỏ trạng thái lịch.</summary>
    private void ClipReplyReplanForOptions()
    {
        // When the playlist is stopped there is nothing on air to replan around, so the state is
        // reset instead.
        if (!_playlist.IsRunning)
            ClipReplyReset();
        else
            ClipReplyReplan();
    }

    /// <summary>Phiên dừng — bỏ trạng thái lịch.</summary>
    private void ResetClipReply()
    {
        _clipReplyActive = false;
        _clipOnAir = null;
        _clipNext = null;
        _clipNextServed = default;
        _clipPending = ClipReplyPending.None;
    }

    /// <summary>Xếp comment khách vào lịch trả lời bằng clip: đổi sản phẩm, trả lời, chào khách hoặc bỏ qua.</summary>
    private void HandleClipReplyComment(string author, string message, SessionProductVm? product, bool isTest, CommentFeedRowVm? row)
    {
        // Falls back to OnAirProductId when no cycle step is on air yet.
        var onAirProductId = _clipOnAir?.ProductId ?? OnAirProductId;
        var route = ClipReplyRouter.Classify(message);

        // Khách nhắc sản phẩm khác sản phẩm đang phát ⇒ chuyển clip sau video hiện tại.
        var switchHandled = false;
        // A switch is queued only when another product is named and the message is either a switch
        // request or a promo comment that is not a question.
        if (product != null && product.Id != onAirProductId
            && (HostCommentMatcher.IsSwitchRequest(message)
                || (route == ClipReplyRoute.Promo && !ClipReplyRouter.LooksLikeQuestion(message))))
            switchHandled = QueueClipSwitch(author, message, product.Id, product.Name, isTest, row);

        // Ai and General replies are queued even if a switch was also queued, so one comment can
        // trigger both.
        switch (route)
        {
            case ClipReplyRoute.Ai:
            case ClipReplyRoute.General:
                QueueClipReply(author, message, ClipReplyRouter.GroupOf(route)!.Value, isTest, row);
                break;
            case ClipReplyRoute.Greeting:
                QueueClipWelcome(author, isTest, row);
                break;
            // A comment is marked skipped only when it has no reply route and did not cause a
            // switch.
            case ClipReplyRoute.None:
                if (!switchHandled)
                {
                    if (row != null) row.AiState = "Bỏ qua";
                    if (isTest)
                        HostActivity = "Comment không cần trả lời: “" + Short(message, 40) + "”.";
                }
                break;
            // Any other route is sent to RouteClipCommentAsync, which is started without awaiting,
            // unless a switch already handled the comment.
            default:
                if (switchHandled) return;
                RouteClipCommentAsync(author, message, isTest, row, product);
                break;
        }
    }

    /// <summary>Không phân loại được comment — câu hỏi thì trả lời bằng clip, còn lại bỏ qua.</summary>
    private void ClipFallback(string author, string message, bool isTest, CommentFeedRowVm? row, string why)
    {
        // When classification fails, a question still gets a reply clip in the Question group;
        // anything else is skipped.
        if (ClipReplyRouter.LooksLikeQuestion(message))
        {
            QueueClipReply(author, message, ClipReplyGroup.Question, isTest, row);
            return;
        }
        if (row != null) row.AiState = "Bỏ qua";
        if (isTest)
            HostActivity = "Không phân loại được comment (" + why + ") — không phải câu hỏi, bỏ qua.";
    }

    /// <summary>Khách đổi ý sang sản phẩm khác ⇒ chuyển qua clip sản phẩm đó sau video đang phát.</summary>
    private bool QueueClipSwitch(string author, string message, Guid productId, string productName,
        bool isTest, CommentFeedRowVm? row)
    {
        // The product must have clips in the active set and must not be switched off; otherwise
        // false lets the caller try other handling.
        var active = ClipReplyCycle.ActiveProducts(PlannerClips(), CycleOpts);
        if (!active.Contains(productId) || IsProductOff(productId))
        {
            if (isTest)
                HostActivity = $"{productName}: không có video giới thiệu trong phiên / đã dừng.";
            return false;
        }
        var now = DateTime.UtcNow;
        // Test comments skip both the cooldown and the auto-switch setting, but they still stamp
        // the cooldown below.
        if (!isTest && _hostProductCooldown.TryGetValue(productId, out var last) && now - last < HostProductClipCooldown)
            return false;
        if (!_sessionAi.AutoSwitchClip && !isTest)
        {
            HostActivity = $"Kịch bản đang tắt “Tự chuyển clip phù hợp” — không chuyển sang {productName} (@{author}).";
            return false;
        }
        // The time is recorded before queueing, so a burst of comments naming one product switches
        // only once per 60 seconds.
        _hostProductCooldown[productId] = now;
        _clipPending = _clipPending with { SwitchTo = productId };
        if (row != null) row.AiState = "✓ Chuyển sang " + productName;
        HostActivity = $"Chuyển sang {productName} sau video hiện tại — @{author}: “{Short(message, 40)}”.";
        if (!isTest)
            RunLogReply(author, message, "Chuyển sang " + productName, "reply-clip", productId, productName, null);
        // Replanning may swap the queued next clip for one of the new product.
        ClipReplyReplan();

        return true;
    }

    private void QueueClipWelcome(string author, bool isTest, CommentFeedRowVm? row)
    {
        // Kịch bản không có clip chào khách thì không chào.
        if (!ClipReplyCycle.HasWelcome(PlannerClips(), _clipOnAir?.ProductId))
        {
            if (row != null) row.AiState = "Bỏ qua · chưa có clip chào";
            if (isTest)
                HostActivity = "Kịch bản chưa có clip chào khách (Loại video “Chào người mới vào”).";
            return;
        }
        var now = DateTime.UtcNow;

        // Test comments bypass the welcome cooldown. Because _clipWelcomeUtc starts at MinValue,
        // the first real welcome always passes.
        if (!isTest && now - _clipWelcomeUtc < ClipWelcomeCooldown)
        {
            if (row != null) row.AiState = "Bỏ qua · vừa chào khách";
            return;
        }
        _clipWelcomeUtc = now;
        // Only a flag is set, so several greetings within one clip collapse into a single welcome.
        _clipPending = _clipPending with { Welcome = true };
        if (row != null) row.AiState = "✓ Clip chào khách";
        HostActivity = "Chào @" + author + " bằng clip chào khách sau video hiện tại.";
        ClipReplyReplan();
    }

    /// <summary>Khách mới vào phòng — chào bằng clip khi phiên đang phát trả lời bằng clip.</summary>
    internal void OnViewerJoined(string viewer)
    {
        // Welcomes run only while the studio is shown, the host is not paused, AI broadcast mode
        // is on and the clip cycle is active.
        if (!_clipReplyActive || !ShowStudio || IsHostPaused || !IsBroadcastModeAi) return;
        // A blank viewer name is replaced by "khách"; other names are trimmed. The call counts as
        // a real event, so the cooldown applies.
        QueueClipWelcome(string.IsNullOrWhiteSpace(viewer) ? "khách" : viewer.Trim(), false, null);
    }
}
