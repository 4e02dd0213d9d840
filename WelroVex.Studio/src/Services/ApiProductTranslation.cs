using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Services;

/// <summary>
/// Translated product content for one target language. Every field is optional.
/// </summary>
public sealed record ApiProductTranslation(
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("price_label")] string? PriceLabel = null,
    [property: JsonPropertyName("promotion")] string? Promotion = null,
    [property: JsonPropertyName("description")] string? Description = null,
    [property: JsonPropertyName("selling_points")] IReadOnlyList<string>? SellingPoints = null,
    [property: JsonPropertyName("shipping_info")] string? ShippingInfo = null,
    [property: JsonPropertyName("after_sales_policy")] string? AfterSalesPolicy = null,
    [property: JsonPropertyName("variants")] string? Variants = null,
    [property: JsonPropertyName("faq"), JsonConverter(typeof(FaqListConverter))] IReadOnlyList<ApiAiFaq>? Faq = null
);
