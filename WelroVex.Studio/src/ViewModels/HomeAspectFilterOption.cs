/*
 * Pairs a HomeAspectFilter value with the label shown for it in the aspect filter; the shared All
 * option covers both orientations.
 */
namespace WelroVex.Studio.ViewModels;

/// <summary>Option shown in the aspect filter.</summary>
public sealed class HomeAspectFilterOption
{
    public HomeAspectFilterOption(HomeAspectFilter value, string label)
    {
        Value = value;
        Label = label;
    }

    /// <summary>Both orientations.</summary>
    public static HomeAspectFilterOption All { get; } = new(HomeAspectFilter.All, "Tất cả");

    public HomeAspectFilter Value { get; }
    public string Label { get; }
}
