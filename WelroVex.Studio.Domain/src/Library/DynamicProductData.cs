using System;
using System.Collections.Generic;

namespace WelroVex.Studio.Domain.Library;

/// <summary>Dữ liệu sản phẩm đang POST phiên live.</summary>
public sealed record DynamicProductData(
    Guid Id,
    string Name,
    /// <summary>Giá phiên live — repo trả chuỗi VN đã format ("530.000").</summary>
    string LivePriceLabel,
    string BasePriceLabel,
    /// <summary>Giá gốc số (VND) — bàn giao từ app, ưu tiên hơn parse label.</summary>
    long BaseAmount,
    string Offer,
    IReadOnlyList<string> SellingPoints,
    IReadOnlyDictionary<string, string> Attributes,
    string Sku)
{
    /// <summary>Phiên có giá live khác giá gốc → hiện giá live + (thường) gạch giá gốc.</summary>
    public bool HasLivePrice
    {
        get
        {
            // A blank live label never counts as a live price, whatever the base says.
            if (string.IsNullOrWhiteSpace(LivePriceLabel)) return false;
            var lv = DynamicTextResolver.ParseAmount(LivePriceLabel);
            // A positive BaseAmount wins over parsing the base label.
            var bs = BaseAmount > 0 ? BaseAmount : DynamicTextResolver.ParseAmount(BasePriceLabel);
            // Compare numbers when both sides parse, so "530.000" and "530k" count as the same
            // price.
            if (lv > 0 && bs > 0) return lv != bs;
            // If either side fails to parse, fall back to comparing the trimmed labels
            // case-insensitively.
            return !string.Equals(LivePriceLabel.Trim(), BasePriceLabel.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public bool HasOffer => !string.IsNullOrWhiteSpace(Offer);
}
