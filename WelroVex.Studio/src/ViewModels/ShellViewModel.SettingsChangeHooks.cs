/*
 * These are the change hooks that CommunityToolkit.Mvvm's generated observable properties call
 * after storing a new value, all on one partial ShellViewModel. Most hooks re-raise
 * PropertyChanged for computed properties that depend on the changed one, so bindings re-read
 * them. Others pass the change on to an apply, schedule, filter or save method. A few guard the
 * work behind a flag or a parse check. Stream key, stream service and theme changes also copy
 * values between fields or persist the previous state before switching.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Services;
using AppTheme = WelroVex.Studio.Domain.Settings.AppTheme;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// The six live-control settings all route to ApplyLiveControl, so a change to any one
    /// re-applies the whole set rather than a single value.
    /// </summary>
    partial void OnLiveControlVoiceModeChanged(string value) => ApplyLiveControl();

    partial void OnLiveControlVoiceRateChanged(int value) => ApplyLiveControl();

    partial void OnLiveControlAutoSwitchChanged(bool value) => ApplyLiveControl();

    partial void OnLiveControlInsertVoiceChanged(bool value) => ApplyLiveControl();

    partial void OnLiveControlClipVolumeChanged(string value) => ApplyLiveControl();

    partial void OnLiveControlAssistantChanged(bool value) => ApplyLiveControl();

    partial void OnIsLiveOutputOpenChanged(bool value)
    {
        // These preview and button-tip properties are tied to whether live output is open. Raising
        // them makes the bound preview area and tooltip re-read their state.
        OnPropertyChanged(nameof(MainPreviewFrame));
        OnPropertyChanged(nameof(MainPreviewPlaceholder));
        OnPropertyChanged(nameof(MainPreviewLoading));
        OnPropertyChanged(nameof(MainPreviewIsLive));
        OnPropertyChanged(nameof(MainPreviewHold));
        OnPropertyChanged(nameof(LiveOutputButtonTip));
    }

    partial void OnLiveLayoutTierChanged(string value)
    {
        // When the tier moves off LiveLayoutNarrow while the "feed" tab is showing, the tab
        // becomes "review". Other tabs are left as they are.
        if (value != LiveLayoutNarrow && HostTab == "feed")
        {
            HostTab = "review";
        }

        // Avatar host clips are rebuilt on every tier change, including a change to the narrow
        // tier.
        RebuildAvatarHostClips();
    }

    partial void OnIsLibraryScriptsLoadingChanged(bool value) => NotifyHomeSkeletons();

    /// <summary>
    /// ShowGlobalModalHost is raised from the script picker, script window, product editor, product
    /// import, quick session and session product library flags. Any of these can change whether the
    /// shared modal host shows.
    /// </summary>
    partial void OnShowLiveScriptPickerChanged(bool value) => OnPropertyChanged(nameof(ShowGlobalModalHost));

    partial void OnIsLiveScriptPickerLoadingChanged(bool value) => OnPropertyChanged(nameof(LiveScriptPickerEmpty));

    partial void OnLiveScriptPickerStatusChanged(string value) => OnPropertyChanged(nameof(HasLiveScriptPickerStatus));

    partial void OnIsLiveScriptWindowOpenChanged(bool value) => OnPropertyChanged(nameof(ShowGlobalModalHost));

    partial void OnAvatarLibraryExpandedChanged(bool value)
    {
        // The visible subset is refreshed before the expand labels are updated, once for the
        // avatar library and once for decor below.
        RefreshAvatarLibraryVisible();
        UpdateMediaExpandLabels();
    }

    partial void OnDecorLibraryExpandedChanged(bool value)
    {
        RefreshDecorLibraryVisible();
        UpdateMediaExpandLabels();
    }

    /// <summary>
    /// Permission changes feed staff access properties, while the credit limit and usage counter
    /// both feed home stats. A null daily limit still triggers a refresh.
    /// </summary>
    partial void OnStaffPermissionsChanged(IReadOnlyList<string> value) => RaiseStaffAccessChanged();

    partial void OnStaffCreditDailyLimitChanged(int? value) => RefreshHomeStats();

    partial void OnStaffCreditsUsedTodayChanged(int value) => RefreshHomeStats();

    partial void OnIsSessionLockedByOtherChanged(bool value)
    {
        // A lock held by someone else changes panel visibility, read-only state and its text, and
        // whether the lock can be taken.
        OnPropertyChanged(nameof(ShowLayerSetupPanel));
        OnPropertyChanged(nameof(ShowScriptInfoPanel));
        OnPropertyChanged(nameof(ShowSessionReadOnlyBanner));
        OnPropertyChanged(nameof(CanEditLayout));
        OnPropertyChanged(nameof(IsLayoutReadOnly));
        OnPropertyChanged(nameof(SessionReadOnlyText));
        OnPropertyChanged(nameof(CanTakeSessionLock));
        // The save command's CanExecute is re-queried here because the command is not driven by
        // the property notifications above.
        SaveSessionCommand.NotifyCanExecuteChanged();
    }

    partial void OnSessionLockHolderChanged(string value) => OnPropertyChanged(nameof(SessionReadOnlyText));

    partial void OnShowProductEditorChanged(bool value) => OnPropertyChanged(nameof(ShowGlobalModalHost));

    partial void OnProductEditorStatusChanged(string value) => OnPropertyChanged(nameof(HasProductEditorStatus));

    partial void OnShowProductImportChanged(bool value) => OnPropertyChanged(nameof(ShowGlobalModalHost));

    partial void OnProductImportStepChanged(string value)
    {
        OnPropertyChanged(nameof(IsProductImportStart));
        OnPropertyChanged(nameof(IsProductImportPreview));
        OnPropertyChanged(nameof(IsProductImportDone));
    }

    partial void OnProductImportBusyChanged(bool value) => OnPropertyChanged(nameof(CanCommitProductImport));

    partial void OnProductImportStatusChanged(string value) => OnPropertyChanged(nameof(HasProductImportStatus));

    partial void OnProductImportPreviewChanged(ApiProductImportPreview? value)
    {
        // The preview may be null. All twelve derived import counts, labels and flags are raised
        // in one loop either way.
        foreach (var name in new[]
                 {
                     nameof(ProductImportCreateCount), nameof(ProductImportUpdateCount), nameof(ProductImportErrorCount),
                     nameof(ProductImportFaqLabel), nameof(ProductImportFileErrors), nameof(ProductImportFileWarnings),
                     nameof(HasProductImportFileErrors), nameof(HasProductImportFileWarnings), nameof(ProductImportHasErrorRows),
                     nameof(CanCommitProductImport), nameof(ProductImportCommitLabel), nameof(ProductImportErrorNote)
                 })
        {
            OnPropertyChanged(name);
        }
    }

    partial void OnProductImportShowErrorsOnlyChanged(bool value) => FilterProductImportRows();

    partial void OnProductOrderShuffleChanged(bool value)
    {
        // While _productOrderQuiet is set, the new order mode is kept but no replan runs and no
        // activity message is written.
        if (_productOrderQuiet)
        {
            return;
        }

        // The cycle is replanned first, then HostActivity reports the mode. True gives the first
        // message, false the second.
        CycleReplanForOptions();
        HostActivity = value ? "Chế độ phát sản phẩm: Ngẫu nhiên." : "Chế độ phát sản phẩm: Lần lượt.";
    }

    partial void OnShowQuickSessionChanged(bool value) => OnPropertyChanged(nameof(ShowGlobalModalHost));

    partial void OnQuickSessionStepChanged(int value) => NotifyQuickSession();

    partial void OnIsQuickSessionLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(QuickSessionProductsEmpty));
        OnPropertyChanged(nameof(QuickSessionAvatarsEmpty));
    }

    partial void OnQuickSessionStatusChanged(string value) => OnPropertyChanged(nameof(HasQuickSessionStatus));

    partial void OnQuickSessionNameChanged(string value) => OnPropertyChanged(nameof(CanQuickSessionNext));

    partial void OnQuickSessionAiReplyChanged(bool value) => OnPropertyChanged(nameof(QuickSessionSummaryScript));

    partial void OnQuickSessionProductSearchChanged(string value) => FilterQuickSessionProducts();

    partial void OnStreamKeyExpiryTextChanged(string value) => OnPropertyChanged(nameof(HasStreamKeyExpiry));

    partial void OnGoLivePlatformNoticeChanged(string value) => OnPropertyChanged(nameof(HasGoLivePlatformNotice));

    partial void OnLiveScriptReplyModeChanged(string value)
    {
        OnPropertyChanged(nameof(LiveScriptReplyIsManual));
        OnPropertyChanged(nameof(LiveScriptReplyIsAuto));
    }

    partial void OnLiveScriptPlayOrderChanged(string value)
    {
        OnPropertyChanged(nameof(LiveScriptOrderIsSequential));
        OnPropertyChanged(nameof(LiveScriptOrderIsShuffle));
    }

    partial void OnShowSessionProductLibraryChanged(bool value) => OnPropertyChanged(nameof(ShowGlobalModalHost));

    partial void OnIsSessionProductLibraryLoadingChanged(bool value) => OnPropertyChanged(nameof(SessionProductLibraryEmpty));

    partial void OnSessionProductLibrarySearchChanged(string value) => FilterSessionProductLibrary();

    partial void OnSessionProductLibraryStatusChanged(string value) => OnPropertyChanged(nameof(HasSessionProductLibraryStatus));

    // --- Text Motion & Color FX ---
    partial void OnLayerTextMotionChanged(string value) => ApplyTextMotionEditor();

    partial void OnLayerTextMotionDirChanged(string value) => ApplyTextMotionEditor();

    partial void OnLayerTextColorFxChanged(string value) => ApplyTextMotionEditor();

    partial void OnLayerTextColor1Changed(string value) => ApplyTextMotionEditor();

    partial void OnLayerTextColor2Changed(string value) => ApplyTextMotionEditor();

    partial void OnChromaOpacityChanged(double value) => ScheduleChromaApply();

    partial void OnChromaContrastChanged(double value) => ScheduleChromaApply();

    partial void OnChromaBrightnessChanged(double value) => ScheduleChromaApply();

    partial void OnChromaGammaChanged(double value) => ScheduleChromaApply();

    /// <summary>
    /// The current LoopCrossfadeMs is pushed into the playlist session only when one exists. Video
    /// filter prefs are saved in both cases.
    /// </summary>
    partial void OnLoopCrossfadeChanged(bool value) {
        if (_playlistSession != null) _playlistSession.LoopCrossfadeMs = LoopCrossfadeMs;
        SaveVideoFilterPrefs();
    }

    partial void OnSelectedThemeNameChanged(string value)
    {
        // Parsing ignores case, so a lowercase theme name still matches. Names with no matching
        // AppTheme member leave the theme unchanged.
        if (!Enum.TryParse<AppTheme>(value, true, out var theme))
        {
            return;
        }

        // This returns when the presenter already shows the parsed theme, so SetTheme and the icon
        // refresh run only on a real change.
        if (_themePresenter.Current == theme)
        {
            return;
        }

        _settings.SetTheme(theme);
        RefreshThemeIcon();
    }

    partial void OnSelectedStreamServiceNameChanged(string value)
    {
        // While _suppressStreamServiceSwitch is set, selecting a service name does nothing.
        if (_suppressStreamServiceSwitch)
        {
            return;
        }

        var next = StreamServiceProfile.ByDisplayName(value);
        if (next is null)
        {
            return;
        }

        // A typed bitrate is saved for _activeStreamPlatform, the platform still active at this
        // point, before the new platform's destination is loaded. For example, "4500" is saved,
        // while "0", a negative number or non-numeric text is skipped.
        if (int.TryParse(BitrateKbps, out var typedRate) && typedRate > 0)
        {
            PersistStreamDestination(_activeStreamPlatform, typedRate);
        }

        // The limits UI is refreshed after loading so it reflects the newly selected service.
        LoadStreamDestinationForPlatform(next.Platform);
        RefreshStreamServiceLimitsUi();
    }

    partial void OnIgnoreStreamServiceRecommendationsChanged(bool value) => RefreshStreamServiceLimitsUi();

    partial void OnRevealStreamKeyInSettingsChanged(bool value)
    {
        // Revealing copies the hidden key into the plain-text field. Hiding copies the plain text
        // back into StreamKey unless the plain field is empty, so an empty field never clears the
        // stored key.
        if (value)
        {
            StreamKeyPlain = StreamKey;
            return;
        }

        if (!string.IsNullOrEmpty(StreamKeyPlain))
        {
            StreamKey = StreamKeyPlain;
        }
    }

    partial void OnStreamKeyPlainChanged(string value)
    {
        // While the key is revealed, edits in the plain field are mirrored into StreamKey, with
        // null stored as "". When the key is hidden, edits to the plain field are not copied.
        if (RevealStreamKeyInSettings)
        {
            StreamKey = value ?? "";
        }
    }

    partial void OnAccountPlanIsFreeChanged(bool value) => OnPropertyChanged(nameof(AccountUpgradeLabel));

    partial void OnSettingsDefaultZoomChanged(string value)
    {
        // Non-numeric zoom text is ignored. A parsed value is clamped by UiSettings.ClampZoom and
        // applied only when it differs from the current preview zoom.
        if (!int.TryParse(value, out var parsed))
        {
            return;
        }

        var zoom = UiSettings.ClampZoom(parsed);
        if (PreviewZoomPercent != zoom)
        {
            SetPreviewZoom(zoom);
        }
    }

    /// <summary>
    /// The discard parameter marks that the new value is not read. The Shopee fields are recomputed
    /// from the view model's own state.
    /// </summary>
    partial void OnIsShopeeGoLiveChanged(bool _) => NotifyShopeeFields();

    partial void OnShopeeAutoLiveChanged(bool _) => NotifyShopeeFields();

    partial void OnIsShopeeChatActiveChanged(bool _) => SyncLiveChatChrome();

    /// <summary>
    /// Brightness, contrast, saturation, gamma, hue, sharpness, LUT amount and crop changes all go
    /// through ScheduleVideoFiltersApply rather than applying directly.
    /// </summary>
    partial void OnFilterBrightnessChanged(double value) => ScheduleVideoFiltersApply();

    partial void OnFilterContrastChanged(double value) => ScheduleVideoFiltersApply();

    partial void OnFilterSaturationChanged(double value) => ScheduleVideoFiltersApply();

    partial void OnFilterGammaChanged(double value) => ScheduleVideoFiltersApply();

    partial void OnFilterHueShiftChanged(double value) => ScheduleVideoFiltersApply();

    partial void OnFilterSharpnessChanged(double value) => ScheduleVideoFiltersApply();

    partial void OnFilterLutAmountChanged(double value) => ScheduleVideoFiltersApply();

    partial void OnFilterLutCustomPathChanged(string value) {
        // The displayed custom LUT name follows the path, and the filters are rescheduled so the
        // new file takes effect.
        OnPropertyChanged(nameof(FilterLutCustomName));
        ScheduleVideoFiltersApply();
    }

    partial void OnFilterCropLeftChanged(int value) => ScheduleVideoFiltersApply();

    partial void OnFilterCropTopChanged(int value) => ScheduleVideoFiltersApply();

    partial void OnFilterCropRightChanged(int value) => ScheduleVideoFiltersApply();

    partial void OnFilterCropBottomChanged(int value) => ScheduleVideoFiltersApply();

    partial void OnSelectedLutChanged(SettingsOption? value) {
        // Choosing the "custom" LUT opens the file chooser when no file exists at
        // FilterLutCustomPath, which includes an empty path. The filter apply is scheduled either
        // way.
        if (value?.Code == "custom" && !System.IO.File.Exists(FilterLutCustomPath)) {
            ChooseLutFile();
        }
        ScheduleVideoFiltersApply();
    }

    partial void OnHostVoiceChanged(ApiAiVoice? value)
    {
        // A null voice leaves the previous _sessionHostVoice code in place.
        if (value is not null)
        {
            _sessionHostVoice = value.Code;
        }
    }

    partial void OnIsVoiceHostRunningChanged(bool value)
    {
        // Starting or stopping the voice host updates the lipsync footer, the toggle label and
        // whether the host voice can be changed.
        OnPropertyChanged(nameof(LipsyncFooterText));
        OnPropertyChanged(nameof(VoiceHostToggleLabel));
        OnPropertyChanged(nameof(CanChangeHostVoice));
    }

    partial void OnIsSessionsListViewChanged(bool value)
    {
        // Each of the five list/grid toggles for sessions, scripts, avatars, products and voices
        // calls SaveViewModes, which stores the view modes together.
        SaveViewModes();
    }

    partial void OnIsScriptsListViewChanged(bool value)
    {
        SaveViewModes();
    }

    partial void OnIsAvatarsListViewChanged(bool value)
    {
        SaveViewModes();
    }

    partial void OnIsProductsListViewChanged(bool value)
    {
        SaveViewModes();
    }

    partial void OnIsVoicesListViewChanged(bool value)
    {
        SaveViewModes();
    }
}
