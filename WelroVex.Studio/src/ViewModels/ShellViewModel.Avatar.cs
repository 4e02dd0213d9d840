/*
 * Declares bindable state for the shell view model as private fields marked [ObservableProperty],
 * which the CommunityToolkit.Mvvm source generator turns into public PascalCase properties that
 * raise PropertyChanging and PropertyChanged only when a new value differs from the old one. The
 * class must stay partial so the generated members merge into it.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Broadcast;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Holds this default text until other code assigns a status.
    /// </summary>
    [ObservableProperty]
    private string avatarPickerStatus = "Avatar isn't selected";

    /// <summary>
    /// The default of 0 selects the first filter entry.
    /// </summary>
    [ObservableProperty]
    private int avatarPickerFilterIndex;

    [ObservableProperty]
    private AvatarPickerItemVm? selectedAvatarPickerItem;

    [ObservableProperty]
    private string? avatarPickerPreviewPath;

    [ObservableProperty]
    private string avatarPickerPreviewTitle = "Select an avatar to preview";

    [ObservableProperty]
    private string avatarPickerPreviewMeta = "";

    [ObservableProperty]
    private string studioBoundAvatarName = "";

    [ObservableProperty]
    private string studioBoundAvatarAge = "";

    [ObservableProperty]
    private string studioBoundAvatarGender = "";

    [ObservableProperty]
    private string studioBoundAvatarIndustry = "";

    /// <summary>
    /// WPF ImageSource is a DispatcherObject, so an unfrozen instance must be set from the thread
    /// that created it.
    /// </summary>
    [ObservableProperty]
    private ImageSource? studioBoundAvatarThumb;

    [ObservableProperty]
    private string studioBoundAvatarInitials = "";

    [ObservableProperty]
    private AvatarProductGroupVm? selectedAvatarGroup;

    [ObservableProperty]
    private CreateAvatarMediaItemVm? selectedAvatarVideo;

    [ObservableProperty]
    private AvatarProductDetailVm? avatarProductDetail;

    [ObservableProperty]
    private ClipProductOption? selectedAvatarVideoProduct;

    [ObservableProperty]
    private ClipKindOption? selectedAvatarVideoKind;

    [ObservableProperty]
    private bool avatarVideoBusy;

    [ObservableProperty]
    private string avatarVideoStatus = "Choose an avatar, then add a video.";

    [ObservableProperty]
    private bool canEditClipTranscript;

    /// <summary>
    /// Setting this also raises PropertyChanged for ShowAvatarProductRows, so bindings on that
    /// dependent property refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAvatarProductRows))]
    private bool isAvatarScriptView;

    [ObservableProperty]
    private string avatarScriptViewSummary = "";

    [ObservableProperty]
    private string broadcastMode = "";

    [ObservableProperty]
    private CameraDevice? selectedCameraDevice;

    [ObservableProperty]
    private string goLivePolicyTitle = "";

    [ObservableProperty]
    private string goLivePolicyNotes = "";

    [ObservableProperty]
    private string goLivePolicySourceUrl = "";

    [ObservableProperty]
    private bool goLivePolicyOverride;

    [ObservableProperty]
    private bool goLiveAiApproved;

    [ObservableProperty]
    private bool showGoLiveAiApproval;

    /// <summary>
    /// Starts at 0, the first teleprompter position.
    /// </summary>
    [ObservableProperty]
    private int teleprompterIndex;

    [ObservableProperty]
    private bool showTeleprompter;
}
