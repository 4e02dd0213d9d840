/*
 * Holds the editable state of one line in an avatar script, plus a record describing a selectable
 * avatar mode. Source-generated observable properties raise their own change notifications.
 * Partial On…Changed hooks then re-raise notifications for the computed properties that depend on
 * them, mostly through NotifyVoice. Editing the text of an AI-voiced line discards its existing
 * audio, so the voice has to be made again.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public sealed partial class AvatarScriptLineVm : ObservableObject
{
    /// <summary>
    /// VoiceSource is compared against these exact strings, so any other value makes both IsAi and
    /// IsFile false.
    /// </summary>
    public const string SourceAi = "ai";
    public const string SourceFile = "file";

    [ObservableProperty]
    private int _index;

    [ObservableProperty]
    private string _text = "";

    [ObservableProperty]
    private Guid? _productId;

    [ObservableProperty]
    private string? _productName;

    [ObservableProperty]
    private string _voiceSource = SourceAi;

    [ObservableProperty]
    private string _voiceCode = "";

    [ObservableProperty]
    private string? _voiceName;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string? _localAudioPath;

    [ObservableProperty]
    private bool _hasServerAudio;

    [ObservableProperty]
    private bool _isAudioDirty;

    /// <summary>
    /// ServerId and AudioUpdatedAt are plain properties and raise no change notification.
    /// </summary>
    public string? ServerId { get; set; }

    [ObservableProperty]
    private string? _audioFileName;

    [ObservableProperty]
    private long? _durationMs;

    [ObservableProperty]
    private string _category = "other";

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isLast;

    [ObservableProperty]
    private bool _isGeneratingVoice;

    public DateTimeOffset? AudioUpdatedAt { get; set; }

    /// <summary>
    /// At most one of these three is true: a file line can only show file audio, and AI audio needs
    /// an AI voice. All three are false while a voice is being generated.
    /// </summary>
    public bool ShowAudioActions => !IsFile && !HasAiVoice && !IsGeneratingVoice;
    public bool ShowFileAudio => IsFile && !IsGeneratingVoice;
    public bool ShowAiAudio => HasAiVoice && !IsGeneratingVoice;
    public string AiVoiceLabel => $"Giọng AI · {VoiceName ?? VoiceCode}";
    /// <summary>
    /// For example, 2500 ms shows "2.5 giây" and 3000 ms shows "3 giây"; null or zero shows a dash.
    /// </summary>
    public string DurationLabel => DurationMs is > 0 ? $"{DurationMs.Value / 1000.0:0.#} giây" : "—";

    partial void OnIndexChanged(int value) => OnPropertyChanged(nameof(IndexLabel));

    partial void OnTextChanged(string value) => InvalidateAiAudio();

    partial void OnProductNameChanged(string? value) => OnPropertyChanged(nameof(HasProduct));

    partial void OnVoiceSourceChanged(string value)
    {
        OnPropertyChanged(nameof(IsAi));
        OnPropertyChanged(nameof(IsFile));
        NotifyVoice();
    }

    partial void OnVoiceNameChanged(string? value) => NotifyVoice();

    partial void OnLocalAudioPathChanged(string? value) => NotifyVoice();

    partial void OnHasServerAudioChanged(bool value) => NotifyVoice();

    partial void OnAudioFileNameChanged(string? value) => NotifyVoice();

    partial void OnDurationMsChanged(long? value) => NotifyVoice();

    partial void OnIsGeneratingVoiceChanged(bool value) => NotifyVoice();

    /// <summary>
    /// Does nothing unless the line is AI-sourced and already has a voice, so a file line keeps its
    /// recording. Each cleared property except IsAudioDirty fires NotifyVoice through its hook.
    /// </summary>
    public void InvalidateAiAudio()
    {
        if (!IsAi || !HasVoice)
            return;

        LocalAudioPath = null;
        HasServerAudio = false;
        IsAudioDirty = false;
        DurationMs = null;
    }

    public bool IsAi => VoiceSource == SourceAi;

    public bool IsFile => VoiceSource == SourceFile;

    public bool HasAiVoice => IsAi && HasVoice;

    public bool HasProduct => !string.IsNullOrWhiteSpace(ProductName);

    /// <summary>
    /// Reads the file system on every access, so a local path whose file was deleted counts as no
    /// voice.
    /// </summary>
    public bool HasVoice =>
        HasServerAudio || (LocalAudioPath is not null && File.Exists(LocalAudioPath));

    public bool NeedsVoice => !HasVoice;

    /// <summary>An AI voice can be generated for the line: AI source and some text.</summary>
    public bool CanMakeVoice => IsAi && !string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// Index is zero-based and the label is one-based, so an Index of 0 shows "1".
    /// </summary>
    public string IndexLabel => (Index + 1).ToString();

    public string VoiceLabel
    {
        get
        {
            if (!HasVoice)
                return IsFile ? "Chưa chọn file ghi âm" : "Chưa tạo giọng AI";

            // Rounds to whole seconds, for example 3400 ms becomes " · 3s".
            var suffix = DurationMs is > 0 ? $" · {Math.Round(DurationMs.Value / 1000.0)}s" : "";
            return IsFile
                ? $"File: {AudioFileName ?? Path.GetFileName(LocalAudioPath)}{suffix}"
                : $"Giọng AI: {VoiceName ?? VoiceCode}{suffix}";
        }
    }

    public string AudioFileLabel => IsFile
        ? AudioFileName ?? Path.GetFileName(LocalAudioPath) ?? "Chưa có file"
        : "Chọn file…";

    /// <summary>
    /// The computed voice properties have no backing fields, so nothing else notifies the UI about
    /// them. Any new property derived from voice state must be raised here as well.
    /// </summary>
    public void NotifyVoice()
    {
        OnPropertyChanged(nameof(HasVoice));
        OnPropertyChanged(nameof(HasAiVoice));
        OnPropertyChanged(nameof(NeedsVoice));
        OnPropertyChanged(nameof(VoiceLabel));
        OnPropertyChanged(nameof(DurationLabel));
        OnPropertyChanged(nameof(AudioFileLabel));
        OnPropertyChanged(nameof(ShowAudioActions));
        OnPropertyChanged(nameof(ShowFileAudio));
        OnPropertyChanged(nameof(ShowAiAudio));
        OnPropertyChanged(nameof(AiVoiceLabel));
    }
}

/// <summary>
/// Only Code and Title are required; the descriptive fields default to empty strings.
/// </summary>
public sealed record AvatarModeOption(
    string Code,
    string Title,
    string Subtitle = "",
    string Description = "",
    string BestFor = "",
    string Icon = "");
