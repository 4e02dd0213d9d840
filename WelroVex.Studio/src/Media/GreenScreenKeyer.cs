namespace WelroVex.Studio.Media;

/// <summary>
/// Keys a picture drawn on a green screen to a transparent PNG. A pixel is background by how much
/// its green exceeds its red and blue: up to <c>tolerance</c> it stays opaque, from
/// <c>tolerance</c> + 64 it is fully transparent, in between it fades; green spill on the kept
/// pixels is pulled down to the stronger of red and blue.
/// </summary>
public static class GreenScreenKeyer
{
    private const int Ramp = 64;

    /// <summary>The keyed PNG; the input unchanged when it cannot be decoded.</summary>
    public static byte[] KeyToPng(byte[] image, int tolerance)
    {
        if (Bgra32Pixels.Decode(image) is not { } img) return image;
        var px = img.Pixels;
        for (var i = 0; i < px.Length; i += 4)
        {
            int b = px[i], g = px[i + 1], r = px[i + 2];
            var other = Math.Max(r, b);
            var excess = g - other - tolerance;
            if (g > other) px[i + 1] = (byte)other; // despill
            if (excess <= 0) continue;
            var alpha = excess >= Ramp ? 0 : 255 * (Ramp - excess) / Ramp;
            px[i + 3] = (byte)Math.Min(px[i + 3], alpha);
        }
        return Bgra32Pixels.EncodePng(img.Width, img.Height, px);
    }
}
