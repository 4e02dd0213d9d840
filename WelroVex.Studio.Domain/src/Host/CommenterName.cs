using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WelroVex.Studio.Domain.Host;

/// <summary>
/// Makes the spoken name of a viewer sound right — or holds back entirely. Built for the Host's
/// greetings, where the raw Facebook display name is exactly what goes wrong: a handle fused
/// into one word, a keyboard mash, or a display name that is really an address.
///
/// For Vietnamese it restores the tone marks a bare name was typed without and capitalizes each
/// syllable, and silently leaves the greeting as it was when it is not sure, because a greeting
/// with no name is safer than confidently saying the wrong name live on a stream.
/// </summary>
public static partial class CommenterName
{
    // A display name longer than this is a sentence or an address stuffed into the name
    // field, not a name anyone says out loud.
    private const int MaxWords = 4;

    /// <summary>
    /// The name in the form a buyer would SAY it, with the Latin handle treatment applied
    /// for English. Returns null when there is nothing safely speakable. Exposed separately
    /// from <see cref="Greet"/> so the host's memory can store the name already in its spoken
    /// form — one decision, used everywhere.
    /// </summary>
    public static string Spoken(string author, string language)
    {
        // Blank or null input has nothing to say, so the caller greets without a name.
        if (string.IsNullOrWhiteSpace(author))
        {
            return null;
        }

        // Drop a leading @ and compose the accents so letters test as letters.
        var cleaned = author.Trim().TrimStart('@').Normalize(NormalizationForm.FormC);
        // Splitting on a null separator array splits on any whitespace. Empty entries are dropped,
        // so runs of spaces never become empty words.
        var words = new List<string>();
        foreach (var raw in cleaned.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
        {
            // A token made only of digits, like the "123" in "Lan 123", is skipped and the rest is
            // still treated as the name.
            if (raw.All(char.IsDigit))
            {
                continue;
            }

            // Mixed tokens such as "lan99" or "(Lan)" fail this check and cancel the whole name,
            // not just that word.
            if (!raw.All(char.IsLetter))
            {
                // A bracket, a unit or an address number — not a name.
                return null;
            }

            words.Add(raw);
        }

        // The count is taken after digit tokens are dropped. "1990 2024" leaves zero words and so
        // yields null.
        var n = words.Count;
        if (n > MaxWords || n == 0)
        {
            return null;
        }

        // Vietnamese is the default path, because IsVietnamese also accepts a blank language.
        return !IsVietnamese(language) ? Latin(words) : Vietnamese(words);
    }

    /// <summary>
    /// Prefixes the greeting with the buyer's name — "Hi John, which shoe do you mean" — when
    /// it is present and speakable, capitalized, and not already there.
    /// </summary>
    public static string Greet(string answer, string author, string language)
    {
        // A null answer is treated as empty, and an empty answer is returned without a name.
        var body = (answer ?? "").Trim();
        if (body.Length == 0)
        {
            return body;
        }

        // Spoken runs before the duplicate check so that check compares against the toned,
        // capitalized form. "Hoàng" in the answer blocks the prefix even if the author typed
        // "hoang".
        var name = Spoken(author, language);
        if (name == null)
        {
            // No name, or one we would say wrong on air — the greeting alone is the right move.
            return body;
        }

        // The model uses the name itself sometimes; doubling it up reads worse than either.
        if (body.Contains(name, StringComparison.OrdinalIgnoreCase))
        {
            return body;
        }

        // Only the first character is lowered to fit after the comma: "Which shoe" becomes "Hi
        // John, which shoe". body[1..] is empty for a one-character answer, which is still valid.
        var lowered = char.ToLower(body[0], CultureInfo.InvariantCulture) + body[1..];
        return IsVietnamese(language)
            ? $"Chào {name}, {lowered}"
            : $"Hi {name}, {lowered}";
    }

    private static bool IsVietnamese(string language)
    {
        // Null, blank or "vi" in any case counts as Vietnamese. Every other language value takes
        // the Latin rules.
        return string.IsNullOrWhiteSpace(language)
               || language.Trim().Equals("vi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gives each word of a Vietnamese name its tone marks and a capital letter. Returns
    /// null when a word is not a Vietnamese syllable — the caller then keeps the old greeting,
    /// which is the safe default (better no name than the wrong one said live on a stream).
    /// </summary>
    private static string Vietnamese(List<string> words)
    {
        var syllables = new List<string>(words.Count);
        foreach (var word in words)
        {
            // Lowering with the vi-VN culture also turns "Đ" into "đ", which StripMarks then maps
            // to "d".
            var lower = word.ToLower(CultureInfo.GetCultureInfo("vi-VN"));
            // Tone and vowel marks decompose into combining marks, so "Hoàng" becomes "hoang" and
            // "Phương" becomes "phuong". This is the only form the regex and dictionary keys use.
            var bare = StripMarks(lower);

            // A token that is not even one Vietnamese syllable is a name the buyer did not
            // set — a keyboard mash — and greeting a stranger with it reads as the Host being
            // rude, not friendly.
            if (bare.Length > MaxSyllableChars || !SyllableRegex().IsMatch(bare))
            {
                // One bad word refuses the whole name. A partly toned greeting is never produced.
                return null;
            }

            // Restore the tone mark when the buyer typed the name bare.
            var fixedToken = lower != bare ? lower : CommonSyllables.TryGetValue(bare, out var toned) ? toned : lower;
            syllables.Add(Capitalize(fixedToken));
        }

        return string.Join(' ', syllables);
    }

    /// <summary>
    /// English keeps the name in the order it was WRITTEN. A word that is not plain Latin
    /// letters, or is longer than any single name, is the mashed handle the buyer did not
    /// mean to show, and then no name is said.
    /// </summary>
    private static string Latin(List<string> words)
    {
        // Only ASCII a–z and A–Z pass, so an accented name such as "José" gets no greeting in
        // English. Single letters pass, which keeps initials like "J".
        if (words.All(w => w.All(c => c is >= 'a' and <= 'z' || c is >= 'A' and <= 'Z')
                           && w.Length <= MaxLatinWordLetters))
        {
            // No vowel-and-consonant test here: Facebook does not require a name in the
            // buyer's own alphabet, and a strict vowel check would refuse initials.
            return string.Join(' ', words.Select(w => Capitalize(w.ToLowerInvariant())));
        }

        return null;
    }

    private static string Capitalize(string w)
    {
        return w.Length == 0
            ? w
            : char.ToUpper(w[0], CultureInfo.InvariantCulture) + w[1..];
    }

    /// <summary>Decomposes a Vietnamese name and drops every combining tone mark.</summary>
    private static string StripMarks(string s)
    {
        var decomposed = s.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                // "đ" has no decomposition into "d" plus a mark, so it is mapped by hand. Without
                // this, "đức" would strip to "đuc" and fail the regex.
                builder.Append(ch == 'đ' ? 'd' : ch);
            }
        }

        // Recomposing keeps the result comparable with the composed dictionary keys and the regex
        // input.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    // A Vietnamese syllable is onset + rime — no more. Onsets are one to three letters
    // (ngh, ng, gi, qu and the like); rimes are one to three vowels with an optional
    // consonant coda. Matched against the bare (mark-free) letters only.
    [GeneratedRegex(@"^(ngh|ng|nh|ch|gh|gi|kh|ph|qu|th|tr|[bcdghklmnpqrstvx])?[aeiouy]{1,3}(ch|ng|nh|[cmnpt])?$")]
    private static partial Regex SyllableRegex();

    // The longest real Vietnamese syllable ("nghieng") has seven letters; a token further
    // past this is letter-mashing, not a name.
    private const int MaxSyllableChars = 7;

    // No name is this long as one token — such words are display names with no separators,
    // and greeting a stranger with a handle dressed up as a name is exactly what this class
    // exists to refuse.
    private const int MaxLatinWordLetters = 12;

    // The bare syllables Vietnamese names are built from, with the tone the name is usually
    // spelled with. Facebook display names arrive without their marks far too often, and a
    // greeting in a tone-less name reads as careless.
    private static readonly Dictionary<string, string> CommonSyllables = new(StringComparer.Ordinal)
    {
        ["an"] = "an", ["anh"] = "anh", ["bach"] = "bạch", ["bang"] = "băng", ["bao"] = "bảo",
        ["bich"] = "bích", ["binh"] = "bình", ["cam"] = "cẩm", ["chau"] = "châu", ["chi"] = "chi",
        ["chien"] = "chiến", ["cong"] = "công", ["cuong"] = "cường", ["dai"] = "đại", ["dan"] = "đan",
        ["dang"] = "đăng", ["danh"] = "danh", ["dao"] = "đào", ["dat"] = "đạt", ["diem"] = "diễm",
        ["diep"] = "điệp", ["dieu"] = "diệu", ["dinh"] = "đình", ["do"] = "đỗ", ["doan"] = "đoàn",
        ["duc"] = "đức", ["dung"] = "dung", ["duong"] = "dương", ["duy"] = "duy", ["gia"] = "gia",
        ["giang"] = "giang", ["ha"] = "hà", ["hai"] = "hải", ["han"] = "hân", ["hang"] = "hằng",
        ["hanh"] = "hạnh", ["hao"] = "hảo", ["hau"] = "hậu", ["hien"] = "hiền", ["hieu"] = "hiếu",
        ["hoa"] = "hoa", ["hoai"] = "hoài", ["hoan"] = "hoàn", ["hoang"] = "hoàng", ["hong"] = "hồng",
        ["hue"] = "huệ", ["hung"] = "hùng", ["huong"] = "hương", ["huy"] = "huy", ["huyen"] = "huyền",
        ["kha"] = "kha", ["khang"] = "khang", ["khanh"] = "khánh", ["khoa"] = "khoa", ["khoi"] = "khôi",
        ["kiet"] = "kiệt", ["kieu"] = "kiều", ["kim"] = "kim", ["lam"] = "lâm", ["lan"] = "lan",
        ["le"] = "lê", ["lien"] = "liên", ["linh"] = "linh", ["loan"] = "loan", ["loc"] = "lộc",
        ["long"] = "long", ["luan"] = "luân", ["ly"] = "ly", ["mai"] = "mai", ["manh"] = "mạnh",
        ["minh"] = "minh", ["my"] = "my", ["nam"] = "nam", ["nga"] = "nga", ["ngan"] = "ngân",
        ["ngoc"] = "ngọc", ["nguyen"] = "nguyễn", ["nguyet"] = "nguyệt", ["nhan"] = "nhàn",
        ["nhi"] = "nhi", ["nhu"] = "như", ["nhung"] = "nhung",
        ["nhat"] = "nhật", ["oanh"] = "oanh", ["phat"] = "phát", ["phong"] = "phong", ["phu"] = "phú",
        ["phuc"] = "phúc", ["phung"] = "phụng", ["phuong"] = "phương", ["quan"] = "quân",
        ["quang"] = "quang", ["quoc"] = "quốc", ["quy"] = "quý", ["quyen"] = "quyên", ["quynh"] = "quỳnh",
        ["sang"] = "sang", ["son"] = "sơn", ["tai"] = "tài", ["tam"] = "tâm", ["tan"] = "tân",
        ["thai"] = "thái", ["thang"] = "thắng", ["thanh"] = "thanh", ["thao"] = "thảo", ["thi"] = "thị",
        ["thien"] = "thiện", ["thinh"] = "thịnh", ["tho"] = "thơ", ["thu"] = "thu", ["thuy"] = "thủy",
        ["thuong"] = "thương", ["tien"] = "tiên", ["tin"] = "tín", ["toan"] = "toàn", ["trang"] = "trang",
        ["tran"] = "trần", ["tri"] = "trí", ["trinh"] = "trinh", ["trong"] = "trọng", ["trung"] = "trung",
        ["truc"] = "trúc", ["tu"] = "tú", ["tuan"] = "tuấn", ["tung"] = "tùng", ["tuong"] = "tường",
        ["tuyet"] = "tuyết", ["uyen"] = "uyên", ["van"] = "vân", ["vi"] = "vi", ["viet"] = "việt",
        ["vinh"] = "vinh", ["vu"] = "vũ", ["vy"] = "vy", ["xuan"] = "xuân", ["yen"] = "yến",
        ["bui"] = "bùi", ["pham"] = "phạm", ["vo"] = "võ", ["ngo"] = "ngô", ["huynh"] = "huỳnh",
    };
}
