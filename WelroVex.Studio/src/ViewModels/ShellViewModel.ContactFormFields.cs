/*
 * Holds bindable state for the shell's explore header, the contact-support form, the home sidebar
 * and the home filters, as one part of the partial ShellViewModel. The CommunityToolkit.Mvvm
 * source generator turns each field marked ObservableProperty into a public property with the
 * PascalCase name, such as ContactFormEmail from contactFormEmail, which raises PropertyChanged
 * when its value changes. Views bind to those generated properties, not to the fields. Input
 * fields start empty, label fields start with English text, and the filters start at All.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Web;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WelroVex.Studio.Domain;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private string exploreTabVoiceLabel = "TTS";

    [ObservableProperty]
    private string exploreFeatureTitle = "Voice Generation";

    [ObservableProperty]
    private string exploreFeatureSubtitle = "Synthesize speech or clone a voice";

    /// <summary>
    /// Nullable and unset at construction, so anything bound to the generated property receives
    /// null until a value is assigned.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.ImageSource? exploreFeatureImage;

    [ObservableProperty]
    private string contactModalTitle = "Contact Support";

    [ObservableProperty]
    private string contactModalSubtitle = "Fill out the details below to reach our support team. We'll get back to you as soon as possible.";

    /// <summary>
    /// The user-entered form values start as empty strings rather than null.
    /// </summary>
    [ObservableProperty]
    private string contactFormName = string.Empty;

    [ObservableProperty]
    private string contactFormEmail = string.Empty;

    [ObservableProperty]
    private string contactFormSubject = string.Empty;

    [ObservableProperty]
    private string contactFormMessage = string.Empty;

    /// <summary>
    /// The question and the user's answer both start empty until a value is assigned.
    /// </summary>
    [ObservableProperty]
    private string contactCaptchaQuestion = string.Empty;

    [ObservableProperty]
    private string contactCaptchaInput = string.Empty;

    [ObservableProperty]
    private string contactFormStatus = string.Empty;

    [ObservableProperty]
    private string contactSendLabel = "Send Message";

    [ObservableProperty]
    private string contactNameLabel = "Your Name";

    [ObservableProperty]
    private string contactSubjectLabel = "Subject";

    [ObservableProperty]
    private string contactMessageLabel = "Message";

    [ObservableProperty]
    private string contactCaptchaLabel = "Security Check";

    [ObservableProperty]
    private string contactPhoneLabel = "Phone";

    [ObservableProperty]
    private string contactPhone = "+1 (555) 010-0000";

    [ObservableProperty]
    private string contactWebsiteLabel = "Website";

    [ObservableProperty]
    private string contactWebsite = "www.support-site.example";

    /// <summary>
    /// Starts false, and setting it through the generated property notifies bindings.
    /// </summary>
    [ObservableProperty]
    private bool isSendingContact;

    [ObservableProperty]
    private bool isHomeSidebarCollapsed;

    /// <summary>
    /// These initializers run once when the view model is constructed. A later change to the lookup
    /// result does not reach these properties unless they are reassigned.
    /// </summary>
    [ObservableProperty]
    private string sidebarCollapseTooltip = NotificationWindowModel.GetLocalized("Sidebar.Collapse.Tooltip", "Collapse Sidebar");

    [ObservableProperty]
    private string sidebarExpandTooltip = NotificationWindowModel.GetLocalized("Sidebar.Expand.Tooltip", "Expand Sidebar");

    [ObservableProperty]
    private string navScriptsLabel = NotificationWindowModel.GetLocalized("Nav.Scripts", "Scripts");

    [ObservableProperty]
    private string navAvatarsLabel = NotificationWindowModel.GetLocalized("Nav.Avatars", "Avatars");

    [ObservableProperty]
    private string navProductsLabel = NotificationWindowModel.GetLocalized("Nav.Products", "Products");

    [ObservableProperty]
    private string navVoicesLabel = NotificationWindowModel.GetLocalized("Nav.Voices", "Voices");

    /// <summary>
    /// All three filters share the HomeAvatarFilterOption type and start at its All value.
    /// </summary>
    [ObservableProperty]
    private HomeAvatarFilterOption selectedHomeSessionFilter = HomeAvatarFilterOption.All;

    [ObservableProperty]
    private HomeAvatarFilterOption selectedProductCategoryFilter = HomeAvatarFilterOption.All;

    [ObservableProperty]
    private HomeAvatarFilterOption selectedVoiceGenderOption = HomeAvatarFilterOption.All;
}
