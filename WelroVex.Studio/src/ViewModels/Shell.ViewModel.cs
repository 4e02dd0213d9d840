/*
 * Holds bindable view state for the shell: display labels for the sources, layer, text-to-speech,
 * script and comments sections, plus status texts and a few flags. Each [ObservableProperty] field
 * gets a generated public property named without the underscore and upper-cased (for example
 * FrameLabel), whose setter raises PropertyChanged when the value changes. The class must stay
 * partial so that generated code can merge into it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Script;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private string _frameLabel;

    [ObservableProperty]
    private string _setAsBackgroundLabel;

    [ObservableProperty]
    private string _showDecorMediaLabel;

    [ObservableProperty]
    private string _sourcesLabel;

    [ObservableProperty]
    private string _sourcesHintLabel;

    [ObservableProperty]
    private string _addSourceLabel;

    [ObservableProperty]
    private string _changeAvatarLabel;

    /// <summary>
    /// Starts false until it is set.
    /// </summary>
    [ObservableProperty]
    private bool _isSourcesAddPopupOpen;

    [ObservableProperty]
    private string _layerVisibilityLabel;

    [ObservableProperty]
    private string _layerLockLabel;

    [ObservableProperty]
    private string _moveUpLabel;

    [ObservableProperty]
    private string _moveDownLabel;

    [ObservableProperty]
    private string _moveLeftLabel;

    [ObservableProperty]
    private string _moveRightLabel;

    [ObservableProperty]
    private string _centerLayerLabel;

    [ObservableProperty]
    private string _ttsSectionLabel;

    [ObservableProperty]
    private string _ttsPreviewLabel;

    [ObservableProperty]
    private string _speakTtsLabel;

    /// <summary>
    /// Generated TtsDraft holds editable text rather than a fixed label, and it starts null because
    /// no initializer is given.
    /// </summary>
    [ObservableProperty]
    private string _ttsDraft;

    [ObservableProperty]
    private string _ttsStatusText;

    [ObservableProperty]
    private string _scriptSectionLabel;

    [ObservableProperty]
    private string _runScriptLabel;

    [ObservableProperty]
    private string _stopScriptLabel;

    [ObservableProperty]
    private string _saveScriptLabel;

    [ObservableProperty]
    private string _addPartLabel;

    [ObservableProperty]
    private string _scriptStatusText;

    /// <summary>
    /// Null means no script part is selected, and the generated SelectedScriptPart setter raises
    /// change notification when it is set to null too.
    /// </summary>
    [ObservableProperty]
    private ScriptPart? _selectedScriptPart;

    [ObservableProperty]
    private string _commentsSectionLabel;

    [ObservableProperty]
    private string _approveReplyLabel;

    [ObservableProperty]
    private string _rejectReplyLabel;

    [ObservableProperty]
    private string _commentStatusText;

    [ObservableProperty]
    private string _youtubeChatStatusText;

    /// <summary>
    /// Starts false until it is set.
    /// </summary>
    [ObservableProperty]
    private bool _youtubeLinked;
}
