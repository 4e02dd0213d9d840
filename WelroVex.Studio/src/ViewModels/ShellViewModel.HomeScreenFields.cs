/*
 * Holds the shell's bindable home-screen state: fixed display text, greeting and clock strings,
 * template and avatar filter selections, the selected session card, a rename-session dialog, and
 * fields for setting a new password at login. Each private field is turned by the CommunityToolkit
 * source generator into a public property that raises change notifications whenever it is assigned
 * a different value, so bound views refresh on their own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The generated property takes the field name with its first letter capitalized, such as
    /// DiscoverTemplatesLabel, and bindings must use that name.
    /// </summary>
    [ObservableProperty]
    private string discoverTemplatesLabel = "Discover Templates";

    [ObservableProperty]
    private string createSessionLabel = "Create New Session";

    [ObservableProperty]
    private string guideLabel = "Guide";

    [ObservableProperty]
    private string guideBody = "Open the website for product walkthroughs, or use Support to open a ticket with the release team.";

    [ObservableProperty]
    private string contactLabel = "Contact Us";

    [ObservableProperty]
    private string contactBody = "Your account includes a priority support queue. Corvane and your customer-success team reply on business days, 9:00–18:00 KST. Urgent: sales@corvane.example.";

    [ObservableProperty]
    private string contactEmail = "sales@corvane.example";

    [ObservableProperty]
    private string contactHours = "Mon–Fri 9:00–18:00 KST";

    [ObservableProperty]
    private string contactOnlineLabel = "ONLINE";

    [ObservableProperty]
    private string greetingText = "Good late night, demouser 👋";

    /// <summary>
    /// Kept as preformatted text rather than a time value, so views show whatever string is
    /// assigned.
    /// </summary>
    [ObservableProperty]
    private string homeClockText = "23:50:20";

    [ObservableProperty]
    private string exploreMoreLabel = "Explore more";

    [ObservableProperty]
    private string avatarSamplesLabel = "AVATAR SAMPLES";

    [ObservableProperty]
    private string voiceSamplesLabel = "VOICE SAMPLES";

    [ObservableProperty]
    private string enterSessionLabel = "Enter session";

    [ObservableProperty]
    private string deleteSessionLabel = "Delete session";

    [ObservableProperty]
    private string useTemplateLabel = "Use Template";

    [ObservableProperty]
    private string viewTemplateLabel = "View";

    /// <summary>
    /// Every filter selection starts at All.
    /// </summary>
    [ObservableProperty]
    private HomeAspectFilterOption selectedTemplateAspectFilter = HomeAspectFilterOption.All;

    [ObservableProperty]
    private HomeIndustryFilterOption selectedTemplateIndustryFilter = HomeIndustryFilterOption.All;

    [ObservableProperty]
    private HomeAvatarFilterOption selectedAvatarGenderFilter = HomeAvatarFilterOption.All;

    /// <summary>
    /// Gender and age share the HomeAvatarFilterOption type, so both filters draw from the same set
    /// of options.
    /// </summary>
    [ObservableProperty]
    private HomeAvatarFilterOption selectedAvatarAgeFilter = HomeAvatarFilterOption.All;

    /// <summary>
    /// Starts null, meaning no session card is selected.
    /// </summary>
    [ObservableProperty]
    private HomeSessionCardVm? selectedSession;

    [ObservableProperty]
    private bool showRenameSessionModal;

    [ObservableProperty]
    private string renameSessionTitle = "Rename session";

    /// <summary>
    /// Starts as an empty string rather than null, so a bound text box always has text to show.
    /// </summary>
    [ObservableProperty]
    private string renameSessionDraft = string.Empty;

    [ObservableProperty]
    private bool isHomeDataLoading;

    /// <summary>
    /// Nullable, with a starting value of "CUSTOMER".
    /// </summary>
    [ObservableProperty]
    private string? staffRole = "CUSTOMER";

    [ObservableProperty]
    private bool loginNeedsNewPassword;

    /// <summary>
    /// Both new-password fields start empty.
    /// </summary>
    [ObservableProperty]
    private string loginNewPassword = string.Empty;

    [ObservableProperty]
    private string loginNewPasswordConfirm = string.Empty;

    [ObservableProperty]
    private string renameSessionFieldLabel = "Session name";

    [ObservableProperty]
    private string renameSessionConfirmLabel = "Save";
}
