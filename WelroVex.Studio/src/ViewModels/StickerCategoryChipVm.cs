/*
 * A sticker category filter chip with a fixed code and label, whose IsSelected raises change
 * notices when toggled.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

/// <summary>Chip lọc danh mục sticker.</summary>
public sealed partial class StickerCategoryChipVm : ObservableObject
{
    public StickerCategoryChipVm(string code, string label)
    {
        Code = code;
        Label = label;
    }

    public string Code { get; }
    public string Label { get; }

    [ObservableProperty] private bool _isSelected;
}
