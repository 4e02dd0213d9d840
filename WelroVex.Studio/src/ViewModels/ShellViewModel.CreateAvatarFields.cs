/*
 * Holds the shell's bindable state for the avatar-creation dialog, the clip playback text and the
 * shell labels as plain fields. The CommunityToolkit source generator turns each
 * [ObservableProperty] field into a public property (for example, _createAvatarName becomes
 * CreateAvatarName) that raises PropertyChanged only when the assigned value differs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The default is stored as text rather than as a number or colour, so whatever reads
    /// ChromaTargetCode must parse it.
    /// </summary>
    [ObservableProperty]
    private string _chromaTargetCode = "0x00FF00";
    [ObservableProperty]
    private bool _isSessionProductPopupOpen;

    /// <summary>
    /// Fields without initializers start as null, so bindings show no text until something assigns
    /// them.
    /// </summary>
    [ObservableProperty]
    private string _nowPlayingClipText;

    [ObservableProperty]
    private string _clipQueueStatus;
    [ObservableProperty]
    private bool _showCreateAvatarModal;
    [ObservableProperty]
    private bool _isCreateAvatarDetailMode;
    [ObservableProperty]
    private bool _isCreateAvatarContentLoading;
    [ObservableProperty]
    private bool _createAvatarBusy;
    /// <summary>
    /// The progress starts at 0 and its text at "0%". They are separate properties, so setting one
    /// never updates the other.
    /// </summary>
    [ObservableProperty]
    private double _createAvatarBusyProgress;
    [ObservableProperty]
    private bool _createAvatarBusyIndeterminate;
    [ObservableProperty]
    private string _createAvatarBusyProgressText = "0%";
    [ObservableProperty]
    private string _createAvatarStatus = "";
    [ObservableProperty]
    private string _createAvatarName = "";
    /// <summary>
    /// These fields start on fixed French labels, so any code that compares against them must use
    /// the same strings.
    /// </summary>
    [ObservableProperty]
    private string _createAvatarGender = "Femme";
    [ObservableProperty]
    private string _createAvatarAge = "Jeune adulte";
    [ObservableProperty]
    private string _createAvatarIndustry = "Fitness & Bien-être";
    [ObservableProperty]
    private string _createAvatarVoiceId = "";
    [ObservableProperty]
    private string _createAvatarVoiceLabel = "Aucune voix sélectionnée";
    [ObservableProperty]
    private HomeVoiceSampleVm _createAvatarSelectedVoice;
    [ObservableProperty]
    private string _createAvatarPosterPath = "";
    [ObservableProperty]
    private ImageSource _createAvatarPosterPreview;
    [ObservableProperty]
    private int _createAvatarPreviewEpoch;
    [ObservableProperty]
    private string _createAvatarRatioWarning = "";
    [ObservableProperty]
    private string _createAvatarDetailId = "";
    [ObservableProperty]
    private ClipKindOption _createAvatarRecommendedMode;
    [ObservableProperty]
    private bool _createAvatarRightsConfirmed;

    /// <summary>
    /// Like the clip fields, these shell labels start as null until they are assigned.
    /// </summary>
    [ObservableProperty]
    private string _subtitle;

    [ObservableProperty]
    private string _themeLabel;

    [ObservableProperty]
    private string _themeToggleLabel;

    [ObservableProperty]
    private string _languageLabel;

    [ObservableProperty]
    private string _statusText;

    [ObservableProperty]
    private string _tokensNote;
}
