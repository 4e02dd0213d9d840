namespace WelroVex.Studio.Domain.ModeA;

/// <summary>Phát hiện và định nghĩa màu phông tự động.</summary>
public static class ChromaAutoKey
{
    /// <summary>Giá trị CaptureProfile.ChromaColor nghĩa là dò tự động.</summary>
    public const string Auto = "auto";

    // Gương chính xác ClassicChromaEngine.ChromaClassic; KHÔNG dùng CaptureProfile.Default
    // vì preset của người dùng có thể đã chỉnh keyer.
    /// <summary>Ngưỡng similarity dùng để kiểm tra an toàn key-out corner (gương ClassicChromaEngine).</summary>
    public const double Similarity = 0.15;

    /// <summary>Smoothness dùng để kiểm tra an toàn key-out corner (gương ClassicChromaEngine).</summary>
    public const double Smoothness = 0.08;

    /// <summary>Spill dùng để kiểm tra an toàn key-out corner (gương ClassicChromaEngine).</summary>
    public const double Spill = 0.08;

    /// <summary>Màu dự phòng khi phát hiện không thành công.</summary>
    public const string FallbackColor = "#00FF00";

    /// <summary>Similarity dự phòng cho phông xanh dương/magenta.</summary>
    public const double FallbackSimilarity = 0.4;

    /// <summary>Spill dự phòng cho phông xanh dương/magenta.</summary>
    public const double FallbackSpill = 0.1;

    /// <summary>Biên an toàn thêm vào ngưỡng trung tính.</summary>
    public const double NeutralMargin = 0.04;

    /// <summary>Phát hiện có phải giá trị auto không.</summary>
    public static bool IsAuto(string? color) =>
        string.Equals(color, Auto, StringComparison.OrdinalIgnoreCase);

    /// <summary>Tính khoảng cách trung tính CbCr từ màu hex.</summary>
    public static double NeutralDistance(string hex)
    {
        var h = hex.TrimStart('#');
        // Input that is not six hex digits after '#' (for example "#0F0") gives 0, so IsSafeKey
        // fails for any non-negative thresholds. Non-hex characters make Convert.ToInt32 throw
        // FormatException.
        if (h.Length != 6) return 0;
        var r = Convert.ToInt32(h[..2], 16) / 255.0;
        var g = Convert.ToInt32(h[2..4], 16) / 255.0;
        var b = Convert.ToInt32(h[4..], 16) / 255.0;
        // These are BT.601 limited-range Cb/Cr coefficients without the 128 offset, so any grey (r
        // = g = b) gives 0.
        var cb = (-0.100644 * r) - (0.338572 * g) + (0.439216 * b);
        var cr = (0.439216 * r) - (0.398942 * g) - (0.040274 * b);
        // Pure green #00FF00 gives sqrt(0.3386² + 0.3989²) ≈ 0.523. That passes IsSafeKey with the
        // constants here, since 0.15 + 0.08 + 0.04 = 0.27.
        return Math.Sqrt((cb * cb) + (cr * cr));
    }

    /// <summary>Phát hiện họ màn hình chroma dựa trên channel dẫn.</summary>
    public enum ScreenFamily { Green, Blue, Magenta }

    /// <summary>Tính channel dẫn (Green/Blue/Magenta) và độ chênh lệch.</summary>
    private static (ScreenFamily Family, int Lead) LeadOf(int r, int g, int b)
    {
        // Green lead is green above the stronger of red and blue. Magenta lead is the weaker of
        // red and blue above green. Any of them can be zero or negative.
        int lg = g - System.Math.Max(r, b),
            lb = b - System.Math.Max(r, g),
            lm = System.Math.Min(r, b) - g;
        // Blue wins ties against both others, and Green wins a tie with Magenta. A grey pixel
        // reports Blue with lead 0.
        return lb >= lg && lb >= lm
            ? (ScreenFamily.Blue, lb)
            : lm <= lg ? (ScreenFamily.Green, lg) : (ScreenFamily.Magenta, lm);
    }

    /// <summary>Chọn màu dự phòng chroma theo framework — lấy từ channel dẫn nền file đo được.</summary>
    public static string FallbackFor(string? measured)
    {
        var h = (measured ?? "").TrimStart('#');
        if (h.Length != 6) return FallbackColor;
        var (family, _) = LeadOf(Convert.ToInt32(h[..2], 16), Convert.ToInt32(h[2..4], 16), Convert.ToInt32(h[4..], 16));
        // Returns the pure primary of the leading family: "#30C040" has green lead 128, so it
        // gives "#00FF00".
        return family switch { ScreenFamily.Blue => "#0000FF", ScreenFamily.Magenta => "#FF00FF", _ => "#00FF00" };
    }

    /// <summary>Key color có an toàn khi key-out trên profile tương ứng không.</summary>
    public static bool IsSafeKey(string hex, double similarity, double smoothness) =>
        NeutralDistance(hex) >= similarity + smoothness + NeutralMargin;

    /// <summary>Giá trị trung vị của collection.</summary>
    private static int Median(IEnumerable<int> values)
    {
        var v = values.OrderBy(x => x).ToList();
        // For an even count this returns the upper middle element, not an average. An empty input
        // gives 0.
        return v.Count > 0 ? v[v.Count / 2] : 0;
    }

    /// <summary>Phát hiện màu phông tự động từ dữ liệu keyed-pixel.</summary>
    public static string? Detect(ReadOnlySpan<byte> bgra, int width, int height, int stride)
    {
        // Assumes 4 bytes per pixel in BGRA order and a stride of at least width × 4.
        if (width < 16 || height < 16 || bgra.Length < stride * height) return null;
        // For 1920×1080, band is 86 rows and side is 115 columns.
        int band = System.Math.Max(1, (int)(height * 0.08)),
            side = System.Math.Max(1, (int)(width * 0.06));
        var samples = new List<(int R, int G, int B)>(width * band / 2 + height * side);
        for (int y = 0; y < height; y += 2)
        {
            int row = y * stride;
            for (int x = 0; x < width; x += 2)
            {
                // Only the top band and the left and right strips are sampled, every second pixel
                // on each axis. The centre and bottom, where the subject usually is, are skipped.
                if (y >= band && x >= side && x < width - side) continue;
                int i = row + x * 4;
                // Alpha is ignored.
                int pb = bgra[i], pg = bgra[i + 1], pr = bgra[i + 2];
                samples.Add((pr, pg, pb));
            }
        }

        // Tiny frames can pass the size check and still stop here: 16×16 yields only 15 samples.
        if (samples.Count < 32) return null;
        // The family is the one most often found among samples with a positive lead. If no sample
        // has a positive lead, Green is used.
        var family = samples.Select(s => LeadOf(s.R, s.G, s.B))
            .Where(l => l.Lead > 0)
            .GroupBy(l => l.Family)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault()?.Key ?? ScreenFamily.Green;
        // Keeps the half of the samples with the strongest lead for that family; 100 samples leave
        // 50.
        var core = samples.OrderBy(s => family switch
        {
            ScreenFamily.Blue => s.B - System.Math.Max(s.R, s.G),
            ScreenFamily.Magenta => System.Math.Min(s.R, s.B) - s.G,
            _ => s.G - System.Math.Max(s.R, s.B),
        }).Skip(samples.Count / 2).ToList();
        // Medians are taken per channel, so the result need not equal any single sample.
        int r = Median(core.Select(s => s.R)), g = Median(core.Select(s => s.G)), b = Median(core.Select(s => s.B));
        // The lead channel must be at least 90 and at least 40 above the others. For example, (40,
        // 180, 60) passes and gives "#28B43C". Anything weaker returns null.
        bool ok = family switch
        {
            ScreenFamily.Blue => b >= 90 && b >= r + 40 && b >= g + 40,
            ScreenFamily.Magenta => System.Math.Min(r, b) >= 90 && System.Math.Min(r, b) >= g + 40,
            _ => g >= 90 && g >= r + 40 && g >= b + 40,
        };
        return ok ? $"#{r:X2}{g:X2}{b:X2}" : null;
    }
}
