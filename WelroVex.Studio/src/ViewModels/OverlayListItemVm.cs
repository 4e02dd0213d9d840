/*
 * A left sidebar list item whose kind, title and colour are fixed at construction. Its Swatch is
 * built once from the hex, with DimGray passed alongside it. Only IsSelected changes later.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

/// <summary>Một mục trong danh sách thông điệp/banner ở thanh trái.</summary>
public partial class OverlayListItemVm : ObservableObject
{
    /// <summary>
    /// Key defaults to empty and can be set only in an object initializer.
    /// </summary>
    public string Key { get; init; } = "";

    public OverlayListItemVm(string kind, string title, string colorHex)
    {
        Kind = kind;
        Title = title;
        ColorHex = colorHex;
        Swatch = Controls.ColorFill.Swatch(colorHex, Colors.DimGray);
    }

    public string Kind { get; }
    public string Title { get; }
    public string ColorHex { get; }
    public Brush Swatch { get; }

    [ObservableProperty]
    private bool _isSelected;
}
