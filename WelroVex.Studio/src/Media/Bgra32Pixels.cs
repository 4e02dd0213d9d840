using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelroVex.Studio.Media;

/// <summary>Decodes an encoded image to straight (non-premultiplied) BGRA bytes and writes them back as PNG.</summary>
internal static class Bgra32Pixels
{
    public static (int Width, int Height, byte[] Pixels)? Decode(byte[] encoded)
    {
        try
        {
            using var ms = new MemoryStream(encoded);
            var frame = BitmapDecoder.Create(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            var px = new byte[w * h * 4];
            bgra.CopyPixels(px, w * 4, 0);
            return (w, h, px);
        }
        catch { return null; }
    }

    public static byte[] EncodePng(int width, int height, byte[] pixels)
    {
        var bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
