/*
 * Defines immutable records that carry an imported product draft and its media, plus small
 * view-model rows for FAQ entries and image tiles whose computed properties drive completeness
 * checks and TVC labels.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Currency and Status are optional and default to null when a caller omits them.
/// </summary>
public sealed record ApiProductImportDraft(
    string Platform,
    string ExternalId,
    string SourceUrl,
    string MatchedProductId,
    string Name,
    string Category,
    string PriceLabel,
    int PriceAmount,
    string Promotion,
    string Description,
    IReadOnlyList<string> SellingPoints,
    string ShippingInfo,
    string AfterSalesPolicy,
    string Variants,
    bool NeedsReview,
    string Warning,
    string Provider,
    IReadOnlyList<ApiProductBriefMedia> Media,
    string? Currency = null,
    string? Status = null);

public sealed record ApiProductBriefMedia(
    string Id,
    string Kind,
    string Url,
    string Role,
    string LocalPath,
    string Caption);

/// <summary>Một dòng FAQ trong form thêm sản phẩm (câu hỏi + hướng trả lời AI).</summary>
public sealed partial class ProductFaqRowVm : ObservableObject
{
    [ObservableProperty]
    private string _question = "";

    [ObservableProperty]
    private string _answer = "";

    /// <summary>
    /// Whitespace-only text counts as empty, so a row whose Question is "  " is incomplete whatever
    /// its answer.
    /// </summary>
    public bool IsComplete => Question.Trim().Length > 0 && Answer.Trim().Length > 0;
}

/// <summary>Ảnh sản phẩm kèm dấu — cover / phần của TVC (tap trên card).</summary>
public sealed record ProductImageTileVm(
    string Url,
    bool IsCover,
    bool IsLocal,
    int TvcNumber = 0,
    bool IsTvcOnly = false,
    bool IsVideo = false,
    string Name = "")
{
    /// <summary>
    /// A video counts as TVC even when TvcNumber is 0.
    /// </summary>
    public bool IsTvc => TvcNumber > 0 || IsVideo;
    public bool IsImage => !IsVideo;
    /// <summary>
    /// Video takes precedence over the number; for images, 1 gives the sample label and 3 gives
    /// "TVC 3".
    /// </summary>
    public string TvcLabel => IsVideo
        ? "Video TVC"
        : TvcNumber == 1 ? "TVC · mẫu" : $"TVC {TvcNumber}";
}
