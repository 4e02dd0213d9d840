/*
 * Declares state and data shapes for the shell view model: a mutable record of which cached TVC
 * file a sticker shows and when it switched, two immutable records for replies and count rows, and
 * the backing fields of the live script editor view model. Fields marked ObservableProperty become
 * generated public properties that raise change notifications, and two of them also notify a
 * dependent property.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Services;
using WpfApplication = System.Windows.Application;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    private sealed partial class TvcLayerState
    {
        /// <summary>The product whose TVC list the sticker shows.</summary>
        public Guid? Product { get; set; }
        /// <summary>Position of the shown file in that list.</summary>
        public int Index { get; set; }
        /// <summary>Length of the list when it was last read.</summary>
        public int Count { get; set; }
        /// <summary>The cached file now on the sticker.</summary>
        public string? Path { get; set; }
        /// <summary>When the sticker last switched file.</summary>
        public DateTime SwitchedUtc { get; set; }
        /// <summary>Last play position seen for a video TVC, to notice it looping.</summary>
        public long LastTimeMs { get; set; }
    }

    /// <summary>
    /// Only Text is required; every other member defaults to null, false or zero, so a plain text
    /// reply needs one argument, and as a record it compares by value.
    /// </summary>
    private sealed record HostReply(
        string Text,
        Guid? ProductId = null,
        string? ProductName = null,
        string? Warning = null,
        bool FromCache = false,
        int Credits = 0);

    /// <summary>
    /// Both columns are strings, so the count is carried already formatted for display.
    /// </summary>
    public sealed record DynamicImageCountRow(string Product, string Count);

    public sealed partial class LiveScriptEditorVm : ObservableObject
    {
        /// <summary>
        /// Owning shell view model; readonly, so it is fixed for the editor's lifetime.
        /// </summary>
        private readonly ShellViewModel _shell;
        private RemoteAiAvatarDetail? _avatarDetail;
        private System.Windows.Media.MediaPlayer? _player;
        private string? _contentBaseline;
        private bool _loading;
        private int _avatarLoadGen;

        [ObservableProperty]
        private bool _insertVoiceNextClip;

        /// <summary>
        /// Changing this also raises a change notification for AssistantCaption, so bindings to
        /// that caption refresh.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AssistantCaption))]
        private bool _assistantReply;

        [ObservableProperty]
        private LiveScriptOption _language;

        [ObservableProperty]
        private LiveScriptOption _productLanguage;

        [ObservableProperty]
        private ApiAiVoice? _voice;

        private bool _revertingVoice;

        /// <summary>
        /// As with AssistantReply, setting this also notifies HasAvatar.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasAvatar))]
        private LiveScriptAvatarChoiceVm? _avatar;

        [ObservableProperty]
        private CreateAvatarMediaItemVm? _selectedVideo;

        private AvatarProductGroupVm? _playAllGroup;

        [ObservableProperty]
        private AvatarProductGroupVm? _selectedTab;

        [ObservableProperty]
        private AvatarScriptLineVm? _playingLine;

        private int _syncedFromAvatar;

        private const int MaxScriptLines = 100;
        /// <summary>
        /// 15728640 bytes is 15 × 1024 × 1024, a 15 MiB limit.
        /// </summary>
        private const long MaxAudioFileBytes = 15728640L;
        /// <summary>
        /// File dialog filter written as label|pattern pairs: the first entry lists five audio
        /// extensions, the second matches every file.
        /// </summary>
        private const string AudioFileFilter = "Âm thanh|*.wav;*.mp3;*.m4a;*.aac;*.ogg|Tất cả|*.*";

        private System.Windows.Threading.DispatcherTimer? _lineEndTimer;

        private const int MaxRatePerHour = 600;

        [ObservableProperty]
        private bool _disablePromoReply;

        [ObservableProperty]
        private bool _disableAiReply;

        private IReadOnlyList<ScriptTemplateChoiceVm>? _templateChoices;
        private bool _diagramScheduled;
        private bool _diagramTracking;

        [ObservableProperty]
        private DiagramLaneVm? _pickLane;

        /// <summary>Giá trị SceneVoice.Source — thu từ micro laptop.</summary>
        public const string LocalSource = "local";
    }
}
