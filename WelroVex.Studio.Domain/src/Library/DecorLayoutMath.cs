/*
 * Sizes and places decor rectangles in normalized canvas units, where 1 is the full canvas width
 * or height, so the box on the portrait canvas matches the media's pixel aspect. FitBottomRight
 * gives an item a default size near the bottom-right corner and stores the aspect on the item.
 * EnforceMediaAspect later reads that stored AspectRatio to correct a resized box, so it changes
 * nothing until an aspect has been recorded.
 */
namespace WelroVex.Studio.Domain.Library;

/// <summary>Fits decor overlay rects to media pixel aspect (images and WebM stickers).</summary>
public static class DecorLayoutMath
{
    /// <summary>Portrait broadcast canvas (9:16).</summary>
    public const double CanvasAspect = 1080.0 / 1920.0;

    public static void FitBottomRight(
        MediaLibraryItem item,
        double mediaAspect,
        double targetNormW = 0.32,
        double canvasAspect = CanvasAspect)
    {
        if (item.IsBackground)
        {
            item.NormX = 0;
            item.NormY = 0;
            item.NormW = 1;
            item.NormH = 1;
            return;
        }

        if (canvasAspect < 0.01)
            canvasAspect = CanvasAspect;
        if (mediaAspect <= 0.01)
            mediaAspect = item.FileKind == MediaFileKind.Video ? canvasAspect : 1.0;

        var nw = Math.Clamp(targetNormW, 0.08, 0.90);
        // Height follows from pixel aspect: a square image at width 0.32 on the 9:16 canvas gets
        // nh = 0.32 × 0.5625 / 1 = 0.18.
        var nh = nw * canvasAspect / mediaAspect;

        // Tall media is capped at half the canvas height, with the width shrunk to keep the
        // aspect. A 1:4 sticker at 0.32 would give nh = 0.72, which is cut to 0.5 with nw = 0.5 ×
        // 0.25 / 0.5625 ≈ 0.22.
        if (nh > 0.5)
        {
            nh = 0.5;
            nw = nh * mediaAspect / canvasAspect;
        }

        item.NormW = Math.Clamp(nw, 0.08, 0.90);
        item.NormH = Math.Clamp(nh, 0.08, 0.90);
        // Leaves a 0.03 margin from the right and bottom edges; NormW 0.32 gives NormX 0.65.
        item.NormX = Math.Clamp(1.0 - item.NormW - 0.03, 0.0, 0.92);
        item.NormY = Math.Clamp(1.0 - item.NormH - 0.03, 0.0, 0.92);
        item.AspectRatio = mediaAspect;
    }

    public static bool EnforceMediaAspect(
        MediaLibraryItem item,
        bool preferKeepWidth = true,
        double canvasAspect = CanvasAspect)
    {
        if (item.IsBackground)
            return false;

        // Box mode: user explicitly set W × H without locking aspect — skip ratio enforcement.
        if (string.Equals(item.FitMode, "box", StringComparison.OrdinalIgnoreCase))
            return false;

        var mediaAspect = item.AspectRatio;
        if (mediaAspect <= 0.01)
            return false;

        if (canvasAspect < 0.01)
            canvasAspect = CanvasAspect;

        // Missing sizes fall back to 0.28 so the ratio has a base to work from.
        var oldW = item.NormW > 0.01 ? item.NormW : 0.28;
        var oldH = item.NormH > 0.01 ? item.NormH : 0.28;
        double newW, newH;

        // Either branch fixes one side and derives the other from the aspect. If the derived side
        // leaves the 0.04–8.0 range, it is pinned and the fixed side is recomputed so the ratio
        // still holds. This range lets a box grow far larger than the canvas.
        if (preferKeepWidth)
        {
            newW = Math.Clamp(oldW, 0.04, 8.0);
            newH = newW * canvasAspect / mediaAspect;
            if (newH > 8.0)
            {
                newH = 8.0;
                newW = newH * mediaAspect / canvasAspect;
            }
            else if (newH < 0.04)
            {
                newH = 0.04;
                newW = newH * mediaAspect / canvasAspect;
            }
        }
        else
        {
            newH = Math.Clamp(oldH, 0.04, 8.0);
            newW = newH * mediaAspect / canvasAspect;
            if (newW > 8.0)
            {
                newW = 8.0;
                newH = newW * canvasAspect / mediaAspect;
            }
            else if (newW < 0.04)
            {
                newW = 0.04;
                newH = newW * canvasAspect / mediaAspect;
            }
        }

        newW = Math.Clamp(newW, 0.04, 8.0);
        newH = Math.Clamp(newH, 0.04, 8.0);
        // Differences of 0.0005 or less report as unchanged, so floating-point noise does not
        // count as an edit.
        var changed = Math.Abs(newW - item.NormW) > 0.0005 || Math.Abs(newH - item.NormH) > 0.0005;
        item.NormW = newW;
        item.NormH = newH;
        return changed;
    }

    /// <summary>Normalized W×H box aspect = media pixel aspect (fill box, crop to fit).</summary>
    public static double BoxAspectFromMedia(double mediaPixelAspect) =>
        mediaPixelAspect > 0.01 ? mediaPixelAspect : 1.0;
}
