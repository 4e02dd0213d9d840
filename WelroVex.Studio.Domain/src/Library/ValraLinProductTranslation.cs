/*
 * Every property is nullable with no default, so an unset field reads as null rather than as an
 * empty string or list.
 */
namespace WelroVex.Studio.Domain.Library;

public sealed record ValraLinProductTranslation
{
    public string? Name { get; init; }

    public string? PriceLabel { get; init; }

    public string? Promotion { get; init; }

    public string? Description { get; init; }

    public IReadOnlyList<string>? SellingPoints { get; init; }

    public string? ShippingInfo { get; init; }

    public string? AfterSalesPolicy { get; init; }

    public string? Variants { get; init; }

    public IReadOnlyList<ValraLinFaq>? Faq { get; init; }
}
