/*
 * Checks animated stickers before they reach the overlay server. Extension checks decide whether a
 * path is a GIF or WebM overlay, and separate checks enforce the file-size and pixel-edge limits.
 * Each failing check returns false and hands back a user-facing message through its out parameter.
 */
namespace WelroVex.Studio.Domain.Library;

/// <summary>Keeps animated (GIF / WebM) stickers small enough for the overlay server.</summary>
public static class AnimatedOverlayLimits
{
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes; a file of exactly this size passes because the check
    /// below is strictly greater-than.
    /// </summary>
    public const long MaxBytes = 8L * 1024 * 1024;
    public const int MaxPixelEdge = 720;

    public static bool IsGifOrWebm(string path)
    {
        var ext = Path.GetExtension(path ?? "");
        return ext.Equals(".gif", StringComparison.OrdinalIgnoreCase)
               || ext.Equals(".webm", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsWebm(string path) =>
        Path.GetExtension(path ?? "").Equals(".webm", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for animated stickers (GIF or <c>.webm</c> with alpha). Plain video webm is not an overlay.</summary>
    public static bool IsAnimatedImageOverlay(string path, MediaFileKind fileKind)
    {
        // Blank paths and other extensions fail first. A .webm counts only when the caller
        // classified it as Image, so a webm passed with Video returns false, while any .gif
        // returns true whatever its kind.
        if (string.IsNullOrWhiteSpace(path) || !IsGifOrWebm(path))
            return false;
        if (IsWebm(path))
            return fileKind == MediaFileKind.Image;
        return true;
    }

    public static bool WithinByteLimit(string path, out string? error)
    {
        error = null;
        // Blank or nonexistent paths fail before any read is attempted, and error is set.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            error = "File không tồn tại.";
            return false;
        }

        // Any exception while reading the length becomes false with a message instead of
        // propagating.
        long len;
        try
        {
            len = new FileInfo(path).Length;
        }
        catch
        {
            error = "Không đọc được file.";
            return false;
        }

        if (len > MaxBytes)
        {
            // The limit is shown in whole megabytes: 8,388,608 / 1,048,576 = 8.
            error = $"Sticker động tối đa {MaxBytes / (1024 * 1024)} MB.";
            return false;
        }

        return true;
    }

    /// <summary>Back-compat name for callers that still expect combined limits.</summary>
    public static bool WithinLimits(string path, out string? error)
    {
        if (!WithinByteLimit(path, out error))
            return false;

        error = null;
        return true;
    }

    public static bool WithinPixelEdge(int width, int height, out string? error)
    {
        error = null;
        // Only the longer edge matters: 1280×540 fails because 1280 > 720, while 720×720 passes.
        var max = Math.Max(width, height);
        // Unknown or non-positive sizes, such as 0×0 before probing, pass instead of failing.
        if (max <= 0)
            return true;
        if (max > MaxPixelEdge)
        {
            error = $"Sticker động tối đa {MaxPixelEdge}px mỗi cạnh.";
            return false;
        }

        return true;
    }
}
