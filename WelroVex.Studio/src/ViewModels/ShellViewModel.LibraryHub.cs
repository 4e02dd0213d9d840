/*
 * Drives the shell's library hub, the pixel-based resizing of the selected media layer, and the
 * media library picker, including the system sticker catalog. The hub reads from source
 * collections: MySessions, HomeAvatarSamples, _libraryScriptSource and _libraryProductSource.
 * RefreshLibraryLists filters these by the search text into the observable Library* collections
 * and then raises the count and empty-state notifications. Product clone and delete go through the
 * backend API and then reload the products, which rebuilds the lists. _libraryProductsLoaded
 * records that products were fetched at least once. _stickerCatalogItems is filled from the remote
 * catalog, or from the local cache when that fails.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;
using Microsoft.Win32;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Raised after a resize or an aspect reset, so the bound width and height boxes and the lock
    /// toggle re-read their values.
    /// </summary>
    private void NotifyLayerSize()
    {
        OnPropertyChanged(nameof(LayerSizeWidthPx));
        OnPropertyChanged(nameof(LayerSizeHeightPx));
        OnPropertyChanged(nameof(LayerSizeLockRatio));
    }

    /// <summary>
    /// Converts pixel input into widths and heights normalized to the canvas pixel size; a null
    /// argument leaves that axis alone. Example: on a 1920-wide canvas with the lock on, normW 0.25
    /// and normH 0.4, widthPx 960 gives w = 0.5, so normH becomes 0.4 * 0.5 / 0.25 = 0.8.
    /// </summary>
    private void ResizeMediaLayer(int? widthPx, int? heightPx)
    {
        // Only layers that carry a media card can be resized; any other layer returns without
        // change.
        if (SizeLayer is not { Media: { } card }) return;
        var (canvasW, canvasH) = ResolveCanvasPixelSize();
        var normW = SizeLayer.NormW;
        var normH = SizeLayer.NormH;
        var lock_ = LayerSizeLockRatio;

        if (widthPx is { } pw)
        {
            // Pixel input is kept between 8 and eight times the canvas dimension, so the ratio is
            // at most 8 before the final clamp.
            var clampedW = Math.Clamp(pw, 8, canvasW * 8);
            var w = (double)clampedW / canvasW;
            // The near-zero guard skips the proportional scale rather than dividing by a vanishing
            // width.
            if (lock_ && normW > 0.0001)
                normH *= w / normW;
            normW = w;
        }

        // When both sizes are given with the lock on, height is handled last and wins: it rescales
        // the width that the width step just set, so the locked ratio still holds.
        if (heightPx is { } ph)
        {
            var clampedH = Math.Clamp(ph, 8, canvasH * 8);
            var h = (double)clampedH / canvasH;
            if (lock_ && normH > 0.0001)
                normW *= h / normH;
            normH = h;
        }

        // If both axes moved by less than 0.0002, the call counts as no change, and nothing is
        // applied or notified.
        if (Math.Abs(normW - SizeLayer.NormW) < 0.0002 && Math.Abs(normH - SizeLayer.NormH) < 0.0002)
            return;

        // With the lock on, an item not already in box mode switches to "free". With the lock off,
        // or when the item is already in box mode, box mode is used.
        var fitMode = lock_ && !string.Equals(card.Item.FitMode, FitModeBox, StringComparison.OrdinalIgnoreCase)
            ? "free"
            : FitModeBox;

        // Final norms are clamped to 0.01..8. A fit scale percent outside 10..200 is replaced by
        // 100.
        ApplyNormsToSelectedLayer(
            SizeLayer,
            SizeLayer.NormX,
            SizeLayer.NormY,
            Math.Clamp(normW, 0.01, 8d),
            Math.Clamp(normH, 0.01, 8d),
            fitMode,
            card.Item.FitScalePercent >= 10 && card.Item.FitScalePercent <= 200
                ? card.Item.FitScalePercent
                : 100);
        NotifyLayerSize();
    }

    /// <summary>
    /// Clears the rule's lock-ratio override, turns the frame aspect lock back on and switches to
    /// free fit. The current norms are copied into the item first, so the aspect probe and
    /// EnforceMediaAspect adjust from the layer's present size. The layout is then applied and
    /// persisted.
    /// </summary>
    [RelayCommand]
    private void ResetLayerAspect()
    {
        if (SizeLayer is not { Media: { } card }) return;
        EnsureRule(SizeLayer.Key).LockRatio = null;
        SizeLayer.FrameLockAspect = true;
        card.Item.FitMode = "free";
        card.Item.NormW = SizeLayer.NormW;
        card.Item.NormH = SizeLayer.NormH;
        MediaAspectProbe.ApplyToItem(card.Item);
        DecorLayoutMath.EnforceMediaAspect(card.Item, true, CurrentCanvasAspect);
        ApplyNormsToSelectedLayer(
            SizeLayer,
            SizeLayer.NormX,
            SizeLayer.NormY,
            card.Item.NormW,
            card.Item.NormH,
            "free",
            card.Item.FitScalePercent >= 10 && card.Item.FitScalePercent <= 200
                ? card.Item.FitScalePercent
                : 100);
        PersistSceneLayout();
        NotifyLayerSize();
    }

    public ObservableCollection<HomeSessionCardVm> LibrarySessions { get; } = [];
    public ObservableCollection<HomeAvatarSampleVm> LibraryAvatars { get; } = [];
    public ObservableCollection<LibraryProductRowVm> LibraryProducts { get; } = [];

    /// <summary>
    /// True only for the Sessions, Avatars and Products sections; Scripts and Voices, among others,
    /// give false.
    /// </summary>
    public bool ShowLibraryHubContent => HomeHubSection is HomeHubSection.Sessions or HomeHubSection.Avatars or HomeHubSection.Products;

    /// <summary>
    /// Counts are taken from the unfiltered sources, so they do not change with the search text,
    /// unlike the visible collections.
    /// </summary>
    public int LibrarySessionCount => MySessions.Count(s => !s.IsTemplate);
    public int LibraryAvatarCount => HomeAvatarSamples.Count(a => a.IsPrivate);
    public int LibraryProductCount => _libraryProductSource.Count;

    public bool HasLibraryStatus => !string.IsNullOrWhiteSpace(LibraryStatus);

    public bool LibraryAvatarFilterAll => LibraryAvatarMode == "all";
    public bool LibraryAvatarFilterVideo => LibraryAvatarMode == "video";
    public bool LibraryAvatarFilterLipsync => LibraryAvatarMode == AvatarModeLipsync;

    /// <summary>
    /// The empty flags stay false while loading, so the empty message does not flash before data
    /// arrives.
    /// </summary>
    public bool LibrarySessionsEmpty => !IsHomeDataLoading && LibrarySessions.Count == 0;
    public bool LibraryAvatarsEmpty => !IsHomeDataLoading && LibraryAvatars.Count == 0;
    public bool LibraryProductsEmpty => !IsLibraryProductsLoading && LibraryProducts.Count == 0;

    public bool IsLibrarySearching => !string.IsNullOrWhiteSpace(LibrarySearchText);

    /// <summary>
    /// Any section not listed falls back to the session search prompt.
    /// </summary>
    public string LibrarySearchPlaceholder => HomeHubSection switch
    {
        HomeHubSection.Avatars => "Tìm avatar theo tên…",
        HomeHubSection.Products => "Tìm sản phẩm theo tên, mã SKU, danh mục…",
        HomeHubSection.Scripts => "Tìm kịch bản theo tên, avatar…",
        HomeHubSection.Voices => "Tìm giọng theo tên, phong cách…",
        _ => "Tìm phiên live theo tên…",
    };

    /// <summary>
    /// A search, or a session filter other than "all", shows the no-match message instead of the
    /// first-use hint.
    /// </summary>
    public string LibrarySessionsEmptyText =>
        IsLibrarySearching || HomeSessionFilterValue != "all"
            ? "Không có phiên live nào khớp bộ lọc."
            : "Chưa có phiên live — bấm \"Tạo phiên live\" ở trên để bắt đầu.";

    public string LibraryAvatarsEmptyText =>
        IsLibrarySearching
            ? "Không có avatar nào khớp từ khóa."
            : "Chưa có avatar riêng — tạo avatar từ các video của host.";

    public string LibraryProductsEmptyText =>
        IsLibrarySearching
            ? "Không có sản phẩm nào khớp từ khóa."
            : "Kho sản phẩm trống — tạo sản phẩm, nhập nhiều sản phẩm từ file Excel, hoặc dán link để AI đọc thông tin.";

    /// <summary>
    /// Subscribes only once; the flag stops duplicate handlers that would rebuild every list
    /// several times per change.
    /// </summary>
    private void EnsureLibraryTracking()
    {
        if (_libraryTracked) return;
        _libraryTracked = true;
        NotifyCollectionChangedEventHandler bump = (_, _) => RefreshLibraryLists();
        MySessions.CollectionChanged += bump;
        HomeAvatarSamples.CollectionChanged += bump;
    }

    /// <summary>
    /// Only "video" and the lipsync mode are accepted; null or any other value falls back to "all".
    /// </summary>
    [RelayCommand]
    private void SetLibraryAvatarMode(string? mode)
        => LibraryAvatarMode = mode == "video" || mode == AvatarModeLipsync ? mode! : "all";

    [RelayCommand]
    private void ClearLibrarySearch() => LibrarySearchText = "";

    /// <summary>
    /// Both the query and the text are normalized the same way. An empty normalized query matches
    /// everything; otherwise the test is an ordinal substring match.
    /// </summary>
    private bool LibraryMatches(string? text)
    {
        var q = HostDomainNormalize(LibrarySearchText);
        return q.Length == 0 || HostDomainNormalize(text).Contains(q, StringComparison.Ordinal);
    }

    private static string HostDomainNormalize(string? text) =>
        Domain.Host.HostCommentMatcher.Normalize(text);

    /// <summary>The workspace's live scripts as last loaded for the library.</summary>
    private List<RemoteLiveScriptListItem> _libraryScriptSource = new();

    /// <summary>
    /// A session with no script id, or whose id is not in the last-loaded scripts, gets an empty
    /// kind. Otherwise the kind is the code of the diagram template picked by the script's mode and
    /// play order.
    /// </summary>
    private void ApplySessionScriptKind(HomeSessionCardVm card)
    {
        var script = card.LiveScriptId is { } id
            ? _libraryScriptSource.FirstOrDefault(s => s.Id == id)
            : null;
        card.ScriptKind = script is null
            ? ""
            : Domain.Host.ScriptDiagram.TemplateFor(script.Mode, script.PlayOrder).Code;
    }

    /// <summary>
    /// Rebuilds every visible library list from its source by clearing and re-adding. It runs when
    /// the watched source collections change and after each product load.
    /// </summary>
    private void RefreshLibraryLists()
    {
        LibrarySessions.Clear();
        // Templates are excluded, and the newest opened sessions come first.
        foreach (var s in MySessions
                     .Where(s => !s.IsTemplate && LibraryMatches(s.Title) && HomeSessionFilterMatches(s))
                     .OrderByDescending(s => s.SortOpenedUtc))
            LibrarySessions.Add(s);

        LibraryAvatars.Clear();
        foreach (var a in HomeAvatarSamples.Where(a => a.IsPrivate && LibraryMatches(a.Name)))
            LibraryAvatars.Add(a);

        LibraryLiveScripts.Clear();
        // Scripts are searched on name and avatar name joined by a space, and the most recently
        // updated come first.
        foreach (var script in _libraryScriptSource
                     .Where(s => LibraryMatches(s.Name + " " + s.AvatarName))
                     .OrderByDescending(s => s.UpdatedAt))
        {
            LibraryLiveScripts.Add(new LibraryLiveScriptRowVm(script, LiveScriptPosterFor(script.AvatarId)));
        }

        // The script kind is set on every session, including those hidden by the current filter.
        foreach (var session in MySessions)
            ApplySessionScriptKind(session);

        LibraryProducts.Clear();
        // A blank category selects all products. Otherwise the product's trimmed category must
        // equal it, ignoring case under the current culture.
        var category = SelectedProductCategoryFilter?.Value;
        foreach (var product in _libraryProductSource
                     .Where(p => LibraryMatches(p.Name + " " + p.Category + " " + p.Sku))
                     .Where(p => string.IsNullOrWhiteSpace(category) ||
                                 string.Equals(p.Category?.Trim(), category, StringComparison.CurrentCultureIgnoreCase))
                     .OrderByDescending(p => p.UpdatedAt))
            LibraryProducts.Add(new LibraryProductRowVm(product));

        // Raised after the rebuild, so the empty flags and texts read the new counts.
        NotifyLibraryCounts();
        RefreshHomeSteps();
    }

    private void NotifyLibraryCounts()
    {
        NotifyHomeNavCounts();
        OnPropertyChanged(nameof(LibrarySessionCount));
        OnPropertyChanged(nameof(LibraryAvatarCount));
        OnPropertyChanged(nameof(LibraryProductCount));
        OnPropertyChanged(nameof(LibraryScriptsEmpty));
        OnPropertyChanged(nameof(LibraryScriptsEmptyText));
        OnPropertyChanged(nameof(LibrarySessionsEmpty));
        OnPropertyChanged(nameof(LibraryAvatarsEmpty));
        OnPropertyChanged(nameof(LibraryProductsEmpty));
        OnPropertyChanged(nameof(LibrarySessionsEmptyText));
        OnPropertyChanged(nameof(LibraryAvatarsEmptyText));
        OnPropertyChanged(nameof(LibraryProductsEmptyText));
    }

    /// <summary>
    /// Forces a fresh fetch. The loading flag is reset in finally even when the fetch throws. An
    /// exception propagates and skips the list rebuild, and _libraryProductsLoaded becomes true
    /// only after a success.
    /// </summary>
    private async Task LoadLibraryProductsAsync()
    {
        IsLibraryProductsLoading = true;
        try
        {
            // The continuation stays on the captured context, because the collections and bound
            // properties are updated after the await.
            var products = await LoadWorkspaceProductsAsync(force: true).ConfigureAwait(true);
            _libraryProductSource = products.ToList();
            _libraryProductsLoaded = true;
            RebuildProductCategoryFilter();
        }
        finally
        {
            IsLibraryProductsLoading = false;
        }

        RefreshLibraryLists();
    }

    [RelayCommand]
    private void LibraryCreateAvatar()
    {
        // The permission check comes before the create-avatar modal opens.
        if (DenyWithout(PermAvatarsEdit)) return;
        OpenCreateAvatarModalCommand.Execute(null);
    }

    [RelayCommand]
    private Task LibraryCreateProductAsync()
    {
        if (DenyWithout(PermProductsEdit)) return Task.CompletedTask;
        return OpenProductEditorAsync(null);
    }

    [RelayCommand]
    private void LibraryCreateProductWithAi() => OpenAiLiveRoom();

    [RelayCommand]
    private Task LibraryEditProductAsync(LibraryProductRowVm? row)
    {
        if (DenyWithout(PermProductsEdit)) return Task.CompletedTask;
        return row is null ? Task.CompletedTask : OpenProductEditorAsync(row.Product);
    }

    [RelayCommand]
    private void LibraryOpenProductInAiStudio(LibraryProductRowVm? row)
    {
        if (row is null) return;
        // The AI studio brief and live room are prepared before the product is handed over, and
        // only then is the room shown.
        EnsureAiStudioBriefLoaded();
        EnsureAiLiveRoom(false);
        AiLiveRoom?.OpenLibraryProduct(row.Product);
        OpenAiLiveRoom();
    }

    [RelayCommand]
    private async Task LibraryCloneProductAsync(LibraryProductRowVm? row)
    {
        if (DenyWithout(PermProductsEdit)) return;
        if (row is null) return;
        // The name prompt is prefilled with the copy suffix; a null result (the dialog dismissed)
        // ends without cloning.
        var newName = await RequestTextAsync(
            "Nhân bản sản phẩm",
            "Tên sản phẩm mới",
            row.Name + " (bản sao)",
            "Nhân bản").ConfigureAwait(true);
        if (newName is null) return;
        try
        {
            // Not being signed in surfaces here as an exception from the clone helper and ends up
            // in LibraryStatus, like API errors.
            var cloned = await CloneWorkspaceProductAsync(row.Product, newName).ConfigureAwait(true);
            LibraryStatus = $"Đã tạo {cloned.Name}.";
            await LoadLibraryProductsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LibraryStatus = $"Không clone được sản phẩm: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task LibraryDeleteProductAsync(LibraryProductRowVm? row)
    {
        if (DenyWithout(PermProductsEdit)) return;
        if (row is null) return;
        // Only the primary button result proceeds; any other result keeps the product.
        var confirmed = await RequestConfirmAsync(
            "Xóa sản phẩm?",
            $"Xóa {row.Name} khỏi kho sản phẩm? Video và câu kịch bản đang gắn sản phẩm này sẽ không còn sản phẩm.",
            "Xóa",
            "Giữ lại",
            true).ConfigureAwait(true);
        if (confirmed != StudioConfirmResult.Primary) return;

        // The delete needs an access token, a workspace id that parses as a Guid, and a backend
        // URL; otherwise only a status message is shown.
        var session = _authStore.Load();
        if (string.IsNullOrWhiteSpace(session.AccessToken) ||
            !Guid.TryParse(session.WorkspaceId, out var wsId) ||
            string.IsNullOrWhiteSpace(BackendUrl))
        {
            LibraryStatus = "Chưa đăng nhập máy chủ.";
            return;
        }

        try
        {
            await _apiClient
                .DeleteWorkspaceProductAsync(BackendUrl, session.AccessToken, wsId, row.Product.Id, CancellationToken.None)
                .ConfigureAwait(true);
            LibraryStatus = $"Đã xóa {row.Name}.";
            // After a successful delete the product list is reloaded from the server rather than
            // edited in place.
            await LoadLibraryProductsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LibraryStatus = $"Không xóa được sản phẩm: {ex.Message}";
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when the session lacks a token, a valid workspace id or a
    /// backend URL; callers catch it and show the message.
    /// </summary>
    private async Task<ApiWorkspaceProduct> CloneWorkspaceProductAsync(ApiWorkspaceProduct p, string? name = null)
    {
        var session = _authStore.Load();
        if (string.IsNullOrWhiteSpace(session.AccessToken) ||
            !Guid.TryParse(session.WorkspaceId, out var wsId) ||
            string.IsNullOrWhiteSpace(BackendUrl))
            throw new InvalidOperationException("Chưa đăng nhập máy chủ.");
        // A null id saves a new product. SKU and short code are left empty, so the clone does not
        // collide with the original's. A blank name falls back to the original name plus the
        // copy suffix.
        return await _apiClient.SaveWorkspaceProductAsync(
            BackendUrl,
            session.AccessToken,
            wsId,
            null,
            new ApiUpsertWorkspaceProduct(
                string.IsNullOrWhiteSpace(name) ? p.Name + " (bản sao)" : name.Trim(),
                p.Category,
                p.IndustryCode,
                p.PriceLabel,
                p.PriceAmount,
                p.Currency,
                p.Promotion,
                p.Description,
                p.SellingPoints,
                p.ShippingInfo,
                p.AfterSalesPolicy,
                p.Variants,
                p.Attributes,
                p.Faq,
                p.ImageUrls,
                p.SourceUrl,
                p.Platform,
                p.ExternalId,
                p.Offers,
                p.Plan,
                Tvc: p.Tvc,
                Language: p.Language,
                Translations: p.Translations),
            CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Reloads only if products were fetched before, so changes made elsewhere do not trigger a
    /// fetch while the hub has never loaded them.
    /// </summary>
    private async Task RefreshLibraryProductsIfOpenAsync()
    {
        if (!_libraryProductsLoaded) return;
        await LoadLibraryProductsAsync().ConfigureAwait(true);
    }

    public ObservableCollection<MediaCardVm> LibraryPickerItems { get; } = [];

    public bool ShowLibraryPickerFilterAll => LibraryPickerFilter == LibraryPickerMediaFilter.All;
    public bool ShowLibraryPickerFilterVideo => LibraryPickerFilter == LibraryPickerMediaFilter.Video;
    public bool ShowLibraryPickerFilterImage => LibraryPickerFilter == LibraryPickerMediaFilter.Image;
    public bool ShowLibraryPickerFilterUploads => LibraryPickerFilter == LibraryPickerMediaFilter.Uploads;
    public bool ShowLibraryPickerStickers => LibraryPickerFilter == LibraryPickerMediaFilter.Stickers;
    public bool HasLibraryPickerItems => LibraryPickerItems.Count > 0;
    /// <summary>
    /// The add-slot placeholder is selectable but has no preview, so it does not count.
    /// </summary>
    public bool HasLibraryPickerPreview => SelectedLibraryPickerItem is { IsAddSlot: false };
    public bool CanAddLibraryPickerItem => !LibraryPickerBusy && HasLibraryPickerPreview;
    /// <summary>
    /// Upload needs the picker open and idle, and the view not on stickers or effects. It is also
    /// blocked while picking an avatar in the catalog template editor.
    /// </summary>
    public bool CanUploadFromLibraryPicker =>
        ShowLibraryPicker
        && !LibraryPickerBusy
        && !ShowLibraryPickerStickers
        && !ShowLibraryPickerEffects
        && !(_catalogTemplateEditorActive && LibraryPickerIsAvatar);

    public string LibraryPickerEmptyTitle =>
        ShowLibraryPickerStickers ? "Chưa có sticker"
        : ShowLibraryPickerEffects ? "Chưa có hiệu ứng"
        : "Chưa có media";

    public string LibraryPickerEmptyBody =>
        ShowLibraryPickerStickers
            ? "Catalog sticker trống. Đăng nhập lại để đồng bộ, hoặc thêm PNG vào catalog-assets/stickers trên API."
            : ShowLibraryPickerEffects
                ? "Kho hiệu ứng trống hoặc chưa kết nối máy chủ. Đăng nhập lại để đồng bộ."
            : "Bấm Upload ở góc dưới trái để thêm ảnh hoặc video.";

    /// <summary>
    /// On success the fetched list is saved to the local store, and only sticker-kind items are
    /// kept, sorted by category and then name. On any failure the cached items replace the list
    /// only when the cache is non-empty; otherwise the current list stays.
    /// </summary>
    private async Task PrefetchSystemStickerCatalogAsync()
    {
        if (!_remoteLibrary.IsConfigured) return;
        try
        {
            var items = await _remoteLibrary.ListSystemCatalogMediaAsync("sticker").ConfigureAwait(true);
            _stickerCatalog.Save(items);
            _stickerCatalogItems = items
                .Where(x => string.Equals(x.Kind, "sticker", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception)
        {
            var cached = _stickerCatalog.Load();
            if (cached?.Items.Count > 0) _stickerCatalogItems = cached.Items;
        }
    }

    /// <summary>
    /// Falls back to the local cache only when the in-memory catalog is empty.
    /// </summary>
    private void EnsureStickerCatalogItemsLoaded()
    {
        if (_stickerCatalogItems.Count > 0) return;
        var cached = _stickerCatalog.Load();
        if (cached?.Items.Count > 0) _stickerCatalogItems = cached.Items;
    }

    /// <summary>
    /// Returns the cached path when the file is already ready. It returns null when the remote
    /// library is not configured, or when the download does not leave a ready file. The root
    /// directory is created before downloading into it.
    /// </summary>
    private async Task<string?> EnsureStickerDownloadedAsync(RemoteSystemCatalogMedia remote)
    {
        var cachePath = SystemStickerCatalogStore.ResolveLocalPath(remote);
        if (SystemStickerCatalogStore.IsLocalReady(remote)) return cachePath;
        if (!_remoteLibrary.IsConfigured) return null;
        Directory.CreateDirectory(SystemStickerCatalogStore.RootDir);
        await _remoteLibrary.DownloadSystemCatalogMediaAsync(remote.Id, cachePath).ConfigureAwait(true);
        return SystemStickerCatalogStore.IsLocalReady(remote) ? cachePath : null;
    }

    /// <summary>
    /// Returns early for cards that are not system stickers, stickers with no resolvable remote id,
    /// or ids missing from the catalog, where ids are compared ignoring case.
    /// </summary>
    private async Task EnsureSelectedStickerReadyAsync(MediaCardVm? card)
    {
        if (!IsLibraryPickerSystemSticker(card)) return;
        var remoteId = ResolveSystemStickerRemoteId(card!);
        if (remoteId is null) return;

        EnsureStickerCatalogItemsLoaded();
        var remote = _stickerCatalogItems.FirstOrDefault(x =>
            string.Equals(x.Id, remoteId, StringComparison.OrdinalIgnoreCase));
        if (remote is null) return;

        // Already downloaded with an existing local file: only the thumbnail and preview are
        // refreshed, and no download is made.
        if (SystemStickerCatalogStore.IsLocalReady(remote)
            && !string.IsNullOrWhiteSpace(card!.Item.LocalPath)
            && File.Exists(card.Item.LocalPath))
        {
            if (card.Thumbnail is null)
                card.ReloadThumbnailFromItem();
            card.EnsurePreviewImage();
            return;
        }

        string? path;
        try
        {
            LibraryPickerStatus = "Đang tải sticker…";
            path = await EnsureStickerDownloadedAsync(remote).ConfigureAwait(true);
            if (path is null)
            {
                LibraryPickerStatus = "Không tải được sticker.";
                return;
            }

            // After a download the path is stored first, so the aspect probe and thumbnail
            // generation read the new file. CanAddLibraryPickerItem is then re-raised.
            card!.Item.LocalPath = path;
            MediaAspectProbe.ApplyToItem(card.Item);
            MediaThumbnailGenerator.EnsureVariants(card.Item);
            card.ReloadThumbnailFromItem();
            card.EnsurePreviewImage();
            OnPropertyChanged(nameof(CanAddLibraryPickerItem));
            LibraryPickerStatus = $"{LibraryPickerItems.Count} sticker";
        }
        catch (Exception ex)
        {
            LibraryPickerStatus = "Lỗi tải sticker: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenAvatarLibraryPicker()
    {
        // In the catalog template editor, avatar picking uses the separate async picker, started
        // without awaiting; otherwise the shared library picker opens.
        if (_catalogTemplateEditorActive)
        {
            _ = OpenAvatarPickerAsync();
            return;
        }
        OpenLibraryPicker(MediaRole.Avatar);
    }

    [RelayCommand]
    private void OpenDecorLibraryPicker() => OpenLibraryPicker(MediaRole.Decor);

    private void OpenLibraryPicker(MediaRole role)
    {
        // Does nothing while a busy or confirm overlay is showing.
        if (ShowBusyOverlay || ShowConfirmOverlay) return;
        LibraryPickerIsAvatar = role == MediaRole.Avatar;
        // Filter, title, hint, status and selection are reset before refreshing, so every opening
        // starts from the full list.
        LibraryPickerFilter = LibraryPickerMediaFilter.All;
        LibraryPickerTitle = "Thư viện media";
        LibraryPickerHint = "";
        LibraryPickerStatus = "";
        SelectedLibraryPickerItem = null;
        RefreshLibraryPickerItems();
        ShowLibraryPicker = true;
        OnPropertyChanged(nameof(CanUploadFromLibraryPicker));
        var main = System.Windows.Application.Current?.MainWindow;
        // Focus moves to the modal scrim at input priority once the dispatcher gets to it, and
        // only if an element with that name is found.
        main?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (main!.FindName("GlobalModalScrim") is UIElement scrim)
                scrim.Focus();
        });
    }

    [RelayCommand]
    private void SetLibraryPickerFilterAll() => LibraryPickerFilter = LibraryPickerMediaFilter.All;
}
