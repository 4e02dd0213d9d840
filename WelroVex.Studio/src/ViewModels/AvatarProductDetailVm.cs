/*
 * Builds a read-only snapshot of one synced product for a scrollable detail modal, copying its
 * fields once in the constructor and turning null lists into empty ones. The Has* flags let the
 * view hide blank or empty sections, and ScriptLabel reports the plan's script segment count.
 */
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>Modal "Xem sản phẩm AI" — toàn bộ thông tin dịch vụ đã sync, cuộn được.</summary>
public sealed class AvatarProductDetailVm
{
    public AvatarProductDetailVm(ApiWorkspaceProduct p)
    {
        Product         = p;
        Name            = p.Name;
        PriceLabel      = p.PriceLabel;
        Category        = p.Category;
        Promotion       = p.Promotion;
        Variants        = p.Variants;
        ShippingInfo    = p.ShippingInfo;
        AfterSalesPolicy = p.AfterSalesPolicy;
        Description     = p.Description;
        SellingPoints   = p.SellingPoints ?? Array.Empty<string>();
        Faq             = p.Faq ?? Array.Empty<ApiAiFaq>();
        // The non-blank title, value and condition of each offer are joined with " · ". An offer
        // whose parts are all blank gives "" and is dropped. For example, Title "10% off", blank
        // Value and Condition "over 200k" give "10% off · over 200k".
        Offers          = (p.Offers ?? Array.Empty<ApiAiOffer>())
            .Select(o => string.Join(" · ", new[] { o.Title, o.Value, o.Condition }
                .Where(x => !string.IsNullOrWhiteSpace(x))))
            .Where(x => x.Length > 0).ToList();
        // Only the first non-blank URL is kept. With none, ImageUrl is null and HasImage is false.
        ImageUrl        = (p.ImageUrls ?? Array.Empty<string>())
            .FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
    }

    public ApiWorkspaceProduct Product { get; }
    public string Name { get; }
    public string PriceLabel { get; }
    public string Category { get; }
    public string Promotion { get; }
    public string Variants { get; }
    public string ShippingInfo { get; }
    public string AfterSalesPolicy { get; }
    public string Description { get; }
    public IReadOnlyList<string> SellingPoints { get; }
    public IReadOnlyList<ApiAiFaq> Faq { get; }
    public IReadOnlyList<string> Offers { get; }
    public string? ImageUrl { get; }
    public bool HasImage => ImageUrl is not null;

    public bool HasPromotion => !string.IsNullOrWhiteSpace(Promotion);
    public bool HasVariants => !string.IsNullOrWhiteSpace(Variants);
    public bool HasShipping => !string.IsNullOrWhiteSpace(ShippingInfo);
    public bool HasAfterSales => !string.IsNullOrWhiteSpace(AfterSalesPolicy);
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
    public bool HasSellingPoints => SellingPoints.Count > 0;
    public bool HasFaq => Faq.Count > 0;
    public bool HasOffers => Offers.Count > 0;
    /// <summary>
    /// False when Plan or Script is null or empty. ScriptLabel's null-forgiving access runs only
    /// after this check passes.
    /// </summary>
    public bool HasScript => Product.Plan?.Script is { Count: > 0 };
    public string ScriptLabel => HasScript
        ? $"Có kịch bản AI ({Product.Plan!.Script!.Count} đoạn)"
        : "Chưa có kịch bản AI";
}
