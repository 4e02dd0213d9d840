using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace WelroVex.Studio.Domain.Host;

/// <summary>
/// Sizing reply text to the clip it is spoken over: the clip's length, the character budget for it,
/// and fitting or shortening text to that budget.
/// </summary>
public static class ReplyTiming
{
    /// <summary>
    /// Margins at the start and end of a clip that the speech budget leaves out.
    /// </summary>
    public const double LeadInSeconds = 1.0;
    public const double TailSeconds = 1.0;
    /// <summary>
    /// Alternative margin pairs for the four-argument MaxChars overload.
    /// </summary>
    public const double MouthLeadInSeconds = 0.3;
    public const double MouthTailSeconds = 0.5;
    public const double AssistantLeadInSeconds = 0.5;
    public const double AssistantTailSeconds = 0.5;

    /// <summary>
    /// Speaking rates for the character budget: the default, and the rate for a faster voice.
    /// </summary>
    public const int CharsPerSecond = 13;
    public const int FastCharsPerSecond = 16;

    /// <summary>
    /// The smallest character budget <see cref="MaxChars(double, double, double, int)"/> returns.
    /// </summary>
    public const int MinChars = 40;

    /// <summary>
    /// Fits text to <paramref name="maxChars"/>: whole sentences first, then a cut at a late comma,
    /// then the first sentence when it is at most a third too long, else a cut at the last word.
    /// </summary>
    public static string Fit(string text, int maxChars)
    {
        // Null counts as empty text, and trimming happens before the length test.
        var t = (text ?? "").Trim();
        if (t.Length <= maxChars)
        {
            return t;
        }
        // Whole sentences that fit: cutting mid-clause reads worse than omitting one.
        var kept = "";
        // The lookbehind keeps the closing punctuation on each sentence and splits only where
        // whitespace follows it.
        foreach (var sentence in System.Text.RegularExpressions.Regex.Split(t, @"(?<=[.!?…])\s+"))
        {
            // Kept sentences are rejoined with one space, and that space counts toward the budget.
            var next = kept.Length == 0 ? sentence : kept + " " + sentence;
            if (next.Length > maxChars)
            {
                break;
            }
            kept = next;
        }
        if (kept.Length > 0)
        {
            return kept;
        }
        var slice = t[..maxChars];
        var comma = slice.LastIndexOf(',');
        // The comma has to lie in the last two thirds of the slice: with maxChars 60, at index 20
        // or later. The comma is at most maxChars - 1, so the added period still fits.
        if (comma >= maxChars / 3)
        {
            return slice[..comma].TrimEnd(' ', ',', ';', ':') + ".";
        }
        // No sentence or comma boundary inside the budget: keep the first whole sentence when it is at
        // most a third longer than the budget, else cut at the last word boundary.
        var sentenceEnd = System.Text.RegularExpressions.Regex.Match(t, @"[.!?…](\s|$)");
        // The first sentence keeps its closing mark; with no terminator the whole text is the
        // candidate.
        var next2 = sentenceEnd.Success ? t[..(sentenceEnd.Index + 1)] : t;
        // The budget is stretched by integer math: 60 * 4 / 3 = 80 characters.
        if (next2.Length <= maxChars * 4 / 3)
        {
            return next2;
        }
        var space = slice.LastIndexOf(' ');
        // With no usable space the slice is cut hard at maxChars.
        if (space <= 0)
        {
            space = maxChars;
        }
        return slice[..space].TrimEnd(' ', ',', ';', ':') + ".";
    }

    /// <summary>
    /// The same line, shorter: without its final sentence, else cut at its last comma when it has more
    /// than one, else null.
    /// </summary>
    public static string Shorter(string text)
    {
        var t = (text ?? "").Trim();
        var sentences = System.Text.RegularExpressions.Regex.Split(t, @"(?<=[.!?…])\s+")
            .Where(x => x.Length > 0).ToList();
        if (sentences.Count > 1)
        {
            return string.Join(" ", sentences.Take(sentences.Count - 1));
        }
        var body = t.TrimEnd('.', '!', '?', '…', ' ');
        var comma = body.LastIndexOf(',');
        // The text needs at least two commas: "a, b, c." becomes "a, b.", while "a, b." gives
        // null.
        if (comma <= 0 || comma <= body.IndexOf(','))
        {
            return null;
        }
        return body[..comma].TrimEnd() + ".";
    }

    /// <summary>
    /// The length of a WAV file from its fmt byte rate and data chunk, or null when the file is
    /// missing, not RIFF/WAVE, or unreadable.
    /// </summary>
    public static double? WavSeconds(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                return null;
            }
            using var s = System.IO.File.OpenRead(path);
            var h = new byte[12];
            // Only the 'R' of "RIFF" and the 'W' of "WAVE" are checked; the RIFF size field is
            // ignored.
            if (s.Read(h, 0, 12) < 12 || h[0] != (byte)'R' || h[8] != (byte)'W')
            {
                return null;
            }
            var chunk = new byte[8];
            var byteRate = 0;
            while (s.Read(chunk, 0, 8) == 8)
            {
                var id = System.Text.Encoding.ASCII.GetString(chunk, 0, 4);
                var size = BinaryPrimitives.ReadInt32LittleEndian(chunk.AsSpan(4));
                if (id == "fmt ")
                {
                    var f = new byte[System.Math.Max(size, 16)];
                    // An fmt body shorter than 16 bytes cannot hold the byte rate.
                    if (s.Read(f, 0, size) < 16)
                    {
                        return null;
                    }
                    byteRate = BinaryPrimitives.ReadInt32LittleEndian(f.AsSpan(8));
                    // RIFF chunks are padded to an even size, so the pad byte is skipped.
                    if ((size & 1) == 1)
                    {
                        s.Seek(1, System.IO.SeekOrigin.Current);
                    }
                }
                else if (id == "data")
                {
                    // A zero data size, or one larger than what is on disk (a file still being
                    // written), is replaced by the bytes actually present.
                    var bytes = size > 0 && size <= s.Length - s.Position ? size : s.Length - s.Position;
                    // The fmt chunk has to come before data, or the byte rate is still 0 and the
                    // result is null. For example, 441000 bytes at 88200 bytes per second is 5
                    // seconds.
                    return byteRate <= 0 ? null : bytes / (double)byteRate;
                }
                else
                {
                    s.Seek(size + (size & 1), System.IO.SeekOrigin.Current);
                }
            }
            return null;
        }
        catch (System.IO.IOException)
        {
            return null;
        }
        catch (System.UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Results are keyed by path, ignoring case, and null results are stored too. A file that could
    /// not be read, or that changed later, keeps its first result for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, double?> Durations = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// With the default margins, a 10 s clip gives (10 - 1 - 1) * 13 = 104 characters, and a 4 s
    /// clip gives 26, raised to 40.
    /// </summary>
    public static int MaxChars(double clipSeconds)
        => MaxChars(clipSeconds, LeadInSeconds, TailSeconds, CharsPerSecond);

    /// <summary>
    /// The character budget for a clip: its length less lead-in and tail, at
    /// <paramref name="charsPerSecond"/>, never below <see cref="MinChars"/>.
    /// </summary>
    public static int MaxChars(double clipSeconds, double leadIn, double tail, int charsPerSecond = CharsPerSecond)
        => System.Math.Max(MinChars, (int)System.Math.Floor((clipSeconds - leadIn - tail) * charsPerSecond));

    /// <summary>
    /// Only the MP4 header is read here, and a blank path or unreadable file gives the fallback.
    /// </summary>
    public static double ClipSeconds(string path, double fallbackSeconds)
        => string.IsNullOrWhiteSpace(path)
            ? fallbackSeconds
            : Durations.GetOrAdd(path, static p => ReadMp4Seconds(p)) ?? fallbackSeconds;

    /// <summary>
    /// Duration from the mp4 movie header (<c>mvhd</c>: timescale + duration), searched at the top
    /// level and one level into <c>moov</c>; null when it is missing or the file cannot be read.
    /// </summary>
    public static System.Nullable<double> ReadMp4Seconds(string path)
    {
        try
        {
            using var f = System.IO.File.OpenRead(path);
            return FindMvhd(f, 0, f.Length, 0);
        }
        catch (System.IO.IOException)
        {
            return null;
        }
        catch (System.UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static System.Nullable<double> FindMvhd(System.IO.Stream f, long start, long end, int depth)
    {
        var b = new byte[16];
        var p = start;
        while (p + 8 <= end)
        {
            f.Position = p;
            if (f.Read(b, 0, 8) < 8) { return null; }
            long size = BinaryPrimitives.ReadUInt32BigEndian(b);
            var kind = System.Text.Encoding.ASCII.GetString(b, 4, 4);
            var header = 8;
            // A size of 1 means a 64-bit size follows the type, making the header 16 bytes.
            if (size == 1) { if (f.Read(b, 8, 8) < 8) { return null; } size = (long)BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(8)); header = 16; }
            else if (size == 0) { size = end - p; }
            // This also stops the walk on a zero-length box, which would otherwise never advance
            // p.
            if (size < header) { return null; }
            // Only one level into moov is searched, and its result is returned directly, so boxes
            // after moov are never looked at.
            if (kind == "moov" && depth == 0) { return FindMvhd(f, p + header, p + size, depth + 1); }
            if (kind == "mvhd")
            {
                var v = new byte[32];
                f.Position = p + header;
                // 20 bytes cover the version-0 layout up to its duration.
                if (f.Read(v, 0, 32) < 20) { return null; }
                uint timescale; ulong dur;
                // Version 1 uses 64-bit creation and modification times, which moves the timescale
                // to offset 20 and the 64-bit duration to 24. Version 0 has them at 12 and 16.
                if (v[0] == 1) { timescale = BinaryPrimitives.ReadUInt32BigEndian(v.AsSpan(20)); dur = BinaryPrimitives.ReadUInt64BigEndian(v.AsSpan(24)); }
                else { timescale = BinaryPrimitives.ReadUInt32BigEndian(v.AsSpan(12)); dur = BinaryPrimitives.ReadUInt32BigEndian(v.AsSpan(16)); }
                // For example, a duration of 90000 at a timescale of 1000 is 90 seconds.
                return timescale == 0 ? null : dur / (double)timescale;
            }
            p += size;
        }
        return null;
    }
}
