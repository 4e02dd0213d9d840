/*
 * Reacts to changes of observable properties on the shell view model by raising dependent property
 * notifications, rebuilding filtered lists and pushing edits from the layer setup panel into the
 * scene. Each handler is a CommunityToolkit partial hook that runs after its property is stored,
 * except OnSelectedSessionChanging, which runs before. Several handlers share suppression flags
 * such as _loadingLayerAnimEditor, _suppressOpacityPercentSync, _suppressFitScaleSync and
 * _suppressLayerVolumeSync. A property written back from inside a handler re-enters that handler,
 * and the flag makes the nested call skip its side effects. Scene edits are mostly applied through
 * delayed schedulers rather than at once.
 */
using System;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediaColor = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using WelroVex.Studio.Infrastructure;

namespace WelroVex.Studio.ViewModels;

public sealed partial class ShellViewModel
{
    partial void OnShowStudioChanged(bool value)
    {
        // When the studio is hidden, live output is closed without asking first. The lock hook
        // then hears the new visibility either way.
        if (!value) CloseLiveOutputWithoutConfirm();
        OnStudioVisibleForLock(value);
    }

    partial void OnCurrentPageChanged(ShellPage value) => SyncShellVisibility();

    partial void OnCurrentUserEmailChanged(string value)
    {
        RefreshHomeGreeting();
        // The email goes to the remote library first. After that, the editor flag is re-raised and
        // the template slot, labels and visible list are rebuilt, in that order.
        _remoteLibrary.SetEditorEmail(value);
        OnPropertyChanged(nameof(IsTemplateCatalogEditor));
        EnsureAddTemplateSlot();
        RefreshTemplateActionLabels();
        RefreshVisibleTemplates();
    }

    partial void OnLoginStatusChanged(string value) => OnPropertyChanged(nameof(HasLoginStatus));

    partial void OnSelectedTemplateAspectFilterChanged(HomeAspectFilterOption value)
        => RefreshVisibleTemplates();

    partial void OnSelectedTemplateIndustryFilterChanged(HomeIndustryFilterOption value)
    {
        SyncIndustryFilterSelection(value);
        RefreshVisibleTemplates();
    }

    partial void OnSelectedAvatarGenderFilterChanged(HomeAvatarFilterOption value)
        => RefreshVisibleExploreAvatars();

    partial void OnSelectedAvatarAgeFilterChanged(HomeAvatarFilterOption value)
        => RefreshVisibleExploreAvatars();

    partial void OnSelectedSessionChanging(HomeSessionCardVm? oldValue, HomeSessionCardVm? newValue)
    {
        // Only a real switch away from a non-template session inside an open, signed-in studio is
        // saved. Suppressed activations, template cards and reselecting the same card are ignored.
        if (_suppressSessionActivate || !ShowStudio || !IsAuthenticated) return;
        if (oldValue is null || oldValue.IsTemplate || ReferenceEquals(oldValue, newValue)) return;

        // The layout is captured in memory only, with no disk write and no cloud push. The catalog
        // is persisted and the session is then pushed to the cloud with force. Any exception is
        // swallowed, so a failed save never stops the selection from changing.
        try
        {
            // The scene persist generation is bumped atomically before the old session's layout is
            // captured.
            Interlocked.Increment(ref _scenePersistGen);
            SnapshotSceneLayoutToStore(saveDisk: false, pushCloud: false);
            PersistLibraryCatalog();
            PushStudioSessionCloudAsync(force: true);
        }
        catch { }
    }

    partial void OnSelectedSessionChanged(HomeSessionCardVm? value)
    {
        // A null selection leaves every card's highlight flag as it was.
        if (value is null)
        {
            return;
        }

        // One session card, matched by reference, ends up selected, and all template cards are
        // cleared. This happens before the suppression check, so highlights stay in step even when
        // activation is suppressed.
        foreach (var session in MySessions)
            session.IsSelected = ReferenceEquals(session, value);

        foreach (var template in DiscoverTemplates)
            template.IsSelected = false;

        if (_suppressSessionActivate)
            return;

        // Activation is started here without await.
        if (ShowStudio && IsAuthenticated)
            ActivateStudioSessionAsync(true, true);
    }
    /// <summary>
    /// Each modal flag change re-raises ShowGlobalModalHost so the shared modal host recomputes its
    /// visibility.
    /// </summary>
    partial void OnShowRenameSessionModalChanged(bool value) => OnPropertyChanged(nameof(ShowGlobalModalHost));

    partial void OnIsHomeDataLoadingChanged(bool value) => NotifyHomeSkeletons();

    partial void OnStaffRoleChanged(string value) => RaiseStaffAccessChanged();

    // ── Home view switching ────────────────────────────────────────
    partial void OnHomeHubSectionChanged(HomeHubSection value)
    {
        // Every section-derived visibility and nav flag is re-raised before the home page hook and
        // the avatar loading UI run.
        OnPropertyChanged(nameof(ShowHomeHubContent));
        OnPropertyChanged(nameof(ShowAiStudioHubContent));
        OnPropertyChanged(nameof(ShowHomeAiContainer));
        OnPropertyChanged(nameof(IsHomeNavSelected));
        OnPropertyChanged(nameof(IsAiStudioNavSelected));
        OnHomePageChanged(value);
        NotifyExploreAvatarLoadingUi();
    }

    partial void OnIsExploreAvatarLoadingChanged(bool value) => NotifyExploreAvatarLoadingUi();

    partial void OnShowContactModalChanged(bool value) => OnPropertyChanged(nameof(ShowGlobalModalHost));

    partial void OnAiStudioProductLinkChanged(string value) => AnalyzeAiStudioProductLinkCommand.NotifyCanExecuteChanged();

    // ── Sidebar ────────────────────────────────────────────────────
    partial void OnIsHomeSidebarCollapsedChanged(bool value)
    {
        // Collapsing or expanding the sidebar re-raises each width, margin and tooltip that is
        // derived from it.
        OnPropertyChanged(nameof(IsHomeSidebarExpanded));
        OnPropertyChanged(nameof(HomeSidebarWidth));
        OnPropertyChanged(nameof(HomeSidebarPlanBarWidth));
        OnPropertyChanged(nameof(HomeMainAreaMargin));
        OnPropertyChanged(nameof(HomeHubFrameMargin));
        OnPropertyChanged(nameof(HomeSidebarToggleTooltip));
    }

    // ── Library filters ────────────────────────────────────────────
    partial void OnSelectedHomeSessionFilterChanged(HomeAvatarFilterOption value)
        => RefreshLibraryLists();

    partial void OnSelectedProductCategoryFilterChanged(HomeAvatarFilterOption value)
        => RefreshLibraryLists();

    /// <summary>
    /// A null option falls back to "all". Setting the filter then runs OnVoiceGenderFilterChanged,
    /// which rebuilds the voice groups.
    /// </summary>
    partial void OnSelectedVoiceGenderOptionChanged(HomeAvatarFilterOption value)
        => VoiceGenderFilter = value?.Value ?? "all";

    partial void OnVoiceSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsVoiceSearching));
        RebuildExploreVoiceGroups();
    }

    partial void OnVoiceGenderFilterChanged(string value)
    {
        OnPropertyChanged(nameof(VoiceGenderIsAll));
        OnPropertyChanged(nameof(VoiceGenderIsFemale));
        OnPropertyChanged(nameof(VoiceGenderIsMale));

        RebuildExploreVoiceGroups();
    }
    partial void OnHostActivityChanged(string value)
    {
        OnPropertyChanged(nameof(HasHostActivity));
        OnPropertyChanged(nameof(HasHostFeed));
        LogHostActivity(value);
    }

    partial void OnLayerAnimEnterChanged(string value)
    {
        // A null enter animation is replaced by "none" while _loadingLayerAnimEditor is set. The
        // nested call only raises the flags; it neither forces exit fade nor applies the editor.
        // The finally block clears the flag even if the setter throws.
        if (value is null)
        {
            _loadingLayerAnimEditor = true;
            try { LayerAnimEnter = "none"; } finally { _loadingLayerAnimEditor = false; }
            return;
        }
        OnPropertyChanged(nameof(LayerAnimEnterIsNone));
        OnPropertyChanged(nameof(LayerAnimEnterIsFade));
        OnPropertyChanged(nameof(LayerAnimEnterIsSlide));
        OnPropertyChanged(nameof(LayerAnimEnterIsPop));
        OnPropertyChanged(nameof(LayerAnimEnterIsZoom));
        // Choosing any enter animation other than "none" turns exit fade on if it was off. That
        // assignment runs OnLayerAnimExitFadeChanged, which applies the editor once, and the next
        // line applies it again.
        if (!_loadingLayerAnimEditor && value != "none" && !LayerAnimExitFade)
            LayerAnimExitFade = true;
        if (!_loadingLayerAnimEditor) ApplyLayerAnimEditor();
    }

    partial void OnLayerAnimLoopChanged(string value)
    {
        // Works like the enter handler: null becomes "none" under the loading flag, so the editor
        // is not applied for the replacement.
        if (value is null)
        {
            _loadingLayerAnimEditor = true;
            try { LayerAnimLoop = "none"; } finally { _loadingLayerAnimEditor = false; }
            return;
        }
        OnPropertyChanged(nameof(LayerAnimLoopIsNone));
        OnPropertyChanged(nameof(LayerAnimLoopIsPulse));
        OnPropertyChanged(nameof(LayerAnimLoopIsFloat));
        OnPropertyChanged(nameof(LayerAnimLoopIsWiggle));
        OnPropertyChanged(nameof(LayerAnimLoopIsBlink));
        OnPropertyChanged(nameof(LayerAnimLoopIsKenBurns));
        OnPropertyChanged(nameof(LayerAnimLoopIsShine));
        if (!_loadingLayerAnimEditor) ApplyLayerAnimEditor();
    }

    partial void OnLayerAnimSpeedChanged(string value)
    {
        OnPropertyChanged(nameof(LayerAnimSpeedIsSlow));
        OnPropertyChanged(nameof(LayerAnimSpeedIsMid));
        OnPropertyChanged(nameof(LayerAnimSpeedIsFast));
        if (!_loadingLayerAnimEditor) ApplyLayerAnimEditor();
    }

    partial void OnLayerAnimBounceChanged(bool value) { if (!_loadingLayerAnimEditor) ApplyLayerAnimEditor(); }
    partial void OnLayerAnimExitFadeChanged(bool value) { if (!_loadingLayerAnimEditor) ApplyLayerAnimEditor(); }
    partial void OnLayerAnimCountUpChanged(bool value)
    {
        // Count-up is not sent through the animation editor. It saves the active text from the
        // editor and persists the layout, and is skipped while either the animation editor or the
        // text editor is loading.
        if (_loadingLayerAnimEditor || _loadingTextEditor) return;
        SaveActiveTextFromEditor();
        PersistSceneLayout();
    }

    partial void OnShowLayerAnimSectionChanged(bool value) => OnPropertyChanged(nameof(ShowImageSetupTabs));

    partial void OnImageSetupTabChanged(string value)
    {
        OnPropertyChanged(nameof(ImageSetupTabIsDynamic));
        OnPropertyChanged(nameof(ImageSetupTabIsColor));
    }

    /// <summary>
    /// Every colour slider rewrites the layer colour with false as the argument.
    /// </summary>
    partial void OnLayerColorHueChanged(double value) => WriteLayerColor(false);
    partial void OnLayerColorSaturationChanged(double value) => WriteLayerColor(false);
    partial void OnLayerColorBrightnessChanged(double value) => WriteLayerColor(false);
    partial void OnLayerColorContrastChanged(double value) => WriteLayerColor(false);
    partial void OnLayerColorTintAmountChanged(double value) => WriteLayerColor(false);

    partial void OnLayerColorTintChanged(string value)
    {
        // Swatch ids are compared with the tint ignoring case. A null tint is treated as an empty
        // id.
        foreach (var sw in LayerTintSwatches)
        {
            sw.IsSelected = string.Equals(sw.Id, value ?? "", StringComparison.OrdinalIgnoreCase);
        }
        WriteLayerColor(false);
    }

    partial void OnLayerColorPresetChanged(string value)
    {
        // Preset ids are compared ordinally and case-sensitively, unlike the tint swatches.
        foreach (var preset in LayerColorPresets)
            preset.IsSelected = preset.Id == value;
    }

    partial void OnLayerSetupEmptyChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLayerSetupPanel));
        OnPropertyChanged(nameof(ShowScriptInfoPanel));
    }

    partial void OnLayerSetupIsMediaChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowImageColorTab));
        OnPropertyChanged(nameof(ImageSetupTabIsColor));
        OnPropertyChanged(nameof(ShowImageSetupTabs));
        OnPropertyChanged(nameof(ImageSetupTabIsGeneral));
        OnPropertyChanged(nameof(ShowRulesSection));
    }

    partial void OnDecorTextOutlineColorChanged(string value)
    {
        OnPropertyChanged(nameof(DecorTextOutlineValue));
        // Outline colour and size wait 180 ms before the text refresh, while the other text style
        // changes wait 200 ms.
        ScheduleDecorTextRefresh(180);
    }

    partial void OnDecorTextOutlineSizeChanged(int value)
    {
        // The size drives the outline switch: any size above zero turns it on, and zero or below
        // turns it off. Changing the switch also runs OnDecorTextOutlineChanged and its own
        // refresh.
        DecorTextOutline = value > 0;
        OnPropertyChanged(nameof(DecorTextOutlineValue));
        ScheduleDecorTextRefresh(180);
    }

    partial void OnDecorTextFontChanged(string value) => ScheduleDecorTextRefresh(200);

    partial void OnDecorTextAlignChanged(string value)
    {
        OnPropertyChanged(nameof(DecorTextAlignLeft));
        OnPropertyChanged(nameof(DecorTextAlignCenter));
        OnPropertyChanged(nameof(DecorTextAlignRight));
        ScheduleDecorTextRefresh(200);
    }

    partial void OnDecorTextVAlignChanged(string value)
    {
        OnPropertyChanged(nameof(DecorTextVAlignTop));
        OnPropertyChanged(nameof(DecorTextVAlignCenter));
        OnPropertyChanged(nameof(DecorTextVAlignBottom));
        ScheduleDecorTextRefresh(200);
    }

    partial void OnDecorTextOutlineChanged(bool value) => ScheduleDecorTextRefresh(200);

    partial void OnDecorTextOpacityChanged(double value)
    {
        // Opacity (0..1) and percent (0..100) mirror each other, and the shared flag stops the
        // percent handler from writing opacity back. Example: 0.456 stays inside the clamp, times
        // 100 gives 45.6, which rounds to 46.
        if (!_suppressOpacityPercentSync)
        {
            _suppressOpacityPercentSync = true;
            try { DecorTextOpacityPercent = (int)Math.Round(Math.Clamp(value, 0.0, 1.0) * 100.0); }
            finally { _suppressOpacityPercentSync = false; }
        }
        ScheduleDecorTextRefresh(200);
    }

    partial void OnDecorTextOpacityPercentChanged(int value)
    {
        // When the percent is set from the opacity handler, the flag is on and this returns.
        // Otherwise the percent is clamped to 0..100 and divided by 100, so 150 becomes 1.0. The
        // opacity handler then skips its percent write and only schedules a refresh.
        if (_suppressOpacityPercentSync)
            return;
        _suppressOpacityPercentSync = true;
        try { DecorTextOpacity = Math.Clamp(value, 0, 100) / 100.0; }
        finally { _suppressOpacityPercentSync = false; }
    }

    partial void OnDecorMediaOpacityPercentChanged(int value)
    {
        if (_suppressOpacityPercentSync)
            return;
        // The selected scene layer's media takes precedence over the selected decor. If neither
        // exists, the percent change is dropped.
        var media = SelectedSceneLayer?.Media ?? SelectedDecor;
        if (media is null) return;
        media.Opacity = Math.Clamp(value, 0, 100) / 100.0;
        PersistLibraryCatalog();
        PersistSceneLayout();
        var sceneMedia = SelectedSceneLayer?.Media;
        // When the changed media belongs to the selected layer, only that layer's look is
        // refreshed after 60 ms. A decor that is not on the selected layer triggers a live scene
        // refresh after 120 ms.
        if (sceneMedia is not null && ReferenceEquals(sceneMedia, media))
            ScheduleSelectedLayerLook(60);
        else
            ScheduleLiveSceneRefresh(120);
    }

    partial void OnDecorTextFontSizeChanged(int value)
    {
        // A positive size is added to the font size options before the suppression check, so the
        // option exists even when the rest of the handler is skipped.
        if (value > 0)
            EnsureTextFontSizeOption(value);
        if (_suppressFontSizeFitWrite || _suppressFontSizeCodeSync)
            return;
        SyncDecorTextFontSizeCodeFromState();
        ScheduleDecorTextRefresh(200);
    }

    /// <summary>
    /// Resizes the selected avatar or media layer from the fit-scale slider. The percent is kept
    /// between 10 and 200. Layers in a fixed fit mode are refitted after a short
    /// delay. All other layers are rescaled around their centre.
    /// </summary>
    partial void OnLayerFitScalePercentChanged(int value)
    {
        if (_suppressFitScaleSync)
        {
            return;
        }

        var layer = SelectedSceneLayer;
        if (layer is null || (!layer.IsAvatar && layer.Media is null))
        {
            return;
        }

        var scalePct = Math.Clamp(value, 10, 200);
        // A clamped value such as 250 becoming 200 is written back with the flag set, so the
        // nested call returns at once. This outer call then carries on with the clamped value.
        if (scalePct != value)
        {
            _suppressFitScaleSync = true;
            try { LayerFitScalePercent = scalePct; }
            finally { _suppressFitScaleSync = false; }
        }

        string prevMode;
        int prevScale;
        if (layer.IsAvatar)
        {
            prevMode = _sceneLayout.AvatarFitMode ?? "free";
            // The stored scale has to be read before it is overwritten, because the ratio below
            // depends on it. A stored value outside 10..200 counts as 100.
            var raw = _sceneLayout.AvatarFitScalePercent;
            prevScale = Math.Clamp(raw is >= 10 and <= 200 ? _sceneLayout.AvatarFitScalePercent : 100, 10, 200);
            _sceneLayout.AvatarFitScalePercent = scalePct;
        }
        else
        {
            // A media layer reads its previous mode and scale from its media item rather than from
            // the scene layout.
            prevMode = layer.Media!.Item.FitMode ?? "free";
            var raw = layer.Media.Item.FitScalePercent;
            prevScale = Math.Clamp(raw is >= 10 and <= 200 ? layer.Media.Item.FitScalePercent : 100, 10, 200);
            layer.Media.Item.FitScalePercent = scalePct;
        }

        if (string.Equals(prevMode, "cover", StringComparison.OrdinalIgnoreCase)
            || string.Equals(prevMode, "contain", StringComparison.OrdinalIgnoreCase)
            || string.Equals(prevMode, "original", StringComparison.OrdinalIgnoreCase))
        {
            // Each change in these modes bumps _fitScaleApplyGen and starts a task that waits 90
            // ms. Only the task whose generation is still current applies the fit, so a fast
            // slider drag ends in one refit with the last scale. Mode and scale are copied into
            // locals for the closure.
            var gen = Interlocked.Increment(ref _fitScaleApplyGen);
            var modeCopy = prevMode;
            var scaleCopy = scalePct;
            _ = Task.Run(async () =>
            {
                await Task.Delay(90);
                if (Volatile.Read(ref _fitScaleApplyGen) != gen)
                {
                    return;
                }

                await ApplyLayerFitForCurrentMediaAsync(modeCopy, scaleCopy, liveSession: true);
            });
            return;
        }

        if (prevScale < 1) prevScale = 100;
        var ratio = scalePct / (double)prevScale;
        // A ratio within 0.001 of 1 leaves the box unchanged. Only persistence is scheduled: the
        // layout after 450 ms, plus the catalog for media layers.
        if (Math.Abs(ratio - 1.0) < 0.001)
        {
            SchedulePersistSceneLayout(450);
            if (!layer.IsAvatar)
                PersistLibraryCatalog();
            return;
        }

        // Example: the scale goes from 100 to 150, so the ratio is 1.5. With NormX 0.1 and NormW
        // 0.4, the centre is 0.3, the new width is 0.6 and the new X is 0.0. Width and height are
        // clamped between 0.04 and 8.
        var cx = layer.NormX + layer.NormW * 0.5;
        var cy = layer.NormY + layer.NormH * 0.5;
        var nw = Math.Clamp(layer.NormW * ratio, 0.04, 8);
        var nh = Math.Clamp(layer.NormH * ratio, 0.04, 8);
        // The new box keeps the old centre, and the layer is switched to "free" mode with the new
        // scale.
        ApplyNormsToSelectedLayer(
            layer,
            cx - nw * 0.5,
            cy - nh * 0.5,
            nw,
            nh,
            mode: "free",
            scalePercent: scalePct);
    }

    partial void OnLayerSetupVolumePercentChanged(double value)
    {
        if (_suppressLayerVolumeSync)
        {
            return;
        }

        // A value that differs from its 0..100 clamp by more than 0.01 is written back under the
        // flag, and this call ends there.
        var clamped = Math.Clamp(value, 0, 100);
        if (Math.Abs(clamped - value) > 0.01)
        {
            _suppressLayerVolumeSync = true;
            try { LayerSetupVolumePercent = clamped; }
            finally { _suppressLayerVolumeSync = false; }

            return;
        }

        var sourceId = ResolveLayerSetupAudioSourceId();
        if (string.IsNullOrWhiteSpace(sourceId)) return;
        // A live channel whose source id matches, ignoring case, takes the volume directly.
        // Otherwise the value goes to the audio prefs, is persisted on a schedule and is reapplied
        // in the background.
        var channel = AudioChannels.FirstOrDefault(c =>
            string.Equals(c.SourceId, sourceId, StringComparison.OrdinalIgnoreCase));
        if (channel is not null)
        {
            channel.VolumePercent = clamped;
            return;
        }

        // An existing mute state is kept, and a source with no saved pref is stored as not muted.
        var mute = _audioPrefs.TryGetValue(sourceId, out var existing) && existing.muted;
        _audioPrefs[sourceId] = (clamped, mute);
        SchedulePersistAudioPrefs();
        _ = ReapplyAudioPrefsAsync(sourceId);
    }

    partial void OnLibrarySearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsLibrarySearching));
        // Library search text is copied into voice search, whose own handler rebuilds the voice
        // groups. Library, template and avatar lists are then refreshed.
        if (VoiceSearchText != value)
            VoiceSearchText = value;

        RefreshLibraryLists();
        RefreshVisibleTemplates();
        RefreshVisibleExploreAvatars();
    }
    partial void OnLibraryAvatarModeChanged(string value)
    {
        OnPropertyChanged(nameof(LibraryAvatarFilterAll));
        OnPropertyChanged(nameof(LibraryAvatarFilterVideo));
        OnPropertyChanged(nameof(LibraryAvatarFilterLipsync));
        RefreshLibraryLists();
    }

    partial void OnIsLibraryProductsLoadingChanged(bool value) => NotifyHomeSkeletons();

    partial void OnLibraryStatusChanged(string value) => OnPropertyChanged(nameof(HasLibraryStatus));

    partial void OnShowLibraryPickerChanged(bool value) => OnPropertyChanged(nameof(ShowGlobalModalHost));

    partial void OnLibraryPickerBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanAddLibraryPickerItem));
        OnPropertyChanged(nameof(CanUploadFromLibraryPicker));
    }

    partial void OnLibraryPickerFilterChanged(LibraryPickerMediaFilter value)
    {
        OnPropertyChanged(nameof(ShowLibraryPickerFilterAll));
        OnPropertyChanged(nameof(ShowLibraryPickerFilterVideo));
        OnPropertyChanged(nameof(ShowLibraryPickerFilterImage));
        OnPropertyChanged(nameof(ShowLibraryPickerFilterUploads));
        OnPropertyChanged(nameof(ShowLibraryPickerStickers));
        OnPropertyChanged(nameof(ShowLibraryPickerEffects));
        OnPropertyChanged(nameof(CanUploadFromLibraryPicker));
        OnPropertyChanged(nameof(LibraryPickerEmptyTitle));
        OnPropertyChanged(nameof(LibraryPickerEmptyBody));
        RefreshLibraryPickerItems();
    }

    partial void OnSelectedLibraryPickerItemChanged(MediaCardVm? value)
    {
        OnPropertyChanged(nameof(HasLibraryPickerPreview));
        OnPropertyChanged(nameof(CanAddLibraryPickerItem));
        // One picker item, matched by reference, is marked selected and the rest are cleared.
        foreach (var item in LibraryPickerItems)
            item.IsSelected = ReferenceEquals(item, value);

        // System stickers and effects are prepared through their own ensure-ready calls. Any other
        // item only gets its preview image ensured.
        if (value is not null)
        {
            if (IsLibraryPickerSystemSticker(value))
                EnsureSelectedStickerReadyAsync(value);
            else if (IsLibraryPickerSystemEffect(value))
                EnsureSelectedEffectReadyAsync(value);
            else
                value.EnsurePreviewImage();
        }
    }

    partial void OnLibraryPickerStickerCellSizeChanged(double value) => ApplyStickerTileSize();
    partial void OnSelectedAnalyticsCampaignFilterChanged(AnalyticsFilterOption value)
    {
        // The campaign filter reloads runs only when not silenced, with the analytics page shown
        // and auth yielding a token and id. The reload task is discarded.
        if (_analyticsFilterSilent) return;
        if (!ShowAnalyticsPage) return;
        if (!TryAnalyticsAuth(out var token, out var sid)) return;
        _ = ReloadRunsAsync(token, sid);
    }

    partial void OnSelectedRunLogFilterChanged(LogFilterOption value)
    {
        RebuildRunLog();
    }

    partial void OnShowLiveControlModalChanged(bool value) => OnPropertyChanged(nameof(ShowGlobalModalHost));

    /// <summary>
    /// Reply mode and reply rate both re-apply the full live control settings.
    /// </summary>
    partial void OnLiveControlReplyModeChanged(string value) => ApplyLiveControl();
    partial void OnLiveControlReplyRateChanged(int value) => ApplyLiveControl();
}
