/*
 * Holds the bindable state for the home shell: the active hub section, the sidebar plan and usage
 * readouts, the AI studio labels and the Explore tab captions. Each field has
 * [ObservableProperty], so the CommunityToolkit generator emits a public property that raises
 * PropertyChanged when set. Bindings must use those generated properties, not the fields. Most
 * text starts from class constants, so labels show before any data arrives.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// ViewModel vùng nội dung — Home shell + Explore.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Picks which hub section is active and starts at Home.
    /// </summary>
    [ObservableProperty]
    private HomeHubSection _homeHubSection = HomeHubSection.Home;

    [ObservableProperty] private bool _isExploreAvatarLoading;

    [ObservableProperty] private bool _showContactModal;

    /// <summary>
    /// These four labels have no initializer, so they stay null until assigned.
    /// </summary>
    [ObservableProperty] private string _navHomeLabel;
    [ObservableProperty] private string _navAiStudioLabel;
    [ObservableProperty] private string _navExploreLabel;
    [ObservableProperty] private string _openGuideLabel;

    [ObservableProperty]
    private string _sidebarPlanTitle = PlanTagLiteral;
    [ObservableProperty]
    private string _sidebarUsageLabel = UsageCreditLabel;
    [ObservableProperty] private string _sidebarPlanName = PlanNameDefault;
    /// <summary>
    /// Credits and sessions start as "∞", and progress starts at 1 (a full bar), so usage reads as
    /// unlimited until real values replace them.
    /// </summary>
    [ObservableProperty] private string _sidebarCreditsText = "∞";
    [ObservableProperty] private double _sidebarCreditsProgress = 1;
    [ObservableProperty] private string _sidebarSessionsText = "∞";
    [ObservableProperty] private string _sidebarCreditsNumber = "∞";
    [ObservableProperty] private string _sidebarSessionsNumber = "∞";
    [ObservableProperty]
    private string _sidebarCreditsLabel = CreditLabel;
    [ObservableProperty]
    private string _sidebarSessionsLabel = SessionLabel;
    [ObservableProperty] private string _aiStudioHeader = AiStudioHeaderLiteral;
    [ObservableProperty] private string _aiStudioHeaderSub = AiStudioHeaderSubLiteral;
    [ObservableProperty] private string _aiStudioLinkPlaceholder = AiStudioLink;
    [ObservableProperty] private string _aiStudioOrLabel = OrLiteral;

    /// <summary>Link dịch vụ (phục vụ mở trình duyệt).</summary>
    [ObservableProperty] private string _aiStudioProductLink = AiStudioLink;
    /// <summary>
    /// Starts empty, so no status text shows until one is set.
    /// </summary>
    [ObservableProperty] private string _aiStudioStatus = string.Empty;
    [ObservableProperty]
    private string _aiStudioCreateAvatarLabel = CreateLive3DLabel;
    [ObservableProperty] private string _aiStudioCreateDecorLabel = CreateLive2DLabel;
    [ObservableProperty] private string _aiStudioCreateScriptLabel = CreateScriptLabel;
    [ObservableProperty] private string _aiStudioCreateAvatarHint = CreateLive3DHintLiteral;
    [ObservableProperty] private string _aiStudioCreateDecorHint = CreateLive2DHintLiteral;
    [ObservableProperty] private string _aiStudioCreateScriptHint = CreateScriptHintLiteral;
    [ObservableProperty] private string _aiStudioAnalyzeLabel = AnalyzeVideoLabel;
    /// <summary>
    /// The Explore tabs reuse the Live3D and Live2D watch labels as their captions.
    /// </summary>
    [ObservableProperty] private string _exploreTabLiveLabel = WatchLive3DLabel;
    [ObservableProperty] private string _exploreTabAvatarLabel = WatchLive2DLabel;
}
