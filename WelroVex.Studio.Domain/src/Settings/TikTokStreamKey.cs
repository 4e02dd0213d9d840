using System.Text.RegularExpressions;

namespace WelroVex.Studio.Domain.Settings;

/// <summary>
/// Đọc hạn của stream key TikTok có ký <c>?expire=…</c> (Unix, đơn vị giây).
/// </summary>
public static class TikTokStreamKey
{
    /// <summary>Producer page the user opens in the browser.</summary>
    public const string ProducerUrl = "https://livecenter.tiktok.com/producer";

    /// <summary>
    /// Only 9–12 digits that end the parameter are accepted. Other lengths, or digits followed by
    /// something other than &amp; or the end, give null.
    /// </summary>
    private static readonly Regex ExpireParam = new(@"[?&]expire=(\d{9,12})(?:&|$)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Expiry from the signed key when it carries ?expire=; null when absent or out of range.</summary>
    public static DateTimeOffset? ExpiresAt(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        var m = ExpireParam.Match(key);
        if (!m.Success) return null;
        // NumberStyles.None accepts plain digits only: no sign, spaces or separators.
        if (!long.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var expireSeconds))
            return null;
        try
        {
            // Twelve digits can pass the maximum Unix second DateTimeOffset supports; that throws
            // and is turned into null.
            return DateTimeOffset.FromUnixTimeSeconds(expireSeconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// An expiry equal to now already counts as expired. A key without expire= never counts as
    /// expired.
    /// </summary>
    public static bool IsExpired(string? key, DateTimeOffset now)
        => ExpiresAt(key) is { } at && at <= now;

    /// <summary>Server ingest có host thuộc TikTok.</summary>
    public static bool IsTikTokIngest(string? server) =>
        Uri.TryCreate(server, UriKind.Absolute, out var u)
        && u.Host.Contains("tiktok", StringComparison.OrdinalIgnoreCase);
}
