/*
 * Holds the backing fields for the session panel and settings navigation state of the shell view
 * model. The CommunityToolkit source generator turns each [ObservableProperty] field into a public
 * property that raises change notifications for data binding. Two of these fields also make the
 * save-session command re-check whether it can run.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private string _streamKeyExpiryText;

    [ObservableProperty]
    private bool _streamKeyExpired;

    [ObservableProperty]
    private string _goLivePlatformNotice;

    [ObservableProperty]
    private string _nowPlayingKindLabel;

    [ObservableProperty]
    private string _nowPlayingProductName;

    /// <summary>
    /// Typed as a nullable ImageSource, so bindings must tolerate the now-playing clip thumbnail
    /// being absent.
    /// </summary>
    [ObservableProperty]
    private ImageSource? _nowPlayingClipThumb;

    [ObservableProperty]
    private string _liveScriptReplyMode;

    [ObservableProperty]
    private string _liveScriptPlayOrder;

    [ObservableProperty]
    private string _sessionDiagramNowLabel;

    [ObservableProperty]
    private string _sessionDiagramNextLabel;

    [ObservableProperty]
    private bool _showSessionProductLibrary;

    [ObservableProperty]
    private bool _isSessionProductLibraryLoading;

    [ObservableProperty]
    private string _sessionProductLibrarySearch;

    [ObservableProperty]
    private string _sessionProductLibraryStatus;

    /// <summary>
    /// Setting this through its generated property raises CanExecuteChanged on SaveSessionCommand,
    /// so bound save controls re-query their enabled state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSessionCommand))]
    private bool _hasUnsavedSessionChanges;

    /// <summary>
    /// Does the same as the unsaved-changes flag, so a change to either flag refreshes the save
    /// command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSessionCommand))]
    private bool _isSavingSession;

    /// <summary>
    /// The settings navigation entries are plain observable strings, one per settings section, from
    /// general through advanced.
    /// </summary>
    [ObservableProperty]
    private string _settingsNavGeneral;

    [ObservableProperty]
    private string _settingsNavAppearance;

    [ObservableProperty]
    private string _settingsNavStream;

    [ObservableProperty]
    private string _settingsNavOutput;

    [ObservableProperty]
    private string _settingsNavAudio;

    [ObservableProperty]
    private string _settingsNavVideo;

    [ObservableProperty]
    private string _settingsNavHotkeys;

    [ObservableProperty]
    private string _settingsNavAi;

    [ObservableProperty]
    private string _settingsNavHost;

    [ObservableProperty]
    private string _settingsNavAdvanced;
}
