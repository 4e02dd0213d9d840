namespace WelroVex.Studio.Media;

/// <summary>
/// Removes a plain (single-colour) photo background, e.g. the white studio backdrop of a shop
/// photo, by flooding in from the image edges. Gives up (null) when the edges are not one colour,
/// or when the flood takes almost nothing or almost everything, so the caller can fall back to
/// the AI redraw.
/// </summary>
public static class PlainBackgroundKeyer
{
    /// <summary>Share of edge pixels that must match the backdrop colour.</summary>
    private const double PlainEdgeShare = 0.9;

    /// <summary>
    /// Pixels within <paramref name="tolerance"/> (per channel) of the backdrop become transparent,
    /// up to three times it they fade; null when the background is not plain.
    /// </summary>
    public static byte[]? TryKeyToPng(byte[] image, int tolerance)
    {
        if (Bgra32Pixels.Decode(image) is not { } img || img.Width < 3 || img.Height < 3) return null;
        int w = img.Width, h = img.Height;
        var px = img.Pixels;

        var edge = new List<int>();
        for (var x = 0; x < w; x++) { edge.Add(x); edge.Add((h - 1) * w + x); }
        for (var y = 1; y < h - 1; y++) { edge.Add(y * w); edge.Add(y * w + w - 1); }

        // Backdrop colour: the per-channel median of the edge.
        int Median(int channel) => edge.Select(p => (int)px[p * 4 + channel]).OrderBy(v => v).ElementAt(edge.Count / 2);
        int bb = Median(0), bg = Median(1), br = Median(2);
        int Diff(int p) => Math.Max(Math.Abs(px[p * 4] - bb), Math.Max(Math.Abs(px[p * 4 + 1] - bg), Math.Abs(px[p * 4 + 2] - br)));

        var soft = Math.Max(1, tolerance) * 3;
        if (edge.Count(p => Diff(p) <= soft) < edge.Count * PlainEdgeShare) return null;

        var visited = new bool[w * h];
        var queue = new Queue<int>();
        foreach (var p in edge)
            if (!visited[p] && Diff(p) <= soft) { visited[p] = true; queue.Enqueue(p); }
        var keyed = 0;
        while (queue.Count > 0)
        {
            var p = queue.Dequeue();
            var d = Diff(p);
            var alpha = d <= tolerance ? 0 : 255 * (d - tolerance) / Math.Max(1, soft - tolerance);
            px[p * 4 + 3] = (byte)Math.Min(px[p * 4 + 3], alpha);
            keyed++;
            int x = p % w, y = p / w;
            if (x > 0) Visit(p - 1);
            if (x < w - 1) Visit(p + 1);
            if (y > 0) Visit(p - w);
            if (y < h - 1) Visit(p + w);
        }

        var share = keyed / (double)(w * h);
        if (share < 0.05 || share > 0.97) return null;
        return Bgra32Pixels.EncodePng(w, h, px);

        void Visit(int q)
        {
            if (visited[q] || Diff(q) > soft) return;
            visited[q] = true;
            queue.Enqueue(q);
        }
    }
}
