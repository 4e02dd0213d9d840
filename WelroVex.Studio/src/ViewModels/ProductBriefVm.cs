/*
 * Holds an editable product brief built from an API import draft and turns it into a scripted
 * outline. FromApi copies the draft's fields into observable properties, replacing nulls with
 * empty strings and blank currency or status with defaults, then builds one media item per draft
 * media entry and asks each to load a preview. PlatformBadge, HasScriptDraft and HasMedia have no
 * backing field, so the change hooks and NotifyMediaChanged raise their notifications.
 * BuildScriptDraft reads the current fields, including the split selling points, to fill a
 * Markdown-style template.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public partial class ProductBriefVm : ObservableObject
{
    /// <summary>
    /// Each new instance gets a 32-hex-digit id ("N" format, no hyphens). FromApi never sets Id, so
    /// an imported brief always gets a fresh one.
    /// </summary>
    [ObservableProperty] private string _id = Guid.NewGuid().ToString("N");
    [ObservableProperty] private string _platform = "";
    [ObservableProperty] private string _externalId = "";
    [ObservableProperty] private string _sourceUrl = "";
    [ObservableProperty] private string? _matchedProductId;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _category = "";
    [ObservableProperty] private string _priceLabel = "";
    [ObservableProperty] private int _priceAmount;
    [ObservableProperty] private string _currency = "VND";
    [ObservableProperty] private string _promotion = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _sellingPointsText = "";
    [ObservableProperty] private string _shippingInfo = "";
    [ObservableProperty] private string _afterSalesPolicy = "";
    [ObservableProperty] private string _variants = "";
    /// <summary>
    /// FromApi replaces the "needs_review" default status only when the draft's status is
    /// non-blank.
    /// </summary>
    [ObservableProperty] private bool _needsReview = true;
    [ObservableProperty] private string _warning = "";
    [ObservableProperty] private string _provider = "";
    [ObservableProperty] private string _status = "needs_review";
    [ObservableProperty] private string _scriptDraft = "";

    /// <summary>
    /// Changing this collection does not raise HasMedia by itself; code that adds or removes items
    /// must call NotifyMediaChanged.
    /// </summary>
    public ObservableCollection<ProductBriefMediaVm> Media { get; } = new();

    /// <summary>
    /// Known platform codes map to display names. Any other non-blank value is shown as is, and
    /// empty or whitespace gives a dash.
    /// </summary>
    public string PlatformBadge => Platform switch
    {
        "shopee" => "Shopee",
        "lazada" => "Lazada",
        "tiktok_shop" => "TikTok Shop",
        var p when !string.IsNullOrWhiteSpace(p) => p,
        _ => "—"
    };

    public bool HasMedia => Media.Count > 0;
    public bool HasScriptDraft => !string.IsNullOrWhiteSpace(ScriptDraft);

    /// <summary>
    /// Splits on newline, semicolon or pipe, trims each piece and drops empties, so "a; b||\n c"
    /// yields a, b, c. The list is rebuilt on every read.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> SellingPointsList =>
        (SellingPointsText ?? "")
        .Split(new[] { '\n', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToList();

    /// <summary>
    /// PlatformBadge is derived from Platform, so its change notification is raised here.
    /// </summary>
    partial void OnPlatformChanged(string value) => OnPropertyChanged(nameof(PlatformBadge));

    partial void OnScriptDraftChanged(string value) => OnPropertyChanged(nameof(HasScriptDraft));

    public void NotifyMediaChanged() => OnPropertyChanged(nameof(HasMedia));

    public static ProductBriefVm FromApi(ApiProductImportDraft draft)
    {
        var vm = new ProductBriefVm
        {
            Platform = draft.Platform ?? "",
            ExternalId = draft.ExternalId ?? "",
            SourceUrl = draft.SourceUrl ?? "",
            MatchedProductId = draft.MatchedProductId,
            Name = draft.Name ?? "",
            Category = draft.Category ?? "",
            PriceLabel = draft.PriceLabel ?? "",
            PriceAmount = draft.PriceAmount,
            Currency = string.IsNullOrWhiteSpace(draft.Currency) ? "VND" : draft.Currency,
            Promotion = draft.Promotion ?? "",
            Description = draft.Description ?? "",
            SellingPointsText = draft.SellingPoints is { Count: > 0 }
                ? string.Join("\n", draft.SellingPoints)
                : "",
            ShippingInfo = draft.ShippingInfo ?? "",
            AfterSalesPolicy = draft.AfterSalesPolicy ?? "",
            Variants = draft.Variants ?? "",
            NeedsReview = draft.NeedsReview,
            Warning = draft.Warning ?? "",
            Provider = draft.Provider ?? "",
            Status = string.IsNullOrWhiteSpace(draft.Status) ? "needs_review" : draft.Status
        };
        // A null media list leaves Media empty, but NotifyMediaChanged still runs afterwards.
        if (draft.Media != null)
        {
            foreach (var m in draft.Media)
            {
                var media = new ProductBriefMediaVm
                {
                    Id = string.IsNullOrWhiteSpace(m.Id) ? Guid.NewGuid().ToString("N") : m.Id,
                    Kind = string.IsNullOrWhiteSpace(m.Kind) ? "image" : m.Kind,
                    Url = m.Url ?? "",
                    Role = string.IsNullOrWhiteSpace(m.Role) ? "gallery" : m.Role,
                    LocalPath = m.LocalPath,
                    Caption = m.Caption
                };
                // The preview load runs once per item, before the item joins the collection.
                media.TryLoadPreview();
                vm.Media.Add(media);
            }
        }
        // The object initialiser does not touch Media, so HasMedia is refreshed once, after every
        // item is added.
        vm.NotifyMediaChanged();
        return vm;
    }

    public string BuildScriptDraft()
    {
        var points = SellingPointsList;
        // With no selling points, a single placeholder bullet is used instead.
        var bullets = points.Count == 0
            ? "- (Thêm điểm bán trong form)"
            : string.Join("\n", points.Select(p => "- " + p));
        return $@"# Kịch bản gợi ý — {Name}
Nguồn: {PlatformBadge} · {ExternalId}
Giá: {PriceLabel} · KM: {Promotion}

## 1. Welcome (15–20s)
Xin chào mọi người! Hôm nay mình live {Name} — {Category}.

## 2. USP (30–45s)
{bullets}

## 3. Giá & ưu đãi (20–30s)
Giá hiện tại: {PriceLabel}. {Promotion}

## 4. Mô tả nhanh
{Truncate(Description, 280)}

## 5. Ship & đổi trả
Giao hàng: {ShippingInfo}
Sau bán: {AfterSalesPolicy}

## 6. CTA
Inbox / thêm giỏ ngay trong live nhé!

---
Provider: {Provider} · Status: {Status}";
    }

    private static string Truncate(string text, int max)
    {
        // A blank description gets placeholder text. Otherwise the trimmed text is cut to max
        // characters plus an ellipsis, so a 300-character text with max 280 becomes 280 characters
        // and "…".
        if (string.IsNullOrWhiteSpace(text)) return "(Chưa có mô tả — hãy điền tay)";
        var t = text.Trim();
        return t.Length <= max ? t : t[..max] + "…";
    }
}
