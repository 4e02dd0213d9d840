using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.Media;

/// <summary>
/// Thumbnails of library media, cached on disk under <see cref="ThumbsRoot"/>: a small variant
/// (item.ThumbnailPath, {id}.jpg/.png) and a 600 px medium variant (item.ThumbnailMediumPath,
/// {id}_600.*). Videos get a frame shortly after the start; images keep their transparency (PNG).
/// A variant is rebuilt only when it is missing or older than its source.
/// </summary>
public static class MediaThumbnailGenerator
{
    private const int SmallWidth = 256;
    private const int MediumWidth = 600;

    public static string ThumbsRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "media-thumbs");

    /// <summary>The full thumbnail set of an item (small and medium).</summary>
    public static void EnsureThumbnail(MediaLibraryItem item) => EnsureVariants(item);

    public static void EnsureVariants(MediaLibraryItem item)
    {
        EnsureSmallThumbnail(item);
        EnsureMediumThumbnail(item);
    }

    /// <summary>Path of the small variant ("" when the source cannot be read).</summary>
    public static string EnsureSmallThumbnail(MediaLibraryItem item)
    {
        var path = EnsureVariant(item, item.ThumbnailPath, "", SmallWidth);
        if (path.Length > 0) item.ThumbnailPath = path;
        return path;
    }

    /// <summary>Path of the 600 px variant ("" when the source cannot be read).</summary>
    public static string EnsureMediumThumbnail(MediaLibraryItem item)
    {
        var path = EnsureVariant(item, item.ThumbnailMediumPath, "_600", MediumWidth);
        if (path.Length > 0) item.ThumbnailMediumPath = path;
        return path;
    }

    /// <summary>
    /// Loads <paramref name="path"/>, or <paramref name="fallbackPath"/> when it is missing, decoded
    /// to <paramref name="decodeWidth"/> px wide and frozen; null when neither can be read.
    /// </summary>
    public static ImageSource? LoadThumbnailImage(string? path, string? fallbackPath, int decodeWidth)
    {
        foreach (var p in new[] { path, fallbackPath })
        {
            if (string.IsNullOrWhiteSpace(p) || !File.Exists(p)) continue;
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                if (decodeWidth > 0) img.DecodePixelWidth = decodeWidth;
                img.UriSource = new Uri(p, UriKind.Absolute);
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch { /* try the fallback */ }
        }
        return null;
    }

    /// <summary>A frame of the video as a frozen image (small width), or null.</summary>
    public static ImageSource? TryCaptureVideoThumbnail(string path)
        => VideoFrames.Grab(path, SmallWidth)?.Frame;

    /// <summary>Writes a frame of the video, at most <paramref name="maxWidth"/> px wide, as JPEG; its path, or null.</summary>
    public static string? TryWriteVideoFrame(string path, int maxWidth = 720)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        var dest = Path.Combine(ThumbsRoot, "frames", Key(path) + "_" + maxWidth + ".jpg");
        if (IsFresh(dest, path)) return dest;
        var frame = VideoFrames.Grab(path, maxWidth)?.Frame;
        return frame is not null && Write(frame, dest, jpeg: true) ? dest : null;
    }

    private static string EnsureVariant(MediaLibraryItem item, string current, string suffix, int width)
    {
        var source = item.LocalPath;
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) return "";
        if (!string.IsNullOrWhiteSpace(current) && IsFresh(current, source)) return current;

        var isVideo = item.FileKind == MediaFileKind.Video
                      && !AnimatedOverlayLimits.IsAnimatedImageOverlay(source, item.FileKind);
        BitmapSource? bmp = isVideo ? VideoFrames.Grab(source, width)?.Frame : DecodeImage(source, width);
        if (bmp is null) return "";
        var dest = Path.Combine(ThumbsRoot, item.Id + suffix + (isVideo ? ".jpg" : ".png"));
        return Write(bmp, dest, jpeg: isVideo) ? dest : "";
    }

    private static BitmapSource? DecodeImage(string path, int width)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            img.UriSource = new Uri(path, UriKind.Absolute);
            img.EndInit();
            // Never scaled up: a small sticker keeps its own size.
            if (img.PixelWidth > width)
            {
                img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                img.DecodePixelWidth = width;
                img.UriSource = new Uri(path, UriKind.Absolute);
                img.EndInit();
            }
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    private static bool Write(BitmapSource bmp, string dest, bool jpeg)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            BitmapEncoder encoder = jpeg ? new JpegBitmapEncoder { QualityLevel = 88 } : new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            var tmp = dest + ".tmp";
            using (var fs = File.Create(tmp))
                encoder.Save(fs);
            File.Move(tmp, dest, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    private static bool IsFresh(string thumb, string source)
    {
        try { return File.Exists(thumb) && File.GetLastWriteTimeUtc(thumb) >= File.GetLastWriteTimeUtc(source); }
        catch { return false; }
    }

    private static string Key(string path)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.Trim().ToLowerInvariant()))[..12]);
}
