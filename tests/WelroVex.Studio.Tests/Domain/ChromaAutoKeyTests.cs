/*
 * Tests ChromaAutoKey, which reads a BGRA frame and returns the backdrop colour as upper-case hex,
 * or null when it cannot find one. It also maps a measured colour to a pure key colour and judges
 * how far a key lies from grey. Frame builds synthetic frames, so each case controls the backdrop,
 * a subject block and some dark edge pixels.
 */
using WelroVex.Studio.Domain.ModeA;
using Xunit;

namespace WelroVex.Studio.Tests.Domain;

public sealed class ChromaAutoKeyTests
{
    /// <summary>A BGRA frame of one backdrop colour with a skin-toned subject in the lower middle.</summary>
    private static byte[] Frame(int width, int height, (byte R, byte G, byte B) backdrop, int darkTopPixels = 0)
    {
        var bgra = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            // The subject fills the rows below the top third and the middle half of the columns.
            // For 64x64 that is y > 21 and 16 < x < 48, so the top rows and the side columns stay
            // backdrop.
            var subject = y > height / 3 && x > width / 4 && x < width * 3 / 4;
            // Row 0 gets twice darkTopPixels near-black pixels, for example x 0..19 when it is 10.
            // This adds edge noise that the expected backdrop hex must survive.
            var dark = y == 0 && x < darkTopPixels * 2;
            var (r, g, b) = dark ? ((byte)20, (byte)20, (byte)20) : subject ? ((byte)210, (byte)160, (byte)130) : backdrop;
            var i = (y * width + x) * 4;
            (bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]) = (b, g, r, 255);
        }
        return bgra;
    }

    /// <summary>
    /// The expected hex is the backdrop's own R, G and B, for example (40,180,60) gives #28B43C. In
    /// the last row green leads red and blue by only 20, and the result is null.
    /// </summary>
    [Theory]
    [InlineData(40, 180, 60, "#28B43C")]
    [InlineData(30, 40, 200, "#1E28C8")]
    [InlineData(200, 50, 190, "#C832BE")]
    [InlineData(100, 120, 100, null)] // green leads, but too weakly to key
    public void The_backdrop_colour_is_read_from_the_frame_edges(byte r, byte g, byte b, string? expected)
    {
        var frame = Frame(64, 64, (r, g, b), darkTopPixels: 10);

        Assert.Equal(expected, ChromaAutoKey.Detect(frame, 64, 64, 64 * 4));
    }

    [Fact]
    public void Frames_too_small_or_short_give_nothing()
    {
        var green = Frame(64, 64, (0, 255, 0));

        // A 16x16 frame gives null. So does a buffer one byte shorter than 64 rows times a
        // 256-byte stride.
        Assert.Null(ChromaAutoKey.Detect(Frame(16, 16, (0, 255, 0)), 16, 16, 64));
        Assert.Null(ChromaAutoKey.Detect(green.AsSpan(0, green.Length - 1), 64, 64, 256));
    }

    [Theory]
    [InlineData("#30C040", "#00FF00")]
    [InlineData("2030D0", "#0000FF")]
    [InlineData("#C020C0", "#FF00FF")]
    [InlineData("auto", "#00FF00")]
    public void The_fallback_key_is_the_primary_of_the_measured_family(string? measured, string fallback)
    {
        // The fallback is the pure primary of the leading channel family: green, blue, or magenta
        // when red and blue lead together. A leading '#' is optional, and "auto" falls back to
        // green.
        Assert.Equal(fallback, ChromaAutoKey.FallbackFor(measured));
    }

    [Fact]
    public void Only_colours_far_from_grey_are_safe_to_key()
    {
        // Pure green passes with the shipped Similarity and Smoothness. Mid grey fails, IsAuto
        // ignores case, and non-hex digits throw FormatException.
        Assert.True(ChromaAutoKey.IsSafeKey("#00FF00", ChromaAutoKey.Similarity, ChromaAutoKey.Smoothness));
        Assert.False(ChromaAutoKey.IsSafeKey("#808080", ChromaAutoKey.Similarity, ChromaAutoKey.Smoothness));
        Assert.False(ChromaAutoKey.IsSafeKey("#0F0", 0, 0)); // short hex reads as distance 0
        Assert.True(ChromaAutoKey.IsAuto("AUTO"));
        Assert.Throws<FormatException>(() => ChromaAutoKey.NeutralDistance("#GGGGGG"));
    }
}
