/*
 * Immutable product record filled through object initializers, with every property init-only so
 * that changes use with-expressions producing a new record. Required-looking strings and lists
 * default to empty rather than null, while optional strings and both dictionaries stay null until
 * set. Record equality compares list and dictionary properties by reference, not by their
 * contents.
 */
namespace WelroVex.Studio.Domain.Library;

public sealed record ValraLinProduct
{
    public string Key { get; init; } = "";

    public string Name { get; init; } = "";

    public string Category { get; init; } = "";

    public string IndustryCode { get; init; } = "";

    public string PriceLabel { get; init; } = "";

    public long PriceAmount { get; init; }

    public string Currency { get; init; } = "";

    public string Promotion { get; init; } = "";

    public string Description { get; init; } = "";

    public IReadOnlyList<string> SellingPoints { get; init; } = Array.Empty<string>();

    public string ShippingInfo { get; init; } = "";

    public string AfterSalesPolicy { get; init; } = "";

    public string Variants { get; init; } = "";

    /// <summary>
    /// Unlike the list properties, this stays null when unset, so readers must check before using
    /// it.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Attributes { get; init; }

    public IReadOnlyList<ValraLinFaq> Faq { get; init; } = Array.Empty<ValraLinFaq>();

    public string? Sku { get; init; }

    public string? ShortCode { get; init; }

    public string? SourceUrl { get; init; }

    public string? Platform { get; init; }

    public string? ExternalId { get; init; }

    public IReadOnlyList<string> Images { get; init; } = Array.Empty<string>();

    public string? Language { get; init; }

    /// <summary>
    /// Maps string keys to translation records and is null when none are given.
    /// </summary>
    public IReadOnlyDictionary<string, ValraLinProductTranslation>? Translations { get; init; }
}
