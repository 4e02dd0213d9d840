using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelroVex.Studio.Media;

/// <summary>
/// The home page's local session data: one JPEG thumbnail per session under
/// LocalApplicationData\WelroVex\session-thumbs, and the index of session cards
/// (<see cref="SessionCardRecord"/>) in session-cards.json beside it, so the cards show at once on
/// the next start.
/// </summary>
public static class SessionThumbnailStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex");

    private static string ThumbsDir => Path.Combine(Root, "session-thumbs");

    private static string IndexPath => Path.Combine(Root, "session-cards.json");

    /// <summary>Where the thumbnail of the session is kept (the file may not exist yet).</summary>
    public static string ThumbPathFor(string sessionId)
    {
        var name = string.Concat((sessionId ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(ThumbsDir, (name.Length == 0 ? "_" : name) + ".jpg");
    }

    /// <summary>Saves a "data:image/...;base64,..." image as the session's thumbnail; its path, or null when it cannot be read.</summary>
    public static string? SaveFromDataUrl(string sessionId, string dataUrl)
    {
        try
        {
            var comma = dataUrl.IndexOf(',');
            if (comma < 0 || !dataUrl[..comma].Contains(";base64", StringComparison.OrdinalIgnoreCase)) return null;
            var bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
            using var ms = new MemoryStream(bytes);
            var frame = BitmapDecoder.Create(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            return SaveFromBitmapSource(sessionId, frame);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Saves the image as the session's thumbnail (JPEG); its path, or null on failure.</summary>
    public static string? SaveFromBitmapSource(string sessionId, BitmapSource image)
    {
        try
        {
            var dest = ThumbPathFor(sessionId);
            Directory.CreateDirectory(ThumbsDir);
            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(image));
            var tmp = dest + ".tmp";
            using (var fs = File.Create(tmp))
                encoder.Save(fs);
            File.Move(tmp, dest, overwrite: true);
            return dest;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The image decoded at most <paramref name="maxWidth"/> px wide and frozen; null when the file
    /// is missing or unreadable. It is read through a stream, so a thumbnail rewritten at the same
    /// path shows its new content.
    /// </summary>
    public static ImageSource? LoadForUi(string? path, int maxWidth)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return CardImageLoader.Decode(fs, maxWidth);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>True when the image is taller than wide.</summary>
    public static bool InferPortraitFromImage(ImageSource image) =>
        image is BitmapSource bmp ? bmp.PixelHeight > bmp.PixelWidth : image.Height > image.Width;

    /// <summary>The saved session cards; empty when there is no index or it cannot be read.</summary>
    public static List<SessionCardRecord> LoadIndex()
    {
        try
        {
            if (!File.Exists(IndexPath)) return new List<SessionCardRecord>();
            return JsonSerializer.Deserialize<List<SessionCardRecord>>(File.ReadAllText(IndexPath), Json)
                   ?? new List<SessionCardRecord>();
        }
        catch
        {
            return new List<SessionCardRecord>();
        }
    }

    /// <summary>Replaces the saved session cards. Write errors reach the caller.</summary>
    public static void SaveIndex(List<SessionCardRecord> records)
    {
        Directory.CreateDirectory(Root);
        var tmp = IndexPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(records, Json));
        File.Move(tmp, IndexPath, overwrite: true);
    }
}
