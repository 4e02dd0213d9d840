/*
 * Backs a product create/edit form. The constructor copies an optional ApiWorkspaceProduct into
 * observable fields, and BuildRequest turns the form back into an ApiUpsertWorkspaceProduct. That
 * request is serialized once at load, and IsDirty compares later serializations against it. Image
 * URLs exist only as text in ImageUrlsText: ImageUrls parses it on demand, and RefreshThumbs
 * rebuilds the thumbnail, TVC pick and TVC upload lists from that text plus the Tvc collection.
 * Translatable fields show one language at a time: the active language sits in the form fields,
 * the others wait in _langTexts, and the language commands swap them.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public sealed partial class ProductEditorVm : ObservableObject
{
    /// <summary>
    /// Caps selling points when text is split for saving, counted for the live counter, or filled
    /// from an AI draft.
    /// </summary>
    public const int MaxSellingPoints = 20;

    /// <summary>
    /// Product being edited, or null when creating; it supplies Id, currency, platform, external
    /// id, plan and offers, none of which the form edits.
    /// </summary>
    private readonly ApiWorkspaceProduct? _original;
    /// <summary>
    /// JSON of BuildRequest taken as the last constructor step; IsDirty compares fresh
    /// serializations against it.
    /// </summary>
    private string _snapshot = "";

    /// <summary>
    /// These fields are set through their backing fields in the constructor, so the generated
    /// On...Changed handlers don't run during loading.
    /// </summary>
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _sku;
    [ObservableProperty] private string _category;
    [ObservableProperty] private IndustryOptionVm _selectedIndustry;
    [ObservableProperty] private string _priceText;
    [ObservableProperty] private string _priceLabel;
    [ObservableProperty] private string _promotion;
    [ObservableProperty] private string _description;
    [ObservableProperty] private string _sellingPointsText;
    [ObservableProperty] private string _shippingInfo;
    [ObservableProperty] private string _afterSalesPolicy;
    [ObservableProperty] private string _variants;
    [ObservableProperty] private string _imageUrlsText;
    [ObservableProperty] private string _sourceUrl;

    /// <summary>
    /// All TVC entries in save order: images tied to product photos as well as separately uploaded
    /// images or videos.
    /// </summary>
    public ObservableCollection<ProductTvcTileVm> Tvc { get; } = new();
    /// <summary>
    /// One entry per parsed product photo, rebuilt by RefreshTvcPicks; IsSelected shows whether
    /// that photo already has a TVC image tile.
    /// </summary>
    public ObservableCollection<ProductTvcPickVm> TvcPicks { get; } = new();
    /// <summary>
    /// TVC tiles that are videos or whose path matches no current product photo; rebuilt together
    /// with TvcPicks.
    /// </summary>
    public ObservableCollection<ProductTvcTileVm> TvcUploads { get; } = new();

    /// <summary>
    /// Prefix for relative URLs in AbsoluteUrl; while empty, relative URLs pass through unchanged.
    /// </summary>
    public string BackendBase { get; set; } = "";

    public ProductEditorVm(IReadOnlyList<IndustryOptionVm> industries, ApiWorkspaceProduct? product)
    {
        _original = product;
        // The fallback list guarantees that Industries[0] exists for the industry selection below.
        Industries = industries.Count > 0 ? industries : [new IndustryOptionVm("general", "Chung", null)];
        var p = product;
        _name = p?.Name ?? "";
        _sku = p?.Sku ?? "";
        // Writes the backing field directly, so OnShortCodeChanged doesn't normalize the loaded
        // value here.
        _shortCode = p?.ShortCode ?? "";
        _category = p?.Category ?? "";
        // Formats with invariant grouping, then swaps commas for dots, e.g. 199000 becomes
        // "199.000", which ParsePrice reads back; a zero or missing price leaves the box blank.
        _priceText = p is not null && p.PriceAmount > 0
            ? p.PriceAmount.ToString("#,##0", CultureInfo.InvariantCulture).Replace(',', '.')
            : "";
        _priceLabel = p?.PriceLabel ?? "";
        _promotion = p?.Promotion ?? "";
        _description = p?.Description ?? "";
        _sellingPointsText = string.Join("\n", p?.SellingPoints ?? Array.Empty<string>());
        _shippingInfo = p?.ShippingInfo ?? "";
        _afterSalesPolicy = p?.AfterSalesPolicy ?? "";
        _variants = p?.Variants ?? "";
        _imageUrlsText = string.Join("\n", p?.ImageUrls ?? Array.Empty<string>());
        _sourceUrl = p?.SourceUrl ?? "";
        foreach (var f in p?.Faq ?? Array.Empty<ApiAiFaq>())
            Faq.Add(TrackFaq(new ProductFaqRowVm { Question = f.Question, Answer = f.Answer }));
        // Falls back to the "general" code, then to the first option, when the saved industry code
        // is missing or unknown.
        _selectedIndustry = Industries.FirstOrDefault(i => i.Code == p?.IndustryCode)
                            ?? Industries.FirstOrDefault(i => i.Code == "general")
                            ?? Industries[0];
        // Must follow the industry selection, because attribute rows come from SelectedIndustry's
        // profile; saved values for keys outside that profile are dropped.
        RebuildAttributes(p?.Attributes);
        // Sets the base and active language and loads stored translations, all before the snapshot
        // is taken.
        LoadLanguages(p);
        foreach (var t in p?.Tvc ?? Array.Empty<ApiProductTvc>())
            Tvc.Add(new ProductTvcTileVm(t));
        // Runs after Tvc is filled so that photo tiles can show their TVC links.
        RefreshThumbs();
        // Taken last so the snapshot holds the fully loaded state and a freshly opened form is not
        // dirty.
        _snapshot = Fingerprint();
    }

    public Guid? Id => _original?.Id;
    public bool IsNew => _original is null;
    public string Title => IsNew ? "Tạo sản phẩm" : "Sửa sản phẩm";

    public string Subtitle => IsNew
        ? "Nhập thông tin sản phẩm để AI dùng khi soạn kịch bản và trả lời bình luận."
        : HasScript
            ? "Kịch bản AI và ưu đãi đã lưu được giữ nguyên."
            : "Thông tin được dùng khi AI soạn kịch bản và trả lời bình luận.";

    /// <summary>
    /// True only when the original product has a plan whose script has at least one item.
    /// </summary>
    public bool HasScript => _original?.Plan?.Script is { Count: > 0 };
    public int OfferCount => (_original?.Offers ?? Array.Empty<ApiAiOffer>()).Count;

    /// <summary>
    /// Lists what saving leaves untouched: with a script and 2 offers it joins both parts with " và
    /// ". With neither it is empty, so HasKeptLabel hides it.
    /// </summary>
    public string KeptLabel
    {
        get
        {
            var kept = new List<string>();
            if (HasScript) kept.Add("kịch bản AI");
            if (OfferCount > 0) kept.Add($"{OfferCount} ưu đãi");
            return kept.Count == 0
                ? ""
                : "Giữ nguyên " + string.Join(" và ", kept) + " đã lưu — sửa trong AI Studio.";
        }
    }

    public bool HasKeptLabel => KeptLabel.Length > 0;

    /// <summary>
    /// Never empty, because the constructor substitutes a single general option for an empty list.
    /// </summary>
    public IReadOnlyList<IndustryOptionVm> Industries { get; }

    /// <summary>Tuỳ chọn gắn vào ảnh sản phẩm: chạm vào tick tạo TVC, chạm lần nữa bỏ tick.</summary>
    [RelayCommand]
    private void ToggleTvcPick(string? url)
    {
        // A URL belonging to a separately uploaded TVC (not among product photos) is removed
        // outright; otherwise the photo's image tile is toggled by path match.
        if (string.IsNullOrWhiteSpace(url)) return;

        if (RemoveTvcOnly(url)) return;

        var pick = new ProductTvcPickVm(url);
        // Matches by path only, so a tile stored with an absolute backend URL still matches a
        // relative or other-host URL of the same photo.
        var existing = TvcOfPhoto(pick.Url);
        if (existing is not null)
        {
            Tvc.Remove(existing);
        }
        else if (Tvc.Count < ProductEditorVm.MaxTvc)
        {
            // Giữ thứ tự trùng với thư viện ảnh.
            var photos = ImageUrls();
            // at is the photo's index in the parsed list, or -1 when it isn't there, in which case
            // pos becomes 0.
            var at = photos.IndexOf(pick.Url);
            // pos counts image tiles whose photo comes before this one: with photos [A, B, C] and
            // tiles for A and C, picking B gives at 1 and pos 1, so B lands after A.
            var pos = Tvc.Count(t => !t.IsVideo
                && photos.FindIndex(p => string.Equals(UrlPath(p), UrlPath(t.Url), StringComparison.OrdinalIgnoreCase)) is var i && i >= 0 && i < at);
            // Relative photo URLs are made absolute with BackendBase before being stored on the
            // tile.
            Tvc.Insert(pos, new ProductTvcTileVm(
                new ApiProductTvc(AbsoluteUrl(pick.Url), "image", "Ảnh sản phẩm")));
        }
        // Runs after a remove, after an insert, and also when the MaxTvc limit blocked the insert.
        NotifyTvc();
    }

    private string AbsoluteUrl(string url)
        => url.StartsWith('/') && BackendBase.Length > 0 ? BackendBase.TrimEnd('/') + url : url;

    /// <summary>So khớp theo đường dẫn, bỏ qua cổng và khác biệt localhost ↔ máy khác.</summary>
    private static string UrlPath(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.PathAndQuery : url;

    private ProductTvcTileVm? TvcOfPhoto(string photo)
        => Tvc.FirstOrDefault(t => !t.IsVideo
                                   && string.Equals(UrlPath(t.Url), UrlPath(photo), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Called from RefreshThumbs, which relies on TvcUploads being rebuilt here before it adds the
    /// upload tiles.
    /// </summary>
    private void RefreshTvcPicks()
    {
        var photos = ImageUrls();
        TvcPicks.Clear();
        foreach (var url in photos)
            TvcPicks.Add(new ProductTvcPickVm(url) { IsSelected = TvcOfPhoto(url) is not null });

        TvcUploads.Clear();
        // A tile lands here when it is a video, or an image whose path matches none of the photos,
        // for example after its photo was removed from the image text.
        foreach (var t in Tvc.Where(t => t.IsVideo
                                         || !photos.Any(p => string.Equals(UrlPath(p), UrlPath(t.Url), StringComparison.OrdinalIgnoreCase))))
            TvcUploads.Add(t);

        OnPropertyChanged(nameof(HasTvcPicks));
        OnPropertyChanged(nameof(HasTvcUploads));
    }
    public bool HasTvc => Tvc.Count > 0;
    public bool HasTvcPicks => TvcPicks.Count > 0;
    public bool HasTvcUploads => TvcUploads.Count > 0;

    /// <summary>
    /// Counts image and video tiles separately, e.g. 3 images and 1 video read "3 ảnh · 1 video".
    /// </summary>
    public string TvcLabel => Tvc.Count == 0
        ? "Chưa có TVC"
        : $"{Tvc.Count(t => !t.IsVideo)} ảnh · {Tvc.Count(t => t.IsVideo)} video";

    /// <summary>Khoá nút tải TVC khi đã đạt tối đa hoặc đang tải TVC, tránh tạo yêu cầu trùng hoặc vượt giới hạn.</summary>
    public bool CanAddTvc => Tvc.Count < ProductEditorVm.MaxTvc && !TvcUploading;

    /// <summary>Nhãn nút tải TVC từ máy kèm bộ đếm.</summary>
    public string TvcUploadLabel => $"Ảnh / video TVC từ máy ({Tvc.Count}/{ProductEditorVm.MaxTvc})";

    /// <summary>
    /// Nothing in this class sets it; changing it re-evaluates CanAddTvc.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddTvc))]
    private bool _tvcUploading;

    /// <summary>
    /// Returns false, changing nothing, when MaxTvc is reached or a tile with the exact same URL
    /// string exists; this check is an ordinal match, not a path match.
    /// </summary>
    public bool AddTvc(ApiProductTvc tvc)
    {
        if (Tvc.Count >= ProductEditorVm.MaxTvc || Tvc.Any(t => t.Url == tvc.Url)) return false;
        Tvc.Add(new ProductTvcTileVm(tvc));
        NotifyTvc();
        return true;
    }

    /// <summary>Gỡ TVC tải riêng (không nằm trong danh sách ảnh sản phẩm) theo URL.</summary>
    private bool RemoveTvcOnly(string url)
    {
        // Acts only on URLs that are not among the parsed photos and that equal a tile's URL
        // ordinally; it returns whether it removed a tile so callers can stop there.
        if (ImageUrls().Contains(url, StringComparer.Ordinal)) return false;
        var tile = Tvc.FirstOrDefault(t => string.Equals(t.Url, url, StringComparison.Ordinal));
        if (tile is null) return false;
        Tvc.Remove(tile);
        NotifyTvc();
        return true;
    }

    /// <summary>
    /// Null, or a tile that is no longer in Tvc, is ignored without raising notifications.
    /// </summary>
    [RelayCommand]
    private void RemoveTvc(ProductTvcTileVm? tile)
    {
        if (tile is null || !Tvc.Remove(tile)) return;
        NotifyTvc();
    }

    /// <summary>
    /// Every TVC mutation goes through here; RefreshThumbs also rebuilds TvcPicks and TvcUploads.
    /// </summary>
    private void NotifyTvc()
    {
        // Thay đổi TVC lật ô ảnh có/chưa TVC, đổi nhãn nút tải và cờ dirty.
        RefreshThumbs();
        OnPropertyChanged(nameof(HasTvc));
        OnPropertyChanged(nameof(TvcLabel));
        OnPropertyChanged(nameof(CanAddTvc));
        OnPropertyChanged(nameof(TvcUploadLabel));
        OnPropertyChanged(nameof(IsDirty));
    }
    /// <summary>
    /// Cap on Tvc entries, enforced by ToggleTvcPick, AddTvc and CanAddTvc.
    /// </summary>
    public const int MaxTvc = 12;

    public ObservableCollection<AiAttributeVm> Attributes { get; } = new();
    public ObservableCollection<ProductFaqRowVm> Faq { get; } = new();
    public ObservableCollection<ProductImageTileVm> Thumbs { get; } = new();

    /// <summary>
    /// Set by Validate and cleared by the matching change handlers; each change raises the related
    /// Has...Error property.
    /// </summary>
    [ObservableProperty] private string _nameError = "";
    [ObservableProperty] private string _priceError = "";
    [ObservableProperty] private string _skuError = "";

    public bool HasNameError => NameError.Length > 0;
    public bool HasPriceError => PriceError.Length > 0;
    public bool HasSkuError => SkuError.Length > 0;

    [ObservableProperty] private bool _showAiSource;
    /// <summary>
    /// Switches the AI panel title and hint between link mode and pasted-text mode.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AiSourceTitle), nameof(AiSourceHint))]
    private bool _aiSourceIsLink;
    [ObservableProperty] private string _aiSourceText = "";
    [ObservableProperty] private string _aiSourceUrl = "";
    [ObservableProperty] private bool _aiBusy;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasAiError))] private string _aiError = "";

    public bool HasAiError => AiError.Length > 0;

    /// <summary>
    /// Only non-blank draft values overwrite fields, each trimmed and clipped to its limit, so an
    /// extract never empties what the user typed.
    /// </summary>
    public void ApplyAiExtract(ApiAiProductExtract r, string sourceUrl)
    {
        var d = r.Draft;
        // Chỉ điền trường có dữ liệu, không ghi đè bằng rỗng.
        if (Has(d.Name)) Name = Clip(d.Name, 200);
        if (Has(d.Category)) Category = Clip(d.Category, 80);
        // FormatVnd plus TrimEnd removes the currency sign, leaving the dotted form that
        // ParsePrice accepts: 250000 becomes "250.000".
        if (d.PriceAmount > 0) PriceText = ProductEditorVm.FormatVnd(d.PriceAmount).TrimEnd('đ');
        if (Has(d.PriceLabel)) PriceLabel = Clip(d.PriceLabel, 60);
        if (Has(d.Promotion)) Promotion = Clip(d.Promotion, 300);
        if (Has(d.Description)) Description = Clip(d.Description, MaxDescription);
        // Selling points are joined as lines, and only the first MaxSellingPoints are kept.
        if (d.SellingPoints is { Count: > 0 })
            SellingPointsText = string.Join("\n", d.SellingPoints.Take(MaxSellingPoints));
        if (Has(d.ShippingInfo)) ShippingInfo = Clip(d.ShippingInfo, 300);
        if (Has(d.AfterSalesPolicy)) AfterSalesPolicy = Clip(d.AfterSalesPolicy, 300);
        if (Has(d.Variants)) Variants = Clip(d.Variants, 500);
        // An industry code not among Industries is ignored. A valid one triggers
        // OnSelectedIndustryChanged, which rebuilds Attributes before the loop below fills them.
        if (Has(r.IndustryCode))
        {
            var indus = Industries.FirstOrDefault(i => i.Code == r.IndustryCode);
            if (indus is not null) SelectedIndustry = indus;
        }
        // Only keys already in the current profile receive values; other extracted attributes are
        // dropped.
        foreach (var a in Attributes)
            if (r.Attributes is not null && r.Attributes.TryGetValue(a.Key, out var v) && Has(v))
                a.Value = Clip(v, 600);
        // The URL the user submitted takes precedence over the one the draft reports.
        var src = Has(sourceUrl) ? sourceUrl : d.SourceUrl;
        if (Has(src)) SourceUrl = Clip(src, 2048);
        // Only absolute http or https media URLs are added, through AddImageUrl, which skips
        // duplicates and stops at MaxImages.
        foreach (var m in d.Media ?? Array.Empty<ApiProductBriefMedia>())
            if (Uri.TryCreate(m.Url, UriKind.Absolute, out var mu)
                && (mu.Scheme == Uri.UriSchemeHttps || mu.Scheme == Uri.UriSchemeHttp))
                AddImageUrl(m.Url);
    }

    private static bool Has(string? s) => !string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Trims, then cuts to max characters; null becomes an empty string.
    /// </summary>
    private static string Clip(string? s, int max)
    {
        var t = (s ?? "").Trim();
        return t.Length > max ? t[..max] : t;
    }

    public bool HasFaq => Faq.Count > 0;
    /// <summary>
    /// A new FAQ row is allowed below MaxFaq, and only when the list is empty or its last row is
    /// complete, so blank rows can't pile up.
    /// </summary>
    public bool CanAddFaq => Faq.Count < ProductEditorVm.MaxFaq
                             && (Faq.Count == 0 || Faq[^1].IsComplete);
    public bool ShowFaqIncompleteHint => Faq.Count > 0 && !Faq[^1].IsComplete;

    /// <summary>
    /// Runs only while CanAddFaq holds; NotifyFaqState re-evaluates that condition after every
    /// change.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddFaq))]
    private void AddFaq()
    {
        Faq.Add(TrackFaq(new ProductFaqRowVm()));
        NotifyFaq();
    }

    [RelayCommand]
    private void RemoveFaq(ProductFaqRowVm? row)
    {
        if (row is null) return;
        // Unsubscribing stops a removed row from raising FAQ state refreshes.
        row.PropertyChanged -= OnFaqRowChanged;
        Faq.Remove(row);
        NotifyFaq();
    }

    /// <summary>
    /// Every row added to Faq passes through here so its edits reach OnFaqRowChanged; RemoveFaq and
    /// ShowTexts undo the subscription.
    /// </summary>
    private ProductFaqRowVm TrackFaq(ProductFaqRowVm row)
    {
        row.PropertyChanged += OnFaqRowChanged;
        return row;
    }

    /// <summary>
    /// Any property change on a row re-evaluates the add button and the incomplete-row hint.
    /// </summary>
    private void OnFaqRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => NotifyFaqState();

    private void NotifyFaq()
    {
        OnPropertyChanged(nameof(HasFaq));
        OnPropertyChanged(nameof(FaqHeader));
        NotifyFaqState();
    }

    private void NotifyFaqState()
    {
        OnPropertyChanged(nameof(CanAddFaq));
        OnPropertyChanged(nameof(ShowFaqIncompleteHint));
        // The command caches its CanExecute result, so it must be told whenever CanAddFaq may have
        // changed.
        AddFaqCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Sets all three errors and returns true only when each one is empty.
    /// </summary>
    public bool Validate()
    {
        // The name comes from the base-language texts even while a translation is open.
        var name = BaseTexts().Name.Trim();
        // Switching to the base tab first lets the error appear on the field the user must fix.
        // This step must come before the NameError assignment, because ShowTexts clears NameError.
        if (name.Length == 0 && IsTranslating) SelectLanguage(BaseLanguage);
        NameError = name.Length == 0 ? "Nhập tên sản phẩm."
            : Name.Trim().Length > 200 ? "Tên tối đa 200 ký tự."
            : "";
        // A blank price is allowed; otherwise ParsePrice must succeed.
        PriceError = PriceText.Trim().Length == 0 || ParsePrice(PriceText) is not null
            ? ""
            : "Giá bán chỉ gồm số, vd 199000 hoặc 199.000.";
        SkuError = Sku.Trim().Length > 80 ? "Mã SKU tối đa 80 ký tự." : "";
        return !HasNameError && !HasPriceError && !HasSkuError;
    }

    public ApiUpsertWorkspaceProduct BuildRequest()
    {
        // An unparseable or blank price becomes 0 here; Validate is what rejects the unparseable
        // case.
        var amount = ProductEditorVm.ParsePrice(PriceText) ?? 0;
        // t holds the base-language texts, and langs holds the non-empty translations.
        var (t, langs) = BuildLanguages();
        // A blank price label falls back to the formatted amount, e.g. 199000 gives "199.000đ";
        // with no price either, it stays empty.
        var label = t.PriceLabel.Trim().Length > 0
            ? t.PriceLabel.Trim()
            : amount > 0 ? ProductEditorVm.FormatVnd(amount) : "";
        // Attributes with blank values are left out of the request.
        var attrs = Attributes
            .Where(a => a.Value.Trim().Length > 0)
            .ToDictionary(a => a.Key, a => a.Value.Trim());
        // Name and the other translatable fields come from the base texts. Category, SKU, images,
        // TVC and attributes are shared by all languages, and offers, platform and external id
        // pass through from the original product.
        return new(t.Name.Trim(),
            Category.Trim(),
            SelectedIndustry.Code,
            label,
            amount,
            _original?.Currency ?? "VND",
            t.Promotion.Trim(),
            t.Description.Trim(),
            SplitPoints(t.SellingPointsText),
            t.ShippingInfo.Trim(),
            t.AfterSalesPolicy.Trim(),
            t.Variants.Trim(),
            attrs,
            CleanFaq(t.Faq),
            ImageUrls(),
            SourceUrl.Trim(),
            _original?.Platform,
            _original?.ExternalId,
            _original?.Offers,
            null,
            Sku.Trim(),
            ProductShortCode.Normalize(ShortCode),
            Tvc.Select(t => t.Item).ToList(),
            BaseLanguage,
            langs);
    }

    /// <summary>
    /// Parses SellingPointsText the same way SplitPoints does, for the live counter.
    /// </summary>
    private List<string> SellingPoints()
        => (SellingPointsText ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.TrimStart('-', '•', '*', ' '))
            .Where(s => s.Length > 0)
            .Take(ProductEditorVm.MaxSellingPoints)
            .ToList();

    /// <summary>
    /// Splits on newlines, semicolons, spaces and tabs, and keeps only absolute http or https URLs.
    /// It then removes exact duplicates and keeps at most MaxImages in their original order; other
    /// text in the box is ignored.
    /// </summary>
    private List<string> ImageUrls()
        => (ImageUrlsText ?? "").Split(['\n', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(u => Uri.TryCreate(u, UriKind.Absolute, out var parsed)
                        && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp))
            .Distinct()
            .Take(ProductEditorVm.MaxImages)
            .ToList();

    /// <summary>
    /// Rebuilds all thumbnails: one tile per parsed photo, then one per TVC entry not tied to a
    /// photo.
    /// </summary>
    private void RefreshThumbs()
    {
        Thumbs.Clear();
        var photos = ImageUrls();
        // Holds the non-video tiles of Tvc in order; a linked tile's number is its 1-based index
        // in this list, and 0 means none.
        var videos = Tvc.Where(t => !t.IsVideo).ToList();
        for (var i = 0; i < photos.Count; i++)
        {
            // Links by path match, so a photo with a TVC image tile shows that tile's position
            // number; the first photo is passed true as the second argument.
            var linked = TvcOfPhoto(photos[i]);
            Thumbs.Add(new ProductImageTileVm(
                photos[i],
                i == 0,
                ProductEditorVm.IsLocalImage(photos[i]),
                linked is null ? 0 : videos.IndexOf(linked) + 1,
                false,
                false,
                ""));
        }
        // TvcUploads must be rebuilt before the loop below reads it.
        RefreshTvcPicks();
        // Upload tiles show 0 for videos and their image position otherwise.
        foreach (var t in TvcUploads)
            Thumbs.Add(new ProductImageTileVm(
                t.Url,
                false,
                true,
                t.IsVideo ? 0 : videos.IndexOf(t) + 1,
                true,
                t.IsVideo,
                t.Label));
        OnPropertyChanged(nameof(HasThumbs));
    }

    /// <summary>
    /// Recreates one row per attribute in SelectedIndustry's profile, taking the value from values
    /// when the key is present; with no profile the list ends up empty.
    /// </summary>
    private void RebuildAttributes(IReadOnlyDictionary<string, string>? values)
    {
        Attributes.Clear();
        foreach (var a in SelectedIndustry.Profile?.Attributes ?? Array.Empty<ApiIndustryAttribute>())
        {
            var value = values is not null && values.TryGetValue(a.Key, out var v) ? v : "";
            Attributes.Add(new AiAttributeVm { Key = a.Key, Label = a.Label, Hint = a.Hint, Value = value });
        }
        OnPropertyChanged(nameof(HasAttributes));
    }

    public bool HasAttributes => Attributes.Count > 0;

    /// <summary>
    /// Serializes the whole upsert request, so any change that reaches BuildRequest, including
    /// language texts, counts toward IsDirty.
    /// </summary>
    private string Fingerprint() => JsonSerializer.Serialize(BuildRequest());

    /// <summary>
    /// Recomputed on every read by serializing again; no dirty flag is cached.
    /// </summary>
    public bool IsDirty => Fingerprint() != _snapshot;

    /// <summary>
    /// Returns 0 for blank or currency-only input, the amount for digit groups, and null for
    /// anything else or for more than 15 digits.
    /// </summary>
    public static long? ParsePrice(string? text)
    {
        // Strips a trailing đ or Đ and any "vnd", so "199.000 VND" and "199.000đ" both reduce to
        // "199.000".
        var t = (text ?? "")
            .Trim()
            .TrimEnd('đ', 'Đ', ' ')
            .Replace("vnd", "", StringComparison.OrdinalIgnoreCase)
            .Trim();
        if (t.Length == 0) return 0;

        // Chấp nhận "199.000", "199,000", "199 000"; không nhận số thập phân vì VND không có số lẻ.
        var normalized = t.Replace(".", "").Replace(",", "").Replace(" ", "");
        // Fifteen digits keep the value well inside the range of long. "199 000" normalizes to
        // "199000" and parses to 199000, while "12a" gives null.
        return normalized.Length is > 15 ? null
               : normalized.All(char.IsDigit) && long.TryParse(normalized, out var value) ? value
               : null;
    }

    /// <summary>
    /// 1250000 gives "1.250.000đ".
    /// </summary>
    public static string FormatVnd(long amount)
        => amount.ToString("#,##0", CultureInfo.InvariantCulture).Replace(',', '.') + "đ";

    /// <summary>
    /// Shows the label that BuildRequest would generate, or a sample when no positive price parses.
    /// </summary>
    public string PriceLabelPlaceholder
        => ParsePrice(PriceText) is long amount && amount > 0 ? FormatVnd(amount) : "vd 199.000đ";

    // ---------------------------------------------------------------
    // Đa ngôn ngữ. Ngôn ngữ gốc nằm ở các ô trên form; bản dịch là bản sao
    // đầy đủ được dịch từ gốc. Giá bán, SKU, hình ảnh, TVC và thông số vẫn dùng chung.
    // ---------------------------------------------------------------
    public static readonly IReadOnlyList<ProductLanguageOptionVm> AllLanguages =
    [
        new("vi", "Tiếng Việt"),
        new("en", "Tiếng Anh"),
        new("fil", "Tiếng Philippines"),
        new("ms", "Tiếng Mã Lai"),
    ];

    /// <summary>
    /// Texts for every language except the active one. The active language's text lives only in the
    /// form fields, and each switch moves text into or out of this store.
    /// </summary>
    private readonly Dictionary<string, LangTexts> _langTexts = new();

    /// <summary>
    /// Base tab first, then languages with stored texts or the one currently open; rebuilt by
    /// RebuildLanguageTabs.
    /// </summary>
    public ObservableCollection<ProductLanguageTabVm> LanguageTabs { get; } = new();

    /// <summary>
    /// Language of the main fields; it is sent in the request and excluded from translations.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTranslating), nameof(TranslationHint), nameof(BaseLanguageOptions))]
    private string _baseLanguage = "vi";

    /// <summary>
    /// Language currently shown in the form fields.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTranslating), nameof(TranslationHint))]
    private string _activeLanguage = "vi";

    /// <summary>Nhãn tab, lấy tên từ danh sách ngôn ngữ đã hỗ trợ.</summary>
    public static string LanguageLabel(string? code)
        => AllLanguages.FirstOrDefault(l => l.Code == code)?.Label ?? code ?? "";

    public bool IsTranslating => ActiveLanguage != BaseLanguage;

    public string TranslationHint
        => IsTranslating
            ? $"Đang soạn bản {LanguageLabel(ActiveLanguage)}: ô để trống dùng nội dung {LanguageLabel(BaseLanguage)}. Ảnh, giá bán, SKU, thông số và TVC dùng chung."
            : "";

    /// <summary>
    /// Languages from AllLanguages that don't have a tab yet, offered by the add menu.
    /// </summary>
    public IReadOnlyList<ProductLanguageOptionVm> AddableLanguages
        => AllLanguages.Where(l => LanguageTabs.All(t => t.Code != l.Code)).ToList();

    public bool CanAddLanguage => AddableLanguages.Count > 0;

    /// <summary>Ngôn ngữ gốc chỉ đổi được sang ngôn ngữ chưa có bản dịch.</summary>
    public IReadOnlyList<ProductLanguageOptionVm> BaseLanguageOptions
        => AllLanguages.Where(l => l.Code == BaseLanguage || LanguageTabs.All(t => t.Code != l.Code)).ToList();

    /// <summary>Cho ComboBox đổi ngôn ngữ gốc; thay giá trị thì đổi luôn bản đang soạn.</summary>
    public ProductLanguageOptionVm? SelectedBaseLanguage
    {
        // Null only if BaseLanguage is not one of AllLanguages.
        get => AllLanguages.FirstOrDefault(l => l.Code == BaseLanguage);
        set
        {
            // Ignores null, the current base, and any language that already has a translation tab.
            if (value is null || value.Code == BaseLanguage) return;
            if (LanguageTabs.Any(t => !t.IsBase && t.Code == value.Code)) return;
            // If the base is being shown, its text is in the form fields and stays there;
            // otherwise its stored texts are re-keyed to the new code.
            var wasBase = ActiveLanguage == BaseLanguage;
            if (_langTexts.Remove(BaseLanguage, out var old)) _langTexts[value.Code] = old;
            BaseLanguage = value.Code;
            // When the base was showing, it stays the active language under its new code.
            if (wasBase) ActiveLanguage = value.Code;
            RebuildLanguageTabs();
            OnPropertyChanged(nameof(SelectedBaseLanguage));
        }
    }

    // Bản dịch giữ dạng text thuần như các ô trên form; tách dòng chỉ cần lúc lưu.
    private void LoadLanguages(ApiWorkspaceProduct? p)
    {
        // An unknown or missing language falls back to "vi". p! is reached only when p is
        // non-null, because a null p?.Language never matches a code.
        _baseLanguage = AllLanguages.Any(l => l.Code == p?.Language) ? p!.Language : "vi";
        // Backing fields are written directly so no change handlers run during construction.
        _activeLanguage = _baseLanguage;
        foreach (var (code, t) in p?.Translations ?? new Dictionary<string, ApiProductTranslation>())
        {
            // Skips null entries, a translation keyed by the base language, and codes outside
            // AllLanguages.
            if (t is null || code == _baseLanguage || AllLanguages.All(l => l.Code != code)) continue;
            _langTexts[code] = new LangTexts(
                t.Name ?? "",
                t.PriceLabel ?? "",
                t.Promotion ?? "",
                t.Description ?? "",
                string.Join("\n", t.SellingPoints ?? Array.Empty<string>()),
                t.ShippingInfo ?? "",
                t.AfterSalesPolicy ?? "",
                t.Variants ?? "",
                t.Faq ?? Array.Empty<ApiAiFaq>());
        }
        RebuildLanguageTabs();
    }

    private void RebuildLanguageTabs()
    {
        LanguageTabs.Clear();
        // The base tab always exists and comes first.
        LanguageTabs.Add(new ProductLanguageTabVm(BaseLanguage, LanguageLabel(BaseLanguage), true)
            { IsActive = ActiveLanguage == BaseLanguage });
        // Chỉ hiện tab có nội dung đã dịch và tab đang mở; ngôn ngữ chưa dùng nằm trong nút "+".
        foreach (var l in AllLanguages.Where(l =>
                     l.Code != BaseLanguage && (_langTexts.ContainsKey(l.Code) || l.Code == ActiveLanguage)))
            LanguageTabs.Add(new ProductLanguageTabVm(l.Code, l.Label, false) { IsActive = ActiveLanguage == l.Code });
        // These derived lists depend on tab membership, so each is re-raised along with IsDirty.
        OnPropertyChanged(nameof(AddableLanguages));
        OnPropertyChanged(nameof(CanAddLanguage));
        OnPropertyChanged(nameof(BaseLanguageOptions));
        OnPropertyChanged(nameof(HasTranslations));
        OnPropertyChanged(nameof(IsDirty));
    }

    public bool HasTranslations => LanguageTabs.Count > 1;

    /// <summary>
    /// Captures the form fields. FAQ rows with either side filled are kept so half-written rows
    /// survive a language switch, while CleanFaq drops them at save.
    /// </summary>
    private LangTexts CurrentTexts() => new(
        Name ?? "",
        PriceLabel ?? "",
        Promotion ?? "",
        Description ?? "",
        SellingPointsText ?? "",
        ShippingInfo ?? "",
        AfterSalesPolicy ?? "",
        Variants ?? "",
        Faq.Where(f => f.Question.Trim().Length > 0 || f.Answer.Trim().Length > 0)
            .Select(f => new ApiAiFaq(f.Question, f.Answer))
            .ToList());

    private void ShowTexts(LangTexts t)
    {
        Name = t.Name;
        PriceLabel = t.PriceLabel;
        Promotion = t.Promotion;
        Description = t.Description;
        SellingPointsText = t.SellingPointsText;
        ShippingInfo = t.ShippingInfo;
        AfterSalesPolicy = t.AfterSalesPolicy;
        Variants = t.Variants;
        // Old rows are unsubscribed before clearing so detached rows no longer trigger FAQ
        // refreshes.
        foreach (var f in Faq) f.PropertyChanged -= OnFaqRowChanged;
        Faq.Clear();
        foreach (var f in t.Faq)
            Faq.Add(TrackFaq(new ProductFaqRowVm { Question = f.Question, Answer = f.Answer }));
        NotifyFaq();
        // Clears any name error left over from another language.
        NameError = "";
    }

    private Dictionary<string, LangTexts> AllTexts()
    {
        // Copies the stored texts and overlays the form fields under the active language, giving
        // one entry per language with content.
        var all = new Dictionary<string, LangTexts>(_langTexts) { [ActiveLanguage] = CurrentTexts() };
        // Guarantees a base-language entry so that BaseTexts and BuildLanguages can index it.
        all.TryAdd(BaseLanguage, LangTexts.Empty);
        return all;
    }

    private LangTexts BaseTexts() => AllTexts()[BaseLanguage];

    [RelayCommand]
    private void SelectLanguage(string? code)
    {
        // Selecting the active language, or passing a blank code, does nothing.
        if (string.IsNullOrWhiteSpace(code) || code == ActiveLanguage) return;
        // Stores the outgoing language before ActiveLanguage changes, then takes the incoming one
        // out of the store so it is held only in the form.
        _langTexts[ActiveLanguage] = CurrentTexts();
        ActiveLanguage = code;
        ShowTexts(_langTexts.Remove(code, out var stored) ? stored : LangTexts.Empty);
        // Marks tabs in place; the tab list itself is not rebuilt here.
        foreach (var t in LanguageTabs) t.IsActive = t.Code == code;
    }

    [ObservableProperty] private bool _isLanguageMenuOpen;

    [RelayCommand]
    private void ToggleLanguageMenu() => IsLanguageMenuOpen = !IsLanguageMenuOpen;

    [RelayCommand]
    private void AddLanguage(string? code)
    {
        // The menu closes even when the code is rejected.
        IsLanguageMenuOpen = false;
        // A code that already has a tab, including the base, is ignored.
        if (string.IsNullOrWhiteSpace(code) || LanguageTabs.Any(t => t.Code == code)) return;
        _langTexts[ActiveLanguage] = CurrentTexts();
        ActiveLanguage = code;
        // A new language starts blank; RebuildLanguageTabs then shows its tab because it is
        // active.
        ShowTexts(LangTexts.Empty);
        RebuildLanguageTabs();
    }

    [RelayCommand]
    private void RemoveLanguage(string? code)
    {
        // The base language can't be removed.
        if (string.IsNullOrWhiteSpace(code) || code == BaseLanguage) return;
        // Removing the shown translation discards its form text and brings back the base texts;
        // otherwise only its stored entry is dropped.
        if (code == ActiveLanguage)
        {
            ActiveLanguage = BaseLanguage;
            ShowTexts(_langTexts.Remove(BaseLanguage, out var stored) ? stored : LangTexts.Empty);
        }
        else _langTexts.Remove(code);
        RebuildLanguageTabs();
    }

    private (LangTexts Texts, Dictionary<string, ApiProductTranslation> Translations) BuildLanguages()
    {
        var all = AllTexts();
        var translations = new Dictionary<string, ApiProductTranslation>();
        foreach (var (code, t) in all)
        {
            // Base texts go into the request's main fields; translations whose fields are all
            // blank and that have no FAQ are left out.
            if (code == BaseLanguage || t.IsEmpty) continue;
            translations[code] = new ApiProductTranslation(
                Clean(t.Name), Clean(t.PriceLabel), Clean(t.Promotion), Clean(t.Description),
                SplitPoints(t.SellingPointsText), Clean(t.ShippingInfo), Clean(t.AfterSalesPolicy),
                Clean(t.Variants), CleanFaq(t.Faq));
        }
        // all always contains the base key, because AllTexts adds it.
        return (all[BaseLanguage], translations);
    }

    /// <summary>Nội dung văn bản của một ngôn ngữ, giữ nguyên dạng các ô trên form.</summary>
    private sealed record LangTexts(
        string Name,
        string PriceLabel,
        string Promotion,
        string Description,
        string SellingPointsText,
        string ShippingInfo,
        string AfterSalesPolicy,
        string Variants,
        IReadOnlyList<ApiAiFaq> Faq)
    {
        /// <summary>
        /// Shared all-blank value used when a language has no stored texts.
        /// </summary>
        public static readonly LangTexts Empty = new("", "", "", "", "", "", "", "", Array.Empty<ApiAiFaq>());
        /// <summary>
        /// Whitespace-only fields count as blank.
        /// </summary>
        public bool IsEmpty => new[] { Name, PriceLabel, Promotion, Description, SellingPointsText, ShippingInfo, AfterSalesPolicy, Variants }.All(string.IsNullOrWhiteSpace)
                               && Faq.Count == 0;
    }

    /// <summary>
    /// Blank translated fields are sent as null, matching the hint that empty boxes use the
    /// base-language content.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Keeps only rows with both a question and an answer, trimmed, up to MaxFaq.
    /// </summary>
    private static List<ApiAiFaq> CleanFaq(IEnumerable<ApiAiFaq> faq)
        => faq.Where(f => f.Question.Trim().Length > 0 && f.Answer.Trim().Length > 0)
            .Select(f => new ApiAiFaq(f.Question.Trim(), f.Answer.Trim()))
            .Take(ProductEditorVm.MaxFaq)
            .ToList();

    /// <summary>
    /// One point per non-blank line, with leading dashes, bullets, asterisks and spaces removed: "-
    /// Free ship" becomes "Free ship". Lines that end up empty are skipped, and at most
    /// MaxSellingPoints are kept.
    /// </summary>
    private static List<string> SplitPoints(string? text)
        => (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.TrimStart('-', '•', '*', ' '))
            .Where(s => s.Length > 0)
            .Take(ProductEditorVm.MaxSellingPoints)
            .ToList();
    /// <summary>
    /// Normalized on every change by OnShortCodeChanged, and again with ProductShortCode.Normalize
    /// in BuildRequest.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShortCodePlaceholder))]
    private string _shortCode = "";

    /// <summary>Gợi ý mã ngắn theo tên sản phẩm khi chưa nhập.</summary>
    public string ShortCodePlaceholder
    {
        get
        {
            // Passes null and the current Name to ProductShortCode.Of; a null or empty result
            // shows the generic text.
            var suggested = ProductShortCode.Of(null, Name);
            return suggested is { Length: > 0 } ? suggested : "theo tên sản phẩm";
        }
    }

    public string FaqHeader => Faq.Count == 0 ? "Câu hỏi thường gặp (FAQ)" : $"Câu hỏi thường gặp (FAQ) · {Faq.Count}";

    /// <summary>Bộ đếm mô tả.</summary>
    public const int MaxDescription = 3000;
    /// <summary>
    /// Counts raw characters, whitespace included, against the same limit ApplyAiExtract clips to.
    /// </summary>
    public string DescriptionCounter => $"{(Description ?? "").Length}/{MaxDescription}";
    /// <summary>Điểm bán hàng trong form cũng giới hạn 20 dòng như AI.</summary>
    public string SellingPointsCounter => $"{SellingPoints().Count}/{MaxSellingPoints} ý";

    /// <summary>Gợi ý các chủ đề FAQ nên có theo ngành.</summary>
    public string FaqTopicsHint
        => SelectedIndustry.Profile?.FaqTopics is { Count: > 0 } topics
            ? "Nên có: " + string.Join(" · ", topics)
            : "";

    public bool HasFaqTopicsHint => FaqTopicsHint.Length > 0;

    public string AttributesHeader => "Thông tin theo ngành · " + SelectedIndustry.Name;

    /// <summary>
    /// Typing a non-blank name clears the error but never sets one; only Validate does. The
    /// short-code hint follows the name.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        if (value.Trim().Length > 0) NameError = "";
        OnPropertyChanged(nameof(ShortCodePlaceholder));
    }
    /// <summary>
    /// Any SKU edit clears the SKU error until the next Validate.
    /// </summary>
    partial void OnSkuChanged(string value) => SkuError = "";
    partial void OnShortCodeChanged(string value)
    {
        // When normalization changes the text, writing it back re-enters this handler with the
        // normalized value.
        var normalized = ProductShortCode.Normalize(value);
        if (normalized != value) ShortCode = normalized;
    }
    /// <summary>
    /// Carries every non-blank attribute value into the new profile; keys the new industry lacks
    /// are dropped.
    /// </summary>
    partial void OnSelectedIndustryChanged(IndustryOptionVm value)
    {
        // Đổi ngành thì bộ thông tin đổi theo; giá trị đã nhập đổ sang các ô trùng khoá.
        RebuildAttributes(Attributes.Where(a => a.Value.Trim().Length > 0)
            .ToDictionary(a => a.Key, a => a.Value));
        OnPropertyChanged(nameof(FaqTopicsHint));
        OnPropertyChanged(nameof(HasFaqTopicsHint));
        OnPropertyChanged(nameof(AttributesHeader));
    }
    partial void OnPriceTextChanged(string value)
    {
        PriceError = "";
        OnPropertyChanged(nameof(PriceLabelPlaceholder));
    }
    partial void OnDescriptionChanged(string value) => OnPropertyChanged(nameof(DescriptionCounter));
    partial void OnSellingPointsTextChanged(string value) => OnPropertyChanged(nameof(SellingPointsCounter));
    /// <summary>
    /// The image text is the single source for photos, so each edit refreshes link, upload and
    /// thumbnail state.
    /// </summary>
    partial void OnImageUrlsTextChanged(string value)
    {
        OnPropertyChanged(nameof(CanAddImageLink));
        OnPropertyChanged(nameof(LocalImageCount));
        OnPropertyChanged(nameof(CanUploadLocal));
        OnPropertyChanged(nameof(LocalImagesLabel));
        RefreshThumbs();
    }
    /// <summary>
    /// Each error change raises its Has...Error flag for the view.
    /// </summary>
    partial void OnNameErrorChanged(string value) => OnPropertyChanged(nameof(HasNameError));
    partial void OnPriceErrorChanged(string value) => OnPropertyChanged(nameof(HasPriceError));
    partial void OnSkuErrorChanged(string value) => OnPropertyChanged(nameof(HasSkuError));

    // ---------------------------------------------------------------
    // Nhập bằng AI: dán mô tả hoặc link, AI trả bản nháp rồi
    // điền lại vào form bên dưới.
    // ---------------------------------------------------------------

    /// <summary>Mặc định AI hiểu là dán nội dung; bấm nút link để chuyển sang chế độ link.</summary>
    public string AiSourceTitle => AiSourceIsLink ? "AI phân tích từ link sản phẩm" : "AI phân tích từ mô tả chung";

    public string AiSourceHint => AiSourceIsLink
        ? "Dán link trang sản phẩm (Shopee, TikTok Shop, Lazada, website shop…). AI đọc trang và điền các ô của form."
        : "Dán hoặc gõ mô tả sản phẩm: tên, giá, chất liệu, kích thước, điểm nổi bật, chính sách… AI tách ra và điền các ô của form.";

    [RelayCommand]
    private void OpenAiFromText() => OpenAiSource(link: false);

    [RelayCommand]
    private void OpenAiFromLink() => OpenAiSource(link: true);

    /// <summary>
    /// Prefills the link box from SourceUrl only when the box is empty, so a link the user already
    /// typed is kept.
    /// </summary>
    private void OpenAiSource(bool link)
    {
        AiSourceIsLink = link;
        if (link && AiSourceUrl.Length == 0) AiSourceUrl = SourceUrl.Trim();
        AiError = "";
        ShowAiSource = true;
    }

    /// <summary>
    /// Nothing in this class sets it; changing it re-evaluates CanUploadLocal.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUploadLocal))]
    private bool _imageUploading;

    [RelayCommand]
    private void CloseAiSource()
    {
        if (AiBusy) return; // Đang phân tích thì không cho đóng.
        ShowAiSource = false;
    }

    // ---------------------------------------------------------------
    // Ảnh sản phẩm: nút xoá trên mỗi ô gỡ URL khỏi ô văn bản nguồn,
    // nên chỉ có một cơ chế đọc và ghi.
    // ---------------------------------------------------------------
    public bool HasThumbs => Thumbs.Count > 0;
    /// <summary>
    /// Counts parsed image URLs that contain the backend image path.
    /// </summary>
    public int LocalImageCount => ImageUrls().Count(ProductEditorVm.IsLocalImage);
    /// <summary>
    /// Allows at most MaxLocalImages uploaded photos, and none while an upload is running.
    /// </summary>
    public bool CanUploadLocal => LocalImageCount < ProductEditorVm.MaxLocalImages && !ImageUploading;
    public string LocalImagesLabel => $"Tải từ máy ({LocalImageCount}/{ProductEditorVm.MaxLocalImages})";

    [RelayCommand]
    private void RemoveImage(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // Ô TVC tải riêng chỉ gỡ khỏi danh sách TVC.
        if (RemoveTvcOnly(url)) return;
        // Rebuilds the text from the parsed list without that URL, which also discards invalid,
        // duplicate or surplus entries. A TVC tile linked to the removed photo stays in Tvc and
        // then shows as an upload tile.
        ImageUrlsText = string.Join("\n", ImageUrls().Where(u => !string.Equals(u, url, StringComparison.Ordinal)));
    }

    /// <summary>Tối đa 12 ảnh, nhận cả link ngoài http(s).</summary>
    public const int MaxImages = 12;
    public bool HasImageLinkError => ImageLinkError.Length > 0;
    /// <summary>
    /// Judged on parsed URLs, not raw lines.
    /// </summary>
    public bool CanAddImageLink => ImageUrls().Count < ProductEditorVm.MaxImages;

    [ObservableProperty] private bool _showImageLinkInput;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImageLinkError))]
    private string _imageLinkError = "";

    /// <summary>
    /// Both opening and closing clear the typed link and its error.
    /// </summary>
    [RelayCommand]
    private void ToggleImageLinkInput()
    {
        ShowImageLinkInput = !ShowImageLinkInput;
        NewImageUrl = "";
        ImageLinkError = "";
    }

    /// <summary>
    /// Checks run in order: scheme, then duplicate, then capacity, each with its own error text.
    /// </summary>
    [RelayCommand]
    private void AddImageLink()
    {
        var url = NewImageUrl.Trim();
        // Chỉ nhận URL tuyệt đối http(s), không nhận đường dẫn tương đối hay scheme khác.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp))
        {
            ImageLinkError = "Link ảnh phải bắt đầu bằng http:// hoặc https://.";
            return;
        }
        // Exact ordinal match, so the same image with different casing or a different host counts
        // as new.
        if (ImageUrls().Contains(url, StringComparer.Ordinal))
        {
            ImageLinkError = "Ảnh này đã có trong danh sách.";
            return;
        }
        // AddImageUrl can only fail here for a full list, since the duplicate case already
        // returned above.
        if (!AddImageUrl(url))
        {
            ImageLinkError = $"Tối đa {ProductEditorVm.MaxImages} ảnh.";
            return;
        }
        NewImageUrl = "";
        ImageLinkError = "";
        ShowImageLinkInput = false;
    }

    /// <summary>
    /// Appends to the parsed list and writes it back as newline text, which triggers
    /// OnImageUrlsTextChanged; returns false when the list is full or already has the URL.
    /// </summary>
    public bool AddImageUrl(string url)
    {
        var urls = ImageUrls();
        if (urls.Count >= ProductEditorVm.MaxImages || urls.Contains(url, StringComparer.Ordinal)) return false;
        urls.Add(url);
        ImageUrlsText = string.Join("\n", urls);
        return true;
    }

    /// <summary>Ảnh tải từ máy mang URL của backend.</summary>
    public const int MaxLocalImages = 2;
    /// <summary>
    /// Any URL containing this path, compared case-insensitively, counts as an uploaded photo.
    /// </summary>
    private const string LocalImageMarker = "/api/v1/product-images/";

    private static bool IsLocalImage(string url)
        => url.Contains(ProductEditorVm.LocalImageMarker, StringComparison.OrdinalIgnoreCase);

    [ObservableProperty] private string _newImageUrl = "";

    /// <summary>Tối đa 40 câu FAQ.</summary>
    public const int MaxFaq = 40;
}
