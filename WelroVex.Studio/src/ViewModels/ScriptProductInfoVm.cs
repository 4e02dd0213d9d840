namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Card thông tin sản phẩm của AI/mentor — hiện một sản phẩm cụ thể hoặc nhiều sản phẩm.
/// </summary>
public sealed record ScriptProductInfoVm(
    string Name,
    string Subtitle,
    string PriceLabel,
    string LivePriceLabel,
    string CountLabel,
    IReadOnlyList<string> Kinds,
    string Description,
    string ImageUrl,
    bool IsProduct)
{
    /// <summary>
    /// Whitespace-only labels count as absent, so the card hides that row instead of showing a
    /// blank.
    /// </summary>
    public bool HasPrice => !string.IsNullOrWhiteSpace(PriceLabel);
    public bool HasLivePrice => !string.IsNullOrWhiteSpace(LivePriceLabel);
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
    public bool HasKinds => Kinds.Count > 0;
}
