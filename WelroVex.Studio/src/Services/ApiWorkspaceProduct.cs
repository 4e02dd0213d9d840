using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Services;

public sealed record ApiWorkspaceProduct(
    Guid Id,
    string Name,
    string Category,
    string IndustryCode,
    string PriceLabel,
    long PriceAmount,
    string Currency,
    string Promotion,
    string Description,
    IReadOnlyList<string> SellingPoints,
    string ShippingInfo,
    string AfterSalesPolicy,
    string Variants,
    IReadOnlyDictionary<string, string> Attributes,
    IReadOnlyList<ApiAiFaq> Faq,
    IReadOnlyList<string> ImageUrls,
    string SourceUrl,
    string Platform,
    string ExternalId,
    string Status,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<ApiAiOffer> Offers = null,
    ApiSavedPlan Plan = null,
    string Sku = "",
    // Stable URL slug + structured TVC; default-empty so call
    // sites that don't surface them (pickers, previews) keep compiling.
    string ShortCode = "",
    IReadOnlyList<ApiProductTvc> Tvc = null,
    // ISO-6391 language code of the strings above; default "vi".
    string Language = "vi",
    // Other languages keyed by ISO-6391; falls back to base strings when absent.
    IReadOnlyDictionary<string, ApiProductTranslation> Translations = null)
{
    // Render the product copy in `language` when a sibling exists; otherwise
    // return the base strings unchanged.
    public ApiWorkspaceProduct Localized(string language)
    {
        // The lookup key is the trimmed, lowercased code, while the base-language check ignores
        // case only; asking for the base language skips the lookup.
        if (!string.IsNullOrWhiteSpace(language)
            && Translations is { Count: > 0 }
            && !string.Equals(language, Language, StringComparison.OrdinalIgnoreCase)
            && Translations.TryGetValue(language.Trim().ToLowerInvariant(), out var tr)
            && tr is not null)
        {
            // Only the copy fields below change. Prices, images, offers, plan, TVC and Language
            // keep their base values. Lists are replaced only when the translation has items.
            return this with
            {
                Name = S(tr.Name, Name),
                PriceLabel = S(tr.PriceLabel, PriceLabel),
                Promotion = S(tr.Promotion, Promotion),
                Description = S(tr.Description, Description),
                SellingPoints = tr.SellingPoints is { Count: > 0 } ? tr.SellingPoints : SellingPoints,
                ShippingInfo = S(tr.ShippingInfo, ShippingInfo),
                AfterSalesPolicy = S(tr.AfterSalesPolicy, AfterSalesPolicy),
                Variants = S(tr.Variants, Variants),
                Faq = tr.Faq is { Count: > 0 } ? tr.Faq : Faq,
            };
        }
        // A blank language, no translations, the base language or a missing or null entry all
        // return this same instance.
        return this;
    }

    /// <summary>
    /// A null, empty or whitespace value falls back, so S(" ", "Shirt") gives "Shirt".
    /// </summary>
    internal static string S(string v, string f)
        => string.IsNullOrWhiteSpace(v) ? f : v;
}
