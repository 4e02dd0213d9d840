/*
 * Holds the shell's bindable state for the account menu, current page, signed-in user, plan
 * display and sign-in form, including the text of that form's labels. Each field marked
 * ObservableProperty gets a generated public property that raises PropertyChanged when its value
 * changes, so bindings update without hand-written setters. The fields start with the guest,
 * free-plan and English text values shown here until other code assigns them.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Services;
using System.Windows;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isAccountMenuOpen;

    /// <summary>
    /// With no initializer, the current page starts at the default value of ShellPage.
    /// </summary>
    [ObservableProperty]
    private ShellPage _currentPage;

    [ObservableProperty]
    private string _currentUserEmail = "guest@app.example";

    /// <summary>
    /// Changing the initials also raises PropertyChanged for UserAvatarBrush, so bindings to that
    /// property re-read it whenever the initials change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UserAvatarBrush))]
    private string _userInitials = "G";

    [ObservableProperty]
    private string _backendPlanLabel = "Free plan";

    [ObservableProperty]
    private string _planBadgeText = "ACTIVE";

    /// <summary>
    /// These plan flags start as false until assigned.
    /// </summary>
    [ObservableProperty]
    private bool _showPlanBadge;

    [ObservableProperty]
    private bool _isFreePlan;

    [ObservableProperty]
    private bool _showUpgradeButton;

    [ObservableProperty]
    private string _upgradeLabel = "Upgrade";

    [ObservableProperty]
    private bool _planBadgeIsAccent;

    /// <summary>
    /// The signed-out page (sign-in form) is showing; MainWindow switches to the fixed login size
    /// while it is true. Set by SyncShellVisibility.
    /// </summary>
    [ObservableProperty]
    private bool _showGuestHome = true;

    [ObservableProperty]
    private string _loginEmail = "";

    [ObservableProperty]
    private string _loginPassword = "";

    /// <summary>
    /// With no initializer, BackendUrl is null until assigned, so code reading it before then must
    /// allow for null.
    /// </summary>
    [ObservableProperty]
    private string _backendUrl;

    [ObservableProperty]
    private string _loginStatus = "Sign in to sync your WelroVex Cloud account.";

    [ObservableProperty]
    private string _loginTitle = "WelroVex Cloud";

    [ObservableProperty]
    private string _loginSubtitle = "Sign in to sync your WelroVex Cloud account and use hosted backend features.";

    [ObservableProperty]
    private string _loginEmailLabel = "Email";

    [ObservableProperty]
    private string _loginPasswordLabel = "Password";

    [ObservableProperty]
    private string _backendUrlLabel = "Backend URL";

    [ObservableProperty]
    private string _loginForgotLabel = "Forgot password?";

    [ObservableProperty]
    private string _loginRegisterPrompt = "Don't have a WelroVex account?";

    [ObservableProperty]
    private string _loginRegisterLabel = "Create one now";

    [ObservableProperty]
    private string _loginLegalPrefix = "By signing in, you agree to the";

    [ObservableProperty]
    private string _loginTermsLabel = "Terms of Service";

    [ObservableProperty]
    private string _loginPrivacyLabel = "Privacy Policy";

    [ObservableProperty]
    private string _loginButtonLabel = "Sign in";

    [ObservableProperty]
    private string _loginKicker = "Welcome back";

    [ObservableProperty]
    private string _loginHeadline = "Sign in to your Welrovex account";

    [ObservableProperty]
    private string _loginDescription = "Access professional tools for your broadcast.";

    /// <summary>
    /// The remaining labels cover the logout, back-to-home and session-selection controls and can
    /// be replaced at run time through their generated setters.
    /// </summary>
    [ObservableProperty]
    private string _logoutLabel = "Logout";

    [ObservableProperty]
    private string _backToHomeLabel = "BACK TO HOME";

    [ObservableProperty]
    private string _sessionSelectLabel = "Session Select";

    [ObservableProperty]
    private string _mySessionsLabel = "MY SESSIONS";
}
