/*
 * Keeps the avatar and decor card collections in line with the local media index, files on disk
 * and a cloud session document. The restore and merge methods read `_mediaLibrary.Load()` and
 * either re-flag existing cards or add new ones, matched by Id or CloudAssetId.
 * `EnsureCatalogCardsForAssets` creates cloud stub cards with no local path, and
 * `HydrateLocalCloudRefsAsync` later fills those paths from the library cache or a download,
 * reporting through `SetBusyDownloadProgressAsync`. `SanitizeBloatedSessionDecor` trims active
 * decor and the z-order held in `_sceneLayout`. Most of these paths end with
 * `SyncAvatarPathFromPlaylist`, so the active avatar follows the updated catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Localization;
namespace WelroVex.Studio.ViewModels
{
    public partial class ShellViewModel
    {
        /// <summary>
        /// Shared scene layout whose ZOrderKeys hold entries such as "avatar", "text", "frame",
        /// text-layer keys and "decor:" + card id; `SanitizeBloatedSessionDecor` rewrites it and
        /// saves it through `_sceneLayoutStore`.
        /// </summary>
        private SceneLayoutDocument _sceneLayout = new();

        /// <summary>
        /// Makes sure at least one avatar card is playable: not an add slot, not library-only, with
        /// an existing file, and not the shared idle clip. It returns at once if such a card
        /// exists. Otherwise it re-adopts entries from the local index, and as a last resort it
        /// promotes the newest library-only card. Exceptions from loading are swallowed, and the
        /// avatar path is synced in every branch.
        /// </summary>
        private void RestoreLiveAvatarsFromLocalIndexIfMissing()
        {
            // This is a local function rather than a cached value, because the check runs again
            // after the collection has been changed.
            bool HasPlayableLiveTalk() =>
                AvatarLibrary.Any(c =>
                    !c.IsAddSlot && !c.Item.IsLibraryOnly &&
                    !string.IsNullOrWhiteSpace(c.LocalPath) && File.Exists(c.LocalPath) &&
                    !IsSharedIdleAvatarClip(c.Item));

            if (HasPlayableLiveTalk()) return;

            try
            {
                foreach (var item in _mediaLibrary.Load())
                {
                    if (item.Role != MediaRole.Avatar || item.IsLibraryOnly) continue;
                    if (string.IsNullOrWhiteSpace(item.LocalPath) || !File.Exists(item.LocalPath)) continue;
                    if (IsSharedIdleAvatarClip(item)) continue;

                    // Matching on CloudAssetId as well as Id stops a second card being created for
                    // the same cloud asset when the index stores it under a different Id.
                    var existing = AvatarLibrary.FirstOrDefault(c =>
                        string.Equals(c.Id, item.Id, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(item.CloudAssetId) &&
                         string.Equals(c.Item.CloudAssetId, item.CloudAssetId, StringComparison.OrdinalIgnoreCase)));
                    if (existing != null)
                    {
                        // The existing card moves into the live set, but its path is replaced only
                        // when its own file is missing, so a still-valid existing path is kept.
                        existing.Item.IsLibraryOnly = false;
                        if (string.IsNullOrWhiteSpace(existing.Item.LocalPath) || !File.Exists(existing.Item.LocalPath))
                            existing.Item.LocalPath = item.LocalPath;
                    }
                    else
                    {
                        item.IsLibraryOnly = false;
                        AvatarLibrary.Add(new MediaCardVm(item));
                    }
                }

                // Returning here means the final sync below does not run a second time on this
                // path.
                if (HasPlayableLiveTalk())
                {
                    SyncAvatarPathFromPlaylist();
                    return;
                }

                // The fallback picks the library-only card with the latest AddedUtc among those
                // whose file exists; only that one card is promoted, and nothing changes if there
                // is none.
                var fallback = AvatarLibrary
                    .Where(c => !c.IsAddSlot && c.Item.IsLibraryOnly && !string.IsNullOrWhiteSpace(c.LocalPath) && File.Exists(c.LocalPath) && !IsSharedIdleAvatarClip(c.Item))
                    .OrderByDescending(c => c.Item.AddedUtc)
                    .FirstOrDefault();
                if (fallback != null) fallback.Item.IsLibraryOnly = false;
            }
            catch { }

            SyncAvatarPathFromPlaylist();
        }

        /// <summary>
        /// Adds each index entry whose file exists as a library-only card, placed in the avatar or
        /// decor collection according to its Role. Exceptions are swallowed, and cards added before
        /// a failure stay in place.
        /// </summary>
        private void MergeLibraryOnlyCardsFromDisk()
        {
            try
            {
                foreach (var item in _mediaLibrary.Load())
                {
                    // A live (non-library-only) entry whose cloud asset already has a card in
                    // either collection is skipped outright; every other entry still passes the Id
                    // and cloud-id duplicate checks below.
                    if (!item.IsLibraryOnly && !string.IsNullOrWhiteSpace(item.CloudAssetId) &&
                        (AvatarLibrary.Any(c => string.Equals(c.Item.CloudAssetId, item.CloudAssetId, StringComparison.OrdinalIgnoreCase)) ||
                         DecorLibrary.Any(c => string.Equals(c.Item.CloudAssetId, item.CloudAssetId, StringComparison.OrdinalIgnoreCase))))
                        continue;
                    if (string.IsNullOrWhiteSpace(item.LocalPath) || !File.Exists(item.LocalPath)) continue;
                    // The flag is set on the loaded item before the role split, so whichever
                    // collection receives it shows it as library-only.
                    item.IsLibraryOnly = true;
                    if (item.Role == MediaRole.Avatar)
                    {
                        if (!AvatarLibrary.Any(c => string.Equals(c.Id, item.Id, StringComparison.OrdinalIgnoreCase) ||
                            (!string.IsNullOrWhiteSpace(item.CloudAssetId) && string.Equals(c.Item.CloudAssetId, item.CloudAssetId, StringComparison.OrdinalIgnoreCase))))
                            AvatarLibrary.Add(new MediaCardVm(item));
                    }
                    else if (!DecorLibrary.Any(c => string.Equals(c.Id, item.Id, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(item.CloudAssetId) && string.Equals(c.Item.CloudAssetId, item.CloudAssetId, StringComparison.OrdinalIgnoreCase))))
                        DecorLibrary.Add(new MediaCardVm(item));
                }
            }
            catch { }
        }

        /// <summary>
        /// When there are more than six non-library-only decor cards, it keeps the visible ones,
        /// the first background and the first two plain (non-sticker) cards, and demotes the rest
        /// to library-only. It then prunes and saves the z-order, persists the catalog and starts a
        /// cloud push. Example: with 10 user cards, 3 of them visible, a hidden background and 2
        /// plain cards, at most 6 are kept and at least 4 are demoted.
        /// </summary>
        private void SanitizeBloatedSessionDecor()
        {
            var ruled = new HashSet<string>(LayerRules.Select(r => r.Key), StringComparer.OrdinalIgnoreCase);
            // Visible ids are taken from all decor, library-only cards included, so a visible
            // library-only card also keeps its z-order key.
            var savedVisible = DecorLibrary.Where(c => c.Visible).Select(c => c.Id).ToList();
            var userDecor = DecorLibrary.Where(c => !c.Item.IsLibraryOnly).ToList();
            if (userDecor.Count <= 6) return;

            var keepIds = new HashSet<string>(savedVisible, StringComparer.OrdinalIgnoreCase);
            var bg = userDecor.FirstOrDefault(c => c.IsBackground);
            if (bg != null) keepIds.Add(bg.Id);
            // Display names that start with "stk-" are treated like stickers; Take(2) follows the
            // collection order.
            foreach (var c in userDecor.Where(c => !c.IsBackground && !c.Item.IsSticker && !c.DisplayName.StartsWith("stk-", StringComparison.OrdinalIgnoreCase)).Take(2))
                keepIds.Add(c.Id);

            foreach (var c in userDecor)
            {
                if (!keepIds.Contains(c.Id))
                    c.Item.IsLibraryOnly = true;
            }

            // Any z-order key outside this set is dropped, for example "decor:" keys of demoted
            // cards or of cards that no longer exist.
            var keepKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "avatar", "text", "frame" };
            foreach (var t in _textLayers) keepKeys.Add(t.Key);
            foreach (var id in keepIds) keepKeys.Add("decor:" + id);

            // A null ZOrderKeys list is treated as empty.
            _sceneLayout.ZOrderKeys = (_sceneLayout.ZOrderKeys ?? new List<string>())
                .Where(k => keepKeys.Contains(k)).ToList();
            // Each kept decor card that lacks a z-order key gets one appended at the end.
            foreach (var id in keepIds)
            {
                var key = "decor:" + id;
                if (!_sceneLayout.ZOrderKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
                    _sceneLayout.ZOrderKeys.Add(key);
            }

            // Each persistence step is wrapped separately, so a failed save does not block the
            // catalog write; the cloud push is not awaited.
            try { _sceneLayoutStore.Save(_sceneLayout); } catch { }
            try { PersistLibraryCatalog(); } catch { }
            _ = PushStudioSessionCloudAsync(true, false);
        }

        /// <summary>
        /// Returns true only when at least one card has an existing local file and no card has a
        /// missing file or a cloud id with no path. Cards with neither a path nor a cloud id are
        /// ignored. An empty catalog returns false. Example: an existing file plus a path-less card
        /// with no cloud id gives true; the path-less card alone gives false.
        /// </summary>
        private bool CatalogMediaFullyLocal()
        {
            var cards = AvatarLibrary.Concat(DecorLibrary).ToList();
            if (cards.Count == 0) return false;
            var hadMedia = false;
            foreach (var c in cards)
            {
                if (string.IsNullOrWhiteSpace(c.LocalPath)) 
                {
                    if (!string.IsNullOrWhiteSpace(c.Item.CloudAssetId))
                        return false;
                    continue;
                }
                if (!File.Exists(c.LocalPath)) return false;
                hadMedia = true;
            }
            return hadMedia;
        }

        /// <summary>
        /// The file name's extension, dot included, wins over the content type, which is compared
        /// in lower case; null or unknown types give ".bin". Example: ("clip", "VIDEO/MP4") gives
        /// ".mp4".
        /// </summary>
        private static string GuessExtension(string fileName, string contentType)
        {
            var ext = Path.GetExtension(fileName ?? "");
            if (!string.IsNullOrWhiteSpace(ext)) return ext;
            return (contentType ?? "").ToLowerInvariant() switch
            {
                "image/png" => ".png",
                "image/jpg" or "image/jpeg" => ".jpg",
                "image/webp" => ".webp",
                "video/mp4" => ".mp4",
                "video/quicktime" => ".mov",
                "video/webm" => ".webm",
                _ => ".bin"
            };
        }

        /// <summary>
        /// Adds one stub card for each asset that no card yet references by cloud id. LocalPath
        /// stays empty until hydration fills it. With a null cloud document, every new stub becomes
        /// a decor image with the default placement.
        /// </summary>
        private void EnsureCatalogCardsForAssets(
            IReadOnlyList<RemoteHydrateAsset> assets,
            RemoteStudioSessionDocument cloud)
        {
            // When several decor layers reference the same asset, the first one supplies the
            // layout info.
            var byAsset = cloud?.DecorLayers
                .Where(d => !string.IsNullOrWhiteSpace(d.AssetId))
                .GroupBy(d => d.AssetId!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, RemoteStudioDecorLayer>(StringComparer.OrdinalIgnoreCase);

            foreach (var asset in assets)
            {
                if (AvatarLibrary.Concat(DecorLibrary).Any(c =>
                        string.Equals(c.Item.CloudAssetId, asset.AssetId, StringComparison.OrdinalIgnoreCase)))
                    continue;

                byAsset.TryGetValue(asset.AssetId, out var info);
                var avatarIds = cloud?.AvatarPlaylistAssetIds ?? new List<string>();
                // An asset counts as an avatar if it is the session avatar, appears in the avatar
                // playlist, or its layer kind is "avatar_video"; "decor_video" makes a decor card
                // a video, and everything else is an image.
                var isAvatar = string.Equals(cloud?.AvatarAssetId, asset.AssetId, StringComparison.OrdinalIgnoreCase) ||
                               avatarIds.Any(id => string.Equals(id, asset.AssetId, StringComparison.OrdinalIgnoreCase)) ||
                               string.Equals(info?.Kind, "avatar_video", StringComparison.OrdinalIgnoreCase);
                var kind = info?.Kind ?? "";
                var isVideo = isAvatar ||
                              string.Equals(kind, "avatar_video", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(kind, "decor_video", StringComparison.OrdinalIgnoreCase);

                // StableMediaId gives the same asset the same card id, which is also used to find
                // an existing thumbnail. Without a display name, the first 8 characters of the
                // asset id are used, e.g. "abcdef1234" becomes "abcdef12". The default box is
                // 0.68/0.68 with size 0.28, opaque and visible.
                var card = new MediaCardVm(new MediaLibraryItem
                {
                    Id = StableMediaId(asset.AssetId),
                    Role = isAvatar ? MediaRole.Avatar : MediaRole.Decor,
                    FileKind = isVideo ? MediaFileKind.Video : MediaFileKind.Image,
                    DisplayName = string.IsNullOrWhiteSpace(info?.DisplayName)
                        ? asset.AssetId[..Math.Min(8, asset.AssetId.Length)]
                        : info!.DisplayName!,
                    LocalPath = "",
                    ThumbnailPath = FindExistingThumb(StableMediaId(asset.AssetId)),
                    CloudAssetId = asset.AssetId,
                    ContentSha256 = asset.Sha256,
                    Visible = info?.Visible ?? true,
                    IsBackground = info?.IsBackground ?? false,
                    NormX = info?.NormX ?? 0.68,
                    NormY = info?.NormY ?? 0.68,
                    NormW = info?.NormW ?? 0.28,
                    NormH = info?.NormH ?? 0.28,
                    Opacity = info?.Opacity ?? 1
                });
                SanitizeFullBleedDecor(card);
                if (isAvatar) AvatarLibrary.Add(card);
                else DecorLibrary.Add(card);
            }
        }

        /// <summary>
        /// Resolves a local file for each card item with a cloud id, trying in order the current
        /// path, then a cache hit keyed by asset id and hash ("nosha" when there is no hash), then
        /// a download through the cache. A failed download leaves the path unchanged, and the loop
        /// continues with the next item.
        /// </summary>
        private async Task HydrateLocalCloudRefsAsync()
        {
            var stubs = AvatarLibrary.Select(c => c.Item)
                .Concat(DecorLibrary.Select(c => c.Item))
                .Where(i => !string.IsNullOrWhiteSpace(i.CloudAssetId))
                .ToList();
            if (stubs.Count == 0) return;

            var dl = 0;
            var total = Math.Max(1, stubs.Count);
            // This counts upfront how many items need a server download, before any progress is
            // reported.
            _busyServerDownloads = stubs.Count(i =>
                !File.Exists(i.LocalPath) && _libraryCache.TryGetPath(i.CloudAssetId!,
                    string.IsNullOrWhiteSpace(i.ContentSha256) ? "nosha" : i.ContentSha256) == null);
            BusyIsIndeterminate = false;
            foreach (var item in stubs)
            {
                dl++;
                var label = string.IsNullOrWhiteSpace(item.DisplayName) ? item.CloudAssetId! : item.DisplayName;
                // Each item starts at (dl-1)/total and ends at dl/total; with total 4, the second
                // item goes from 0.25 to 0.5.
                await SetBusyDownloadProgressAsync(label ?? "", dl, total, (dl - 1) / (double)total).ConfigureAwait(true);
                if (File.Exists(item.LocalPath)) { await SetBusyDownloadProgressAsync(label ?? "", dl, total, dl / (double)total).ConfigureAwait(true); continue; }
                var sha = string.IsNullOrWhiteSpace(item.ContentSha256) ? "nosha" : item.ContentSha256!;
                var cached = _libraryCache.TryGetPath(item.CloudAssetId!, sha);
                if (cached != null && File.Exists(cached))
                {
                    item.LocalPath = cached;
                    await SetBusyDownloadProgressAsync(label ?? "", dl, total, dl / (double)total).ConfigureAwait(true);
                    continue;
                }
                try
                {
                    // The extra flag switches the label to the server-download wording while the
                    // download runs.
                    await SetBusyDownloadProgressAsync(label ?? "", dl, total, (dl - 1) / (double)total, true).ConfigureAwait(true);
                    var path = await _libraryCache.EnsureDownloadedAsync(
                        item.CloudAssetId!, sha, 0,
                        (dest, ct) => _remoteLibrary.DownloadContentAsync(item.CloudAssetId!, dest, ct)).ConfigureAwait(true);
                    if (File.Exists(path)) item.LocalPath = path;
                }
                catch { }
                await SetBusyDownloadProgressAsync(label ?? "", dl, total, dl / (double)total).ConfigureAwait(true);
            }
            // After the loop, the bar is forced to full and then returned to indeterminate mode.
            BusyProgress = 1;
            BusyProgressText = $"{total}/{total} file";
            BusyIsIndeterminate = true;
            SyncAvatarPathFromPlaylist();
        }

        /// <summary>
        /// True when any card linked to this cloud id has a local file that exists.
        /// </summary>
        private bool HasLocalFileFor(string assetId) =>
            AvatarLibrary.Concat(DecorLibrary).Any(c =>
                string.Equals(c.Item.CloudAssetId, assetId, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(c.LocalPath));

        /// <summary>
        /// Reduces the label to a file name, forces total to at least 1 and clamps the index to
        /// 0..total, so index 5 of 3 shows "3/3". Updates run directly when there is no application
        /// dispatcher or the caller is already on its thread, and are marshalled otherwise. It then
        /// yields at Render priority and waits 40 ms so the UI can repaint between files.
        /// </summary>
        private async Task SetBusyDownloadProgressAsync(
            string fileLabel, int index, int total, double progress, bool fromServer = false)
        {
            var name = string.IsNullOrWhiteSpace(fileLabel) ? "file" : Path.GetFileName(fileLabel.Trim());
            // If GetFileName returns nothing, for example when the label ends in a separator, the
            // trimmed label is shown instead.
            if (string.IsNullOrWhiteSpace(name)) name = fileLabel.Trim();
            var safeTotal = Math.Max(1, total);
            var safeIndex = Math.Clamp(index, 0, safeTotal);
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                ApplyBusyProgressTextAndValue();
            }
            else
            {
                await dispatcher.InvokeAsync(ApplyBusyProgressTextAndValue).Task.ConfigureAwait(true);
            }
            await Dispatcher.Yield(DispatcherPriority.Render);
            await Task.Delay(40).ConfigureAwait(true);
            void ApplyBusyProgressTextAndValue()
            {
                BusyProgress = progress;
                BusyProgressText = fromServer
                    ? $"DOWNLOAD DAL SERVER {safeIndex}/{safeTotal} — {name}"
                    : $"DOWNLOAD {safeIndex}/{safeTotal} — {name}";
            }
        }

        /// <summary>
        /// Every card that references the asset gets the new path and hash, duplicates included,
        /// and then the avatar path is re-synced.
        /// </summary>
        private void ApplyHydratedPathToCatalog(string assetId, string sha256, string path)
        {
            foreach (var c in AvatarLibrary.Concat(DecorLibrary)
                         .Where(c => string.Equals(c.Item.CloudAssetId, assetId, StringComparison.OrdinalIgnoreCase)))
            {
                c.Item.LocalPath = path;
                c.Item.ContentSha256 = sha256;
            }
            SyncAvatarPathFromPlaylist();
        }
    }
}
