/*
 * View models for the AI copilot screen: selectable product and sticker rows, editable FAQ pairs,
 * and an immutable record bundling a generated live-room setup.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public sealed partial class LibraryProductVm : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public required ApiWorkspaceProduct Product { get; init; }
    public string Name => Product.Name;
    /// <summary>
    /// Only non-blank parts are joined, so a blank price gives just "Toys", both present give "$9 ·
    /// Toys", and neither gives an empty string.
    /// </summary>
    public string Subtitle => string.Join(" · ", new[] { Product.PriceLabel, Product.Category }
        .Where(s => !string.IsNullOrWhiteSpace(s)));
    /// <summary>
    /// If Plan or Script is null, the chain yields null, and null &gt; 0 is false, so the row reads
    /// as having no saved plan.
    /// </summary>
    public bool HasSavedPlan => Product.Plan?.Script?.Count > 0;
}

public sealed partial class AiFaqVm : ObservableObject
{
    [ObservableProperty] private string _question = "";
    [ObservableProperty] private string _answer = "";
}

public sealed partial class StickerOptionVm : ObservableObject
{
    public required string Id { get; init; }
    public required string LocalPath { get; init; }
    public System.Windows.Media.ImageSource? Thumbnail { get; init; }
    [ObservableProperty] private bool _isSelected;
}

/// <summary>
/// Trailing values are optional, defaulting to null or an empty sticker text.
/// </summary>
public sealed record AiLiveRoomResult(
    ProductBriefVm Product,
    string Title,
    string Industry,
    IReadOnlyList<AiScriptSegmentVm> Script,
    IReadOnlyList<AiFaqVm> Faq,
    IReadOnlyList<string> ForbiddenTopics,
    string Headline,
    string PriceTag,
    string PromoBanner,
    string PinnedComment,
    string? BackgroundPath = null,
    string? ProductImagePath = null,
    string? AvatarId = null,
    string? StickerPath = null,
    string StickerText = "",
    IReadOnlyList<ApiAiOfferAsset>? Offers = null);
