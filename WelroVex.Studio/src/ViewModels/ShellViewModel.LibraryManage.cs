/*
 * Runs the media library picker: opening and closing it, filtering the avatar or decor library
 * into LibraryPickerItems, loading the system sticker catalog into cards, and adding the selected
 * card to the live session. LibraryPickerFilter, LibraryPickerItems, SelectedLibraryPickerItem and
 * LibraryPickerBusy are shared by all these paths, and most methods re-read them after each await
 * because the user can switch tabs or close the picker in the meantime. Stickers are built off the
 * UI thread, and their files and thumbnails are fetched later in the background. User files pass
 * extension, size and pixel-edge checks before ImportIntoLibrary copies them in and thumbnails are
 * built on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;
using Microsoft.Win32;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Each filter command only assigns LibraryPickerFilter; RefreshLibraryPickerItems and
    /// MatchesLibraryPickerFilter read that value to decide which cards are listed.
    /// </summary>
    [RelayCommand]
    private void SetLibraryPickerFilterVideo() => LibraryPickerFilter = LibraryPickerMediaFilter.Video;

    [RelayCommand]
    private void SetLibraryPickerFilterImage() => LibraryPickerFilter = LibraryPickerMediaFilter.Image;

    [RelayCommand]
    private void SetLibraryPickerFilterUploads() => LibraryPickerFilter = LibraryPickerMediaFilter.Uploads;

    [RelayCommand]
    private async Task OpenLibraryPickerStickerPackAsync()
    {
        // When the picker is already open, the reset below is skipped and only the tab switches to
        // stickers.
        if (!ShowLibraryPicker)
        {
            // Refuses to open over a busy or confirm overlay, so nothing happens at all in that
            // case.
            if (ShowBusyOverlay || ShowConfirmOverlay)
                return;
            // Sticker packs use the decor side, so RefreshLibraryPickerItems reads DecorLibrary
            // rather than AvatarLibrary.
            LibraryPickerIsAvatar = false;
            LibraryPickerTitle = "Thư viện media";
            LibraryPickerHint = "";
            LibraryPickerStatus = "";
            SelectedLibraryPickerItem = null;
            ShowLibraryPicker = true;
            // Raised by hand because the upload button's availability is computed from picker
            // state rather than stored.
            OnPropertyChanged(nameof(CanUploadFromLibraryPicker));
        }

        // The filter is set before loading, because LoadSystemStickersAsync re-checks
        // ShowLibraryPickerStickers after its background work and drops its results if the tab is
        // gone.
        LibraryPickerFilter = LibraryPickerMediaFilter.Stickers;
        await LoadSystemStickersAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private void CloseLibraryPicker()
    {
        // Clears the busy flag even if an operation is still running, and resets the filter to All
        // so the next open starts unfiltered.
        ShowLibraryPicker = false;
        LibraryPickerBusy = false;
        LibraryPickerStatus = "";
        SelectedLibraryPickerItem = null;
        LibraryPickerFilter = LibraryPickerMediaFilter.All;
    }

    private void RefreshLibraryPickerItems()
    {
        // Remembers the selected id so the selection survives the rebuild when that card still
        // passes the filter.
        var keepId = SelectedLibraryPickerItem?.Id;
        LibraryPickerItems.Clear();
        SelectedLibraryPickerItem = null;
        // The Stickers and CreateMenu tabs never list library cards here, so the list is left
        // empty for their own loaders.
        if (LibraryPickerFilter is LibraryPickerMediaFilter.Stickers or LibraryPickerMediaFilter.CreateMenu)
        {
            OnPropertyChanged(nameof(HasLibraryPickerItems));
            return;
        }

        // Newest first: cards are ordered by AddedUtc descending, from the avatar library in
        // avatar mode and from the decor library otherwise.
        foreach (var card in (LibraryPickerIsAvatar ? AvatarLibrary : DecorLibrary)
                 .OrderByDescending(c => c.Item.AddedUtc))
        {
            if (card.IsAddSlot)
                continue;
            if (!MatchesLibraryPickerFilter(card))
                continue;
            // Items with unknown dimensions are probed before display so the grid can size them by
            // aspect ratio.
            if (card.Item.PixelWidth <= 0 || card.Item.PixelHeight <= 0)
                MediaAspectProbe.ApplyToItem(card.Item);
            LibraryPickerItems.Add(card);
        }

        // Restores the previous card by case-insensitive id match; otherwise the first card is
        // selected, or null when the list is empty.
        var select = string.IsNullOrWhiteSpace(keepId)
            ? null
            : LibraryPickerItems.FirstOrDefault(c => string.Equals(c.Id, keepId, StringComparison.OrdinalIgnoreCase));
        select ??= LibraryPickerItems.FirstOrDefault();
        SelectedLibraryPickerItem = select;
        OnPropertyChanged(nameof(HasLibraryPickerItems));
    }

    /// <summary>The system sticker catalog (server list, or the disk cache when offline).</summary>
    private IReadOnlyList<RemoteSystemCatalogMedia> _stickerCatalogItems = Array.Empty<RemoteSystemCatalogMedia>();

    /// <summary>
    /// Clears the grid, makes sure a catalog is loaded, refreshes it from the server when the API
    /// is configured, then turns each catalog entry into a sticker card. The busy status is shown
    /// only when no cached catalog exists, because then the grid has nothing to show until the sync
    /// ends.
    /// </summary>
    private async Task LoadSystemStickersAsync()
    {
        // Cleared first so cards from the previous tab do not show while the catalog loads.
        LibraryPickerItems.Clear();
        SelectedLibraryPickerItem = null;
        OnPropertyChanged(nameof(HasLibraryPickerItems));

        EnsureStickerCatalogItemsLoaded();
        if (_stickerCatalogItems.Count > 0 && _remoteLibrary.IsConfigured)
            await PrefetchSystemStickerCatalogAsync().ConfigureAwait(true);
        else if (_stickerCatalogItems.Count == 0 && _remoteLibrary.IsConfigured)
        {
            LibraryPickerBusy = true;
            LibraryPickerStatus = "Đang đồng bộ kho sticker…";
            // The finally block clears the busy flag even if the prefetch throws.
            try
            {
                await PrefetchSystemStickerCatalogAsync().ConfigureAwait(true);
            }
            finally
            {
                LibraryPickerBusy = false;
            }
        }

        // Still empty after the sync: only the not-configured case is also raised as LastError; an
        // empty server catalog is just a status.
        if (_stickerCatalogItems.Count == 0)
        {
            LibraryPickerStatus = _remoteLibrary.IsConfigured
                ? "Kho sticker trống."
                : "Chưa kết nối API — không tải được kho sticker.";
            if (!_remoteLibrary.IsConfigured)
                LastError = LibraryPickerStatus;
            OnPropertyChanged(nameof(HasLibraryPickerItems));
            return;
        }

        // A snapshot of the catalog, so the background work reads a stable list and index i below
        // matches the same entry.
        var catalog = _stickerCatalogItems.ToList();
        // Paths are resolved and images probed on the thread pool. Select keeps catalog order, so
        // stickers[i] comes from catalog[i].
        var stickers = await Task.Run(() => catalog.Select(remote =>
        {
            var localPath = Services.SystemStickerCatalogStore.ResolveLocalPath(remote);
            var ready = Services.SystemStickerCatalogStore.IsLocalReady(remote);
            var displayName = string.IsNullOrWhiteSpace(remote.Name) ? remote.Id : remote.Name.Trim();
            // The "sysstk_" id prefix is what IsLibraryPickerSystemSticker and
            // ResolveSystemStickerRemoteId recognise later.
            var item = new MediaLibraryItem
            {
                Id = "sysstk_" + remote.Id,
                Role = MediaRole.Decor,
                FileKind = MediaFileKind.Image,
                DisplayName = displayName,
                LocalPath = ready ? localPath : "",
                IsSticker = true,
                CloudAssetId = remote.Id,
            };
            // Only stickers already on disk are probed here; a probe or thumbnail failure leaves
            // the item usable through LocalPath.
            if (ready)
            {
                try
                {
                    MediaAspectProbe.ApplyToItem(item);
                    MediaThumbnailGenerator.EnsureSmallThumbnail(item);
                }
                catch { /* layer render sẽ dùng LocalPath khi user Add */ }
            }
            return item;
        }).ToList()).ConfigureAwait(true);

        // The user may have left the sticker tab during the await, so the built items are dropped
        // instead of filling another tab.
        if (!ShowLibraryPickerStickers)
            return;

        var cards = new List<(MediaCardVm Card, string Category)>();
        for (var i = 0; i < stickers.Count; i++)
        {
            var item = stickers[i];
            var card = new MediaCardVm(item);
            // Cards whose file is on disk but got no thumbnail from the constructor reload it from
            // the item.
            if (!string.IsNullOrWhiteSpace(item.LocalPath) && card.Thumbnail == null)
                card.ReloadThumbnailFromItem();
            // A text-preset thumbnail, when one exists, replaces the file thumbnail for display.
            ApplyStickerTextThumb(card);
            var cat = catalog[i].Category;
            // Blank categories fall back to StickerCategoryDefault so every card lands in a group.
            cards.Add((card, string.IsNullOrWhiteSpace(cat) ? StickerCategoryDefault : cat.Trim()));
        }
        SetStickerCards(cards);

        // Hydrate nền — không block mở tab.
        _ = HydrateStickersThenSizeAsync();
    }

    /// <summary>
    /// Looks up a preset thumbnail by the sticker's CloudAssetId and loads it at 240 pixels into
    /// both Thumbnail and PreviewImage. When there is no preset path or the image does not load,
    /// the card is left as it was.
    /// </summary>
    private static void ApplyStickerTextThumb(MediaCardVm card)
    {
        var textPath = Services.StickerTextPresets.ThumbPath(card.Item.CloudAssetId);
        if (textPath == null) return;
        var img = Media.MediaThumbnailGenerator.LoadThumbnailImage(textPath, null, 240);
        if (img == null) return;
        card.Thumbnail = img;
        card.PreviewImage = img;
    }

    /// <summary>Tải sticker remote còn thiếu thumbnail (lưới chọn sticker).</summary>
    private async Task HydrateStickerGridThumbnailsAsync()
    {
        // Does nothing outside the sticker tab or without a configured API, since downloads need
        // the remote library.
        if (!ShowLibraryPickerStickers || !_remoteLibrary.IsConfigured)
            return;
        // Candidates are system stickers with no path, a path whose file is gone, or no thumbnail
        // yet.
        var needDownload = LibraryPickerItems
            .Where(IsLibraryPickerSystemSticker)
            .Where(c => string.IsNullOrWhiteSpace(c.LocalPath) || !File.Exists(c.LocalPath) || c.Thumbnail == null)
            .ToList();
        if (needDownload.Count == 0)
            return;

        EnsureStickerCatalogItemsLoaded();
        // At most four stickers download at once; the semaphore is disposed only after every task
        // has finished.
        using var gate = new SemaphoreSlim(4);
        await Task.WhenAll(needDownload.Select(async card =>
        {
            // ConfigureAwait(false) lets each task continue on the thread pool, so UI changes
            // below go through the dispatcher.
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Re-checked for each card so queued downloads stop once the sticker tab closes.
                if (!ShowLibraryPickerStickers)
                    return;
                // A card whose id cannot be mapped, or whose id is no longer in the catalog, is
                // skipped silently.
                var remoteId = ResolveSystemStickerRemoteId(card);
                if (remoteId == null)
                    return;
                var remote = _stickerCatalogItems.FirstOrDefault(x => string.Equals(x.Id, remoteId, StringComparison.OrdinalIgnoreCase));
                if (remote == null)
                    return;
                var localPath = await EnsureStickerDownloadedAsync(remote).ConfigureAwait(false);
                if (localPath == null)
                    return;
                MediaLibraryItem itemSnap;
                // The item is locked while its LocalPath is written, because other tasks and the
                // UI may read the same item.
                lock (card.Item)
                {
                    card.Item.LocalPath = localPath;
                    itemSnap = card.Item;
                }
                try
                {
                    MediaAspectProbe.ApplyToItem(itemSnap);
                    MediaThumbnailGenerator.EnsureSmallThumbnail(itemSnap);
                }
                catch { /* thumb OK, skip */ }
                // With no running application there is no UI thread to update, so the downloaded
                // file is kept but the card is not refreshed.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null)
                    return;
                await dispatcher.InvokeAsync(() =>
                {
                    // Checked again on the UI thread, because the tab may have closed while the
                    // call was queued.
                    if (!ShowLibraryPickerStickers)
                        return;
                    card.ReloadThumbnailFromItem();
                    ApplyStickerTextThumb(card);
                });
            }
            catch { /* từng sticker lỗi → bỏ qua */ }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Both id forms mark a system sticker: "sysstk_" from LoadSystemStickersAsync and "sys-stk:".
    /// </summary>
    private static bool IsLibraryPickerSystemSticker(MediaCardVm card) =>
        card.Id.StartsWith("sysstk_", StringComparison.OrdinalIgnoreCase)
        || card.Id.StartsWith("sys-stk:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// CloudAssetId wins when set; otherwise the prefix is cut off, so "sysstk_abc" (7-char prefix)
    /// and "sys-stk:abc" (8-char prefix) both give "abc". Any other id returns null.
    /// </summary>
    private static string? ResolveSystemStickerRemoteId(MediaCardVm card)
    {
        if (!string.IsNullOrWhiteSpace(card.Item.CloudAssetId))
            return card.Item.CloudAssetId;
        if (card.Id.StartsWith("sysstk_", StringComparison.OrdinalIgnoreCase))
            return card.Id[7..];
        if (card.Id.StartsWith("sys-stk:", StringComparison.OrdinalIgnoreCase))
            return card.Id[8..];
        return null;
    }

    private bool MatchesLibraryPickerFilter(MediaCardVm card)
    {
        if (card.IsAddSlot)
            return false;
        // Video and Image filter by card kind; Uploads and every other value accept all cards.
        return LibraryPickerFilter switch
        {
            LibraryPickerMediaFilter.Video => card.IsVideo,
            LibraryPickerMediaFilter.Image => card.IsImage,
            LibraryPickerMediaFilter.Uploads => true,
            _ => true,
        };
    }

    [RelayCommand]
    private void PreviewLibraryPickerItem(MediaCardVm? card)
    {
        // The add slot is a placeholder tile, so previewing it is ignored.
        if (card == null || card.IsAddSlot)
            return;
        SelectedLibraryPickerItem = card;
    }

    [RelayCommand]
    private async Task AddLibraryPickerStickerAsync(MediaCardVm? card)
    {
        // Ignored while busy so a second tap cannot start another download; it selects the card
        // and reuses the general add path, which works on SelectedLibraryPickerItem.
        if (card == null || card.IsAddSlot || LibraryPickerBusy)
            return;
        SelectedLibraryPickerItem = card;
        await AddLibraryPickerItemToSessionAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Picks the sticker grid column count and cell size from the available width.
    /// </summary>
    public void UpdateLibraryPickerStickerLayout(double availableWidth)
    {
        // Widths of 1 or less are ignored so the current layout is kept.
        if (availableWidth <= 1)
            return;
        // Below 820 there are 6 columns, otherwise 8. The cell is floor(width/cols) minus 8,
        // clamped to 56..140: width 600 gives 6 columns and cell 92, 900 gives 8 columns and 104,
        // and 2000 gives 8 columns with 242 clamped to 140.
        var cols = availableWidth < 820 ? 6 : 8;
        var cell = Math.Clamp(Math.Floor(availableWidth / cols) - 8, 56, 140);
        // Unchanged column count and a size within half a pixel skip the setters and avoid
        // needless change notifications.
        if (LibraryPickerStickerColumns == cols && Math.Abs(LibraryPickerStickerCellSize - cell) < 0.5)
            return;
        LibraryPickerStickerColumns = cols;
        LibraryPickerStickerCellSize = cell;
    }

    [RelayCommand]
    private async Task AddLibraryPickerItemToSessionAsync()
    {
        // Three routes, checked in order: a system effect goes to AddLibraryPickerEffectAsync, a
        // system sticker is downloaded and imported, and any other card is bound from the library.
        if (!CanAddLibraryPickerItem || SelectedLibraryPickerItem == null)
            return;
        var card = SelectedLibraryPickerItem;
        if (IsLibraryPickerSystemEffect(card))
        {
            await AddLibraryPickerEffectAsync(card).ConfigureAwait(true);
            return;
        }

        if (IsLibraryPickerSystemSticker(card))
        {
            var remoteId = ResolveSystemStickerRemoteId(card);
            EnsureStickerCatalogItemsLoaded();
            var remote = remoteId == null ? null : _stickerCatalogItems.FirstOrDefault(x => string.Equals(x.Id, remoteId, StringComparison.OrdinalIgnoreCase));
            // A sticker missing from the catalog cannot be downloaded, so the add stops with an
            // error.
            if (remote == null)
            {
                LastError = "Sticker không còn trong catalog.";
                return;
            }
            LibraryPickerBusy = true;
            try
            {
                var localPath = await EnsureStickerDownloadedAsync(remote).ConfigureAwait(true);
                if (localPath == null)
                {
                    LastError = "Không tải được sticker về máy.";
                    LibraryPickerStatus = LastError;
                    return;
                }
                // The picker card is updated with the downloaded file first, then
                // ImportIntoLibrary copies that file into the decor library as a new card.
                card.Item.LocalPath = localPath;
                MediaAspectProbe.ApplyToItem(card.Item);
                try { MediaThumbnailGenerator.EnsureSmallThumbnail(card.Item); } catch { /* thumb OK, skip */ }
                card.ReloadThumbnailFromItem();
                var imported = ImportIntoLibrary(MediaRole.Decor, localPath, false, false, false);
                if (imported == null)
                {
                    // Keeps an error already set by ImportIntoLibrary and uses the generic message
                    // only when none was set.
                    LastError = string.IsNullOrWhiteSpace(LastError) ? "Không thêm được sticker vào phiên." : LastError;
                    return;
                }
                imported.Item.IsSticker = true;
                imported.Item.DisplayName = string.IsNullOrWhiteSpace(card.DisplayName) ? imported.Item.DisplayName : card.DisplayName;
                // The picker thumbnail is copied only when the import produced none and no text
                // preset supplies one.
                if (!string.IsNullOrWhiteSpace(card.Item.ThumbnailPath) && string.IsNullOrWhiteSpace(imported.Item.ThumbnailPath)
                    && Services.StickerTextPresets.ThumbPath(card.Item.CloudAssetId) == null)
                    imported.Item.ThumbnailPath = card.Item.ThumbnailPath;
                imported.ReloadThumbnailFromItem();
                PersistLibraryCatalog();
                // The picker is closed before the text binding starts; the finally block then
                // clears the busy flag a second time, which is harmless.
                CloseLibraryPicker();
                await BindStickerWithTextAsync(imported, card.Item.CloudAssetId).ConfigureAwait(true);
            }
            finally
            {
                LibraryPickerBusy = false;
            }
            return;
        }

        BindLibraryCardIntoLiveSession(card);
        CloseLibraryPicker();
    }

    /// <summary>
    /// Moves a library card into the live session and returns the card actually placed, which for
    /// decor may be a new clone.
    /// </summary>
    private MediaCardVm? BindLibraryCardIntoLiveSession(MediaCardVm card)
    {
        // Avatars are promoted in place: marked in session, saved, and the avatar path, scene
        // layers and visible list are rebuilt. Live playback is refreshed with a swap to this card
        // when an avatar is loaded, or a scene refresh is scheduled when only the broadcast is
        // connected.
        if (card.Role == MediaRole.Avatar)
        {
            card.Item.IsLibraryOnly = false;
            PersistLibraryCatalog();
            SyncAvatarPathFromPlaylist();
            RebuildSceneLayers();
            RefreshAvatarLibraryVisible();
            SelectMediaCard(card);
            ApplyStudioBoundAvatarPersonal(card.Item.DisplayName, card.Thumbnail);
            if (HasAvatarLoaded)
                _ = RefreshLiveAvatarPlaylistAfterEditAsync(forceSwapToSelection: true);
            else if (_broadcast.IsConnected)
                ScheduleLiveSceneRefresh();
            return card;
        }

        // A decor card already in the session is cloned so the same asset can appear as a second
        // layer; a library-only card is promoted in place and given starting position norms.
        if (!card.Item.IsLibraryOnly)
            card = DuplicateDecorCardForSession(card);
        else
        {
            card.Item.IsLibraryOnly = false;
            ApplyNewLayerOriginalNorms(card.Item);
        }

        PersistLibraryCatalog();
        RebuildSceneLayers();
        RefreshDecorLibraryVisible();
        SelectMediaCard(card);

        // While broadcasting, the layer is added to the live host without awaiting; otherwise it
        // is brought to the front locally (backgrounds stay behind) and a scene refresh is
        // scheduled.
        if (_broadcast.IsConnected)
            _ = BindDecorIntoLiveHostAsync(card);
        else
        {
            if (!card.IsBackground)
                BringLayerToFront(DecorKey(card));
            ScheduleLiveSceneRefresh();
        }

        return card;
    }

    /// <summary>
    /// Builds a new decor item with a fresh GUID id that copies the source's file, thumbnails, size
    /// and flags. SortOrder equals the current count so it sorts last, and the clone is always
    /// visible and never a background.
    /// </summary>
    private MediaCardVm DuplicateDecorCardForSession(MediaCardVm source)
    {
        var s = source.Item;
        var fresh = new MediaLibraryItem
        {
            Id = Guid.NewGuid().ToString("N"),
            Role = s.Role,
            FileKind = s.FileKind,
            DisplayName = s.DisplayName,
            LocalPath = s.LocalPath,
            ThumbnailPath = s.ThumbnailPath,
            ThumbnailMediumPath = s.ThumbnailMediumPath,
            AddedUtc = DateTime.UtcNow,
            SortOrder = DecorLibrary.Count,
            Visible = true,
            IsBackground = false,
            AspectRatio = s.AspectRatio,
            PixelWidth = s.PixelWidth,
            PixelHeight = s.PixelHeight,
            Opacity = s.Opacity,
            IsSticker = s.IsSticker,
            IsEffect = s.IsEffect,
            IsLibraryOnly = false,
            CloudAssetId = s.CloudAssetId,
            ContentSha256 = s.ContentSha256,
        };
        ApplyNewLayerOriginalNorms(fresh);
        if (!fresh.IsEffect)
        {
            // Non-effect clones are nudged by 0.04 on both axes and clamped
            // to [0, 0.9]. Effects keep their norms.
            fresh.NormX = Math.Clamp(fresh.NormX + 0.04, 0.0, 0.9);
            fresh.NormY = Math.Clamp(fresh.NormY + 0.04, 0.0, 0.9);
        }

        var clone = new MediaCardVm(fresh);
        DecorLibrary.Add(clone);
        SyncLegacyDecorPaths();
        return clone;
    }

    /// <summary>
    /// Adds the layer on the live host, raises it unless it is a background, then pushes its
    /// animation once the layer shows up in SceneLayers. Any failure ends up in LastError in
    /// readable form.
    /// </summary>
    private async Task BindDecorIntoLiveHostAsync(MediaCardVm card)
    {
        try
        {
            await AddDecorLayerLiveAsync(card, restartPlayback: null).ConfigureAwait(true);
            if (!card.IsBackground)
                await BringLayerToFrontAsync(DecorKey(card)).ConfigureAwait(true);

            var layer = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, DecorKey(card), StringComparison.OrdinalIgnoreCase));
            if (layer != null)
                await PushLayerAnimToHostAsync(layer).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LastError = SanitizeUiError(ex.Message);
        }

        // Runs even when the live add failed, so the playlist session's decor layers, source ids
        // and z-order match the current scene; errors here are ignored.
        if (_playlistSession != null)
        {
            try
            {
                var session = BuildModeASession();
                _playlistSession.DecorLayers = session.DecorLayers;
                AssignSessionDecorSourceIds(_playlistSession);
                _playlistSession.ZOrderSourceIds = session.ZOrderSourceIds;
            }
            catch { /* playlist meta best-effort */ }
        }
    }

    /// <summary>
    /// Null or blank messages become empty. Messages that mention CollectionView or
    /// SourceCollection are replaced with a fixed layer-list message, and all others pass through
    /// unchanged.
    /// </summary>
    private static string SanitizeUiError(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        if (raw.Contains("CollectionView", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("SourceCollection", StringComparison.OrdinalIgnoreCase))
            return "Không cập nhật được danh sách layer (UI). Thử thêm lại.";
        return raw;
    }

    [RelayCommand]
    private async Task UploadFromLibraryPickerAsync()
    {
        if (!CanUploadFromLibraryPicker)
            return;
        // Imports are refused on the sticker tab, so the picker switches to Uploads before the
        // dialog opens.
        if (ShowLibraryPickerStickers)
            LibraryPickerFilter = LibraryPickerMediaFilter.Uploads;
        var isAvatar = LibraryPickerIsAvatar;
        var dlg = new OpenFileDialog
        {
            Title = isAvatar ? "Tải video avatar" : "Tải media",
            Filter = isAvatar
                ? "Video|*.mp4;*.mov;*.webm;*.mkv|All|*.*"
                : "Media|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.mp4;*.mov;*.webm;*.mkv|Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif|Video|*.mp4;*.mov;*.webm;*.mkv|All|*.*",
            Multiselect = true,
        };
        // A cancelled dialog imports nothing.
        if (dlg.ShowDialog() != true)
            return;
        await ImportDroppedFilesToLibraryPickerAsync(dlg.FileNames).ConfigureAwait(true);
    }

    /// <summary>
    /// Validates and imports user files into the avatar or decor library, then rebuilds the list
    /// and selects the last imported card. Null, empty input or a busy picker returns with no
    /// status change.
    /// </summary>
    public async Task ImportDroppedFilesToLibraryPickerAsync(string[]? paths)
    {
        if (LibraryPickerBusy || paths is not { Length: > 0 })
            return;
        if (ShowLibraryPickerStickers)
        {
            LibraryPickerStatus = "Kho sticker chỉ xem bộ hệ thống — hãy dùng tab Uploads để tải file của bạn.";
            return;
        }

        var isAvatar = LibraryPickerIsAvatar;
        // In the template editor, avatar uploads are refused with a status message.
        if (_catalogTemplateEditorActive && isAvatar)
        {
            LibraryPickerStatus = "Template: chọn Avatar AI (catalog model), không upload video cá nhân.";
            return;
        }

        // Blank paths, missing files and disallowed extensions are dropped before validation.
        var accepted = paths
            .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
            .Where(p => IsAllowedLibraryPickerExtension(p, isAvatar))
            .ToArray();

        if (accepted.Length == 0)
        {
            LibraryPickerStatus = isAvatar
                ? "Không có video hợp lệ (mp4/mov/webm/mkv)."
                : "Không có file media hợp lệ.";
            return;
        }

        var rejected = new List<string>();
        var acceptedPaths = new List<string>();
        foreach (var path in accepted)
        {
            // Each rejection keeps the file name with its reason; only the first is shown to the
            // user.
            var err = ValidateLibraryPickerUpload(path, isAvatar);
            if (err != null)
                rejected.Add($"{Path.GetFileName(path)}: {err}");
            else
                acceptedPaths.Add(path);
        }

        if (acceptedPaths.Count == 0)
        {
            LibraryPickerStatus = rejected.Count > 0 ? rejected[0] : "Không có file hợp lệ.";
            LastError = LibraryPickerStatus;
            return;
        }

        LibraryPickerBusy = true;
        LibraryPickerStatus = _catalogTemplateEditorActive
            ? "Đang tải lên thư viện media…"
            : "Đang tải lên và tạo thumbnail…";
        try
        {
            var role = isAvatar ? MediaRole.Avatar : MediaRole.Decor;
            var n = 0;
            string? lastId = null;
            foreach (var path in acceptedPaths)
            {
                n++;
                LibraryPickerStatus = $"Đang xử lý {n}/{acceptedPaths.Count}…";
                // Yields at background priority so the progress text renders before each import.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                // Import runs on the UI thread; the thumbnail is built on the thread pool, and a
                // failure there does not stop the loop.
                var imported = ImportIntoLibrary(role, path, false, false, false);
                if (imported != null)
                {
                    var item = imported.Item;
                    await Task.Run(() =>
                    {
                        try { MediaThumbnailGenerator.EnsureThumbnail(item); }
                        catch { /* skip */ }
                    }).ConfigureAwait(true);
                }
                // Keeps the id of the most recent successful import so a later failed file does
                // not clear it.
                lastId = imported?.Id ?? lastId;
            }

            // From the Stickers tab the filter moves to Uploads; otherwise the list is rebuilt
            // directly so the new files appear.
            if (LibraryPickerFilter == LibraryPickerMediaFilter.Stickers)
                LibraryPickerFilter = LibraryPickerMediaFilter.Uploads;
            else
                RefreshLibraryPickerItems();

            // The last import is selected only if it passes the current filter.
            if (!string.IsNullOrWhiteSpace(lastId))
            {
                var select = LibraryPickerItems.FirstOrDefault(c =>
                    string.Equals(c.Id, lastId, StringComparison.OrdinalIgnoreCase));
                if (select != null)
                {
                    select.EnsurePreviewImage();
                    SelectedLibraryPickerItem = select;
                }
            }

            // The count is the number of files that passed validation.
            var status = $"Đã tải {acceptedPaths.Count} file vào thư viện. Bấm Add để gắn vào phiên live.";
            if (rejected.Count > 0)
                status += $" Bỏ qua {rejected.Count}: {rejected[0]}";
            LibraryPickerStatus = status;

            // The storage display is refreshed only outside the template editor.
            if (!_catalogTemplateEditorActive)
                await RefreshLibraryStorageUiAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LibraryPickerStatus = ex.Message;
            LastError = ex.Message;
        }
        finally
        {
            LibraryPickerBusy = false;
        }
    }

    /// <summary>
    /// Returns null when the file is acceptable, or a localized message for the first failed check:
    /// existence, readable size, a byte cap by kind, then pixel edges.
    /// </summary>
    private string? ValidateLibraryPickerUpload(string path, bool isAvatar)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return L["LibraryPicker.ErrFileMissing"];

        long fileSize;
        try { fileSize = new FileInfo(path).Length; }
        catch { return L["LibraryPicker.ErrRead"]; }

        // Only the file extension decides whether the file counts as video.
        var videoExt = path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".webm", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase);

        // For non-avatar files, GIF and WebM are checked as animated overlays with their own byte
        // and edge limits, so a non-avatar .webm is not held to the video cap.
        var animatedOverlay = !isAvatar && AnimatedOverlayLimits.IsGifOrWebm(path);
        if (animatedOverlay)
        {
            string? byteErr = null;
            if (!AnimatedOverlayLimits.WithinByteLimit(path, out byteErr))
                return byteErr;
        }
        else if (isAvatar || videoExt)
        {
            // The MB figure in the message is the byte cap divided by 1,048,576 with integer
            // division, so any fraction is dropped.
            if (fileSize > LibraryPickerMaxVideoBytes)
                return string.Format(L["LibraryPicker.ErrVideoTooBig"], LibraryPickerMaxVideoBytes / (1024 * 1024));
        }
        else if (fileSize > LibraryPickerMaxImageBytes)
        {
            return string.Format(L["LibraryPicker.ErrImageTooBig"], LibraryPickerMaxImageBytes / (1024 * 1024));
        }

        // If probing fails, no dimension checks run and the file is accepted.
        if (MediaAspectProbe.TryProbe(path, out var dims))
        {
            var maxEdge = Math.Max(dims.PixelWidth, dims.PixelHeight);
            // The smallest allowed long edge applies to all files, before the upper limit for each
            // kind.
            if (maxEdge < LibraryPickerMinPixelEdge)
                return string.Format(L["LibraryPicker.ErrTooSmall"], LibraryPickerMinPixelEdge);
            if (animatedOverlay)
            {
                string? edgeErr = null;
                if (!AnimatedOverlayLimits.WithinPixelEdge(dims.PixelWidth, dims.PixelHeight, out edgeErr))
                    return edgeErr;
            }
            else if (maxEdge > LibraryPickerMaxPixelEdge)
                return string.Format(L["LibraryPicker.ErrTooLarge"], LibraryPickerMaxPixelEdge);
        }

        return null;
    }
}
