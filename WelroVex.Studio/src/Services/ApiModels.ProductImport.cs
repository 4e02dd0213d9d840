/*
 * Declares two immutable positional records for product import: one import row that pairs a sheet
 * and row position with an action, identifiers, error and warning lists and a nested product, and
 * that nested product record itself.
 */
using System.Collections.Generic;

namespace WelroVex.Studio.Services
{
    /// <summary>
    /// ProductId is nullable, so a row can be built without a product identifier, while the Product
    /// payload is not nullable and must be supplied.
    /// </summary>
    public sealed record ApiProductImportRow(
        string Sheet,
        int Row,
        string Action,
        System.Guid? ProductId,
        string Sku,
        string Name,
        string IndustryCode,
        IReadOnlyList<string> Errors,
        IReadOnlyList<string> Warnings,
        ApiUpsertWorkspaceProduct Product);

    /// <summary>
    /// The last seven parameters default to null, so callers can stop after ExternalId; Promotion,
    /// ShippingInfo, AfterSalesPolicy, Variants, Attributes and SourceUrl are nullable but still
    /// have to be passed.
    /// </summary>
    public sealed record ApiUpsertWorkspaceProduct(
        string Name,
        string Category,
        string IndustryCode,
        string PriceLabel,
        long PriceAmount,
        string Currency,
        string? Promotion,
        string Description,
        IReadOnlyList<string> SellingPoints,
        string? ShippingInfo,
        string? AfterSalesPolicy,
        string? Variants,
        IReadOnlyDictionary<string, string>? Attributes,
        IReadOnlyList<ApiAiFaq> Faq,
        IReadOnlyList<string> ImageUrls,
        string? SourceUrl,
        string Platform,
        string ExternalId,
        IReadOnlyList<ApiAiOffer>? Offers = null,
        ApiSavedPlan? Plan = null,
        string? Sku = null,
        string? ShortCode = null,
        IReadOnlyList<ApiProductTvc>? Tvc = null,
        string? Language = null,
        IReadOnlyDictionary<string, ApiProductTranslation>? Translations = null);
}
