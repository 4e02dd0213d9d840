/*
 * Manages the avatar-creation modal's videos grouped by product: picking files, probing their
 * aspect ratio off the UI thread, placing them in product groups, moving and removing them, and
 * keeping the selected video's product selector in step. Each group holds the videos shown in its
 * row, while CreateAvatarMediaItems is the flat list used for the video cap and duplicate-path
 * checks, so adding goes through PickModalVideosAsync, which fills both. Saved clips the user
 * removes are kept in _removedAvatarClipIds until the save helpers, given an avatar id, delete
 * them, store transcripts and bindings and send the clip order. Product details are refreshed from
 * the workspace library, products can be cloned, and a saved clip can be transcribed remotely.
 */
namespace WelroVex.Studio.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using WelroVex.Studio.Domain.Library;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Re-entry guard for RefreshSelectedVideoProductOptions: while it rebuilds the options and
    /// sets SelectedAvatarVideoProduct, a nested call returns at once.
    /// </summary>
    private bool _syncingAvatarVideo;

    /// <summary>
    /// Label of the option with a null product id, which is always first in
    /// AvatarVideoProductOptions.
    /// </summary>
    private const string AvatarGeneralGroupName = "Giới thiệu chung";

    /// <summary>
    /// Group whose play-all is running, or null; StopAvatarPlayAll clears both its flag and this
    /// reference.
    /// </summary>
    private AvatarProductGroupVm _avatarPlayAllGroup;

    public bool ShowAvatarProductRows => !IsAvatarScriptView;
    public bool ShowAvatarScriptButton => !IsLipsyncAvatar;
    public ObservableCollection<AvatarScriptProductVm> AvatarScriptProducts { get; } = new();
    public bool HasAvatarScriptProducts => AvatarScriptProducts.Count > 0;

    private bool _createAvatarIsCatalog;
    /// <summary>
    /// Cap on video items in CreateAvatarMediaItems; PickModalVideosAsync accepts no files beyond
    /// it.
    /// </summary>
    private const int MaxCreateAvatarVideos = 12;
    private readonly IRemoteLibraryClient _remoteLibrary;

    private void StopAvatarPlayAll()
    {
        var g = _avatarPlayAllGroup;
        if (g is not null)
            g.IsPlayingAll = false;
        _avatarPlayAllGroup = null;
    }

    /// <summary>
    /// Adds the product to the local library only when its Id is not already there, then gets or
    /// creates its group and selects it; the hint points lipsync avatars to script lines and other
    /// avatars to adding videos.
    /// </summary>
    private void AddAvatarProductGroup(ApiWorkspaceProduct product)
    {
        if (_avatarProductLibrary.All(p => p.Id != product.Id))
            _avatarProductLibrary.Add(product);
        var group = EnsureAvatarGroup(product.Id, product.Name);
        SelectAvatarGroup(group);
        CreateAvatarStatus = IsLipsyncAvatar
            ? $"Đã thêm {product.Name} — thêm câu kịch bản cho sản phẩm này (hoặc “Lấy từ kịch bản AI”)."
            : $"Đã thêm {product.Name} — bấm “+ Thêm video” ở dòng sản phẩm, hoặc kéo video vào đó.";
    }

    [RelayCommand]
    private void RemoveAvatarProductGroup(AvatarProductGroupVm group)
    {
        // The unassigned group can never be removed.
        if (group is null || group.IsUnassigned)
            return;
        // Removal needs either the group's own CanRemove or permission to edit bindings.
        if (!group.CanRemove && !CanEditAvatarBindings)
            return;

        // Stops play-all first so _avatarPlayAllGroup never points at a group no longer in the
        // list.
        if (group.IsPlayingAll)
            StopAvatarPlayAll();
        if (ReferenceEquals(SelectedAvatarGroup, group))
            SelectedAvatarGroup = null;

        // Videos are kept, not dropped: each moves to the group with no product, loses its product
        // id and name, and kind "product" becomes "other". The loop walks a copy because it
        // removes from group.Videos.
        if (group.HasVideos)
        {
            var general = EnsureAvatarGroup(null, null);
            foreach (var v in group.Videos.ToList())
            {
                group.Videos.Remove(v);
                v.ProductId = null;
                v.ProductName = null;
                if (v.ClipKind == "product")
                    v.ClipKind = "other";
                general.Videos.Add(v);
            }

            CreateAvatarStatus = $"Đã xóa {group.Name} — video của sản phẩm chuyển về {general.Name}.";
        }

        AvatarProductGroups.Remove(group);
        // Script lines whose ProductId equals the group's lose their product; for a group without
        // a product id this matches lines without one.
        foreach (var line in AvatarScriptLines.Where(l =>
                     l.ProductId == group.ProductId || !l.ProductId.HasValue && !group.ProductId.HasValue))
        {
            line.ProductId = null;
            line.ProductName = null;
        }

        if (IsLipsyncAvatar)
            NotifyScriptUi();

        OnPropertyChanged(nameof(HasAvatarProductGroups));
        // Rebuilds the selector so the removed group no longer appears as an option.
        RefreshSelectedVideoProductOptions();
    }

    [RelayCommand]
    private async Task AddAvatarVideosToGroupAsync(AvatarProductGroupVm group)
    {
        if (group is null || !CanEditAvatarVideos || !CanAddCreateAvatarVideo)
            return;

        // The callback binds each accepted item: it takes the group's product id, takes the name
        // only for a product group, and is forced to kind "product" there; the general group keeps
        // the item's existing kind.
        var added = await PickModalVideosAsync(
            $"Chọn video · {group.Name}",
            item =>
            {
                item.ProductId = group.ProductId;
                item.ProductName = group.ProductId.HasValue ? group.Name : null;
                if (group.ProductId.HasValue)
                    item.ClipKind = "product";
                group.Videos.Add(item);
            }).ConfigureAwait(true);

        CreateAvatarStatus = added > 0
            ? $"Đã thêm {added} video vào {group.Name}."
            : "Không thêm được video.";
        // The callback appends, so the last video is the one added most recently.
        if (added > 0)
            SelectAvatarVideo(group.Videos[^1]);
    }

    /// <summary>
    /// Drop handler; index is the insert position counted before the video is taken out. Within one
    /// group a later index is decremented because removal shifts items down: moving from 1 to drop
    /// index 3 among 4 videos gives 2, clamped to 0..3, so Move(1, 2). Across groups the insert
    /// index is clamped to 0..Count and the video is rebound; only a product target promotes kind
    /// "other" to "product", and a target without a product leaves the kind unchanged.
    /// </summary>
    public void MoveAvatarVideo(CreateAvatarMediaItemVm video, AvatarProductGroupVm target, int index)
    {
        if (!CanReorderAvatarVideos)
            return;
        var source = AvatarProductGroups.FirstOrDefault(g => g.Videos.Contains(video));
        if (source is null)
            return;
        var from = source.Videos.IndexOf(video);
        if (ReferenceEquals(source, target))
        {
            if (index > from) index--;
            index = Math.Clamp(index, 0, target.Videos.Count - 1);
            if (index != from)
                target.Videos.Move(from, index);
            return;
        }

        source.Videos.RemoveAt(from);
        target.Videos.Insert(Math.Clamp(index, 0, target.Videos.Count), video);
        video.ProductId = target.ProductId;
        video.ProductName = target.ProductId.HasValue ? target.Name : null;
        if (target.ProductId.HasValue && video.ClipKind == "other")
            video.ClipKind = "product";
        CreateAvatarStatus = $"Đã chuyển video sang {target.Name}.";
        // The selector only reflects the selected video, so other moves need no refresh.
        if (ReferenceEquals(SelectedAvatarVideo, video))
            RefreshSelectedVideoProductOptions();
    }

    private async Task<int> PickModalVideosAsync(string title, Action<CreateAvatarMediaItemVm> place)
    {
        // Free slots are computed once before the dialog; with 9 videos present remaining is 3, so
        // a fourth selected file and later ones are skipped without being listed as rejected.
        var remaining = MaxCreateAvatarVideos - CreateAvatarMediaItems.Count(x => x.IsVideo);
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            Filter = "Video|*.mp4;*.webm;*.mov;*.mkv|Tất cả|*.*",
            CheckFileExists = true,
            Multiselect = true,
        };
        if (dialog.ShowDialog() != true)
            return 0;

        var added = 0;
        var rejected = new List<string>();
        foreach (var path in dialog.FileNames)
        {
            if (added >= remaining)
                break;
            // Missing files and paths already in the list (case-insensitive) are skipped silently.
            if (!File.Exists(path) || CreateAvatarMediaItems.Any(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Probe trên thread nền — chạy đồng bộ trên UI thread
            // đóng băng app khi chọn nhiều video.
            CreateAvatarStatus = "Đang kiểm tra tỉ lệ…";
            WelroVex.Studio.Media.MediaAspectProbe.Result? probed = null;
            // ConfigureAwait(true) brings the loop back to the UI thread before the bound
            // collections are touched; a probe with aspect ratio below 0.01 counts as unreadable.
            await Task.Run(() =>
            {
                if (WelroVex.Studio.Media.MediaAspectProbe.TryProbe(path, out var got)
                    && got.AspectRatio >= 0.01)
                    probed = got;
            }).ConfigureAwait(true);

            if (probed is null)
            {
                rejected.Add($"{Path.GetFileName(path)} (không đọc được)");
                continue;
            }
            // TryAcceptProbedAvatarVideo decides whether the probed ratio is accepted and supplies
            // the reason shown when it is not.
            if (!TryAcceptProbedAvatarVideo(path, probed.Value, out var item, out var why))
            {
                rejected.Add($"{Path.GetFileName(path)} ({why})");
                continue;
            }

            // Order matters: the item enters the flat list first so later files in this loop see
            // it in the duplicate check, then the caller places it, then its thumbnail is queued.
            CreateAvatarMediaItems.Add(item);
            place(item);
            QueueAvatarVideoThumbnail(item);
            added++;
        }

        // Cảnh báo persistent: liệt kê video bị loại (không đọc được hoặc sai tỉ lệ).
        CreateAvatarRatioWarning = rejected.Count == 0 ? ""
            : $"Đã bỏ qua {rejected.Count} video: {string.Join("; ", rejected.Take(3))}"
              + (CreateAvatarCanonicalAspect > 0.01
                  ? $" — chỉ nhận ratio ≈ {CreateAvatarCanonicalAspect:0.00}." : ".");
        // The warning set above is replaced on every pick, emptied when nothing was rejected,
        // names at most three files, and quotes the canonical ratio only when it exceeds 0.01.
        OnPropertyChanged(nameof(HasCreateAvatarRatioWarning));
        NotifyCreateAvatarMediaUi();
        return added;
    }

    [RelayCommand]
    private void RemoveAvatarVideo(CreateAvatarMediaItemVm video)
    {
        if (video is null || !CanEditAvatarVideos)
            return;
        // At least one video must remain, so the last video cannot be removed.
        if (CreateAvatarMediaItems.Count(v => v.IsVideo) <= 1)
        {
            CreateAvatarStatus = "Avatar cần ít nhất 1 video.";
            return;
        }

        // Only saved clips are queued for server deletion; unsaved ones are simply dropped from
        // the lists.
        if (video.HasClip)
            _removedAvatarClipIds.Add(video.ClipId);
        RemoveVideoFromModalLists(video);
        CreateAvatarRatioWarning = "";
        CreateAvatarStatus = video.HasClip ? "Video sẽ bị xóa khi lưu." : "Đã bỏ video.";
        NotifyCreateAvatarMediaUi();
    }

    /// <summary>
    /// The general option comes first, then one option per assigned group in group order.
    /// </summary>
    private void RebuildAvatarVideoProductOptions()
    {
        AvatarVideoProductOptions.Clear();
        AvatarVideoProductOptions.Add(new ClipProductOption(null, AvatarGeneralGroupName));
        foreach (var g in AvatarProductGroups.Where(g => !g.IsUnassigned))
            AvatarVideoProductOptions.Add(new ClipProductOption(g.ProductId, g.Name));
    }

    private void RefreshSelectedVideoProductOptions()
    {
        var video = SelectedAvatarVideo;
        if (video is null || _syncingAvatarVideo)
            return;
        _syncingAvatarVideo = true;
        try
        {
            RebuildAvatarVideoProductOptions();
            // Picks the option matching the video's product; if none matches, for example after
            // its group was removed, it falls back to the first option.
            SelectedAvatarVideoProduct = AvatarVideoProductOptions.FirstOrDefault(o =>
                                              o.Id == video.ProductId)
                                          ?? AvatarVideoProductOptions.FirstOrDefault();
        }
        finally
        {
            _syncingAvatarVideo = false;
        }
    }

    [RelayCommand]
    private void EditAvatarProduct()
    {
        var p = AvatarProductDetail?.Product;
        if (p is null)
            return;
        // Loads the brief and ensures the live room exists before handing it the product, then
        // shows the room.
        EnsureAiStudioBriefLoaded();
        EnsureAiLiveRoom(false);
        AiLiveRoom?.OpenLibraryProduct(p);
        OpenAiLiveRoom();
    }

    [RelayCommand]
    private async Task CloneAvatarProductAsync()
    {
        var p = AvatarProductDetail?.Product;
        if (p is null)
            return;
        var name = await RequestTextAsync(
            "Nhân bản sản phẩm",
            "Tên sản phẩm mới",
            $"{p.Name} (bản sao)",
            "Nhân bản").ConfigureAwait(true);
        // A null name means the prompt was cancelled.
        if (name is null)
            return;

        try
        {
            CreateAvatarStatus = $"Đang nhân bản {p.Name}…";
            var copy = await CloneWorkspaceProductAsync(p, name).ConfigureAwait(true);
            // Reloads the workspace products and replaces the local library so the copy can be
            // found, then opens a group for it.
            var raw = await LoadWorkspaceProductsAsync(true).ConfigureAwait(true);
            _avatarProductLibrary = raw.ToList();
            var copyGroup = EnsureAvatarGroup(copy.Id, copy.Name);
            SelectAvatarGroup(copyGroup);
            CreateAvatarStatus = $"Đã tạo {copy.Name} — bấm Sửa để đổi thông tin, rồi thêm video.";
        }
        catch (Exception ex)
        {
            CreateAvatarStatus = "Không clone được sản phẩm: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs only while the modal is open; groups whose product is no longer in the library keep
    /// their old name, price and image.
    /// </summary>
    private async Task RefreshAvatarModalProductsAsync()
    {
        if (!ShowCreateAvatarModal)
            return;
        var raw = await LoadWorkspaceProductsAsync(true).ConfigureAwait(true);
        _avatarProductLibrary = raw.ToList();
        foreach (var g in AvatarProductGroups.Where(g => !g.IsUnassigned))
        {
            var live = _avatarProductLibrary.FirstOrDefault(p => p.Id == g.ProductId);
            if (live is null)
                continue;
            g.Name = live.Name;
            g.PriceLabel = live.PriceLabel;
            // Uses the first non-blank image URL, or null when there is none.
            g.ImageUrl = live.ImageUrls?.FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
            foreach (var v in g.Videos)
                v.ProductName = live.Name;
        }

        // Rebuilds the detail panel from the fresh library for the selected product group.
        if (SelectedAvatarGroup?.ProductId is Guid selId)
        {
            var detail = _avatarProductLibrary.FirstOrDefault(p => p.Id == selId);
            if (detail is not null)
                AvatarProductDetail = new AvatarProductDetailVm(detail);
        }
    }

    [RelayCommand]
    private async Task TranscribeSelectedAvatarVideoAsync()
    {
        var item = SelectedAvatarVideo;
        // Transcription needs a saved clip: both the avatar id and the clip id must be set.
        if (item is null || !CanTranscribeSelectedVideo || string.IsNullOrWhiteSpace(item.AvatarId)
            || string.IsNullOrWhiteSpace(item.ClipId))
            return;
        AvatarVideoBusy = true;
        AvatarVideoStatus = "Đang chép lời bằng AI…";
        try
        {
            var result = await _remoteLibrary.TranscribeAvatarClipAsync(item.AvatarId, item.ClipId).ConfigureAwait(true);
            item.Transcript = result.Transcript;
            item.MarkTranscriptSaved();
            // DurationMs is divided as an integer, so 12500 ms shows as 12s.
            AvatarVideoStatus = string.IsNullOrWhiteSpace(result.Transcript)
                ? "Không nghe được lời nói trong video."
                : $"Đã chép lời ({result.DurationMs / 1000}s) · −{result.CreditsCharged} credit · còn {result.CreditBalance}.";
            RefreshCreditsAsync();
        }
        catch (Exception ex)
        {
            AvatarVideoStatus = ex.Message;
        }
        finally
        {
            // Cleared in finally so a failed request never leaves the video panel busy.
            AvatarVideoBusy = false;
        }
    }

    private string ValidateAvatarProductGroups()
    {
        // Catalog and lipsync avatars skip the check; otherwise it returns null when valid, or a
        // message counting videos without a product, for example 2.
        if (_createAvatarIsCatalog || IsLipsyncAvatar)
            return null;
        var orphans = CreateAvatarMediaItems.Count(v => v.IsVideo && !v.ProductId.HasValue);
        return orphans == 0
            ? null
            : $"Còn {orphans} video chưa gán sản phẩm — chọn video và chọn sản phẩm ở cột bên phải.";
    }

    private async Task DeleteRemovedAvatarClipsAsync(string avatarId)
    {
        // Works on a copy because it removes from the set; each id leaves the set only after its
        // delete returns, so if one throws, it and the ids not yet reached stay queued.
        foreach (var clipId in _removedAvatarClipIds.ToList())
        {
            await _remoteLibrary.DeleteAiAvatarClipAsync(avatarId, clipId).ConfigureAwait(true);
            _removedAvatarClipIds.Remove(clipId);
        }
    }

    private async Task SaveAvatarClipTranscriptsAsync(string avatarId)
    {
        var clips = CreateAvatarMediaItems.Where(v => v.IsVideo && v.HasClip).ToList();
        foreach (var v in clips)
        {
            // Fills AvatarId on every saved clip, even when transcripts are not being saved.
            v.AvatarId ??= avatarId;
            if (!CanEditClipTranscript || !v.IsTranscriptDirty)
                continue;
            var updated = await _remoteLibrary.UpdateAvatarClipTranscriptAsync(
                avatarId,
                v.ClipId,
                v.Transcript.Trim()).ConfigureAwait(true);
            // A false result throws, which stops the loop and leaves the remaining transcripts
            // unsaved.
            if (!updated)
                throw new InvalidOperationException("Không lưu được lời thoại video.");
            v.MarkTranscriptSaved();
        }
    }

    private async Task SaveAvatarClipBindingsAndOrderAsync(string avatarId)
    {
        // The order is group order, then video order within each group, counting saved clips only.
        var ordered = AvatarProductGroups
            .SelectMany(g => g.Videos)
            .Where(v => v.HasClip)
            .ToList();
        foreach (var v in ordered.Where(v => v.IsBindingDirty))
        {
            // Topics are split on commas, trimmed, and empties dropped: "a, ,b" gives ["a", "b"].
            var topics = (v.TopicsText ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            await _remoteLibrary.UpsertAvatarClipBindingAsync(
                v.ClipId,
                new RemoteUpsertAvatarClipBinding(
                    avatarId,
                    v.ClipKind,
                    v.ProductId,
                    topics,
                    (v.Note ?? "").Trim())).ConfigureAwait(true);
            v.MarkBindingSaved();
        }

        // The order is sent only outside detail mode and only when there are at least two clips.
        if (!IsCreateAvatarDetailMode && ordered.Count > 1)
            await _remoteLibrary.ReorderAiAvatarClipsAsync(
                avatarId,
                ordered.Select(v => v.ClipId).ToList()).ConfigureAwait(true);
    }

    [RelayCommand]
    private void ShowAvatarScriptView()
    {
        // Rebuilds the script data before the view is shown.
        RebuildAvatarScriptView();
        IsAvatarScriptView = true;
    }

    [RelayCommand]
    private void CloseAvatarScriptView()
    {
        IsAvatarScriptView = false;
    }

    [RelayCommand]
    private void PlayAvatarScriptStep(AvatarScriptStepVm step)
    {
        // Steps without a video do nothing.
        if (step?.Video is { } v)
            SelectAvatarVideoCommand.Execute(v);
    }

    /// <summary>
    /// Maps a one-letter step code to its label; any unlisted letter falls through to the last
    /// label.
    /// </summary>
    private static string AvatarScriptKindLabel(string letter) => letter switch
    {
        "M" => "Mở đầu",
        "T" => "Trả lời",
        "N" => "Câu nối",
        "C" => "Chờ trợ lý · im lặng",
        "H" => "Hạ sản phẩm",
        _ => "Giới thiệu",
    };
}
