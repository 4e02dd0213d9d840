/*
 * Manages "dynamic TVC" decor stickers, which are session decor cards whose rule marks them as
 * showing the on-air product's TVC images or video, together with the system effects picker and
 * the frame panel's edit target. AddDynamicTvcAsync finds a TVC, downloads it through the
 * URL-hashed cache in EnsureTvcFileAsync, imports it as decor and marks its rule.
 * RefreshDynamicTvcAsync then keeps one TvcLayerState per card in _tvcLayers, runs one pass at a
 * time behind _tvcGate and reruns once if a call was skipped. A one-second DispatcherTimer drives
 * TvcTickAsync, which advances image cards after their set seconds and video cards when playback
 * ends or loops. The effects picker loads the server catalog, builds "sysfx_" cards, fills their
 * thumbnails three at a time and allows at most two effects per session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColors = System.Windows.Media.Colors;
using MediaBrush = System.Windows.Media.Brush;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Preview;
using WelroVex.Studio.Services;
using System.IO;
using Microsoft.Win32;
using WelroVex.Studio.Media;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Xml.Linq;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Falls back to 6 seconds when there is no rule or no value, then clamps to 1–600; a stored 0
    /// gives 1 and a stored 900 gives 600.
    /// </summary>
    int DynamicSecondsOf(MediaCardVm card)
    {
        var seconds = RuleFor(DecorKey(card))?.DynamicImageSeconds;
        return Math.Clamp(seconds ?? 6, 1, 600);
    }

    /// <summary>
    /// A null product or one missing from _productTvc gives a new empty list. Any kind other than
    /// "video" selects the non-video entries, so "image" and unknown kinds behave alike.
    /// </summary>
    List<ApiProductTvc> TvcOf(Guid? product, string kind)
    {
        if (product is not { } productId || !_productTvc.TryGetValue(productId, out var tvcs))
            return new List<ApiProductTvc>();
        return tvcs.Where(t => kind == "video" ? t.IsVideo : !t.IsVideo).ToList();
    }

    [RelayCommand]
    async Task AddDynamicTvcAsync(string kind)
    {
        IsMediaAddMenuOpen = false;
        // Anything but "video" becomes DynamicTvcImage, so the rule written below only ever holds
        // "video" or "image".
        kind = kind == "video" ? "video" : DynamicTvcImage;
        var label = kind == "video" ? "video" : "ảnh";
        // Prefers the on-air product's first TVC of this kind, then the first playlist product in
        // list order that has one.
        var tvc = TvcOf(TvcProductOnAir, kind).FirstOrDefault()
            ?? PlaylistProducts.Select(p => TvcOf(p.Id, kind).FirstOrDefault()).FirstOrDefault(t => t is not null);
        if (tvc is null)
        {
            // The message depends on whether the playlist has any products. The dialog result is
            // ignored and nothing is added.
            await RequestConfirmAsync("Chưa có " + label + " TVC",
                PlaylistProducts.Count == 0
                    ? "Phiên chưa có kịch bản có sản phẩm — chọn kịch bản trước."
                    : "Sản phẩm của kịch bản chưa có " + label + " TVC.\n\nVào Sản phẩm → Sửa sản phẩm → \"Thêm TVC\", lưu, rồi thêm lại lớp này.",
                "Đóng", "", false, "").ConfigureAwait(true);
            return;
        }
        string path;
        try
        {
            // The busy flag and message are cleared in finally, so a failed download still removes
            // the busy state.
            IsBusy = true;
            BusyMessage = "Đang tải " + label + " TVC…";
            path = await EnsureTvcFileAsync(tvc.Url).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A download or HTTP failure shows the exception message and stops before anything is
            // imported.
            await RequestConfirmAsync("Không tải được TVC", ex.Message, "Đóng", "", false, "").ConfigureAwait(true);
            return;
        }
        finally
        {
            IsBusy = false;
            BusyMessage = "";
        }
        // Imports the cached file path itself. A null card ends the command with no further
        // message here.
        var card = ImportIntoLibrary(MediaRole.Decor, path, false, true, true);
        if (card is null) return;
        card.Item.DisplayName = kind == "video" ? "Video TVC động" : "Ảnh TVC động";
        // Writing the kind into the layer's rule is what marks the card as dynamic. The catalog
        // and layout are persisted before the layers are rebuilt and the first rotation pass runs.
        EnsureRule(DecorKey(card)).DynamicTvc = kind;
        PersistLibraryCatalog();
        PersistSceneLayout();
        RebuildSceneLayers();
        await RefreshDynamicTvcAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// True only for a selected decor image layer whose item is not a background.
    /// </summary>
    public bool ShowLayerDynamicTvcToggle =>
        SelectedSceneLayer is { IsDecor: true, Media: { IsImage: true, Item: { } item } } && !item.IsBackground;

    /// <summary>
    /// The dynamic tab needs both the toggle to be available and the toggle to be on.
    /// </summary>
    public bool ShowImageDynamicTab => ShowLayerDynamicTvcToggle && LayerIsDynamicTvcImage;

    public bool ShowImageSetupTabs => ShowLayerAnimSection || ShowImageDynamicTab || ShowImageColorTab;

    /// <summary>Dynamic TVC kind of a sticker showing the product's images (the other kind is "video").</summary>
    public const string DynamicTvcImage = "image";

    /// <summary>Dynamic image source that shows only the product's first image (the other is "list").</summary>
    public const string DynamicImageSample = "sample";

    /// <summary>
    /// Any stored value other than "sample", including null, counts as list mode in
    /// DynamicImageIsList.
    /// </summary>
    public bool DynamicImageIsSample => DynamicImageSource == DynamicImageSample;

    public bool DynamicImageIsList => !DynamicImageIsSample;

    /// <summary>
    /// Rebuilt on every read with one row per playlist product. A product with 4 images reads "1 /
    /// 4 ảnh" in sample mode and "4 ảnh" in list mode, and a product with none shows the
    /// placeholder text.
    /// </summary>
    public IReadOnlyList<DynamicImageCountRow> DynamicImageCounts =>
        PlaylistProducts.Select(p =>
        {
            var count = TvcOf(p.Id, DynamicTvcImage).Count;
            return new DynamicImageCountRow(p.Name,
                count == 0 ? "Chưa có" : DynamicImageIsSample ? $"1 / {count} ảnh" : $"{count} ảnh");
        }).ToList();

    /// <summary>
    /// These are only the offered choices. DynamicSecondsOf accepts any stored value from 1 to 600.
    /// </summary>
    public IReadOnlyList<int> DynamicImageSecondsOptions { get; } = new[] { 3, 4, 5, 6, 8, 10, 15, 20, 30 };

    [RelayCommand]
    void SetDynamicImageSource(string source)
    {
        // Every value other than DynamicImageSample is stored as "list".
        DynamicImageSource = source == DynamicImageSample ? DynamicImageSample : "list";
    }

    /// <summary>
    /// Raises change notifications for the computed tab and section visibility properties. Several
    /// are raised by string name because they are declared elsewhere in the class.
    /// </summary>
    void NotifyImageSetupTabs()
    {
        OnPropertyChanged(nameof(ShowImageDynamicTab));
        OnPropertyChanged(nameof(ShowImageSetupTabs));
        OnPropertyChanged("ImageSetupTabIsGeneral");
        OnPropertyChanged("ImageSetupTabIsAnim");
        OnPropertyChanged("ImageSetupTabIsDynamic");
        OnPropertyChanged("ImageSetupTabIsColor");
        OnPropertyChanged("ShowRulesSection");
    }

    void RefreshLayerDynamicTvcToggle()
    {
        OnPropertyChanged(nameof(ShowLayerDynamicTvcToggle));
        // The flag is set while rule values are copied into the editor properties and then
        // restored to its earlier value rather than to false, so a caller that had already set it
        // keeps it set.
        var wasLoading = _loadingRuleEditor;
        _loadingRuleEditor = true;
        try
        {
            var layer = SelectedSceneLayer;
            var rule = layer is not null ? RuleFor(layer.Key) : null;
            // With no layer or no rule, the editor shows the toggle off, list source and 6
            // seconds.
            LayerIsDynamicTvcImage = rule?.DynamicTvc == DynamicTvcImage;
            DynamicImageSource = rule?.DynamicImageSource == DynamicImageSample ? DynamicImageSample : "list";
            DynamicImageSeconds = rule?.DynamicImageSeconds ?? 6;
        }
        finally
        {
            _loadingRuleEditor = wasLoading;
        }
        // If the dynamic tab was open but no longer applies, the panel falls back to the general
        // tab.
        if (!ShowImageDynamicTab && ImageSetupTab == "dynamic")
            ImageSetupTab = "general";
        OnPropertyChanged(nameof(DynamicImageCounts));
        NotifyImageSetupTabs();
    }

    async Task ApplyDynamicTvcSwitchAsync(SceneLayerVm layer, bool isDynamic)
    {
        // Refreshes first so rotation state and hidden keys follow the new switch. When switching
        // off, the layer's own file is pushed live again before the rules are reapplied.
        await RefreshDynamicTvcAsync().ConfigureAwait(true);
        if (!isDynamic)
        {
            var media = layer.Media;
            if (media is not null && !string.IsNullOrWhiteSpace(media.Item.LocalPath))
                await AddDecorLayerLiveAsync(media, media.Item.LocalPath).ConfigureAwait(true);
        }
        await ApplyLayerRulesAsync().ConfigureAwait(true);
    }

    /// <summary>Rotation state of each dynamic TVC sticker, by card id.</summary>
    readonly Dictionary<string, TvcLayerState> _tvcLayers = new(StringComparer.OrdinalIgnoreCase);

    async Task RefreshDynamicTvcAsync(string? advanceCardId = null)
    {
        // Only session cards, not library-only ones, that have a dynamic kind take part.
        var dynamicCards = DecorLibrary
            .Where(c => !c.Item.IsLibraryOnly && DynamicTvcKindOf(c) != null)
            .ToList();
        // Drops state for cards that are no longer dynamic. This runs before the empty check, so
        // removing the last dynamic card clears all state and stops the timer.
        foreach (var staleId in _tvcLayers.Keys
                     .Where(id => dynamicCards.All(c => !string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)))
                     .ToList())
            _tvcLayers.Remove(staleId);
        if (dynamicCards.Count == 0)
        {
            StopTvcTimer();
            return;
        }
        // WaitAsync(0) does not wait. If another pass holds the gate, this call only sets
        // _tvcRefreshAgain so that pass runs once more. Any advanceCardId given to the skipped
        // call is dropped.
        if (!await _tvcGate.WaitAsync(0).ConfigureAwait(true))
        {
            _tvcRefreshAgain = true;
            return;
        }
        try
        {
            var product = TvcProductOnAir;
            var rulesChanged = false;
            foreach (var card in dynamicCards)
            {
                var kind = DynamicTvcKindOf(card);
                var key = DecorKey(card);
                var urls = DynamicUrlsOf(card, product, kind);
                if (!_tvcLayers.TryGetValue(card.Id, out var state))
                    _tvcLayers[card.Id] = state = new TvcLayerState();
                var advance = string.Equals(advanceCardId, card.Id, StringComparison.OrdinalIgnoreCase);
                // If the URL count changed for the same product and this is not an advance,
                // rotation restarts at the first URL.
                if (state.Count != urls.Count && state.Product == product && !advance)
                    state.Index = 0;
                if (urls.Count == 0)
                {
                    // rulesChanged collects the booleans returned by Add and Remove on the
                    // hidden-key set, so layer rules are reapplied only when at least one call
                    // reports a change. A card with no URLs is hidden and keeps no path update.
                    rulesChanged |= _dynamicHiddenKeys.Add(key);
                    state.Product = product;
                    state.Count = 0;
                    continue;
                }
                rulesChanged |= _dynamicHiddenKeys.Remove(key);
                // A new product starts at 0. An advance moves to the next URL and wraps, so index
                // 2 of 3 gives 0. Otherwise the old index is kept but clamped, so index 4 after
                // the list shrinks to 3 gives 2.
                var index = state.Product != product
                    ? 0
                    : advance
                        ? (state.Index + 1) % urls.Count
                        : Math.Min(state.Index, urls.Count - 1);
                string path;
                try
                {
                    path = await EnsureTvcFileAsync(urls[index]).ConfigureAwait(true);
                }
                catch
                {
                    // A failed download skips the card and leaves its state unchanged, so a later
                    // tick or refresh tries again.
                    continue;
                }
                var pathChanged = !string.Equals(state.Path, path, StringComparison.OrdinalIgnoreCase);
                state.Product = product;
                state.Index = index;
                state.Count = urls.Count;
                state.Path = path;
                // SwitchedUtc restarts the image interval, and resetting LastTimeMs keeps loop
                // detection from comparing against the previous video.
                state.SwitchedUtc = DateTime.UtcNow;
                state.LastTimeMs = 0L;
                // The layer is pushed live only when the resolved file differs and the broadcast
                // is connected. A card that resolves to the same cached file is not re-sent.
                if (pathChanged && _broadcast.IsConnected)
                    await AddDecorLayerLiveAsync(card, path).ConfigureAwait(true);
            }
            if (rulesChanged)
                await ApplyLayerRulesAsync().ConfigureAwait(true);
        }
        finally
        {
            _tvcGate.Release();
        }
        // The rerun happens after the gate is released and starts the timer itself, hence the
        // return.
        if (_tvcRefreshAgain)
        {
            _tvcRefreshAgain = false;
            await RefreshDynamicTvcAsync().ConfigureAwait(true);
            return;
        }
        // Reached only when at least one dynamic card exists and no rerun was pending.
        EnsureTvcTimer();
    }

    static async Task<string> EnsureTvcFileAsync(string url)
    {
        Directory.CreateDirectory(TvcCacheDir);
        // The extension comes from the URL path, lowercased. An empty extension or one longer than
        // five characters including the dot becomes ".bin", so ".jpeg" is kept. new Uri throws for
        // a relative or malformed URL.
        var ext = Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant();
        if (ext.Length > 5 || ext.Length == 0) ext = ".bin";
        // The name is the first 20 hex characters of the URL's SHA-1, so one URL always maps to
        // one cache file. A non-empty existing file is returned without any network call.
        var fileName = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url)))
            .Substring(0, 20)
            .ToLowerInvariant() + ext;
        var path = Path.Combine(TvcCacheDir, fileName);
        if (File.Exists(path) && new FileInfo(path).Length > 0) return path;
        // The body is written to a ".part" file and moved over the final name only after the copy
        // finishes. A cut-off download is therefore never taken for a cached file. HTTP errors
        // propagate to the caller.
        var temp = path + ".part";
        using (var response = await TvcHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using var target = File.Create(temp);
            await source.CopyToAsync(target).ConfigureAwait(false);
        }
        File.Move(temp, path, true);
        return path;
    }

    void EnsureTvcTimer()
    {
        // Only one timer exists at a time. StopTvcTimer nulls the field, so the next call creates
        // a fresh one.
        if (_tvcTimer is not null) return;
        _tvcTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tvcTimer.Tick += async (_, _) => await TvcTickAsync().ConfigureAwait(true);
        _tvcTimer.Start();
    }

    void StopTvcTimer()
    {
        _tvcTimer?.Stop();
        _tvcTimer = null;
    }

    async Task TvcTickAsync()
    {
        // Skips a tick while the previous one is still awaiting, since a refresh or media query
        // can outlast the one-second interval.
        if (_tvcTickBusy) return;
        _tvcTickBusy = true;
        try
        {
            var onAir = TvcProductOnAir;
            // If any state was recorded for a product other than the one on air, a full refresh
            // replaces the per-card checks for this tick.
            if (_tvcLayers.Values.Any(s => s.Product != onAir))
            {
                await RefreshDynamicTvcAsync().ConfigureAwait(true);
                return;
            }
            foreach (var card in DecorLibrary.Where(c => !c.Item.IsLibraryOnly).ToList())
            {
                var kind = DynamicTvcKindOf(card);
                // Cards with fewer than two URLs never rotate.
                if (kind == null || !_tvcLayers.TryGetValue(card.Id, out var state) || state.Count < 2)
                    continue;
                if (kind == DynamicTvcImage)
                {
                    // An image card with the default 6 seconds, switched at time T, advances on
                    // the first tick at or after T+6.
                    if ((DateTime.UtcNow - state.SwitchedUtc).TotalSeconds >= DynamicSecondsOf(card))
                        await RefreshDynamicTvcAsync(card.Id).ConfigureAwait(true);
                }
                else if (_broadcast.IsConnected)
                {
                    var sourceId = ResolveDecorSourceId(card);
                    if (string.IsNullOrEmpty(sourceId)) continue;
                    try
                    {
                        var mediaState = await _broadcast.GetMediaStateAsync(sourceId, default).ConfigureAwait(true);
                        // A loop is a drop of more than one second below the last sample after
                        // playback had passed 1.5 seconds. A last sample of 12000 followed by 300
                        // counts as a loop, while 1200 followed by 100 does not. Query errors are
                        // ignored for this tick.
                        var looped = state.LastTimeMs > 1500L && mediaState.TimeMs + 1000L < state.LastTimeMs;
                        state.LastTimeMs = mediaState.TimeMs;
                        if (mediaState.Ended || looped)
                            await RefreshDynamicTvcAsync(card.Id).ConfigureAwait(true);
                    }
                    catch
                    {
                    }
                }
            }
        }
        finally
        {
            // Cleared in finally so an exception in a refresh cannot block all later ticks.
            _tvcTickBusy = false;
        }
    }

    public bool ShowLibraryPickerEffects => LibraryPickerFilter == LibraryPickerMediaFilter.Effects;

    /// <summary>
    /// Effect files are cached per user under local application data.
    /// </summary>
    static string EffectCacheDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "effect-cache");

    static string EffectCachePath(RemoteSystemCatalogMedia remote) =>
        Path.Combine(EffectCacheDir, remote.Id + ".webm");

    /// <summary>
    /// A file counts as cached only if it exists and is at least 1024 bytes. Any I/O exception is
    /// treated as not cached.
    /// </summary>
    static bool IsEffectCached(RemoteSystemCatalogMedia remote)
    {
        try
        {
            var path = EffectCachePath(remote);
            return File.Exists(path) && new FileInfo(path).Length >= 1024L;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Matches the ids given to picker cards in LoadSystemEffectsAsync.
    /// </summary>
    static bool IsLibraryPickerSystemEffect(MediaCardVm card) =>
        card.Id.StartsWith("sysfx_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looks the card up by CloudAssetId, case-insensitively, in the most recently loaded catalog
    /// only.
    /// </summary>
    RemoteSystemCatalogMedia? FindEffectRemote(MediaCardVm card) =>
        _effectCatalogItems.FirstOrDefault(x => string.Equals(x.Id, card.Item.CloudAssetId, StringComparison.OrdinalIgnoreCase));

    [RelayCommand]
    async Task SetLibraryPickerFilterEffectsAsync()
    {
        LibraryPickerFilter = LibraryPickerMediaFilter.Effects;
        await LoadSystemEffectsAsync().ConfigureAwait(true);
    }

    async Task LoadSystemEffectsAsync()
    {
        // The picker is cleared before the configuration check, so stale items never stay on
        // screen.
        LibraryPickerItems.Clear();
        SelectedLibraryPickerItem = null;
        OnPropertyChanged("HasLibraryPickerItems");
        if (!_remoteLibrary.IsConfigured)
        {
            LibraryPickerStatus = "Chưa kết nối máy chủ — không tải được kho hiệu ứng.";
            return;
        }
        LibraryPickerBusy = true;
        LibraryPickerStatus = "Đang tải danh sách hiệu ứng từ máy chủ…";
        try
        {
            _effectCatalogItems = await _remoteLibrary.ListSystemCatalogMediaAsync("effect", default).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LibraryPickerStatus = "Không tải được kho hiệu ứng: " + SanitizeUiError(ex.Message);
            return;
        }
        finally
        {
            LibraryPickerBusy = false;
        }
        // The filter may have changed while the catalog loaded. The catalog is still stored, but
        // no cards are built.
        if (!ShowLibraryPickerEffects) return;
        // Cards are built only for the entries PickForCanvas returns for the current canvas
        // orientation.
        foreach (var remote in AmbientEffects.PickForCanvas(_effectCatalogItems, IsPortraitCanvas))
        {
            var cached = IsEffectCached(remote);
            // An uncached effect gets an empty LocalPath. PrepareEffectCardAsync fills it in after
            // downloading.
            var card = new MediaCardVm(new MediaLibraryItem
            {
                Id = "sysfx_" + remote.Id,
                Role = MediaRole.Decor,
                FileKind = MediaFileKind.Video,
                DisplayName = string.IsNullOrWhiteSpace(remote.Category) ? remote.Name : remote.Category + " · " + remote.Name,
                LocalPath = cached ? EffectCachePath(remote) : "",
                IsEffect = true,
                CloudAssetId = remote.Id
            });
            if (cached) card.ReloadThumbnailFromItem();
            LibraryPickerItems.Add(card);
        }
        SelectedLibraryPickerItem = LibraryPickerItems.FirstOrDefault();
        LibraryPickerStatus = LibraryPickerItems.Count == 0
            ? "Kho hiệu ứng trống."
            : $"{LibraryPickerItems.Count} hiệu ứng · phủ toàn khung, tối đa 2 trong một phiên";
        OnPropertyChanged("HasLibraryPickerItems");
        // Not awaited, so the list and status show at once and thumbnails appear as they finish.
        _ = HydrateEffectThumbnailsAsync();
    }

    async Task HydrateEffectThumbnailsAsync()
    {
        var pending = LibraryPickerItems
            .Where(c => IsLibraryPickerSystemEffect(c) && c.Thumbnail is null)
            .ToList();
        // At most three cards download or probe at once. Per-card failures are swallowed so one
        // bad entry does not stop the others.
        using var gate = new SemaphoreSlim(3);
        await Task.WhenAll(pending.Select(async card =>
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await PrepareEffectCardAsync(card).ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the catalog entry is gone, when the server is not configured for an
    /// uncached file, or when the download is still under 1024 bytes. Because callers may resume
    /// off the UI thread, card refreshes go through the dispatcher.
    /// </summary>
    async Task<string?> PrepareEffectCardAsync(MediaCardVm card)
    {
        var remote = FindEffectRemote(card);
        if (remote is null) return null;
        var path = EffectCachePath(remote);
        if (!IsEffectCached(remote))
        {
            if (!_remoteLibrary.IsConfigured) return null;
            Directory.CreateDirectory(EffectCacheDir);
            await _remoteLibrary.DownloadSystemCatalogMediaAsync(remote.Id, path, default).ConfigureAwait(false);
            if (!IsEffectCached(remote)) return null;
        }
        MediaLibraryItem item;
        // The path is written and read under a lock on the item. Probe and thumbnail errors are
        // ignored, and the path is still returned.
        lock (card.Item)
        {
            card.Item.LocalPath = path;
            item = card.Item;
        }
        try
        {
            MediaAspectProbe.ApplyToItem(item);
            MediaThumbnailGenerator.EnsureSmallThumbnail(item);
        }
        catch
        {
        }
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            await dispatcher.InvokeAsync(() =>
            {
                card.ReloadThumbnailFromItem();
                card.EnsurePreviewImage();
            });
        }
        return path;
    }

    async Task EnsureSelectedEffectReadyAsync(MediaCardVm card)
    {
        // A card whose file already exists only needs its preview. Otherwise the file is
        // downloaded while status messages are shown.
        if (!string.IsNullOrWhiteSpace(card.Item.LocalPath) && File.Exists(card.Item.LocalPath))
        {
            card.EnsurePreviewImage();
            return;
        }
        try
        {
            LibraryPickerStatus = "Đang tải hiệu ứng từ máy chủ…";
            var path = await PrepareEffectCardAsync(card).ConfigureAwait(true);
            LibraryPickerStatus = path == null ? "Không tải được hiệu ứng." : $"{LibraryPickerItems.Count} hiệu ứng";
        }
        catch (Exception ex)
        {
            LibraryPickerStatus = "Lỗi tải hiệu ứng: " + SanitizeUiError(ex.Message);
        }
    }

    /// <summary>
    /// Counts effect cards in the session. Library-only cards are excluded.
    /// </summary>
    int CountSessionEffects() =>
        DecorLibrary.Count(c => c.Item.IsEffect && !c.Item.IsLibraryOnly);

    async Task AddLibraryPickerEffectAsync(MediaCardVm card)
    {
        // The two-effect limit is checked before any download starts.
        if (CountSessionEffects() >= 2)
        {
            LastError = "Mỗi phiên tối đa 2 hiệu ứng — xoá bớt một hiệu ứng trong Sources rồi thêm lại.";
            LibraryPickerStatus = LastError;
            return;
        }
        if (FindEffectRemote(card) is null)
        {
            LastError = "Hiệu ứng không còn trong kho.";
            return;
        }
        LibraryPickerBusy = true;
        try
        {
            LibraryPickerStatus = "Đang tải hiệu ứng từ máy chủ…";
            var path = await PrepareEffectCardAsync(card).ConfigureAwait(true);
            if (path == null)
            {
                LastError = "Không tải được hiệu ứng về máy.";
                LibraryPickerStatus = LastError;
                return;
            }
            var imported = ImportIntoLibrary(MediaRole.Decor, path, false, false, false);
            if (imported is null)
            {
                // Keeps any error message already set and uses the generic one only when none is
                // present.
                LastError = string.IsNullOrWhiteSpace(LastError) ? "Không thêm được hiệu ứng vào phiên." : LastError;
                return;
            }
            imported.Item.IsEffect = true;
            imported.Item.DisplayName = card.DisplayName;
            if (string.IsNullOrWhiteSpace(imported.Item.ThumbnailPath))
                imported.Item.ThumbnailPath = card.Item.ThumbnailPath;
            imported.ReloadThumbnailFromItem();
            CloseLibraryPicker();
            // The effect is bound into the live session, then its layer is locked and deselected
            // so it cannot be moved by accident.
            var liveCard = BindLibraryCardIntoLiveSession(imported);
            LockEffectLayer(liveCard);
        }
        finally
        {
            LibraryPickerBusy = false;
        }
    }

    /// <summary>
    /// Covers the whole canvas: a normalized rectangle from 0,0 to 1,1 with cover fit at 100
    /// percent.
    /// </summary>
    static void ApplyEffectLayerNorms(MediaLibraryItem item)
    {
        item.NormX = 0d;
        item.NormY = 0d;
        item.NormW = 1d;
        item.NormH = 1d;
        item.FitMode = "cover";
        item.FitScalePercent = 100;
    }

    void LockEffectLayer(MediaCardVm card)
    {
        var key = DecorKey(card);
        var layer = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase));
        // Nothing happens if no scene layer has this key.
        if (layer is null) return;
        layer.Locked = true;
        if (ReferenceEquals(SelectedSceneLayer, layer))
            ClearSceneLayerSelection();
        PersistSceneLayout();
    }

    /// <summary>Key of the extra-frame layer the frame panel edits; null edits the default decor frame.</summary>
    string? _frameEditKey;

    /// <summary>The frame panel's properties, raised together when the edit target changes.</summary>
    static readonly string[] FrameEditProps =
    [
        nameof(FrameEditColor), nameof(FrameEditFillTransparent), nameof(FrameEditBorderColor),
        nameof(FrameEditBorderGradient), nameof(FrameEditBorderColor2), nameof(FrameEditBorderSize),
        nameof(FrameEditOpacityPercent), nameof(FrameEditCornerRadius), nameof(FrameEditLockRatio),
        nameof(FrameEditWidthPx), nameof(FrameEditHeightPx), nameof(FrameEditFillValue), nameof(FrameEditBorderValue),
    ];

    /// <summary>
    /// Null when no extra-frame layer is being edited, which sends the frame properties to the
    /// default decor frame.
    /// </summary>
    FrameStyleDocument? FrameEditStyle =>
        _frameEditKey is { } key ? RuleFor(key)?.Frame : null;

    SceneLayerVm? FrameEditLayer
    {
        get
        {
            var key = _frameEditKey;
            if (key == null) return null;
            return SceneLayers.FirstOrDefault(l => string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A decor layer counts as an extra frame only when its rule carries a Frame style.
    /// </summary>
    bool IsExtraFrameLayer(SceneLayerVm? layer) =>
        layer is not null && layer.IsDecor && RuleFor(layer.Key)?.Frame is not null;

    void NotifyFrameEdit()
    {
        foreach (var prop in FrameEditProps)
            OnPropertyChanged(prop);
    }

    void RefreshFrameEditTarget(SceneLayerVm? layer)
    {
        // A null or non-frame layer edits the default frame. An unchanged key, compared
        // case-insensitively, raises nothing.
        var key = IsExtraFrameLayer(layer) ? layer!.Key : null;
        if (string.Equals(key, _frameEditKey, StringComparison.OrdinalIgnoreCase)) return;
        _frameEditKey = key;
        NotifyFrameEdit();
    }

    /// <summary>
    /// Does nothing when editing the default frame. Otherwise it changes the rule's frame style,
    /// raises the edited property and both combined value properties, persists the layout and
    /// schedules an extra-frame restyle.
    /// </summary>
    void EditExtra(Action<FrameStyleDocument> change, string prop)
    {
        var style = FrameEditStyle;
        if (style is null) return;
        change(style);
        OnPropertyChanged(prop);
        OnPropertyChanged("FrameEditFillValue");
        OnPropertyChanged("FrameEditBorderValue");
        PersistSceneLayout();
        ScheduleExtraFrameRestyle(null, 200);
    }

    /// <summary>
    /// Reads from and writes to the extra frame's style when one is being edited, and otherwise
    /// uses DecorFrameColor.
    /// </summary>
    public string FrameEditColor
    {
        get => FrameEditStyle?.Color ?? DecorFrameColor;
        set
        {
            if (FrameEditStyle is null)
            {
                DecorFrameColor = value;
                return;
            }
            EditExtra(s => s.Color = value, nameof(FrameEditColor));
        }
    }
}
