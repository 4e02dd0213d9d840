using System;
using System.Collections.Generic;
using System.Linq;

namespace WelroVex.Studio.Domain.Library;

/// <summary>Cách hiển thị giá của layer động (mặc định vnd).</summary>
public static class DynamicPriceFormats
{
    public const string Vnd = "vnd";         // 530.000đ
    public const string K = "k";             // 530K
    public const string Plain = "plain";     // 530.000
    public const string Label = "label";     // giữ nguyên chuỗi POST
    /// <summary>Short form offered in the editor (530K).</summary>
    public const string Short = K;
    /// <summary>Full form offered in the editor (530.000đ).</summary>
    public const string Full = Vnd;

    /// <summary>Editor labels; "" is the default, which resolves to vnd.</summary>
    public static readonly IReadOnlyDictionary<string, string> Options = new Dictionary<string, string>
    {
        [""] = "Mặc định (530.000đ)",
        [Short] = "Rút gọn (530K)",
        [Full] = "Đầy đủ (530.000đ)",
    };

    /// <summary>
    /// Null or unknown formats become vnd. Matching is case-sensitive, so "K" also becomes vnd.
    /// </summary>
    public static string Normalize(string? f) => f is K or Plain or Label ? f! : Vnd;
}

/// <summary>Điều kiện hiện 1 layer động theo dữ liệu live. "always" = luôn hiện.</summary>
public static class LayerShowWhen
{
    public const string Always = "always";
    public const string HasLivePrice = "has_live";   // phiên có giá live (khác giá gốc)
    public const string HasOffer = "has_offer";      // phiên có ưu đãi
    public const string Product = "product";         // đúng sản phẩm đang live (ShowProductId)

    /// <summary>Editor labels, in the order the picker lists them.</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> Options = new KeyValuePair<string, string>[]
    {
        new(Always, "Luôn hiện"),
        new(HasLivePrice, "Khi có giá live"),
        new(HasOffer, "Khi có ưu đãi"),
        new(Product, "Chỉ khi đúng sản phẩm đang live"),
    };

    /// <summary>
    /// Null or unknown values become always. With nothing on air, every other condition fails.
    /// Product also fails when productId is null.
    /// </summary>
    public static string Normalize(string? v) => v is HasLivePrice or HasOffer or Product ? v! : Always;

    /// <summary>Có hiển thị layer/nhóm này khi đang live theo productId?</summary>
    public static bool Passes(string? showWhen, Guid? productId, DynamicProductData? onAir) =>
        Normalize(showWhen) switch
        {
            HasLivePrice => onAir?.HasLivePrice == true,
            HasOffer => onAir?.HasOffer == true,
            Product => onAir != null && productId == onAir.Id,
            _ => true,
        };
}

public sealed record DynamicTextToken(string Code, string Label);

/// <summary>
/// Resolver chuỗi mẫu dynamic text. Token viết {...}, không phân biệt hoa/thường.
/// Token không nhận diện | token không có dữ liệu → rỗng + missing để UI gạch đỏ.
/// vd: "SALE {gia_live} (giảm {giam})" × Áo phông, live 530.000, gốc 650.000 → "SALE 530.000đ (giảm 18%)".
/// </summary>
public static partial class DynamicTextResolver
{
    /// <summary>
    /// Matches braces holding at least one character and no inner braces, so in "{{ten}}" only the
    /// inner "{ten}" is replaced.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial System.Text.RegularExpressions.Regex TokenRegex();

    public static readonly IReadOnlyList<DynamicTextToken> Tokens =
    [
        new("ten", "Tên sản phẩm"),
        new("gia_live", "Giá phiên live (không có → giá gốc)"),
        new("gia_goc", "Giá gốc"),
        new("giam", "% giảm"),
        new("tiet_kiem", "Tiết kiệm"),
        new("uu_dai", "Ưu đãi"),
        new("diem_noi_bat:1", "Điểm nổi bật 1"),
        new("diem_noi_bat:2", "Điểm nổi bật 2"),
        new("thuoc_tinh:Chất liệu", "Thuộc tính: Chất liệu"),
        new("thuoc_tinh:Size", "Thuộc tính: Size"),
        new("sku", "Mã SKU"),
    ];

    public static bool HasTokens(string? template) =>
        !string.IsNullOrEmpty(template) && TokenRegex().IsMatch(template);

    /// <summary>Resolve template. missing=true nếu có token thiếu data/không nhận ra (UI gạch đỏ).</summary>
    public static string Resolve(string? template, DynamicProductData? p, string? priceFormat, out bool missing)
    {
        var miss = false;
        var fmt = DynamicPriceFormats.Normalize(priceFormat);
        // A null template yields an empty string. A token that resolves to blank sets missing and
        // is still replaced by that blank.
        var result = TokenRegex().Replace(template ?? "", m =>
        {
            // With no product, every token counts as missing. Token text is trimmed, so "{ ten }"
            // resolves.
            var v = p == null ? "" : Value(m.Groups[1].Value.Trim(), p, fmt);
            if (string.IsNullOrWhiteSpace(v)) miss = true;
            return v;
        });
        missing = miss;
        return result;
    }

    /// <summary>Giá trị 1 token theo chế độ hiển thị. Giá layer = giá live, không có → giá gốc.</summary>
    public static string Value(string token, DynamicProductData p, string? priceFormat)
    {
        var fmt = DynamicPriceFormats.Normalize(priceFormat);
        var colon = token.IndexOf(':');
        // The code is lower-cased, while the argument keeps its case and any later colons.
        // "Thuoc_tinh:Size" gives code thuoc_tinh and argument Size.
        var code = (colon < 0 ? token : token[..colon]).Trim().ToLowerInvariant();
        var arg = colon < 0 ? "" : token[(colon + 1)..].Trim();
        var live = ParseAmount(p.LivePriceLabel);
        var baseA = p.BaseAmount > 0 ? p.BaseAmount : ParseAmount(p.BasePriceLabel);
        switch (code)
        {
            case "ten": return p.Name ?? "";
            case "gia_live": return p.HasLivePrice ? Price(live, p.LivePriceLabel, fmt) : Price(baseA, p.BasePriceLabel, fmt);
            case "gia_goc": return Price(baseA, p.BasePriceLabel, fmt);
            // Only shown when live is below base. Live 530000 and base 650000 give 1 − 0.8154 =
            // 0.1846, shown as 18%. Math.Round rounds halves to even, so 12.5% shows as 12%.
            case "giam": return live > 0 && baseA > live ? $"{(int)Math.Round((1 - (double)live / baseA) * 100)}%" : "";
            // Same guard as the discount. 650000 − 530000 shows as 120.000đ. The empty label makes
            // Label format fall back to plain digits.
            case "tiet_kiem": return live > 0 && baseA > live ? Price(baseA - live, "", fmt) : "";
            case "uu_dai": return p.Offer ?? "";
            case "diem_noi_bat":
                {
                    // The index is 1-based. A missing, non-numeric or non-positive index means 1.
                    var i = int.TryParse(arg, out var n) && n > 0 ? n : 1;
                    return p.SellingPoints.Count >= i ? p.SellingPoints[i - 1] : "";
                }
            // Takes the first key equal after trimming, case-insensitive. No match gives the
            // default pair, whose null Value becomes "".
            case "thuoc_tinh": return p.Attributes.FirstOrDefault(a => string.Equals(a.Key.Trim(), arg, StringComparison.OrdinalIgnoreCase)).Value ?? "";
            case "sku": return p.Sku ?? "";
            default: return "";
        }
    }

    /// <summary>Parse "530.000đ"/"530k" → 530000. 0 nếu không parse được.</summary>
    public static long ParseAmount(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return 0;
        var s = label.Trim().ToLowerInvariant();
        var digits = new System.Text.StringBuilder();
        foreach (var ch in s)
        {
            if (char.IsDigit(ch)) digits.Append(ch);
            else if (ch == ',' && digits.Length > 0 && s.Contains('k')) digits.Append('.'); // 189,5k
        }
        if (digits.Length == 0) return 0;
        if (s.Contains('k') && decimal.TryParse(digits.ToString(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var thousand)) return (long)Math.Round(thousand * 1000m);
        // Without 'k', all digits are joined: "530.000đ" → 530000. A value that overflows long
        // gives 0.
        return long.TryParse(digits.ToString().Replace(".", ""), out var amount) ? amount : 0;
    }

    /// <summary>Nhận diện "chỉ số thay, phần chữ còn nguyên" giữa 2 giá trị giá hiển thị.</summary>
    public static bool TryPriceOnlyChange(string? oldText, string? newText, out long from, out long to)
    {
        from = ParseAmount(oldText);
        to = ParseAmount(newText);
        if (from <= 0 || to <= 0 || from == to) return false;
        // Runs of digits, dots and commas are masked to "#", so "Chỉ 530.000đ" → "Chỉ 490.000đ"
        // counts as a price-only change.
        return string.Equals(MaskNumbers(oldText), MaskNumbers(newText), StringComparison.Ordinal);
    }

    /// <summary>Số (và phần phân tách khối VN1.250 / thập phân 1,5) đổi thành 1 ký tự giữ chỗ.</summary>
    internal static string MaskNumbers(string? s) =>
        string.IsNullOrEmpty(s) ? "" : System.Text.RegularExpressions.Regex.Replace(s, @"[\d.,]+", "#");

    private static string Price(long amount, string label, string fmt)
    {
        // Non-positive amounts return the label as it is. Label format prefers the label and
        // formats the number only when the label is blank.
        if (amount <= 0 || (fmt == DynamicPriceFormats.Label && !string.IsNullOrWhiteSpace(label))) return label?.Trim() ?? "";
        var vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
        return fmt switch
        {
            DynamicPriceFormats.K => amount % 1000 == 0 ? (amount / 1000).ToString("#,0", vi) + "K" : ((decimal)amount / 1000).ToString("#,0.#", vi) + "K",
            DynamicPriceFormats.Plain or DynamicPriceFormats.Label => amount.ToString("#,0", vi),
            _ => amount.ToString("#,0", vi) + "đ",
        };
    }
}
