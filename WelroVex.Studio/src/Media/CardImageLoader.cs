using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelroVex.Studio.Media;

/// <summary>
/// Card pictures (product photos) from a web URL or a local file, decoded to the card width and
/// frozen, kept in memory per URL and width. Any failure gives null so the card keeps its placeholder.
/// </summary>
public static class CardImageLoader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new(StringComparer.Ordinal);

    public static async Task<ImageSource?> LoadAsync(string url, int decodeWidth)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var key = decodeWidth + "|" + url;
        if (Cache.TryGetValue(key, out var hit)) return hit;
        try
        {
            byte[] bytes;
            if (Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                bytes = await Http.GetByteArrayAsync(u).ConfigureAwait(false);
            else
            {
                var path = u is { IsFile: true } ? u.LocalPath : url;
                if (!File.Exists(path)) return null;
                bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            }
            var image = await Task.Run(() => Decode(bytes, decodeWidth)).ConfigureAwait(false);
            if (image is not null) Cache[key] = image;
            return image;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                       or UnauthorizedAccessException or UriFormatException)
        {
            return null;
        }
    }

    private static ImageSource? Decode(byte[] bytes, int decodeWidth)
    {
        using var ms = new MemoryStream(bytes);
        return Decode(ms, decodeWidth);
    }

    /// <summary>
    /// The image in the stream, decoded <paramref name="decodeWidth"/> px wide (0: its own
    /// width) and frozen; null when it can't be decoded.
    /// </summary>
    internal static ImageSource? Decode(Stream stream, int decodeWidth)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            if (decodeWidth > 0) img.DecodePixelWidth = decodeWidth;
            img.StreamSource = stream;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }
}
