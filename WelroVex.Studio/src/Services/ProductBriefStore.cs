/*
 * Keeps a product brief view model on disk as indented JSON under the user's local application
 * data folder, so it can be restored after a restart. Save maps the view model to a private record
 * and writes the same text to a file named after the brief's id and to latest.json. LoadLatest
 * reads only latest.json, fills defaults for missing values and rebuilds the media entries.
 * Sanitize turns ids into names usable for both the JSON files and the per-brief media folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Services;

/// <summary>
/// Persists the active product brief (+ cached media) so it survives an app
/// restart.
/// </summary>
public sealed class ProductBriefStore : IProductBriefStore
{
    public string RootDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelroVex", "product-briefs");

    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    { WriteIndented = true };

    /// <summary>
    /// The folder is created on every call, so callers can write into it at once; it uses the same
    /// sanitized id as Save's file name.
    /// </summary>
    public string MediaDirFor(string briefId)
    {
        var dir = Path.Combine(RootDir, Sanitize(briefId), "media");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public void Save(ProductBriefVm brief)
    {
        ArgumentNullException.ThrowIfNull(brief);
        Directory.CreateDirectory(RootDir);
        var dto = ToDto(brief);
        var perId = Path.Combine(RootDir, Sanitize(brief.Id) + ".json");
        var latest = Path.Combine(RootDir, "latest.json");
        var json = JsonSerializer.Serialize(dto, JsonOpts);
        // Both files get identical JSON, so latest.json always matches whichever brief was saved
        // last.
        File.WriteAllText(perId, json);
        File.WriteAllText(latest, json);
    }

    public ProductBriefVm? LoadLatest()
    {
        var latest = Path.Combine(RootDir, "latest.json");
        // Null means nothing has been saved yet.
        if (!File.Exists(latest)) return null;
        try
        {
            // Deserialize returns null for a file holding a JSON null; any read or parse exception
            // is caught below and also yields null.
            var dto = JsonSerializer.Deserialize<ProductBriefDto>(File.ReadAllText(latest), JsonOpts);
            return dto is null ? null : FromDto(dto);
        }
        catch { return null; } // corrupt/incompatible file → just start fresh
    }

    private static string Sanitize(string? id)
    {
        // Invalid file-name characters split the id and the pieces are rejoined with underscores;
        // empty pieces are dropped, so runs collapse: "shop//42" becomes "shop_42".
        var s = string.Join("_", (id ?? "brief").Split(Path.GetInvalidFileNameChars(),
            StringSplitOptions.RemoveEmptyEntries));
        // Covers ids made only of invalid characters or whitespace.
        return string.IsNullOrWhiteSpace(s) ? "brief" : s;
    }

    private static ProductBriefDto ToDto(ProductBriefVm b) => new(
        b.Id, b.Platform, b.ExternalId, b.SourceUrl, b.MatchedProductId,
        b.Name, b.Category, b.PriceLabel, b.PriceAmount, b.Currency, b.Promotion,
        b.Description, b.SellingPointsText, b.ShippingInfo, b.AfterSalesPolicy, b.Variants,
        b.NeedsReview, b.Warning, b.Provider, b.Status, b.ScriptDraft,
        b.Media.Select(m => new ProductBriefMediaDto(m.Id, m.Kind, m.Url, m.Role, m.LocalPath, m.Caption)).ToList());

    private static ProductBriefVm FromDto(ProductBriefDto d)
    {
        var vm = new ProductBriefVm
        {
            Id = string.IsNullOrWhiteSpace(d.Id) ? Guid.NewGuid().ToString("N") : d.Id,
            Platform = d.Platform ?? "", ExternalId = d.ExternalId ?? "", SourceUrl = d.SourceUrl ?? "",
            MatchedProductId = d.MatchedProductId, Name = d.Name ?? "", Category = d.Category ?? "",
            PriceLabel = d.PriceLabel ?? "", PriceAmount = d.PriceAmount, Currency = d.Currency ?? "VND",
            Promotion = d.Promotion ?? "", Description = d.Description ?? "",
            SellingPointsText = d.SellingPointsText ?? "", ShippingInfo = d.ShippingInfo ?? "",
            AfterSalesPolicy = d.AfterSalesPolicy ?? "", Variants = d.Variants ?? "",
            NeedsReview = d.NeedsReview, Warning = d.Warning ?? "", Provider = d.Provider ?? "",
            Status = d.Status ?? "needs_review", ScriptDraft = d.ScriptDraft ?? ""
        };
        // Media is null when the JSON has no array.
        foreach (var m in d.Media ?? Array.Empty<ProductBriefMediaDto>())
        {
            var media = new ProductBriefMediaVm
            {
                Id = string.IsNullOrWhiteSpace(m.Id) ? Guid.NewGuid().ToString("N") : m.Id,
                Kind = m.Kind ?? "image", Url = m.Url ?? "", Role = m.Role ?? "gallery",
                LocalPath = m.LocalPath, Caption = m.Caption
            };
            media.TryLoadPreview();
            vm.Media.Add(media);
        }
        vm.NotifyMediaChanged();
        return vm;
    }

    /// <summary>
    /// The deserializer does not enforce these non-nullable annotations, which is why FromDto
    /// guards every string.
    /// </summary>
    private sealed record ProductBriefDto(
        string Id, string Platform, string ExternalId, string SourceUrl, string MatchedProductId,
        string Name, string Category, string PriceLabel, int PriceAmount, string Currency, string Promotion,
        string Description, string SellingPointsText, string ShippingInfo, string AfterSalesPolicy, string Variants,
        bool NeedsReview, string Warning, string Provider, string Status, string ScriptDraft,
        IReadOnlyList<ProductBriefMediaDto> Media);

    private sealed record ProductBriefMediaDto(string Id, string Kind, string Url, string Role, string? LocalPath, string? Caption);
}
