/*
 * Decides whether a URI is a merchant search-results page by looking at its host, its unescaped
 * lowercase path segments and its query-string keys. The checks run in a fixed order and the first
 * hit returns a reason string. Any Google host matches first. Next come a known search segment
 * paired with a search key, then a search-like path that has a search key or is short, then a bare
 * root path with a search key or "s".
 */
namespace WelroVex.Studio.Application.Products;

/// <summary>
/// Detects URLs that point to a merchant search-results page rather than an
/// individual product. Returns a human-readable Vietnamese reason or null.
/// </summary>
public static class ProductLinkClassifier
{
    private static readonly string[] SearchPathSegments =
    [
        "search", "tim-kiem", "timkiem", "catalogsearch", "searchresult", "search-result",
    ];

    private static readonly string[] SearchWithQuerySegments = ["s", "catalog", "find", "products"];

    private static readonly string[] SearchQueryKeys = ["q", "keyword", "keywords", "k", "query", "search", "tukhoa"];

    public static string? SearchPageReason(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal))
            host = host[4..];

        // This matches "google.com" and also subdomains such as "news.google.com", and it does so
        // without looking at the path.
        if (host.StartsWith("google.", StringComparison.Ordinal) || host.Contains(".google.", StringComparison.Ordinal))
            return "Đây là trang kết quả tìm kiếm của Google, không phải trang của một sản phẩm.";

        var segments = uri.AbsolutePath.Trim('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => Uri.UnescapeDataString(s).ToLowerInvariant())
            .ToArray();
        var queryKeys = ParseQueryKeys(uri.Query).ToArray();

        // The StartsWith test also catches segments such as "searchresults" or "search.php", which
        // are not in the list.
        var pathIsSearch = segments.Any(s =>
            SearchPathSegments.Contains(s) ||
            s.StartsWith("search", StringComparison.Ordinal));
        var hasSearchQuery = queryKeys.Any(k => SearchQueryKeys.Contains(k));

        if (hasSearchQuery)
        {
            // For example, "/catalog?q=shoes" returns here because "catalog" is a listed segment
            // and "q" is a search key.
            var isSearchSegment = segments.Any(s => SearchWithQuerySegments.Contains(s));
            if (isSearchSegment)
                return "Đây là trang kết quả tìm kiếm, có nhiều sản phẩm.";
        }

        // Without a search key, a search-like path counts only when it has at most two segments,
        // so "/search/shoes" matches but "/search/a/b" does not.
        if (pathIsSearch && (hasSearchQuery || segments.Length <= 2))
            return "Đây là trang kết quả tìm kiếm, có nhiều sản phẩm.";

        // This is the root-path case, as in "/?s=shoes"; a key of "s" is treated as a search key
        // only here.
        if (segments.Length == 0 && (hasSearchQuery || queryKeys.Contains("s")))
            return "Đây là trang kết quả tìm kiếm, có nhiều sản phẩm.";

        return null;
    }

    /// <summary>
    /// Each key is unescaped and lowercased, and a pair without "=" is taken whole as its key.
    /// </summary>
    private static IEnumerable<string> ParseQueryKeys(string query) =>
        query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => Uri.UnescapeDataString(p.Split('=', 2)[0]).ToLowerInvariant());
}
