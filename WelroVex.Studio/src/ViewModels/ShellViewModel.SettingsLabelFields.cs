/*
 * Holds string state for the settings view on the shell view model. The toolkit's source generator
 * turns each underscore field into a public property that raises change notifications, so bindings
 * refresh whenever a string is reassigned. Because the class is partial, these members join the
 * rest of ShellViewModel as one type.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    // ── Settings UI ──────────────────────

    [ObservableProperty] private string _settingsApplyLabel;
    /// <summary>
    /// For example, _settingsOkLabel yields a generated SettingsOkLabel property. Its setter
    /// compares the old and new values with the default equality comparer and raises
    /// PropertyChanging and PropertyChanged only when they differ.
    /// </summary>
    [ObservableProperty] private string _settingsOkLabel;
    [ObservableProperty] private string _settingsCancelLabel;
    [ObservableProperty] private string _settingsSectionGeneral;
    [ObservableProperty] private string _settingsSectionUpdates;
    [ObservableProperty] private string _settingsSectionDestination;
    [ObservableProperty] private string _settingsSectionStreaming;
    [ObservableProperty] private string _settingsSectionRecording;
    [ObservableProperty] private string _settingsSectionCanvas;
    [ObservableProperty] private string _settingsSectionPreview;
    [ObservableProperty] private string _settingsSectionBehavior;
    [ObservableProperty] private string _settingsSectionConnection;
    [ObservableProperty] private string _settingsSectionAiKeys;
    [ObservableProperty] private string _settingsSectionAiReply;
    [ObservableProperty] private string _settingsAiHint;
    [ObservableProperty] private string _settingsAiStatusText;
    [ObservableProperty] private string _settingsAiTestLabel;
    /// <summary>
    /// The generator also emits partial OnSelectedThemeNameChanging and OnSelectedThemeNameChanged
    /// hooks, which another part of the class can implement to react to a new value.
    /// </summary>
    [ObservableProperty] private string _selectedThemeName;
    [ObservableProperty] private string _canvasResolutionLabel;
    [ObservableProperty] private string _canvasFpsLabel;
    [ObservableProperty] private string _settingsThemeDarkLabel;
    [ObservableProperty] private string _settingsThemeLightLabel;
    [ObservableProperty] private string _tokensNoteLabel;
    [ObservableProperty] private string _settingsShowMetricsLabel;
    [ObservableProperty] private string _settingsAutoReconnectLabel;
    [ObservableProperty] private string _settingsConfirmStopLabel;
    [ObservableProperty] private string _settingsPreviewZoomLabel;
    [ObservableProperty] private string _settingsBitratePresetLabel;
    [ObservableProperty] private string _settingsEncoderNote;
    [ObservableProperty] private string _settingsRecordingNote;
    [ObservableProperty] private string _settingsHotkeysHint;
    [ObservableProperty] private string _settingsStreamPlatformHint;
    [ObservableProperty] private string _settingsStreamServiceLabel;
}
