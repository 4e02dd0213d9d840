/*
 * Turns one workspace product into a library card. Every text field is computed once in the
 * constructor, with a placeholder for each blank value. Image is the only observable value. It is
 * loaded without awaiting when a usable URL exists, and the bound view refreshes once the load
 * sets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public sealed partial class LibraryProductRowVm : ObservableObject
{
    public LibraryProductRowVm(ApiWorkspaceProduct p)
    {
        Product = p;
        Name = p.Name;
        PriceLabel = string.IsNullOrWhiteSpace(p.PriceLabel) ? "Chưa có giá" : p.PriceLabel;
        Category = string.IsNullOrWhiteSpace(p.Category) ? "Chưa phân loại" : p.Category;
        Sku = p.Sku ?? "";
        // Picks the first non-blank URL. A null list, or one with only blank entries, gives null,
        // so HasImage is false and no load starts.
        ImageUrl = (p.ImageUrls ?? Array.Empty<string>()).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
        // Takes the first character of the trimmed name and uppercases it with the invariant
        // culture, so "  áo" gives "Á".
        Initial = string.IsNullOrWhiteSpace(p.Name) ? "?" : p.Name.Trim()[..1].ToUpperInvariant();
        // True only when Plan is not null and its Script holds at least one item.
        HasScript = p.Plan?.Script is { Count: > 0 };
        FaqCount = (p.Faq ?? Array.Empty<ApiAiFaq>()).Count;
        OfferCount = (p.Offers ?? Array.Empty<ApiAiOffer>()).Count;
        UpdatedLabel = $"Cập nhật {p.UpdatedAt.ToLocalTime():dd/MM/yyyy HH:mm}";

        // Variants text wins, with its line endings replaced by " · ", so "Đỏ\nXanh" becomes "Đỏ ·
        // Xanh". If Variants is blank, the SKU is used; if both are blank, the update date is
        // shown.
        VariantsLabel = string.IsNullOrWhiteSpace(p.Variants)
            ? string.IsNullOrWhiteSpace(p.Sku)
                ? $"Cập nhật {p.UpdatedAt.ToLocalTime():dd/MM/yyyy}"
                : "SKU " + p.Sku
            : p.Variants.Trim().ReplaceLineEndings(" · ");

        // Splits Variants on ';', newline, carriage return and '|', trims each piece, drops empty
        // pieces and keeps at most two.
        var details = (p.Variants ?? "")
            .Split([';', '\n', '\r', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(r => r.Length > 0)
            .Take(2)
            .ToList();
        // The SKU line can only be the third row. So "S; M; L" with SKU "A1" gives the rows S, M
        // and "SKU: A1", and the date row appears only when nothing else was added.
        if (!string.IsNullOrWhiteSpace(p.Sku)) details.Add("SKU: " + p.Sku.Trim());
        if (details.Count == 0) details.Add($"Cập nhật {p.UpdatedAt.ToLocalTime():dd/MM/yyyy}");
        DetailRows = details.Take(3).ToList();

        // Not awaited, so the constructor returns at once. Image stays null until the loader
        // finishes.
        if (ImageUrl is not null)
            _ = LoadImageAsync(ImageUrl);
    }

    private async Task LoadImageAsync(string url)
    {
        // Assigning through the generated property raises PropertyChanged, which lets the card
        // swap in the loaded image.
        Image = await CardImageLoader.LoadAsync(url, 360);
    }

    public ApiWorkspaceProduct Product { get; }
    public string Name { get; }
    public string PriceLabel { get; }
    public string Category { get; }
    public string Sku { get; }
    public bool HasSku => Sku.Length > 0;
    public string? ImageUrl { get; }
    public bool HasImage => ImageUrl is not null;
    public string Initial { get; }
    public bool HasScript { get; }
    public int FaqCount { get; }
    public int OfferCount { get; }
    public bool HasFaq => FaqCount > 0;
    public bool HasOffers => OfferCount > 0;
    public string UpdatedLabel { get; }
    public string VariantsLabel { get; }
    public IReadOnlyList<string> DetailRows { get; }

    /// <summary>
    /// A product with a script, 2 FAQs and no offers reads "Có kịch bản AI · 2 FAQ".
    /// </summary>
    public string FactsLabel
    {
        get
        {
            var parts = new List<string>
            {
                HasScript ? "Có kịch bản AI" : "Chưa có kịch bản"
            };
            if (FaqCount > 0) parts.Add($"{FaqCount} FAQ");
            if (OfferCount > 0) parts.Add($"{OfferCount} ưu đãi");
            return string.Join(" · ", parts);
        }
    }

    [ObservableProperty]
    private ImageSource? _image;
}
