using System.Collections.Generic;

namespace WelroVex.Studio.Domain.Analytics;

/// <summary>
/// Sipariş içe aktarımının önizlemesi: toplamlar, yayın aralığı içindeki/dışındaki satırlar,
/// eşleşmeyen ürün adları ve uyarılar.
/// </summary>
public sealed record OrderImportPreview(
    long Orders,
    long Quantity,
    decimal Gmv,
    int Rows,
    int InWindow,
    int OutOfWindow,
    int Unmatched,
    bool HasTimeColumn,
    IReadOnlyList<LiveRunProductOrders> Products,
    IReadOnlyList<string> UnmatchedNames,
    IReadOnlyList<string> Warnings);
