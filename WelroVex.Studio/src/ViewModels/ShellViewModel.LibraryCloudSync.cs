/*
 * Keeps the shell's avatar and decor media libraries in step with a remote cloud library service
 * and two local disk caches, one for catalog assets and one for the user library.
 * ConfigureRemoteLibraryFromSession sets up the remote client; until it has run, the upload,
 * delete and pull paths return early because the remote library is not configured. Uploads made
 * while the studio is shown and the broadcast is connected wait in a queue until
 * FlushDeferredCloudSyncAsync drains it. Pulling a session first rebuilds the cards from the cloud
 * session document, then resolves each manifest asset from a cache or downloads it, reporting
 * progress through the Busy properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Infrastructure.Library;
using WelroVex.Studio.Localization;
using WelroVex.Studio.Services;
using MediaColor = System.Windows.Media.Color;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// When a rebuilt avatar playlist also holds user clips, entries with this id are dropped from
    /// it.
    /// </summary>
    private const string SharedIdleCatalogAssetId = "cat-avatar-video-shared-idle";
    /// <summary>
    /// Used as the fallback cloud session id when the selection gives no usable id.
    /// </summary>
    private const string DefaultStudioSessionId = "default";
    /// <summary>
    /// 20 GiB, that is 21,474,836,480 bytes; the L suffix keeps the product in long, since it is
    /// larger than int.MaxValue.
    /// </summary>
    private const long DefaultLocalCacheBudgetBytes = 20L * 1024 * 1024 * 1024;
    /// <summary>
    /// Filled by TryUploadLibraryItemAsync while the studio is live and emptied by
    /// FlushDeferredCloudSyncAsync; a concurrent queue lets both sides touch it without a lock.
    /// </summary>
    private readonly ConcurrentQueue<MediaLibraryItem> _pendingLibraryUploads = new();
    /// <summary>
    /// Set during a session pull to the number of manifest assets that still had no local file
    /// after the cache pass.
    /// </summary>
    private int _busyServerDownloads;
    /// <summary>Most videos one live script may hold.</summary>
    private const int MaxLiveScriptVideos = 200;

    /// <summary>
    /// Cards pruned and refilled by RebuildLibrariesFromCloudSession; hydration finds cards here by
    /// CloudAssetId.
    /// </summary>
    public ObservableCollection<MediaCardVm> AvatarLibrary { get; } = new();
    public ObservableCollection<MediaCardVm> DecorLibrary { get; } = new();
    public LocStrings L => LocalizationService.Instance.Strings;
    /// <summary>
    /// Together with a connected broadcast, this decides whether an upload runs now or is queued.
    /// </summary>
    [ObservableProperty] private bool _showStudio;

    /// <summary>
    /// Avatars accept only video extensions, while decor also accepts images; the match ignores
    /// case, so "clip.MOV" passes for an avatar and "pic.png" does not, and a path with no
    /// extension is refused.
    /// </summary>
    private static bool IsAllowedLibraryPickerExtension(string path, bool isAvatar)
    {
        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext))
            return false;

        string[] allowed = isAvatar
            ? new[] { ".mp4", ".mov", ".webm", ".mkv" }
            : new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".mp4", ".mov", ".webm", ".mkv" };
        return allowed.Any(e => ext.Equals(e, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Phiên cloud dùng cho library API — ưu tiên phiên sidebar; dùng phiên mặc định khi không chọn phiên cloud.</summary>
    private string ActiveCloudSessionId
    {
        // Any non-template selection with a non-empty id is returned, whether or not it starts
        // with "sess-"; no selection, a template or an empty id gives "default".
        get
        {
            if (SelectedSession is { IsTemplate: false } sel
                && !string.IsNullOrEmpty(sel.Id)
                && (sel.Id.StartsWith("sess-", StringComparison.OrdinalIgnoreCase)
                    || sel.Id == DefaultStudioSessionId))
                return sel.Id;
            if (SelectedSession is { IsTemplate: false } selAny && !string.IsNullOrEmpty(selAny.Id))
                return selAny.Id;
            return DefaultStudioSessionId;
        }
    }

    private void ConfigureRemoteLibraryFromSession(Uri baseUri, string? workspaceId = null, string? accessToken = null)
    {
        // A blank or missing workspace becomes "default"; a given token wins over the one in the
        // auth store.
        var ws = string.IsNullOrWhiteSpace(workspaceId) ? "default" : workspaceId.Trim();
        _remoteLibrary.Configure(baseUri, ws, Environment.MachineName);
        _remoteLibrary.SetEditorEmail(CurrentUserEmail);
        _remoteLibrary.SetAccessToken(accessToken ?? _authStore.Load().AccessToken);
        // The task is discarded so configuration does not wait on the network;
        // RefreshLibraryStorageUiAsync catches its own errors, so nothing escapes unobserved.
        _ = RefreshLibraryStorageUiAsync();
        PrefetchSystemStickerCatalogAsync();
        // Trimming failures are swallowed so configuration still completes.
        try { _libraryCache.TrimToBudget(DefaultLocalCacheBudgetBytes); } catch { }
    }

    /// <summary>
    /// Hides the storage bar when the server returns nothing or the call throws, so the bar never
    /// shows stale numbers from a failed request.
    /// </summary>
    private async Task RefreshLibraryStorageUiAsync()
    {
        try
        {
            var st = await _remoteLibrary.GetStorageAsync();
            if (st == null)
            {
                ShowLibraryStorageBar = false;
                return;
            }

            ShowLibraryStorageBar = true;
            LibraryStorageWarning = st.Warning;
            // A limit of zero or less gives 0 and avoids a division by zero; 5 GiB used of 20 GiB
            // gives 25, and use above the limit is clamped to 100.
            LibraryStoragePercent = st.LimitBytes <= 0
                ? 0
                : Math.Clamp(100.0 * st.UsedBytes / st.LimitBytes, 0, 100);
            LibraryStorageLabel = $"Thư viện cloud: {FormatBytes(st.UsedBytes)} / {FormatBytes(st.LimitBytes)} · Gói {st.Plan}";
        }
        catch
        {
            ShowLibraryStorageBar = false;
        }
    }

    /// <summary>
    /// Examples: 1023 gives "1023 B", 1536 gives "1.5 KB", and 5,368,709,120 gives "5 GB"; sizes
    /// past the TB range stay in TB with a larger number.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";
        double value = bytes;
        string[] units = { "KB", "MB", "GB", "TB" };
        // Starts at -1 because the loop always divides at least once, so the first pass lands on
        // KB at index 0.
        var unitIndex = -1;
        do
        {
            value /= 1024.0;
            unitIndex++;
        }
        while (value >= 1024 && unitIndex < units.Length - 1);

        return $"{value:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// Entry point for uploads: nothing happens without a configured remote or an existing local
    /// file.
    /// </summary>
    private async Task TryUploadLibraryItemAsync(MediaLibraryItem item)
    {
        if (!_remoteLibrary.IsConfigured || !File.Exists(item.LocalPath))
            return;

        // Outside the catalog template editor, a shown studio with a connected broadcast means the
        // item is queued instead of uploaded now.
        if (ShowStudio && _broadcast.IsConnected && !_catalogTemplateEditorActive)
        {
            _pendingLibraryUploads.Enqueue(item);
            return;
        }

        await UploadLibraryItemNowAsync(item);
    }

    /// <summary>
    /// Template editor uploads go to the catalog store; otherwise avatars upload as "avatar_video",
    /// decor videos as "decor_video" and everything else as "decor_image".
    /// </summary>
    private async Task UploadLibraryItemNowAsync(MediaLibraryItem item)
    {
        if (!_remoteLibrary.IsConfigured || !File.Exists(item.LocalPath))
            return;

        if (_catalogTemplateEditorActive)
        {
            await TryUploadCatalogTemplateItemAsync(item);
            return;
        }

        var kind = item.Role == MediaRole.Avatar
            ? "avatar_video"
            : item.FileKind == MediaFileKind.Video ? "decor_video" : "decor_image";
        try
        {
            // The quota check runs only when storage info is available; a null answer lets the
            // upload go ahead, and the server can still refuse it through
            // InsufficientRemoteStorageException below.
            var storage = await _remoteLibrary.GetStorageAsync();
            var fileBytes = new FileInfo(item.LocalPath).Length;
            if (storage != null && fileBytes > storage.RemainingBytes)
            {
                LastError = "Dung lượng gói không đủ để tải lên thư viện cloud. Hãy xóa bớt hoặc nâng gói.";
                await RefreshLibraryStorageUiAsync();
                return;
            }

            var asset = await _remoteLibrary.UploadAsync(kind, item.DisplayName, item.LocalPath);
            // The new id and hash are stored on the item, and the local file is copied into the
            // library cache under that id and hash, so a later hydrate finds it without
            // downloading.
            item.CloudAssetId = asset.Id;
            item.ContentSha256 = asset.Sha256;
            await _libraryCache.PutFromFileAsync(asset.Id, asset.Sha256, item.LocalPath);
            PersistLibraryCatalog();
            await RefreshLibraryStorageUiAsync();
            // While live, the session push is left to FlushDeferredCloudSyncAsync, which pushes
            // after draining the queue.
            if (!ShowStudio || !_broadcast.IsConnected)
                await PushStudioSessionCloudAsync();
        }
        catch (InsufficientRemoteStorageException ex)
        {
            LastError = ex.Message;
            await RefreshLibraryStorageUiAsync();
        }
        catch (Exception ex)
        {
            LastError = "Đồng bộ thư viện cloud: " + ex.Message;
        }
    }

    /// <summary>
    /// Drains the queue until it is empty, including items added while draining; a failing item
    /// does not stop the rest. The session is pushed at the end even when the queue was empty, and
    /// throwOnError is passed on to that push.
    /// </summary>
    private async Task FlushDeferredCloudSyncAsync(bool throwOnError = false)
    {
        while (_pendingLibraryUploads.TryDequeue(out var item))
        {
            try
            {
                await UploadLibraryItemNowAsync(item);
            }
            catch
            {
                // bỏ qua một item lỗi; tiếp tục phần còn lại
            }
        }

        await PushStudioSessionCloudAsync(true, throwOnError);
    }

    /// <summary>Upload asset vào kho catalog cloud (Quản lý template).</summary>
    private async Task TryUploadCatalogTemplateItemAsync(MediaLibraryItem item)
    {
        // Template media must come from the avatar catalog, so avatar items are refused with an
        // error instead of being uploaded.
        if (item.Role == MediaRole.Avatar)
        {
            LastError = "Template dùng avatar catalog (model). Hãy chọn từ danh sách Avatar AI.";
            return;
        }

        var kind = item.FileKind == MediaFileKind.Video ? "decor_video" : "decor_image";
        try
        {
            var asset = await _remoteLibrary.UploadCatalogAssetAsync(kind, item.DisplayName, item.LocalPath);
            item.CloudAssetId = asset.Id;
            item.ContentSha256 = asset.Sha256;
            // The catalog cache is filled only when the server returned a hash.
            if (!string.IsNullOrWhiteSpace(asset.Sha256))
                await _catalogCache.PutFromFileAsync(asset.Id, asset.Sha256, item.LocalPath);
            await PushStudioSessionCloudAsync();
        }
        catch (Exception ex)
        {
            LastError = "Upload media template (catalog): " + ex.Message;
        }
    }

    /// <summary>
    /// Ids are cleared only after the remote delete succeeds, so a failed delete keeps the link and
    /// can be retried; in the template editor nothing remote is deleted.
    /// </summary>
    private async Task TryDeleteRemoteLibraryItemAsync(MediaLibraryItem item)
    {
        if (!_remoteLibrary.IsConfigured || string.IsNullOrWhiteSpace(item.CloudAssetId))
            return;
        if (_catalogTemplateEditorActive)
            return;
        try
        {
            await _remoteLibrary.DeleteAsync(item.CloudAssetId);
            item.CloudAssetId = "";
            item.ContentSha256 = "";
            await RefreshLibraryStorageUiAsync();
            await PushStudioSessionCloudAsync();
        }
        catch (Exception ex)
        {
            LastError = "Xóa asset cloud: " + ex.Message;
        }
    }

    private async Task PullAndHydrateStudioSessionAsync()
    {
        if (!_remoteLibrary.IsConfigured)
            return;

        BusyMessage = "Đang đồng bộ phiên cloud…";
        BusyIsIndeterminate = true;
        BusyProgress = 0;
        BusyProgressText = "Đang lấy dữ liệu phiên từ server…";

        RemoteStudioSessionDocument? cloud = null;
        // A failed session fetch, such as a 404 for a new session, is swallowed so the manifest
        // step still runs.
        try
        {
            cloud = await _remoteLibrary.GetStudioSessionAsync(ActiveCloudSessionId);
        }
        catch
        {
            // Thư viện cloud của phiên có thể chưa có trên server (404) — vẫn phải hydrate manifest.
        }

        // With no cloud document the current cards are kept as they are.
        if (cloud != null)
        {
            ApplyRemoteSessionToShell(cloud);
            RebuildLibrariesFromCloudSession(cloud);
            RestoreLiveAvatarsFromLocalIndexIfMissing();
        }

        BusyMessage = "Đang kiểm tra tài nguyên của phiên";
        BusyIsIndeterminate = true;
        BusyProgress = 0;
        BusyProgressText = "Đang chuẩn bị danh sách file…";

        RemoteHydrateManifest? manifest = null;
        try
        {
            manifest = await _remoteLibrary.GetHydrateManifestAsync(ActiveCloudSessionId);
        }
        catch
        {
            // Không có manifest (trang chủ / offline) — có thể vẫn gắn file cache local.
        }

        // Without a manifest the scene is rebuilt from what is on disk; cached cloud references
        // are attached first unless catalog media is already fully local.
        if (manifest == null || manifest.Assets.Count == 0)
        {
            if (CatalogMediaFullyLocal())
            {
                SyncAvatarPathFromPlaylist();
                SyncLegacyDecorPaths();
                RebuildSceneLayers();
                return;
            }

            await HydrateLocalCloudRefsAsync();
            SyncAvatarPathFromPlaylist();
            SyncLegacyDecorPaths();
            RebuildSceneLayers();
            return;
        }

        EnsureCatalogCardsForAssets(manifest.Assets, cloud);

        // The first pass attaches any cached file before downloads are counted, so the count
        // covers only files that are really missing; the "nosha" key is the fallback for cache
        // entries stored without a hash.
        foreach (var asset in manifest.Assets)
        {
            var store = string.Equals(asset.Source, "catalog", StringComparison.OrdinalIgnoreCase)
                ? _catalogCache
                : _libraryCache;
            var cached = store.TryGetPath(asset.AssetId, asset.Sha256);
            if (cached == null || !File.Exists(cached))
                cached = store.TryGetPath(asset.AssetId, "nosha");
            if (cached != null && File.Exists(cached))
                ApplyHydratedPathToCatalog(asset.AssetId, asset.Sha256, cached);
        }

        _busyServerDownloads = manifest.Assets.Count(a => !HasLocalFileFor(a.AssetId));
        var i = 0;
        var downloadFailures = 0;
        string? lastDownloadErr = null;
        // Progress is i/total per file: with 4 assets, file 2 starts at 0.25 and ends at 0.5.
        var total = Math.Max(1, manifest.Assets.Count);

        // Thanh đếm file chỉ hiện trong lúc tải từ server.
        BusyIsIndeterminate = false;

        foreach (var asset in manifest.Assets)
        {
            i++;
            var busyLabel = string.IsNullOrWhiteSpace(asset.FileName) ? asset.AssetId : asset.FileName;
            await SetBusyDownloadProgressAsync(busyLabel, i, total, (i - 1) / (double)total);

            // A card already linked to this asset with an existing local file needs no work; a
            // missing hash is filled from the manifest.
            var existing = AvatarLibrary.Concat(DecorLibrary)
                .FirstOrDefault(c => string.Equals(c.Item.CloudAssetId, asset.AssetId, StringComparison.OrdinalIgnoreCase));
            if (existing != null && File.Exists(existing.LocalPath))
            {
                if (string.IsNullOrWhiteSpace(existing.Item.ContentSha256))
                    existing.Item.ContentSha256 = asset.Sha256;
                await SetBusyDownloadProgressAsync(busyLabel, i, total, i / (double)total);
                continue;
            }

            // Catalog assets use the catalog cache and endpoint, and all others use the library
            // ones.
            var isCatalog = string.Equals(asset.Source, "catalog", StringComparison.OrdinalIgnoreCase);
            var diskCache = isCatalog ? _catalogCache : _libraryCache;
            var cachedPath = diskCache.TryGetPath(asset.AssetId, asset.Sha256);
            if (cachedPath == null || !File.Exists(cachedPath))
                cachedPath = diskCache.TryGetPath(asset.AssetId, "nosha");
            if (cachedPath != null && File.Exists(cachedPath))
            {
                ApplyHydratedPathToCatalog(asset.AssetId, asset.Sha256, cachedPath);
                await SetBusyDownloadProgressAsync(busyLabel, i, total, i / (double)total);
                continue;
            }

            try
            {
                // The download itself reports no byte progress, so the bar holds at the previous
                // file's mark, labelled as a server download, while it runs.
                await SetBusyDownloadProgressAsync(busyLabel, i, total, (i - 1) / (double)total, fromServer: true);
                var ext = GuessExtension(asset.FileName, asset.ContentType);
                // The cache calls the delegate to write the content to its chosen destination; the
                // extension is guessed from the file name or content type.
                var path = await diskCache.EnsureDownloadedAsync(
                    asset.AssetId,
                    asset.Sha256,
                    asset.ByteSize,
                    async (dest, ct) =>
                    {
                        if (isCatalog)
                            await _remoteLibrary.DownloadCatalogContentAsync(asset.AssetId, dest, ct).ConfigureAwait(false);
                        else
                            await _remoteLibrary.DownloadContentAsync(asset.AssetId, dest, ct).ConfigureAwait(false);
                    },
                    preferredExtension: ext);
                ApplyHydratedPathToCatalog(asset.AssetId, asset.Sha256, path);
                await SetBusyDownloadProgressAsync(busyLabel, i, total, i / (double)total);
            }
            catch (Exception dlEx)
            {
                // A failed download is counted and the loop goes on, so one bad asset does not
                // stop the others and the bar still advances.
                downloadFailures++;
                lastDownloadErr = dlEx.Message;
                await SetBusyDownloadProgressAsync(busyLabel, i, total, i / (double)total);
            }
        }

        BusyProgress = 1;
        BusyProgressText = $"{total}/{total} file";
        BusyIsIndeterminate = true;
        BusyMessage = "Đang gắn tài nguyên lên scene…";

        // The catalog is saved with the new paths before the avatar path, legacy decor paths and
        // scene layers are rebuilt from it.
        PersistLibraryCatalog();
        SyncAvatarPathFromPlaylist();
        SyncLegacyDecorPaths();
        SanitizeBloatedSessionDecor();
        RebuildSceneLayers();

        // The error is shown only when downloads failed, catalog media is not fully local and the
        // resulting scene has no clips and no valid decor layers; partial failures that still
        // leave something to show stay silent.
        if (downloadFailures > 0 && !CatalogMediaFullyLocal()
            && BuildModeASession().GetClips().Count == 0
            && BuildModeASession().GetValidDecorLayers().Count == 0)
            LastError = "Không tải được tài nguyên cloud (server offline). " + lastDownloadErr;
    }

    private void RebuildLibrariesFromCloudSession(RemoteStudioSessionDocument cloud)
    {
        var playlist = new List<string>();
        // Blank ids are skipped and duplicates are dropped ignoring case, so ["A", "a", " "] gives
        // ["A"].
        foreach (var raw in cloud.AvatarPlaylistAssetIds ?? new List<string>())
        {
            if (!string.IsNullOrWhiteSpace(raw)
                && !playlist.Contains(raw, StringComparer.OrdinalIgnoreCase))
                playlist.Add(raw.Trim());
        }

        // An older document that has only a single AvatarAssetId still gives a one-item playlist.
        if (playlist.Count == 0 && !string.IsNullOrWhiteSpace(cloud.AvatarAssetId))
            playlist.Add(cloud.AvatarAssetId.Trim());

        // The shared idle clip is dropped only when other clips remain: [idle, X] becomes [X], but
        // [idle] alone is kept.
        var userClips = playlist
            .Where(id => !string.Equals(id, SharedIdleCatalogAssetId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (userClips.Count > 0)
            playlist = userClips;

        // Layers with neither an asset id nor a local id cannot be matched to a card and are
        // ignored.
        var desiredDecor = (cloud.DecorLayers ?? new List<RemoteStudioDecorLayer>())
            .Where(d => !string.IsNullOrWhiteSpace(d.AssetId) || !string.IsNullOrWhiteSpace(d.LocalId))
            .ToList();
        var desiredDecorAssetIds = new HashSet<string>(
            desiredDecor.Select(d => d.AssetId?.Trim() ?? "")
                .Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);
        var desiredDecorLocalIds = new HashSet<string>(
            desiredDecor.Select(d => d.LocalId?.Trim() ?? "")
                .Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);

        // Iterates backwards so RemoveAt does not shift cards not yet visited; library-only cards
        // always stay, and other avatar cards stay only when their cloud id is in the playlist.
        for (var i = AvatarLibrary.Count - 1; i >= 0; i--)
        {
            var card = AvatarLibrary[i];
            if (card.Item.IsLibraryOnly)
                continue;
            var assetId = card.Item.CloudAssetId ?? "";
            if (string.IsNullOrWhiteSpace(assetId)
                || !playlist.Contains(assetId, StringComparer.OrdinalIgnoreCase))
                AvatarLibrary.RemoveAt(i);
        }

        // A decor card stays when its Id matches a layer's LocalId or its cloud id matches a
        // layer's asset id.
        for (var i = DecorLibrary.Count - 1; i >= 0; i--)
        {
            var card = DecorLibrary[i];
            if (card.Item.IsLibraryOnly)
                continue;
            var assetId = card.Item.CloudAssetId ?? "";
            var byLocal = desiredDecorLocalIds.Contains(card.Id);
            var byAsset = !string.IsNullOrWhiteSpace(assetId) && desiredDecorAssetIds.Contains(assetId);
            if (!byLocal && !byAsset)
                DecorLibrary.RemoveAt(i);
        }

        MergeLibraryOnlyCardsFromDisk();
        SanitizeBloatedSessionDecor();

        // Playlist ids with no card get a placeholder with an empty LocalPath and the first 8
        // characters of the id as its name; hydration fills in the path later.
        foreach (var assetId in playlist)
        {
            var existing = AvatarLibrary.FirstOrDefault(c =>
                string.Equals(c.Item.CloudAssetId, assetId, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                continue;

            AvatarLibrary.Add(new MediaCardVm(new MediaLibraryItem
            {
                Id = StableMediaId(assetId),
                Role = MediaRole.Avatar,
                FileKind = MediaFileKind.Video,
                DisplayName = assetId.Length <= 8 ? assetId : assetId[..8],
                LocalPath = "",
                ThumbnailPath = FindExistingThumb(StableMediaId(assetId)),
                CloudAssetId = assetId,
                Visible = true,
            }));
        }

        // A placeholder is added only for a layer with an asset id that no card covers yet: a
        // layer with a LocalId already on a card is skipped, and so is a layer with only a
        // LocalId, which cannot be recreated.
        foreach (var layer in desiredDecor)
        {
            var assetId = (layer.AssetId ?? "").Trim();
            var localId = (layer.LocalId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(localId) && string.IsNullOrWhiteSpace(assetId))
                continue;
            if (!string.IsNullOrWhiteSpace(localId)
                && DecorLibrary.Any(c => string.Equals(c.Id, localId, StringComparison.OrdinalIgnoreCase)))
                continue;
            if (string.IsNullOrWhiteSpace(assetId))
                continue;
            if (string.IsNullOrWhiteSpace(localId) && !string.IsNullOrWhiteSpace(assetId)
                && DecorLibrary.Any(c => string.Equals(c.Item.CloudAssetId, assetId, StringComparison.OrdinalIgnoreCase)))
                continue;

            var isVideo = string.Equals(layer.Kind, "decor_video", StringComparison.OrdinalIgnoreCase)
                || string.Equals(layer.Kind, "avatar_video", StringComparison.OrdinalIgnoreCase);
            var stableId = !string.IsNullOrWhiteSpace(localId)
                ? localId
                : StableMediaId(string.IsNullOrWhiteSpace(assetId) ? Guid.NewGuid().ToString("N") : assetId);
            DecorLibrary.Add(new MediaCardVm(new MediaLibraryItem
            {
                Id = stableId,
                Role = MediaRole.Decor,
                FileKind = isVideo ? MediaFileKind.Video : MediaFileKind.Image,
                DisplayName = string.IsNullOrWhiteSpace(layer.DisplayName) ? (assetId.Length <= 8 ? assetId : assetId[..8]) : layer.DisplayName,
                LocalPath = "",
                ThumbnailPath = FindExistingThumb(stableId),
                CloudAssetId = assetId,
                Visible = layer.Visible,
                IsBackground = layer.IsBackground,
                NormX = layer.NormX,
                NormY = layer.NormY,
                NormW = layer.NormW,
                NormH = layer.NormH,
                Opacity = layer.Opacity,
                FitMode = string.IsNullOrWhiteSpace(layer.FitMode) ? "free" : layer.FitMode,
                FitScalePercent = layer.FitScalePercent is >= 10 and <= 200 ? layer.FitScalePercent : 100,
            }));
        }

        // The claimed set makes two layers of the same asset without a LocalId bind to different
        // cards: with two cards for asset X, the first layer takes the first card and the second
        // layer the next.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var removedLibraryOnlyDecor = false;
        foreach (var layer in desiredDecor)
        {
            MediaCardVm? card = null;
            if (!string.IsNullOrWhiteSpace(layer.LocalId))
                card = DecorLibrary.FirstOrDefault(c => string.Equals(c.Id, layer.LocalId, StringComparison.OrdinalIgnoreCase));
            if (card == null && !string.IsNullOrWhiteSpace(layer.AssetId))
                card = DecorLibrary.FirstOrDefault(c =>
                    !claimed.Contains(c.Id)
                    && string.Equals(c.Item.CloudAssetId, layer.AssetId, StringComparison.OrdinalIgnoreCase));
            if (card == null)
                continue;

            claimed.Add(card.Id);
            // A library-only card that a layer uses becomes a session card, and the flag triggers
            // a second sanitize pass below.
            removedLibraryOnlyDecor |= card.Item.IsLibraryOnly;
            card.Item.IsLibraryOnly = false;
            card.Visible = layer.Visible;
            card.IsBackground = layer.IsBackground;
            card.Item.NormX = layer.NormX;
            card.Item.NormY = layer.NormY;
            card.Item.NormW = layer.NormW;
            card.Item.NormH = layer.NormH;
            card.Item.Opacity = layer.Opacity;
            card.Item.Visible = layer.Visible;
            card.Item.IsBackground = layer.IsBackground;
            // Fit mode and scale are overwritten only when the layer holds a usable value;
            // otherwise the card keeps its own.
            if (!string.IsNullOrWhiteSpace(layer.FitMode))
                card.Item.FitMode = layer.FitMode;
            if (layer.FitScalePercent is >= 10 and <= 200)
                card.Item.FitScalePercent = layer.FitScalePercent;
            SanitizeFullBleedDecor(card);
        }

        // Runs after every card holds its final Id and layout, and before the visible lists and
        // delete commands are refreshed.
        RemapPendingDecorKeys();
        if (removedLibraryOnlyDecor)
            SanitizeBloatedSessionDecor();
        SyncAvatarPathFromPlaylist();
        RestoreLiveAvatarsFromLocalIndexIfMissing();
        RefreshAvatarLibraryVisible();
        RefreshDecorLibraryVisible();
        NotifyDeleteCommandsCanExecute();
    }

}
