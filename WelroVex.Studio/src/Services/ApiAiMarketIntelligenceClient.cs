/*
 * Declares positional records with value equality that hold speech batch results, offers and their
 * assets, and product facts.
 */
namespace WelroVex.Studio.Services;

/// <summary>
/// IsLocal defaults to false when the caller omits it.
/// </summary>
public sealed record ApiAiSpeechBatch(
    IReadOnlyList<ApiAiSpeechBatchItem> Items,
    int Characters,
    int CreditsCharged,
    int CreditBalance,
    string Voice,
    bool IsLocal = false);

/// <summary>
/// Only Kind is required; every other field defaults to null.
/// </summary>
public sealed record ApiAiOffer(
    string Kind,
    string? Title = null,
    string? Value = null,
    string? Condition = null,
    string? Code = null,
    string? Product = null,
    string? ValidUntil = null);

public sealed record ApiAiOfferAsset(ApiAiOffer Offer, ApiAiSticker Sticker, string Line, string Cta);

/// <summary>
/// IndustryCode, Attributes, Faq and Offers default to null, so readers must handle their absence.
/// </summary>
public sealed record ApiAiProductFacts(
    string Name,
    string Category,
    string PriceLabel,
    string Promotion,
    string Description,
    IReadOnlyList<string> SellingPoints,
    string ShippingInfo,
    string AfterSalesPolicy,
    string Variants,
    string? IndustryCode = null,
    IReadOnlyDictionary<string, string>? Attributes = null,
    IReadOnlyList<ApiAiFaq>? Faq = null,
    IReadOnlyList<ApiAiOffer>? Offers = null);
