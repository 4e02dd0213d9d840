using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MahApps.Metro.IconPacks;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    // --- LIVE script picker --------------------------------------------------

    /// <summary>True when the LIVE script picker popup is open.</summary>
    [ObservableProperty]
    private bool _showLiveScriptPicker;

    /// <summary>True while the LIVE script picker is loading. Drives the
    /// picker's loading overlay.</summary>
    [ObservableProperty]
    private bool _isLiveScriptPickerLoading;

    /// <summary>Status text shown in the LIVE script picker.</summary>
    [ObservableProperty]
    private string _liveScriptPickerStatus = "Click \"Take script\" to load the LIVE575 editor.";

    /// <summary>True while the LIVE Script window is open.</summary>
    [ObservableProperty]
    private bool _isLiveScriptWindowOpen;

    /// <summary>Elapsed live session text.</summary>
    [ObservableProperty]
    private string _liveElapsedText = "live session: inactive";

    /// <summary>True while the avatar library panel is expanded.</summary>
    [ObservableProperty]
    private bool _avatarLibraryExpanded;

    /// <summary>True while the decor library panel is expanded.</summary>
    [ObservableProperty]
    private bool _decorLibraryExpanded;

    /// <summary>True when the avatar library panel shows its expand control.</summary>
    [ObservableProperty]
    private bool _avatarLibraryShowExpand;

    /// <summary>True when the decor library panel shows its expand control.</summary>
    [ObservableProperty]
    private bool _decorLibraryShowExpand;

    /// <summary>Button label for the avatar library Expand / Collapse row.</summary>
    [ObservableProperty]
    private string _expandMediaLabel = "EXPAND";

    /// <summary>Button label for the avatar library Collapse row.</summary>
    [ObservableProperty]
    private string _collapseMediaLabel = "COLLAPSE";

    /// <summary>Button label for the avatar library expand toggle.</summary>
    [ObservableProperty]
    private string _avatarExpandToggleLabel = "EXPAND";

    /// <summary>Button label for the decor library expand toggle.</summary>
    [ObservableProperty]
    private string _decorExpandToggleLabel = "EXPAND";

    /// <summary>Icon kind for the light / dark theme toggle button.</summary>
    [ObservableProperty]
    private PackIconMaterialKind _themeIconKind = PackIconMaterialKind.WeatherSunny;

    /// <summary>Permission tokens granted to the active staff identity.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _staffPermissions = Array.Empty<string>();

    /// <summary>Per-day staff credit ceiling; null when none is configured.</summary>
    [ObservableProperty]
    private int? _staffCreditDailyLimit;

    /// <summary>Today's cumulative staff credit usage.</summary>
    [ObservableProperty]
    private int _staffCreditsUsedToday;

    /// <summary>True when the session lock is held by a different operator.</summary>
    [ObservableProperty]
    private bool _isSessionLockedByOther;

    /// <summary>Name of the operator currently holding the session lock,
    /// or empty when no other holder exists.</summary>
    [ObservableProperty]
    private string _sessionLockHolder = string.Empty;

    /// <summary>Active product editor surface.</summary>
    [ObservableProperty]
    private ProductEditorVm? _productEditor;

    /// <summary>True when the product editor overlay is visible.</summary>
    [ObservableProperty]
    private bool _showProductEditor;

    /// <summary>True while the editor is loading or submitting.</summary>
    [ObservableProperty]
    private bool _productEditorBusy;

    /// <summary>Status banner text for the product editor.</summary>
    [ObservableProperty]
    private string _productEditorStatus = "Open a click id to edit.";

    /// <summary>True when the JSON import surface is visible.</summary>
    [ObservableProperty]
    private bool _showProductImport;

    /// <summary>Which step of the JSON import flow the sidebar is on.</summary>
    [ObservableProperty]
    private string _productImportStep = "idle";

    /// <summary>True while the import worker is firing preview or execute.</summary>
    [ObservableProperty]
    private bool _productImportBusy;

    /// <summary>Status text for the product import.</summary>
    [ObservableProperty]
    private string _productImportStatus = "Load a client's JSON export to update products from the desktop.";

    /// <summary>Filename shown after the user picks a JSON.</summary>
    [ObservableProperty]
    private string _productImportFileName = string.Empty;

    /// <summary>Latest preview response.</summary>
    [ObservableProperty]
    private ApiProductImportPreview? _productImportPreview;

    /// <summary>Final execute response text.</summary>
    [ObservableProperty]
    private string _productImportResult = string.Empty;

    /// <summary>Filter the per-row preview list to rows with errors.</summary>
    [ObservableProperty]
    private bool _productImportShowErrorsOnly;
}
