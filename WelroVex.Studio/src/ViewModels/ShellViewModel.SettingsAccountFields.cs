/*
 * Holds the bindable state behind the settings and account screens: stream-service labels and
 * warnings, footer and broadcast toggles, plan, storage and device usage, password-change inputs,
 * and AI voice and TTS options. The CommunityToolkit source generator turns each
 * [ObservableProperty] field into a public property that raises PropertyChanged when its value
 * changes. Other parts of the partial class read and set these properties, and the view binds to
 * them.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;
using Microsoft.Web.WebView2.Core;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The generated property name drops the leading underscore and capitalizes the first letter,
    /// so this field becomes SettingsStreamAdvancedLabel. Reference fields without an initializer
    /// stay null until they are assigned.
    /// </summary>
    [ObservableProperty]
    private string _settingsStreamAdvancedLabel;

    [ObservableProperty]
    private string _settingsIgnoreServiceRecsLabel;

    [ObservableProperty]
    private string _settingsShowStreamKeyLabel;

    [ObservableProperty]
    private string _selectedStreamServiceName;

    [ObservableProperty]
    private string _streamServiceLimitsText;

    [ObservableProperty]
    private bool _ignoreStreamServiceRecommendations;

    [ObservableProperty]
    private bool _showStreamCompatibilityWarning;

    [ObservableProperty]
    private string _streamCompatibilityWarningText;

    [ObservableProperty]
    private bool _revealStreamKeyInSettings;

    [ObservableProperty]
    private string _streamKeyPlain;

    [ObservableProperty]
    private bool _showFooterMetrics;

    [ObservableProperty]
    private bool _autoReconnectBroadcast;

    [ObservableProperty]
    private bool _confirmStopStream;

    [ObservableProperty]
    private string _settingsDefaultZoom;

    [ObservableProperty]
    private string _accountPlanName;

    [ObservableProperty]
    private string _accountPlanDetail;

    [ObservableProperty]
    private bool _accountPlanIsFree;

    [ObservableProperty]
    private string _accountCreditsText;

    [ObservableProperty]
    private string _accountStorageText;

    [ObservableProperty]
    private string _accountStorageNote;

    [ObservableProperty]
    private double _accountStoragePercent;

    [ObservableProperty]
    private string _accountDevicesText;

    [ObservableProperty]
    private string _accountDevicesNote;

    [ObservableProperty]
    private double _accountDevicesPercent;

    [ObservableProperty]
    private string _accountUsageStatus;

    [ObservableProperty]
    private bool _isAccountUsageBusy;

    // Đổi mật khẩu (Cài đặt → Tài khoản): ChangePasswordAsync.
    [ObservableProperty]
    private string _accountCurrentPassword = "";

    [ObservableProperty]
    private string _accountNewPassword = "";

    [ObservableProperty]
    private string _accountConfirmPassword = "";

    [ObservableProperty]
    private string _accountPasswordStatus = "";

    [ObservableProperty]
    private bool _accountPasswordOk;

    [ObservableProperty]
    private bool _isChangingPassword;

    [ObservableProperty]
    private ApiAiVoice _settingsAiVoice;

    [ObservableProperty]
    private string _voicePreviewText;

    [ObservableProperty]
    private string _voicePreviewStatus;

    /// <summary>
    /// Each change to IsVoicePreviewBusy also raises a notification for CanPreviewVoice, so
    /// bindings on that property read it again. Without this, they would keep the value from before
    /// the busy state changed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPreviewVoice))]
    private bool _isVoicePreviewBusy;

    [ObservableProperty]
    private bool _settingsTtsLocal;

    [ObservableProperty]
    private string _settingsLocalTtsUrl;

    [ObservableProperty]
    private bool _settingsLocalTtsFallbackCloud;
}
