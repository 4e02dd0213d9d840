/*
 * Holds the observable state for the avatar setup panel, which covers tab choice, chroma key
 * values, picture filter, LUT and crop, along with list-view toggles, voice host status and a
 * renewal notice, and forwards changes to dependent properties. CommunityToolkit.Mvvm generates a
 * public property for each [ObservableProperty] field and calls the matching partial On...Changed
 * hook after a change. Derived properties only refresh in bindings because these hooks and
 * [NotifyPropertyChangedFor] raise them by name.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Setting the tab string raises change notices for the three AvatarTabIs... flags as well, so
    /// views bound to those flags update without extra code.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AvatarTabIsGeneral))]
    [NotifyPropertyChangedFor(nameof(AvatarTabIsChroma))]
    [NotifyPropertyChangedFor(nameof(AvatarTabIsPicture))]
    private string avatarSetupTab = "general"; // "general" | "chroma" | "picture"
    [ObservableProperty] private double chromaOpacity = 100;
    [ObservableProperty] private double chromaContrast = 1.2;
    [ObservableProperty] private double chromaBrightness = 0.0;
    [ObservableProperty] private double chromaGamma = 1.0;
    [ObservableProperty] private bool loopCrossfade;

    // 画風フィルター
    [ObservableProperty] private double filterBrightness = 0.0;
    [ObservableProperty] private double filterContrast = 1.0;
    [ObservableProperty] private double filterSaturation = 1.0;
    [ObservableProperty] private double filterGamma = 1.0;
    [ObservableProperty] private double filterHueShift = 0.0;
    [ObservableProperty] private double filterSharpness = 0.0;

    // 3DLUT
    [ObservableProperty] private double filterLutAmount = 100;
    [ObservableProperty] private string filterLutCustomPath = "";

    // クロップ (px)
    [ObservableProperty] private int filterCropLeft = 0;
    [ObservableProperty] private int filterCropTop = 0;
    [ObservableProperty] private int filterCropRight = 0;
    [ObservableProperty] private int filterCropBottom = 0;
    /// <summary>
    /// LutChoices must be static and hold at least one entry, because this initializer runs before
    /// the constructor and indexes it. The first option is the default LUT.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLutCustom))]
    [NotifyPropertyChangedFor(nameof(HasLut))]
    private SettingsOption selectedLut = LutChoices[0];

    /// <summary>
    /// Each list page has its own toggle, so switching one page's view mode leaves the others
    /// unchanged.
    /// </summary>
    [ObservableProperty] private bool isSessionsListView;
    [ObservableProperty] private bool isScriptsListView;
    [ObservableProperty] private bool isAvatarsListView;
    [ObservableProperty] private bool isProductsListView;
    [ObservableProperty] private bool isVoicesListView;

    [ObservableProperty] private ApiAiVoice? hostVoice;

    [ObservableProperty] private bool isVoiceHostRunning;
    [ObservableProperty] private bool isVoiceSpeaking;
    /// <summary>
    /// Both the current line and the host status re-raise LipsyncFooterText, so a footer binding
    /// re-reads after either one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LipsyncFooterText))]
    private string voiceNowLine = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LipsyncFooterText))]
    private string voiceHostStatus = "";
    [ObservableProperty] private string voiceSayText = "";

    [ObservableProperty] private string? renewalNotice;
    /// <summary>
    /// No attribute notifies HasRenewalNotice, so this hook raises it on every change of the
    /// notice, including a change to null.
    /// </summary>
    partial void OnRenewalNoticeChanged(string? value) => OnPropertyChanged(nameof(HasRenewalNotice));

    /// <summary>
    /// A null brief hides the brief panel. RelayCommand does not re-check CanExecute on its own, so
    /// the analyze command is re-queried here and whenever the analyzing flag changes.
    /// </summary>
    partial void OnAiStudioProductBriefChanged(ProductBriefVm? value)
    {
        ShowAiStudioProductBrief = value != null;
        AnalyzeAiStudioProductLinkCommand.NotifyCanExecuteChanged();
    }

    partial void OnAiStudioAnalyzingChanged(bool value) =>
        AnalyzeAiStudioProductLinkCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Opening or closing the mode chooser also changes whether the global modal host shows, so
    /// that property is raised here.
    /// </summary>
    partial void OnShowAvatarModeChooserChanged(bool value) =>
        OnPropertyChanged(nameof(ShowGlobalModalHost));
    /// <summary>
    /// Every property listed here depends on the avatar mode. A new property that depends on the
    /// mode must be added to this list, or its binding keeps the old value.
    /// </summary>
    partial void OnCreateAvatarModeChanged(string value)
    {
        OnPropertyChanged(nameof(IsLipsyncAvatar));
        OnPropertyChanged(nameof(ShowAvatarScriptButton));
        OnPropertyChanged(nameof(IsVideoAvatar));
        OnPropertyChanged(nameof(CreateAvatarModeLabel));
        OnPropertyChanged(nameof(AvatarVideoKindOptions));
        OnPropertyChanged(nameof(ShowVideoProductPicker));
        OnPropertyChanged(nameof(CreateAvatarModalTitle));
        OnPropertyChanged(nameof(CreateAvatarModalSubtitle));
        OnPropertyChanged(nameof(UnassignedHintTitle));
        OnPropertyChanged(nameof(UnassignedHintText));
    }
}
