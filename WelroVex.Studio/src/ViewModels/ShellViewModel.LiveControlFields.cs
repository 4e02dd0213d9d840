/*
 * Holds the observable state behind the shell view model's campaign editor, host tabs, live
 * control panel and layout. Each [ObservableProperty] field becomes a generated property that
 * raises PropertyChanged when set. [NotifyPropertyChangedFor] also raises change notices for the
 * named derived properties, so bindings to those refresh in the same step. None of these fields
 * runs any logic of its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    [ObservableProperty] private double _compareChartDuration;
    /// <summary>
    /// Campaign editor inputs are held as raw strings, numeric targets included, and all start
    /// empty.
    /// </summary>
    [ObservableProperty] private string _campaignEditTitle = "";
    [ObservableProperty] private string _campaignEditName = "";
    [ObservableProperty] private string _campaignEditStart = "";
    [ObservableProperty] private string _campaignEditEnd = "";
    [ObservableProperty] private string _campaignEditTargetOrders = "";
    [ObservableProperty] private string _campaignEditTargetGmv = "";
    [ObservableProperty] private string _campaignEditNote = "";

    /// <summary>
    /// Setting the status also notifies HasCampaignEditStatus, so anything bound to that flag stays
    /// in step with the text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCampaignEditStatus))]
    private string _campaignEditStatus = "";

    /// <summary>
    /// The tab starts at "review", and each change sends five extra notices: one per tab flag plus
    /// PlaylistTabIsVideo.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHostReviewTab))]
    [NotifyPropertyChangedFor(nameof(IsHostFeedTab))]
    [NotifyPropertyChangedFor(nameof(IsHostInsightTab))]
    [NotifyPropertyChangedFor(nameof(IsHostControlTab))]
    [NotifyPropertyChangedFor(nameof(PlaylistTabIsVideo))]
    private string _hostTab = "review";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HostPauseTip))]
    private bool _isHostPaused;

    [ObservableProperty] private bool _isAvatarClipsPopupOpen;
    [ObservableProperty] private string _nextProductLabel = "";
    [ObservableProperty] private bool _showLiveControlModal;

    /// <summary>
    /// The reply mode starts at "manual" and raises LiveControlReplyIsAuto on change; the voice
    /// mode below follows the same pattern.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveControlReplyIsAuto))]
    private string _liveControlReplyMode = "manual";

    [ObservableProperty] private int _liveControlReplyRate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveControlVoiceIsAuto))]
    private string _liveControlVoiceMode = "manual";

    [ObservableProperty] private int _liveControlVoiceRate;
    [ObservableProperty] private bool _liveControlAutoSwitch;
    [ObservableProperty] private bool _liveControlInsertVoice;
    /// <summary>
    /// The clip volume is stored as the string "50", not as a number.
    /// </summary>
    [ObservableProperty] private string _liveControlClipVolume = "50";
    [ObservableProperty] private bool _liveControlAssistant;
    [ObservableProperty] private bool _isLiveOutputOpen;

    /// <summary>
    /// The tier starts at LiveStudio.LayoutTierFull, and each change refreshes the five layout
    /// flags and AvatarHostVisibleClips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLiveLayoutWide))]
    [NotifyPropertyChangedFor(nameof(IsLiveLayoutMedium))]
    [NotifyPropertyChangedFor(nameof(IsLiveLayoutNarrow))]
    [NotifyPropertyChangedFor(nameof(IsLiveLayoutNotNarrow))]
    [NotifyPropertyChangedFor(nameof(IsLiveLayoutNotWide))]
    [NotifyPropertyChangedFor(nameof(AvatarHostVisibleClips))]
    private string _liveLayoutTier = LiveStudio.LayoutTierFull;

    /// <summary>The live layout tier of a narrow window (the studio workspace sets "wide", "medium" or "narrow").</summary>
    public const string LiveLayoutNarrow = "narrow";

    /// <summary>
    /// The starting value "none" leaves both IsLayerPanelExpanded and IsCommentPanelExpanded to be
    /// derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLayerPanelExpanded))]
    [NotifyPropertyChangedFor(nameof(IsCommentPanelExpanded))]
    private string _rightPanelExpanded = "none";

    /// <summary>
    /// Full chips are shown by default, and each toggle refreshes ShowHubCompactChip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowHubCompactChip))]
    private bool _showHubFullChips = true;

    [ObservableProperty] private bool _isLibraryScriptsLoading;
}
