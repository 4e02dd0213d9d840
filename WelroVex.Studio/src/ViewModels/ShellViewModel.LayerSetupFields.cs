/*
 * Declares bindable state for a layer setup panel as private fields marked [ObservableProperty],
 * from which the CommunityToolkit source generator builds public properties that raise change
 * notifications. The file holds only state and no logic: labels, visibility flags, popup toggles
 * and text styling values.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Each field here gets a generated property named with a capital first letter, such as
    /// LayerSetupHint. Set the property, not the field, or bound views never receive
    /// PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private string layerSetupHint = null!;

    [ObservableProperty]
    private string layerSetupTitle = null!;

    [ObservableProperty]
    private string layerSetupFileName = null!;

    [ObservableProperty]
    private bool layerSetupShowFileName;

    [ObservableProperty]
    private MahApps.Metro.IconPacks.PackIconMaterialKind layerSetupIconKind;

    [ObservableProperty]
    private string textPresetsLabel = null!;

    [ObservableProperty]
    private string framePresetsLabel = null!;

    [ObservableProperty]
    private string emptyListLabel = null!;

    [ObservableProperty]
    private string fontLabel = null!;

    [ObservableProperty]
    private string fontSizeLabel = null!;

    [ObservableProperty]
    private string alignLabel = null!;

    [ObservableProperty]
    private string outlineLabel = null!;

    [ObservableProperty]
    private string opacityLabel = null!;

    [ObservableProperty]
    private bool layerSetupEmpty;

    [ObservableProperty]
    private bool layerSetupIsAvatar;

    [ObservableProperty]
    private bool layerSetupIsMedia;

    [ObservableProperty]
    private bool layerSetupIsImage;

    [ObservableProperty]
    private bool layerSetupShowSize;

    [ObservableProperty]
    private bool layerSetupIsText;

    [ObservableProperty]
    private bool layerSetupIsFrame;

    [ObservableProperty]
    private bool isTextColorPopupOpen;

    [ObservableProperty]
    private string decorTextOutlineColor = null!;

    [ObservableProperty]
    private int decorTextOutlineSize;

    [ObservableProperty]
    private bool isFrameColorPopupOpen;

    [ObservableProperty]
    private string decorTextFont = null!;

    [ObservableProperty]
    private string decorTextAlign = null!;

    [ObservableProperty]
    private string decorTextVAlign = null!;

    [ObservableProperty]
    private bool decorTextOutline;

    /// <summary>
    /// DecorTextOpacity and DecorTextOpacityPercent are independent fields, and nothing in this
    /// file keeps them in step.
    /// </summary>
    [ObservableProperty]
    private double decorTextOpacity;

    [ObservableProperty]
    private int decorTextOpacityPercent;

    [ObservableProperty]
    private int decorMediaOpacityPercent;

    [ObservableProperty]
    private int decorTextFontSize;

    /// <summary>
    /// Like every bool here, this starts false until assigned.
    /// </summary>
    [ObservableProperty]
    private bool textListEmpty;

    [ObservableProperty]
    private bool frameListEmpty;
}
