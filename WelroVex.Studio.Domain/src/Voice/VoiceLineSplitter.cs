using System.Text;
using System.Text.RegularExpressions;

namespace WelroVex.Studio.Domain.Voice;

/// <summary>
/// Cắt một đoạn văn dài thành nhiều lời nói — mỗi lời khoảng <paramref name="minChars"/> ký tự, không vượt
/// <paramref name="maxChars"/>. Cắt NGAY TẠI RANH GIỚI CÂU, chỉ cắt giữa câu khi một câu tự nó dài quá giới hạn.
/// </summary>
public static partial class VoiceLineSplitter
{
    /// <summary>Ngưỡng dưới mặc định — ngắn hơn thì TTS đọc tiếng quá cụt và nhạt; dài hơn thì đỡ tốn cuộc gọi.</summary>
    public const int DefaultMinChars = 70;

    /// <summary>Trần mặc định cho độ dài một lời nói.</summary>
    public const int DefaultMaxChars = 240;

    // Một câu = chữ + khoảng trắng, dừng lại ngay sau một dấu kết câu thật (.!?…). Tất cả còn lại lặp tham lam,
    // nên "Sống rất đúng với bạn. Mỗi ngày, toàn cầu, thoái mái." vẫn thành hai câu, "3.14" không bị tách.
    // Dấu kết câu đi DÍNH với câu nó khép.
    [GeneratedRegex(@"(?:[^.!?…\n]|(?<=\d)\.(?=\d))+[.!?…]*", RegexOptions.CultureInvariant)]
    private static partial Regex SentenceRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>Trả về danh sách lời nói sau khi tách; chỉ rỗng khi <paramref name="text"/> rỗng hoặc toàn khoảng trắng.</summary>
    public static IReadOnlyList<string> Split(string? text, int minChars = DefaultMinChars, int maxChars = DefaultMaxChars)
    {
        // Flatten whitespace (newlines included) before sentence accounting.
        var normalized = WhitespaceRegex().Replace(text ?? "", " ").Trim();
        // Collapsing every whitespace run first means a blank or whitespace-only input is the only
        // way to get an empty list.
        if (normalized.Length == 0) return [];

        // Câu đơn lẻ quá dài vẫn không được vượt maxChars (cắt thô khi không có dấu câu).
        var pieces = SentenceRegex().Matches(normalized)
            .Select(m => m.Value.Trim()).Where(s => s.Length > 0)
            .SelectMany(s => CutLong(s, maxChars))
            .ToList();

        var lines = new List<string>();
        var current = new StringBuilder();

        foreach (var piece in pieces)
        {
            // After CutLong no piece is longer than maxChars, so an empty builder always takes the
            // piece. The +1 counts the joining space.
            if (current.Length > 0 && current.Length + 1 + piece.Length > maxChars)
            {
                // Chẳng thể nhét vừa — đóng lời hiện tại lại.
                lines.Add(current.ToString());
                current.Clear();
            }
            if (current.Length > 0) current.Append(' ');
            current.Append(piece);

            // Đã đủ ngưỡng — đóng lại để bắt đầu lời mới, dù chữ tiếp theo có vừa maxChars hay không
            // (tránh gộp hết thành MỘT lời vì một câu nhỏ cuối cùng vừa khít giới hạn).
            if (current.Length >= minChars)
            {
                // With the defaults, a 50-char sentence stays open and adding a 30-char one gives
                // 81 ≥ 70, so the line closes at 81 chars.
                lines.Add(current.ToString());
                current.Clear();
            }
        }

        // The leftover is shorter than minChars. It joins the last line only while that line stays
        // within maxChars.
        if (current.Length > 0)
        {
            // Phần còn lại quá ngắn — gộp vào lời trước nếu còn chỗ, không thì thành lời riêng.
            if (lines.Count > 0 && lines[^1].Length + 1 + current.Length <= maxChars)
                lines[^1] = lines[^1] + " " + current;
            else
                lines.Add(current.ToString());
        }
        return lines;
    }

    /// <summary>Cắt một câu dài hơn <paramref name="maxChars"/>, gỡ tại dấu phẩy hoặc khoảng trắng gần giới hạn nhất.</summary>
    private static IEnumerable<string> CutLong(string sentence, int maxChars)
    {
        var rest = sentence;
        while (rest.Length > maxChars)
        {
            var window = rest[..maxChars];
            // A boundary counts only in the second half of the window, so every cut piece is at
            // least maxChars/2 long (120 with the default 240).
            var cut = window.LastIndexOf(", ", StringComparison.Ordinal);
            var split = window.LastIndexOf(' ');
            int end, skip;
            (end, skip) = cut >= maxChars / 2 ? (cut + 1, cut + 1)  // into ", " — skip the space too
                : split >= maxChars / 2 ? (split, split + 1)      // fall back to a word break
                : (maxChars, maxChars);                             // no good boundary — hard cut
            yield return rest[..end].Trim();
            rest = rest[skip..].Trim();
        }
        if (rest.Length > 0) yield return rest;
    }
}
