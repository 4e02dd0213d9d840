/*
 * Extracts a Shopee shop id and item id from a URL, an app link or a bare external id. Text that
 * contains neither "://" nor "/" is first tried as "shop.item" or as a lone item id. Anything else
 * must parse as an absolute URI. Its path is matched against the slash form first and then the dot
 * form, and the shop_id/item_id query parameters are the last fallback. Every number is parsed
 * with NumberStyles.None and the invariant culture, so signs, spaces, separators and values too
 * large for a long are rejected. Zero ids are rejected everywhere except the implied shop 0 of the
 * lone-item form.
 */
using System.Text.RegularExpressions;

namespace WelroVex.Studio.Application.Products;

/// <summary>
/// Shopee product link parsing. Accepts these forms (after URL decode):
///   https://shopee.vn/{slug}-i.{shop_id}.{item_id}[?…]
///   https://shopee.vn/product/{shop_id}/{item_id}[?…]
///   shopee://product/{shop_id}/{item_id}
///   {shop_id}.{item_id}               (bare external id)
///   {item_id}                         (item id only — shop_id is 0)
/// </summary>
public static partial class ShopeeProductLink
{
    /// <summary>
    /// Matches "-i.{shop}.{item}" anywhere in the text, and the first match wins.
    /// </summary>
    [GeneratedRegex(@"-i\.(?<shop>\d+)\.(?<item>\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DotForm();

    /// <summary>
    /// A literal "product/" must follow a slash, so "/product/12/34" gives shop 12 and item 34.
    /// </summary>
    [GeneratedRegex(@"/(?:product/)(?<shop>\d+)/(?<item>\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SlashForm();

    public static bool TryParse(string urlOrExternalId, out long shopId, out long itemId)
    {
        shopId = 0;
        itemId = 0;
        if (string.IsNullOrWhiteSpace(urlOrExternalId)) return false;

        var text = urlOrExternalId.Trim();
        // Example: "123.456" gives shop 123 and item 456, while "789" gives item 789 with shop 0.
        if (!text.Contains("://", StringComparison.Ordinal) && !text.Contains('/'))
        {
            var parts = text.Split('.', StringSplitOptions.RemoveEmptyEntries |
                                         StringSplitOptions.TrimEntries);
            // There must be exactly two non-empty parts; text like "1.2.3" fails both bare forms
            // and falls through to URI parsing.
            if (parts.Length == 2 &&
                long.TryParse(parts[0], System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out shopId) &&
                long.TryParse(parts[1], System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out itemId) &&
                shopId > 0 && itemId > 0)
            {
                return true;
            }

            if (parts.Length == 1 &&
                long.TryParse(parts[0], System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out itemId) &&
                itemId > 0)
            {
                shopId = 0;
                return true;
            }
        }

        // Relative text or any other non-URI text ends here with false.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return false;

        // In shopee://product/{shop}/{item} the "product" part is parsed as the host, so it goes back in
        // front of the path.
        var path = uri.Scheme == "shopee" ? "/" + uri.Host + uri.AbsolutePath : uri.AbsolutePath;
        // The slash form takes priority; the dot form is also given the fragment, so "-i.1.2"
        // after a "#" is still found.
        var match = SlashForm().Match(path)
            is { Success: true } slash ? slash : DotForm().Match(path + uri.Fragment);
        if (!match.Success)
        {
            // Fall back to shop/item ids passed in the query string.
            var shopParam = QueryValue(uri.Query, "shop_id") ?? QueryValue(uri.Query, "shopid");
            var itemParam = QueryValue(uri.Query, "item_id") ?? QueryValue(uri.Query, "itemid");
            // Both ids are required, either key spelling is accepted, and only the first
            // occurrence of each key is used.
            if (long.TryParse(shopParam, System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out shopId) &&
                long.TryParse(itemParam, System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out itemId) &&
                shopId > 0 && itemId > 0)
            {
                return true;
            }

            return false;
        }

        return long.TryParse(match.Groups["shop"].Value, System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out shopId) &&
               long.TryParse(match.Groups["item"].Value, System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out itemId) &&
               shopId > 0 && itemId > 0;
    }

    /// <summary>
    /// Keys are compared without regard to case after unescaping. The method returns the first
    /// matching value, "" for a key that has no "=", and null when the key is absent. An empty
    /// value then fails the long parse in the caller.
    /// </summary>
    private static string? QueryValue(string query, string key)
    {
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            var k = Uri.UnescapeDataString(eq < 0 ? part : part[..eq]);
            if (!k.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            return eq < 0 ? "" : Uri.UnescapeDataString(part[(eq + 1)..]);
        }

        return null;
    }
}
