using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

/// <summary>Lọc theo ngành.</summary>
public sealed partial class HomeIndustryFilterOption : ObservableObject
{
    public HomeIndustryFilterOption(string value, string label)
    {
        Value = value;
        Label = label;
    }

    /// <summary>No industry filter: the value is null.</summary>
    public static HomeIndustryFilterOption All { get; } = new(null!, "Tất cả");

    public string Value { get; }
    public string Label { get; }

    /// <summary>
    /// Only selection is observable, so a bound chip can toggle it while Value and Label stay
    /// fixed.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}

/// <summary>Lọc theo loại avatar.</summary>
public sealed class HomeAvatarFilterOption
{
    public HomeAvatarFilterOption(string value, string label)
    {
        Value = value;
        Label = label;
    }

    /// <summary>No filter: the value is null.</summary>
    public static HomeAvatarFilterOption All { get; } = new(null!, "Tất cả");

    public string Value { get; }
    public string Label { get; }
}
