using System.Text.RegularExpressions;

namespace WelroVex.Studio.Domain.Settings;

/// <summary>
/// Chuẩn hoá điểm đến RTMP mà operator dán vào hai ô Server URL / Stream key: gọt khoảng trắng và
/// tách một URL đầy đủ (kèm khoá) về đúng cặp server/stream-key.
/// </summary>
public static class RtmpDestination
{
    /// <summary>Trả về (server, streamKey). Khoá được giữ nguyên, kể cả <c>?expire=</c>.
    /// Ô server chỉ được tách khi ô key trống và URL thực sự có dấu hiệu của một key đính kèm
    /// (query hoặc segment <c>stream-*</c>).</summary>
    public static (string Server, string StreamKey) Normalize(string? server, string? key)
    {
        // This removes all whitespace, inside the text too, so a key pasted with line breaks or
        // NBSP comes back joined.
        var s = StripWhitespace(server);
        var k = StripWhitespace(key);

        // Dán thẳng cả URL vào ô Khoá phát trực tiếp (kèm ?expire=).
        if (IsRtmpUrl(k) && TrySplit(k, out var fromKey, out var tailFromKey))
            return (fromKey, tailFromKey);

        // Ô key trống, operator dán URL đầy đủ vào ô server.
        // Chỉ tách khi URL đã có ?query hoặc segment stream-*.
        if (k.Length == 0 && IsRtmpUrl(s) && LooksLikeKeyTail(s) && TrySplit(s, out var fromServer, out var tailFromServer))
            return (fromServer, tailFromServer);

        // Otherwise both fields pass through stripped. An RTMP URL in the key field that cannot be
        // split stays there as the key.
        return (s, k);
    }

    /// <summary>Chuỗi bắt đầu bằng <c>rtmp://</c> hoặc <c>rtmps://</c> (không phân biệt hoa thường).</summary>
    public static bool IsRtmpUrl(string? value) =>
        value is not null && (value.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase)
                           || value.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase));

    /// <summary>Gọt MỌI ký tự khoảng trắng Unicode (kể cả NBSP U+00A0). Trả chuỗi rỗng khi vốn để trống.</summary>
    private static string StripWhitespace(string? value) =>
        string.IsNullOrEmpty(value) ? "" : new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>Tách URL tại dấu "/" cuối cùng trước query: phần trước (kèm "/") là server, phần sau
    /// (kèm tham số) là key.</summary>
    private static bool TrySplit(string url, out string server, out string key)
    {
        server = url;
        key = "";

        var queryAt = url.IndexOf('?');
        // Phần KHÔNG tính query, để tìm dấu "/" cuối cùng của đường dẫn.
        var pathEnd = queryAt < 0 ? url.Length : queryAt;
        // This points just past "://". Callers pass only strings that IsRtmpUrl accepted, so "://"
        // is present.
        var schemeEnd = url.IndexOf("://", StringComparison.Ordinal) + 3;
        var lastSlash = url.LastIndexOf('/', pathEnd - 1);
        // Chỉ có host hoặc host/app — không có key để tách, giữ nguyên gốc.
        if (lastSlash <= schemeEnd || url.IndexOf('/', schemeEnd) == lastSlash) return false;

        var candidate = url[(lastSlash + 1)..];
        // An empty candidate means the URL ends in "/" with no query.
        if (candidate.Length == 0) return false;

        // The server keeps its trailing slash.
        server = url[..(lastSlash + 1)];
        key = candidate;
        return true;
    }

    /// <summary>URL có query hoặc kết thúc bằng segment <c>stream-*</c>.</summary>
    private static bool LooksLikeKeyTail(string url) =>
        url.Contains('?') || Regex.IsMatch(url, @"/stream-[^/]+$", RegexOptions.IgnoreCase);
}
