/*
 * Holds the observable state for the library picker, layer fit and volume setup, library search
 * and storage display as backing fields. The CommunityToolkit source generator turns each
 * [ObservableProperty] field into a public property that raises PropertyChanged when set, so
 * bindings see updates; for example, _fitFillLabel becomes FitFillLabel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application;
#nullable disable

namespace WelroVex.Studio.ViewModels;
public partial class ShellViewModel : ObservableObject
  {
    /// <summary>
    /// Strings without an initializer start as null because nullable checks are off here; the
    /// search text and the picker title, hint and status start empty instead.
    /// </summary>
    [ObservableProperty]
    
    private string _fitFillLabel;
    [ObservableProperty]
    
    private string _fitFillTip;
    [ObservableProperty]
    
    private string _fitContainLabel;
    [ObservableProperty]
    
    private string _fitContainTip;
    [ObservableProperty]
    
    private string _fitOriginalLabel;
    [ObservableProperty]
    
    private string _fitOriginalTip;
    [ObservableProperty]
    
    private string _fitScaleLabel;
    [ObservableProperty]
    
    private string _fitScaleTip;
    [ObservableProperty]
    
    private string _layerVolumeLabel;
    /// <summary>
    /// The scale is a whole percent starting at 100, while the volume is a double percent starting
    /// at 50.0.
    /// </summary>
    [ObservableProperty]
    private int _layerFitScalePercent = 100;
    [ObservableProperty]
    private double _layerSetupVolumePercent = 50.0;
    [ObservableProperty]
    private bool _layerFitModeIsFill;
    /// <summary>
    /// Of the three fit-mode flags only Contain starts true; these fields alone do not keep the
    /// three exclusive.
    /// </summary>
    [ObservableProperty]
    private bool _layerFitModeIsContain = true;
    [ObservableProperty]
    private bool _layerFitModeIsOriginal;
    [ObservableProperty]
    private bool _layerSetupShowFitChrome;
    [ObservableProperty]
    private bool _layerSetupShowVolume;
    [ObservableProperty]
    
    private string _librarySearchText = "";
    [ObservableProperty]
    
    private string _libraryAvatarMode;
    [ObservableProperty]
    private bool _isLibraryProductsLoading;
    [ObservableProperty]
    
    private string _libraryStatus;
    [ObservableProperty]
    
    private string _navLibraryLabel;
    [ObservableProperty]
    private bool _showLibraryPicker;
    [ObservableProperty]
    
    private string _libraryPickerTitle = string.Empty;
    [ObservableProperty]
    
    private string _libraryPickerHint = string.Empty;
    [ObservableProperty]
    private bool _libraryPickerIsAvatar;
    [ObservableProperty]
    private bool _libraryPickerBusy;
    [ObservableProperty]
    
    private string _libraryPickerStatus = string.Empty;
    [ObservableProperty]
    private ShellViewModel.LibraryPickerMediaFilter _libraryPickerFilter = ShellViewModel.LibraryPickerMediaFilter.All;
    [ObservableProperty]
    private MediaCardVm _selectedLibraryPickerItem;
    /// <summary>
    /// The default sticker grid is 4 columns of 96-unit cells, so it is 384 units wide before any
    /// spacing.
    /// </summary>
    [ObservableProperty]
    private double _libraryPickerStickerCellSize = 96.0;
    [ObservableProperty]
    private int _libraryPickerStickerColumns = 4;
    [ObservableProperty]
    
    private string _libraryStorageLabel;
    [ObservableProperty]
    private double _libraryStoragePercent;
    [ObservableProperty]
    private bool _libraryStorageWarning;
  }
