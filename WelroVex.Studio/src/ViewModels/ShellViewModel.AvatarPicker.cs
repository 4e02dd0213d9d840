/*
 * Binds an AI avatar model from the remote catalog into the in-memory avatar library, keeps the
 * "bound avatar" chip (name, tags, initials, thumbnail) in step with it, and drives the
 * per-product video groups and play-all cycling of the Create Avatar screen. A catalog bind
 * fetches the model detail, filters and downloads each clip through the catalog cache, builds one
 * card per clip, selects the first card and then refreshes the scene, the chip and the poster.
 * State shared across the methods includes AvatarLibrary, BoundCatalogAvatarId, the
 * StudioBoundAvatar* properties, AvatarProductGroups and _avatarPlayAllGroup. Most computed
 * properties here have no backing notification, so the Notify* helpers must be called after the
 * values they read change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// SELECT Mode A catalog và bind trong memory (không SaveCloudSnapshot — tránh API 500).
    /// </summary>
    private async Task BindCatalogAvatarModelAsync(string avatarModelId, string? displayName = null)
    {
        // Validated before anything is touched, so a blank id leaves the current avatar, playlist
        // and library unchanged.
        if (string.IsNullOrWhiteSpace(avatarModelId))
            throw new ArgumentException("avatar model id required", nameof(avatarModelId));

        LogAvatarBind($"BIND begin model={avatarModelId}");

        BusyMessage = "Đang tải avatar catalog…";
        AvatarPickerStatus = "Đang tải avatar catalog…";

        // ConfigureAwait(true) resumes on the UI thread, which the later writes to bound
        // properties and ObservableCollections rely on. A null detail throws on the next line,
        // while the previous avatar is still intact.
        var detail = await _remoteLibrary.GetAiAvatarAsync(avatarModelId).ConfigureAwait(true);
        var modelDetail = detail ?? throw new InvalidOperationException("Không tải được avatar catalog.");
        _lastBoundAvatarMode = modelDetail.Mode;

        // Drops clips with a blank AssetId, sorts by SortOrder and keeps the first clip per asset
        // id, compared case-insensitively. For example, A(sort 2), a(sort 1) and B(sort 3) become
        // [a, B], so the lowest SortOrder wins among duplicates.
        var clips = modelDetail.Clips
            .Where(c => !string.IsNullOrWhiteSpace(c.AssetId))
            .OrderBy(c => c.SortOrder)
            .GroupBy(c => c.AssetId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        var withoutLegacyIdle = clips
            .Where(c => !string.Equals(c.AssetId, SharedIdleCatalogAssetId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The shared idle asset is removed only when other clips remain; a catalog whose only clip
        // is that asset still binds it.
        if (withoutLegacyIdle.Count > 0)
            clips = withoutLegacyIdle;
        // This throws before playback is stopped, so an empty catalog leaves the current state as
        // it was.
        if (clips.Count == 0)
            throw new InvalidOperationException("Avatar catalog chưa có video clip.");

        try
        {
            // Stop failures are swallowed so the teardown below still runs.
            _playlist.Stop();
        }
        catch
        {
            /* idle */
        }
        _playlistSession = null;
        HasAvatarLoaded = false;
        SetPlayingAvatar(null);
        // Atomically bumps the live-scene refresh generation, so its value differs from any value
        // read before this bind.
        Interlocked.Increment(ref _liveSceneRefreshGeneration);

        // The library is cleared and the id recorded before any download. If every clip then
        // misses, the method throws at the end, leaving an empty library with this id still set.
        AvatarLibrary.Clear();
        BoundCatalogAvatarId = avatarModelId;

        MediaCardVm? first = null;
        var n = 0;
        foreach (var clip in clips)
        {
            n++;
            var step = $"Đang tải clip {n}/{clips.Count}…";
            BusyMessage = step;
            AvatarPickerStatus = step;
            // Yields at Background priority so the updated progress text can render before the
            // download starts.
            await Dispatcher.Yield(DispatcherPriority.Background);

            // The cache key "avatar-clip-{assetId}" is also stored on the item below. The inner
            // delegate uses ConfigureAwait(false) because it does no UI work, while the outer
            // await returns to the UI thread.
            var clipPath = await _catalogCache.EnsureDownloadedAsync(
                    clip.AssetId,
                    $"avatar-clip-{clip.AssetId}",
                    0,
                    async (dest, ct) =>
                        await _remoteLibrary.DownloadCatalogContentAsync(clip.AssetId, dest, ct).ConfigureAwait(false),
                    CancellationToken.None,
                    ".mp4")
                .ConfigureAwait(true);

            // A clip that fails to download is logged and skipped, but n has already been
            // incremented, so the progress text keeps counting every catalog clip.
            if (string.IsNullOrWhiteSpace(clipPath) || !File.Exists(clipPath))
            {
                LogAvatarBind($"BIND clip miss asset={clip.AssetId}");
                continue;
            }

            // The clip title is preferred. Otherwise the label is built from the name and role;
            // for example, displayName null, model name "Mai" and role "idle" give "Mai · idle".
            var label = !string.IsNullOrWhiteSpace(clip.Title)
                ? clip.Title
                : $"{displayName ?? modelDetail.Name} · {clip.Role}";
            // Every bind creates a fresh Guid id, so the same asset gets a new item id each time
            // it is bound.
            var item = new MediaLibraryItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Role = MediaRole.Avatar,
                FileKind = MediaFileKind.Video,
                DisplayName = label,
                LocalPath = clipPath,
                CloudAssetId = clip.AssetId,
                ContentSha256 = $"avatar-clip-{clip.AssetId}",
                Visible = true,
            };
            var card = new MediaCardVm(item);
            AvatarLibrary.Add(card);
            // first is the first clip that actually downloaded, not necessarily the one with the
            // lowest SortOrder.
            first ??= card;
            LogAvatarBind($"BIND clip ok {n}/{clips.Count} file={Path.GetFileName(clipPath)}");
        }

        if (first is null)
        {
            throw new InvalidOperationException("Không tải được clip avatar.");
        }

        // Selection is cleared in both the avatar and decor libraries, so the new first card ends
        // up as the only selected card.
        foreach (var a in AvatarLibrary)
            a.IsSelected = false;
        foreach (var d in DecorLibrary)
            d.IsSelected = false;
        first.IsSelected = true;
        SelectedAvatar = first;
        SelectedPlaylistItem = first.LocalPath;
        AvatarPath = first.LocalPath;
        SyncAvatarPathFromPlaylist();

        // Không SaveCloudSnapshot ở đây — endpoint /workspace/save trả 500 và làm hỏng luồng B.

        // Chỉ bind + mở card; player bật ở Create Avatar/Live khi user bấm play.
        PersistLibraryCatalog();
        RebuildSceneLayers();
        RefreshAvatarLibraryVisible();

        BusyMessage = "Đang gắn avatar lên preview…";
        AvatarPickerStatus = BusyMessage;
        ApplyStudioBoundAvatarFromCatalog(modelDetail, first.Thumbnail);
        // Started without being awaited. The bind can finish while the poster is still
        // downloading; when it arrives, it replaces the fallback thumbnail.
        HydrateStudioBoundAvatarPosterAsync(modelDetail.PosterContentPath);
        await ApplyAvatarBindLikeModeAAsync("picker-catalog", true).ConfigureAwait(true);
        LogAvatarBind($"BIND end clips={AvatarLibrary.Count} playing={first.LocalPath}");
    }

    /// <summary>
    /// Returns true only when the remote and local sets of clip asset ids are both non-empty and
    /// differ. Any exception, including a failed fetch, is reported as "unchanged".
    /// </summary>
    private async Task<bool> CatalogAvatarClipsChangedAsync(string avatarModelId)
    {
        try
        {
            var remote = await _remoteLibrary.GetAiAvatarAsync(avatarModelId).ConfigureAwait(true);
            var remoteIds = remote?.Clips ?? Array.Empty<RemoteAiAvatarClipDto>();
            var remoteAssets = remoteIds
                .Select(c => c.AssetId)
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The shared idle asset is ignored only when the remote model has more than one asset.
            // Example: remote {A, idle} becomes {A}; local {A} then matches, and the result is
            // false.
            if (remoteAssets.Count > 1)
                remoteAssets.Remove(SharedIdleCatalogAssetId);
            var localAssets = AvatarLibrary
                .Where(c => !c.IsAddSlot && !string.IsNullOrWhiteSpace(c.Item.CloudAssetId))
                .Select(c => c.Item.CloudAssetId!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An empty side gives false rather than "changed", so an unloaded library never
            // triggers a rebind.
            if (remoteAssets.Count == 0 || localAssets.Count == 0)
                return false;
            return !localAssets.SetEquals(remoteAssets);
        }
        catch
        {
            return false;
        }
    }

    private async Task RefreshStudioBoundAvatarFromCatalogIdAsync(string avatarModelId)
    {
        // Refreshes only the chip, not the library. Failures and missing details leave the
        // previous chip in place.
        if (string.IsNullOrWhiteSpace(avatarModelId) || !_remoteLibrary.IsConfigured) return;
        try
        {
            var detail = await _remoteLibrary.GetAiAvatarAsync(avatarModelId).ConfigureAwait(true);
            if (detail is null) return;
            // The first real card (not the add slot) supplies the interim thumbnail until the
            // poster loads.
            var thumb = AvatarLibrary.FirstOrDefault(c => !c.IsAddSlot)?.Thumbnail;
            ApplyStudioBoundAvatarFromCatalog(detail, thumb);
            HydrateStudioBoundAvatarPosterAsync(detail.PosterContentPath);
        }
        catch
        {
            /* chip cũ vẫn giữ */
        }
    }

    private void ApplyStudioBoundAvatarFromCatalog(RemoteAiAvatarDetail detail, ImageSource? fallbackThumb)
    {
        // A blank name falls back to "Avatar AI"; null tags become empty strings so the Show*
        // properties can test them.
        StudioBoundAvatarName = string.IsNullOrWhiteSpace(detail.Name) ? "Avatar AI" : detail.Name.Trim();
        StudioBoundAvatarAge = (detail.AgeTag ?? "").Trim();
        StudioBoundAvatarGender = (detail.GenderTag ?? "").Trim();
        StudioBoundAvatarIndustry = (detail.Industry ?? "").Trim();
        StudioBoundAvatarInitials = AvatarPickerItemVmInitials(StudioBoundAvatarName);
        StudioBoundAvatarThumb = fallbackThumb;
        NotifyStudioBoundAvatarUi();
    }

    private void ApplyStudioBoundAvatarPersonal(string? name, ImageSource? thumb)
    {
        // The localized personal-video label serves both as the fallback name and as the industry
        // line.
        StudioBoundAvatarName = string.IsNullOrWhiteSpace(name) ? _localizer["Live_PersonalVideo"] : name.Trim();
        StudioBoundAvatarAge = "";
        StudioBoundAvatarGender = "";
        StudioBoundAvatarIndustry = _localizer["Live_PersonalVideo"];
        StudioBoundAvatarInitials = AvatarPickerItemVmInitials(StudioBoundAvatarName);
        StudioBoundAvatarThumb = thumb;
        NotifyStudioBoundAvatarUi();
    }

    private void SyncStudioBoundPersonalAvatar()
    {
        // Applies only when no catalog avatar is bound; a catalog bind owns the chip.
        if (!string.IsNullOrWhiteSpace(BoundCatalogAvatarId))
            return;

        // The selected card is used if it is neither the add slot nor library-only. Otherwise the
        // first such card that is not the shared idle clip is used. The selected card itself is
        // not checked against the shared idle clip.
        var card = SelectedAvatar is { IsAddSlot: false, Item.IsLibraryOnly: false }
            ? SelectedAvatar
            : AvatarLibrary.FirstOrDefault(c => !c.IsAddSlot && !c.Item.IsLibraryOnly && !IsSharedIdleAvatarClip(c.Item));
        if (card is null)
        {
            ClearStudioBoundAvatarInfo();
            return;
        }

        ApplyStudioBoundAvatarPersonal(card.Item.DisplayName, card.Thumbnail);
        // If the thumbnail has not loaded yet, a handler is attached to fill it in later.
        if (card.Thumbnail is not null)
            return;
        // One-shot handler: it detaches itself on the first non-null Thumbnail. It then applies
        // the image only if no catalog avatar was bound meanwhile and no other path has already
        // set a thumbnail. If the thumbnail never arrives, the handler stays attached.
        void OnThumb(object? _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(MediaCardVm.Thumbnail) || card.Thumbnail is null)
                return;
            card.PropertyChanged -= OnThumb;
            if (!string.IsNullOrWhiteSpace(BoundCatalogAvatarId) || StudioBoundAvatarThumb is not null)
                return;
            StudioBoundAvatarThumb = card.Thumbnail;
            NotifyStudioBoundAvatarUi();
        }
        card.PropertyChanged += OnThumb;
    }

    private void ClearStudioBoundAvatarInfo()
    {
        StudioBoundAvatarName = "";
        StudioBoundAvatarAge = "";
        StudioBoundAvatarGender = "";
        StudioBoundAvatarIndustry = "";
        // "?" matches what AvatarPickerItemVmInitials returns for an empty name.
        StudioBoundAvatarInitials = "?";
        StudioBoundAvatarThumb = null;
        NotifyStudioBoundAvatarUi();
    }

    /// <summary>An avatar is bound to the studio and loaded on the scene.</summary>
    public bool HasStudioBoundAvatar => HasAvatarLoaded && !string.IsNullOrWhiteSpace(StudioBoundAvatarName);

    /// <summary>Closes the avatar picker modal.</summary>
    [RelayCommand]
    private void CloseAvatarPicker() => ShowAvatarPickerModal = false;

    private string AvatarLayerDisplayName =>
        string.IsNullOrWhiteSpace(StudioBoundAvatarName) ? "Avatar" : $"Avatar ({StudioBoundAvatarName})";

    /// <summary>
    /// Renames the avatar scene layer, if present, and raises the computed properties that read the
    /// StudioBoundAvatar* values.
    /// </summary>
    private void NotifyStudioBoundAvatarUi()
    {
        var avatarLayer = SceneLayers.FirstOrDefault(l => l.IsAvatar);
        if (avatarLayer is not null)
            avatarLayer.DisplayName = AvatarLayerDisplayName;
        OnPropertyChanged(nameof(HasStudioBoundAvatar));
        OnPropertyChanged(nameof(ShowStudioBoundAvatarAge));
        OnPropertyChanged(nameof(ShowStudioBoundAvatarGender));
        OnPropertyChanged(nameof(ShowStudioBoundAvatarIndustry));
        OnPropertyChanged(nameof(HasStudioBoundAvatarThumb));
    }

    private async Task HydrateStudioBoundAvatarPosterAsync(string? posterContentPath)
    {
        var assetId = ExtractCatalogAssetId(posterContentPath);
        // Exits when the poster path yields no asset id or the remote library is not configured;
        // the existing thumbnail stays.
        if (string.IsNullOrWhiteSpace(assetId) || !_remoteLibrary.IsConfigured) return;
        try
        {
            var path = await _catalogCache.EnsureDownloadedAsync(
                assetId,
                $"studio-avatar-poster-{assetId}",
                0,
                async (dest, ct) =>
                    await _remoteLibrary.DownloadCatalogContentAsync(assetId, dest, ct).ConfigureAwait(false),
                CancellationToken.None).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file during EndInit, so the cached file is not held open
            // afterwards.
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.UriSource = new Uri(path, UriKind.Absolute);
            // Decodes at 240 pixels wide; the height follows the aspect ratio, which keeps memory
            // small for a chip-sized image.
            img.DecodePixelWidth = 240;
            img.EndInit();
            // Freezing makes the bitmap immutable and usable from any thread.
            img.Freeze();
            StudioBoundAvatarThumb = img;
            OnPropertyChanged(nameof(HasStudioBoundAvatarThumb));
        }
        catch
        {
            /* giữ ảnh cartoon */
        }
    }

    /// <summary>
    /// Returns the first and last initials for names of two or more words ("Nguyen Van An" gives
    /// "NA"), the first two letters of a single word ("mai" gives "MA"), and "?" for an empty or
    /// null name.
    /// </summary>
    private static string AvatarPickerItemVmInitials(string name)
    {
        var parts = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return "?";
        if (parts.Length == 1) return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
        return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
    }

    [RelayCommand]
    private void OpenAvatarVideoUploadFromPicker()
    {
        // Closes the picker first so only the library picker modal is open for the Avatar role.
        CloseAvatarPicker();
        OpenLibraryPicker(MediaRole.Avatar);
    }

    public ObservableCollection<AvatarProductGroupVm> AvatarProductGroups { get; } = CreateAvatarProductGroups();

    /// <summary>
    /// Every collection change recomputes IsLast across all groups. For example, after a shared
    /// group is inserted at index 0, the previous last group keeps IsLast and all others are
    /// cleared.
    /// </summary>
    private static ObservableCollection<AvatarProductGroupVm> CreateAvatarProductGroups()
    {
        var groups = new ObservableCollection<AvatarProductGroupVm>();
        // Luôn giữ <LineSeparator> trên nhóm ĐẦU; tách dòng cuối lúc render (HasAvatarProductGroups).
        // Không gọi OnPropertyChanged trên VM lúc view tạo binding (crash Create Avatar).
        groups.CollectionChanged += (_, _) =>
        {
            for (var i = 0; i < groups.Count; i++)
                groups[i].IsLast = i == groups.Count - 1;
        };
        return groups;
    }

    public ObservableCollection<ClipProductOption> AvatarVideoProductOptions { get; } = new();

    /// <summary>
    /// These flags choose what column 3 shows: video detail when a video is selected, product
    /// detail or the unassigned hint when only a group is selected, and the idle preview when
    /// nothing is selected.
    /// </summary>
    public bool ShowAvatarProductDetail => SelectedAvatarVideo is null && SelectedAvatarScriptLine is null && AvatarProductDetail is not null;
    public bool ShowAvatarVideoDetail => SelectedAvatarVideo is not null;
    public bool ShowAvatarUnassignedHint => SelectedAvatarVideo is null && SelectedAvatarScriptLine is null &&
                                            SelectedAvatarGroup is { IsUnassigned: true };
    public bool ShowAvatarPreviewIdle => SelectedAvatarVideo is null && SelectedAvatarScriptLine is null && SelectedAvatarGroup is null;
    /// <summary>
    /// False when the only group is the unassigned group and it holds no videos.
    /// </summary>
    public bool HasAvatarProductGroups =>
        AvatarProductGroups.Any(g => !g.IsUnassigned || !g.IsEmpty);
    public bool CanEditAvatarVideos => CanEditCreateAvatar;
    public bool CanEditAvatarBindings => !CreateAvatarBusy && !IsCreateAvatarContentLoading && !IsCreateAvatarDetailMode;
    public bool CanReorderAvatarVideos => CanEditAvatarVideos;
    public bool CanAddAvatarProduct => CanEditAvatarBindings;
    public bool SelectedAvatarVideoIsSaved => SelectedAvatarVideo?.HasClip ?? false;
    public bool CanTranscribeSelectedVideo =>
        SelectedAvatarVideoIsSaved && CanEditClipTranscript && !AvatarVideoBusy;
    public bool SelectedAvatarVideoTranscriptReadOnly => !CanEditClipTranscript;

    /// <summary>
    /// The order of the arms matters: an unsaved clip shows the save hint even when the transcript
    /// is read-only.
    /// </summary>
    public string AvatarVideoTranscriptHint => SelectedAvatarVideo switch
    {
        null => "",
        { HasClip: false } => "Lưu avatar để chép lời video bằng AI.",
        { } when !CanEditClipTranscript => "Lời thoại do chủ avatar quản lý.",
        _ => "Lời thoại giúp AI trả lời comment đúng nội dung video (~1 credit / phút video)."
    };

    private void NotifyAvatarColumn3()
    {
        OnPropertyChanged(nameof(ShowAvatarProductDetail));
        OnPropertyChanged(nameof(ShowAvatarVideoDetail));
        OnPropertyChanged(nameof(ShowAvatarUnassignedHint));
        OnPropertyChanged(nameof(ShowAvatarPreviewIdle));
        OnPropertyChanged(nameof(SelectedAvatarVideoIsSaved));
        OnPropertyChanged(nameof(CanTranscribeSelectedVideo));
        OnPropertyChanged(nameof(AvatarVideoTranscriptHint));
    }

    private void NotifyAvatarEditUi()
    {
        OnPropertyChanged(nameof(CanEditAvatarVideos));
        OnPropertyChanged(nameof(CanEditAvatarBindings));
        OnPropertyChanged(nameof(CanEditAvatarScript));
        OnPropertyChanged(nameof(CanAddAvatarProduct));
        OnPropertyChanged(nameof(CanReorderAvatarVideos));
        OnPropertyChanged(nameof(CanChangeAvatarRecommendedMode));
        OnPropertyChanged(nameof(ShowAvatarAddProductButton));
    }

    /// <summary>
    /// Play-all is stopped and the selection cleared before the groups are removed, so nothing
    /// still points at a removed group.
    /// </summary>
    private void ResetAvatarProductGroups()
    {
        StopAvatarPlayAll();
        SelectedAvatarVideo = null;
        SelectedAvatarGroup = null;
        AvatarProductDetail = null;
        AvatarProductGroups.Clear();
        _removedAvatarClipIds.Clear();
        AvatarVideoStatus = "";
        OnPropertyChanged(nameof(HasAvatarProductGroups));
    }

    /// <summary>
    /// Looks groups up by ProductId, including null. The null ("Dùng chung") group is inserted at
    /// index 0 and product groups are appended. The name falls back from the library product, to
    /// the passed name, to "(sản phẩm đã xóa)".
    /// </summary>
    private AvatarProductGroupVm EnsureAvatarGroup(Guid? productId, string? name = null)
    {
        var existing = AvatarProductGroups.FirstOrDefault(g => g.ProductId == productId);
        if (existing is not null) return existing;
        var product = productId is { } id ? _avatarProductLibrary.FirstOrDefault(x => x.Id == id) : null;
        var group = new AvatarProductGroupVm(
            productId,
            productId is null ? "Dùng chung" : (product?.Name ?? name ?? "(sản phẩm đã xóa)"),
            product?.PriceLabel ?? "")
        {
            ImageUrl = product?.ImageUrls?.FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)),
            ShortCode = productId is null ? "" : Domain.Library.ProductShortCode.Of(product?.ShortCode, product?.Name ?? name),
        };
        if (productId is null)
            AvatarProductGroups.Insert(0, group);
        else
            AvatarProductGroups.Add(group);
        NotifyAvatarEditUi();
        OnPropertyChanged(nameof(HasAvatarProductGroups));
        RefreshSelectedVideoProductOptions();
        return group;
    }

    private void PlaceVideoInGroup(CreateAvatarMediaItemVm video)
    {
        // Removes the video from every group before adding it, so a video belongs to exactly one
        // group afterwards.
        foreach (var group in AvatarProductGroups.Where(g => g.Videos.Contains(video)).ToList())
            group.Videos.Remove(video);
        EnsureAvatarGroup(video.ProductId, video.ProductName).Videos.Add(video);
        OnPropertyChanged(nameof(HasAvatarProductGroups));
    }

    private async Task BuildAvatarProductGroupsAsync()
    {
        // The shared group is created first so it sits at index 0. Products are loaded before
        // grouping so group names and prices resolve from the library.
        EnsureAvatarGroup(null, null);
        var products = await LoadWorkspaceProductsAsync(false).ConfigureAwait(true);
        _avatarProductLibrary = products.ToList();
        // Videos already placed in a group are skipped, so calling this again does not duplicate
        // them.
        foreach (var video in CreateAvatarMediaItems.Where(v => v.IsVideo && !AvatarProductGroups.Any(g => g.Videos.Contains(v))))
            EnsureAvatarGroup(video.ProductId, video.ProductName).Videos.Add(video);
        // Createavatar fresh: luôn có nhóm “Dùng chung” (kể cả khi video dùng chung gắn vào nhóm khác bên trên).
        if (_createAvatarIsCatalog && !IsCreateAvatarDetailMode)
            EnsureAvatarGroup(null, null);
        NotifyAvatarEditUi();
        // Selects the first group, which is the shared group whenever it exists.
        SelectedAvatarGroup = AvatarProductGroups.FirstOrDefault();
    }

    [RelayCommand]
    private void SelectAvatarGroup(AvatarProductGroupVm? group)
    {
        if (group is null) return;
        // Clearing the script line and video makes the group view win in the column-3 flags.
        SelectedAvatarScriptLine = null;
        SelectedAvatarVideo = null;
        SelectedAvatarGroup = group;
    }

    [RelayCommand]
    private void SelectAvatarVideo(CreateAvatarMediaItemVm? video)
    {
        if (video is null) return;
        // A manual video pick ends play-all. The group becomes the one containing the video, or
        // null if none does.
        StopAvatarPlayAll();
        SelectedAvatarScriptLine = null;
        SelectedAvatarGroup = AvatarProductGroups.FirstOrDefault(g => g.Videos.Contains(video));
        SelectedAvatarVideo = video;
    }

    [RelayCommand]
    private void ToggleAvatarGroupPlayAll(AvatarProductGroupVm? group)
    {
        if (group is null) return;
        // Read before StopAvatarPlayAll resets the flag. Pressing the button on the group that is
        // playing only stops it; pressing it on another group switches play-all to that group,
        // starting from its first video.
        var wasPlaying = group.IsPlayingAll;
        StopAvatarPlayAll();
        if (wasPlaying || !group.HasVideos) return;
        group.IsPlayingAll = true;
        _avatarPlayAllGroup = group;
        SelectedAvatarScriptLine = null;
        SelectedAvatarGroup = group;
        SelectedAvatarVideo = group.Videos[0];
    }

    public bool AdvanceAvatarPlayAll()
    {
        var g = _avatarPlayAllGroup;
        if (g is null) return false;
        // Stops and returns false when the group was emptied or removed while playing.
        if (g.Videos.Count == 0 || !AvatarProductGroups.Contains(g))
        {
            StopAvatarPlayAll();
            return false;
        }

        // With a single video this returns false without stopping, leaving the group marked as
        // playing.
        if (g.Videos.Count == 1) return false;
        // Wraps around: with 3 videos and the current one at index 2, the next is index 0. A
        // selection outside the group gives IndexOf -1, which restarts at index 0.
        var index = (g.Videos.IndexOf(SelectedAvatarVideo!) + 1) % g.Videos.Count;
        SelectedAvatarVideo = g.Videos[index];
        return true;
    }

    public CreateAvatarMediaItemVm? PeekAvatarPlayAllNext()
    {
        var g = _avatarPlayAllGroup;
        // Uses the same wrap formula as AdvanceAvatarPlayAll without changing the selection.
        // Returns null with fewer than two videos or no selection.
        if (g is { Videos.Count: > 1 } && SelectedAvatarVideo is { } cur)
            return g.Videos[(g.Videos.IndexOf(cur) + 1) % g.Videos.Count];
        return null;
    }

}
