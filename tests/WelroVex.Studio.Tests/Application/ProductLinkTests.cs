/*
 * Tests the link helpers used for products. ProductLinkClassifier.SearchPageReason returns one
 * message for Google hosts (subdomains included), another for shop search-result pages, and null
 * for pages it treats as product pages. ShopeeProductLink.TryParse pulls a shop id and an item id
 * out of web links, app links, universal links with query ids, "shop.item" text or a bare item id,
 * and refuses text that lacks two usable positive ids.
 */
using WelroVex.Studio.Application.Products;
using Xunit;

namespace WelroVex.Studio.Tests.Application;

public sealed class ProductLinkTests
{
    /// <summary>
    /// Expected reason texts, compared exactly as SearchPageReason returns them.
    /// </summary>
    private const string Google = "Đây là trang kết quả tìm kiếm của Google, không phải trang của một sản phẩm.";
    private const string Search = "Đây là trang kết quả tìm kiếm, có nhiều sản phẩm.";

    [Theory]
    [InlineData("https://www.google.com.vn/search?q=ao+thun", Google)]
    [InlineData("https://news.google.com/articles/x", Google)]
    [InlineData("https://shop.vn/products?q=ao", Search)]
    [InlineData("https://shop.vn/search/ao", Search)]
    [InlineData("https://shop.vn/tim-kiem/ao/thun?keyword=ao", Search)]
    [InlineData("https://shop.vn/?s=ao", Search)]
    [InlineData("https://shop.vn/search/ao/thun", null)]
    [InlineData("https://shop.vn/products/ao-thun-123", null)]
    public void Search_result_pages_are_told_from_product_pages(string url, string? reason)
    {
        // As the rows show, a query such as q, s or keyword, or a search path segment followed by
        // one more segment, marks a search page. A search segment followed by two segments with no
        // query does not.
        Assert.Equal(reason, ProductLinkClassifier.SearchPageReason(new Uri(url)));
    }

    [Theory]
    [InlineData("https://shopee.vn/Ao-thun-cotton-i.123.456?sp_atk=x", 123, 456)]
    [InlineData("https://shopee.vn/product/123/456?smtt=0", 123, 456)]
    [InlineData("shopee://product/123/456", 123, 456)]
    [InlineData("https://shopee.vn/universal-link?shop_id=12&item_id=34", 12, 34)]
    [InlineData(" 123.456 ", 123, 456)]
    [InlineData("456", 0, 456)]
    public void Shopee_links_and_external_ids_give_shop_and_item(string text, long shop, long item)
    {
        // A bare number is taken as the item id, and the shop id is reported as 0.
        Assert.True(ShopeeProductLink.TryParse(text, out var shopId, out var itemId));
        Assert.Equal((shop, item), (shopId, itemId));
    }

    [Theory]
    [InlineData("")]
    [InlineData("0.456")]
    [InlineData("+1.2")]
    [InlineData("https://shopee.vn/search?keyword=ao")]
    [InlineData("https://shopee.vn/x?shop_id=12&item_id")]
    [InlineData("https://shopee.vn/a-i.99999999999999999999.1")]
    public void Text_without_two_positive_ids_is_refused(string text)
    {
        // Refused rows: empty text, a zero shop id, a signed number, a search link, an item_id
        // with no value, and a 20-digit shop id that overflows a long.
        Assert.False(ShopeeProductLink.TryParse(text, out _, out _));
    }
}
