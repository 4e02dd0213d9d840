using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Net.Http;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelroVex.Studio.Infrastructure.Comments;
using WelroVex.Studio.Infrastructure.Settings;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Only non-background cards follow the overlay switch. The catalog is persisted and the layer
    /// editor is closed and refreshed before visibility is pushed to the scene.
    /// </summary>
    partial void OnShowOverlayImageChanged(bool value)
    {
        foreach (var card in DecorLibrary.Where(c => !c.IsBackground))
            card.Visible = value;
        PersistLibraryCatalog();
        ShowDecorLayerEditor = false;
        RefreshDecorLayerEditor();
        ApplyDecorVisibilityAsync();
    }
    partial void OnOverlayNormXChanged(double value)
    {
        // With no selection, or with the background selected, the overlay position edits are
        // dropped, so the background never takes NormX, NormY, NormW or NormH from here.
        if (SelectedDecor is null || SelectedDecor.IsBackground) { return; }
        SelectedDecor.Item.NormX = value;
    }
    partial void OnOverlayNormYChanged(double value)
    {
        if (SelectedDecor is null || SelectedDecor.IsBackground) { return; }
        SelectedDecor.Item.NormY = value;
    }
    partial void OnOverlayNormWChanged(double value)
    {
        if (SelectedDecor is null || SelectedDecor.IsBackground) { return; }
        SelectedDecor.Item.NormW = value;
    }
    partial void OnOverlayNormHChanged(double value)
    {
        if (SelectedDecor is null || SelectedDecor.IsBackground) { return; }
        SelectedDecor.Item.NormH = value;
    }
    /// <summary>
    /// The toolkit generates both hooks for this property, and both run on every change. This one
    /// only refreshes the delete commands.
    /// </summary>
    partial void OnSelectedSceneLayerChanged(SceneLayerVm? value)
    {
        NotifyDeleteCommandsCanExecute();
    }

    // Bỏ chọn một lớp chữ đang rỗng ⇒ xóa lớp đó.
    partial void OnSelectedSceneLayerChanged(SceneLayerVm? oldValue, SceneLayerVm? newValue)
    {
        if (oldValue is not { IsText: true } old) { return; }
        // Keys compare case-insensitively, so reselecting the same key keeps the layer.
        if (newValue is not null && string.Equals(newValue.Key, old.Key, StringComparison.OrdinalIgnoreCase)) { return; }
        var key = old.Key;
        // This work is deferred at Background priority so the new selection settles first. The
        // check inside then skips removal if the old layer was selected again in the meantime.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (string.Equals(SelectedSceneLayer?.Key, key, StringComparison.OrdinalIgnoreCase)) { return; }
            var defn = TextByKey(key);
            if (defn is null) { return; }
            // For the active text layer the live editor value DecorText counts, not the
            // definition's stored Text.
            var eff = string.Equals(defn.Key, ActiveTextKey, StringComparison.OrdinalIgnoreCase)
                ? DecorText : defn.Text;
            if (string.IsNullOrWhiteSpace(eff)) { RemoveTextItem(key); }
        }), DispatcherPriority.Background);
    }

    partial void OnDecorTextNormXChanged(double value)
    {
        // The flag lets code set the norms without writing them back to the layer. Nothing is
        // pushed unless a text host is present.
        if (_suppressTextNormRefresh) { return; }
        var layer = ActiveTextLayer;
        if (layer is null || !_decorTextHostPresent) { return; }
        layer.NormX = DecorTextNormX;
        PushLayerTransformThrottledAsync(layer, true);
    }
    partial void OnDecorTextNormYChanged(double value)
    {
        if (_suppressTextNormRefresh) { return; }
        var layer = ActiveTextLayer;
        if (layer is null || !_decorTextHostPresent) { return; }
        layer.NormY = DecorTextNormY;
        PushLayerTransformThrottledAsync(layer, true);
    }
    partial void OnDecorTextNormWChanged(double value)
    {
        if (_suppressTextNormRefresh) { return; }
    }
    partial void OnDecorTextNormHChanged(double value)
    {
        if (_suppressTextNormRefresh) { return; }
    }

    // MARK: - Đồ họa chữ

    partial void OnDecorTextChanged(string value)
    {
        // While the editor is loading, text changes do nothing. When a text add is in flight, the
        // lists and layers still rebuild, but the delayed scene refresh is skipped.
        if (_loadingTextEditor) { return; }
        RefreshTextFrameLists();
        RebuildSceneLayers();
        if (_textOverlayAddInFlight) { return; }
        ScheduleDecorTextRefresh(350);
    }
    partial void OnShowDecorTextChanged(bool value)
        { if (!_loadingTextEditor) { if (!_deferTextHideToExit || value) { ApplyDecorVisibilityAsync(); } } }
    partial void OnDecorTextColorChanged(string value)
    {
        RefreshTextFrameLists();
        ScheduleDecorTextRefresh(180);
    }

    partial void OnDecorFrameEnabledChanged(bool value)
    {
        RefreshTextFrameLists();
        RebuildSceneLayers();
        ScheduleLiveSceneRefresh(200);
    }
    partial void OnShowDecorFrameChanged(bool value)
    {
        // Only frames whose Visible differs are touched, so frames that already match raise no
        // change.
        foreach (var frame in SceneLayers.Where(l => l.IsFrame && l.Visible != value))
            frame.Visible = value;
        ApplyDecorVisibilityAsync();
    }
    partial void OnDecorFrameColorChanged(string value)
    {
        // Color edits are ignored while the frame is disabled. They are not queued for later.
        if (!DecorFrameEnabled) { return; }
        RefreshTextFrameLists();
        ScheduleFrameRestyle(200);
    }
    partial void OnDecorFrameNormWChanged(double value) { SyncFrameLayerNorms(); NotifyDecorFramePixelSize(); }
    partial void OnDecorFrameNormHChanged(double value) { SyncFrameLayerNorms(); NotifyDecorFramePixelSize(); }
    partial void OnKeepVideoAudioChanged(bool value)
    {
        // Propagate to PlaylistSession and mirror into the 'avatar' channel so the mixer panel stays in sync.
        if (_playlistSession is not null) { _playlistSession.KeepVideoAudio = value; }
        // During a silent refresh just record the value; skip command/engine side effects.
        if (_suppressKeepVideoAudioPush) { return; }
        var avatar = AudioChannels.FirstOrDefault(c => c.Kind == AudioChannelKind.Avatar);
        if (avatar is null) { return; }
        var newMuted = !value;
        // If Muted already matches, nothing is saved or pushed.
        if (avatar.Muted == newMuted) { return; }
        // SuppressPush is held only around the Muted write. The single push below then happens
        // only when the broadcast is connected.
        avatar.SuppressPush = true;
        avatar.Muted = newMuted;
        avatar.SuppressPush = false;
        _audioPrefs[avatar.SourceId] = (avatar.VolumePercent, avatar.Muted);
        // This marker entry under the ".__touched" suffix is stored next to the real preference,
        // keyed by the same SourceId.
        _audioPrefs[avatar.SourceId + ".__touched"] = (0, true);
        if (_broadcast.IsConnected) { _ = PushAudioChannelAsync(avatar); }
    }
    partial void OnHasAvatarLoadedChanged(bool value)
        => OnPropertyChanged(nameof(HasStudioBoundAvatar));
    partial void OnCommentsSectionLabelChanged(string value)
        => OnPropertyChanged(nameof(CommentsHeaderLabel));
    partial void OnYoutubeChatIngestingChanged(bool value)
        => SyncLiveChatChrome();

    partial void OnCommentAutoReplyChanged(bool value) => ApplyCommentSettings();

    // Hai nút chọn loại (radio): bật một cái ⇒ tắt cái kia.
    partial void OnDecorToolIsTextChanged(bool value) { if (value) { DecorToolIsFrame = false; } }
    /// <summary>
    /// Setting the other flag to false does not cascade back, because each hook acts only on true.
    /// </summary>
    partial void OnDecorToolIsFrameChanged(bool value) { if (value) { DecorToolIsText = false; } }

    partial void OnSelectedAvatarChanged(MediaCardVm? value)
        => NotifyDeleteCommandsCanExecute();

    partial void OnSelectedDecorChanged(MediaCardVm? value)
    {
        if (value is not null) { SyncSceneSelectionFromMedia(value); }
        NotifyDeleteCommandsCanExecute();
    }

    partial void OnShowDevicePickerModalChanged(bool value)
        => OnPropertyChanged(nameof(ShowGlobalModalHost));

    partial void OnDevicesUsageLabelChanged(string value)
        => OnPropertyChanged(nameof(HasDevicesUsage));

    partial void OnPlanStatusNoticeChanged(string value)
        => OnPropertyChanged(nameof(HasPlanStatusNotice));

    partial void OnEntitlementNoticeChanged(string value)
        => OnPropertyChanged(nameof(HasEntitlementNotice));

    partial void OnSelectedAdminWorkspaceChanged(ApiAdminWorkspace? value)
    {
        OnPropertyChanged(nameof(HasSelectedAdminWorkspace));
        // The load is started without awaiting it and also receives a null workspace.
        _ = LoadAdminWorkspaceAsync(value);
    }
    // MARK: - Đồ họa chữ (dynamic text template)

    partial void OnDecorTextIsDynamicChanged(bool value)
    {
        if (_loadingTextEditor) { return; }
        TextSetupTab = value ? "dynamic" : "general";
        // Turning dynamic on with a blank template seeds one. The current text is used if it
        // already has tokens, otherwise the sample template. _loadingTextEditor stays raised
        // during the seed so handlers that check it skip, and finally clears it even on a throw.
        if (value && string.IsNullOrWhiteSpace(DecorTextTemplate))
        {
            _loadingTextEditor = true;
            try
            {
                DecorTextTemplate = DynamicTextResolver.HasTokens(DecorText)
                    ? DecorText : "Chỉ {gia_live}";
            }
            finally { _loadingTextEditor = false; }
        }
        SaveActiveTextFromEditor();
        ApplyDynamicTexts();
        RebuildSceneLayers();
    }
    partial void OnDecorTextFitModeChanged(string value)
    {
        // Any value other than box or "auto" is coerced to "auto". The reassignment re-enters this
        // handler, which does the work, so returning here avoids running it twice.
        if (value != FitModeBox && value != "auto")
        {
            DecorTextFitMode = "auto";
            return;
        }
        if (!_loadingTextEditor && !_suppressFontSizeCodeSync)
        {
            // Box mode forces automatic font size. Leaving box turns it off, and a size under 12
            // resets to 42. _suppressFontSizeCodeSync keeps the font-size hooks from re-running
            // the sync meanwhile.
            if (value == FitModeBox && !DecorTextFontSizeAuto)
            {
                _suppressFontSizeCodeSync = true;
                try { DecorTextFontSizeAuto = true; SyncDecorTextFontSizeCodeFromState(); }
                finally { _suppressFontSizeCodeSync = false; }
            }
            else if (value != FitModeBox && DecorTextFontSizeAuto)
            {
                _suppressFontSizeCodeSync = true;
                try
                {
                    DecorTextFontSizeAuto = false;
                    if (DecorTextFontSize < 12) { DecorTextFontSize = 42; }
                    SyncDecorTextFontSizeCodeFromState();
                }
                finally { _suppressFontSizeCodeSync = false; }
            }
        }
        if (_loadingTextEditor) { return; }
        SaveActiveTextFromEditor();
        PersistSceneLayout();
        ScheduleDecorTextRefresh(60);
    }
    partial void OnDecorTextFontSizeAutoChanged(bool value)
    {
        if (_loadingTextEditor || _suppressFontSizeCodeSync) { return; }
        SyncDecorTextFontSizeCodeFromState();
        SaveActiveTextFromEditor();
        PersistSceneLayout();
        ScheduleDecorTextRefresh(60);
    }
    partial void OnDecorTextFontSizeCodeChanged(string value)
    {
        if (_suppressFontSizeCodeSync || _loadingTextEditor) { return; }
        ApplyDecorTextFontSizeCode(value);
    }

    // Gỡ sticker đang gắn ⇒ hỏi xác nhận trước.
    partial void OnTextAttachedStickerKeyChanged(string value)
    {
        OnPropertyChanged(nameof(StickerAttachHint));
        if (_loadingRuleEditor || SelectedSceneLayer is not { IsText: true } decor) { return; }
        var currentKey = StickerKeyOfGroup(GroupOf(decor.Key)) ?? "";
        // Clearing an attached sticker only starts the confirm dialog, without awaiting it. The
        // return keeps the detach from being applied now.
        if (string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(currentKey))
        {
            _ = ConfirmDetachStickerAsync(decor, currentKey);
            return;
        }
        ApplyTextAttachedSticker(decor, value);
    }

    partial void OnDecorTextTemplateChanged(string value) => OnDynamicEditorChanged();
    partial void OnDecorTextSourceChanged(string value) => OnDynamicEditorChanged();
    partial void OnDecorTextWhenEmptyChanged(string value)
    {
        OnPropertyChanged(nameof(DecorTextWhenEmptyIsFallback));
        OnDynamicEditorChanged();
    }
    partial void OnDecorTextFallbackChanged(string value) => OnDynamicEditorChanged();
    partial void OnDecorTextPriceFormatChanged(string value) => OnDynamicEditorChanged();
    partial void OnDecorTextStrikethroughChanged(bool value)
    {
        if (_loadingTextEditor) { return; }
        SaveActiveTextFromEditor();
        PersistSceneLayout();
        ScheduleDecorTextRefresh(120);
    }

    // MARK: - Phân lớp (nhóm)

    partial void OnLayerGroupCodeChanged(string value)
    {
        OnPropertyChanged(nameof(IsLayerGrouped));
        OnPropertyChanged(nameof(LayerShowWhenTitle));
        if (_loadingRuleEditor || SelectedSceneLayer is not { } layer) { return; }
        var rule = EnsureRule(layer.Key);
        // The new group's id is "g" plus the first 8 hex digits of a new Guid. Its name counts
        // from the current total, so with 2 groups it is "Nhóm 3". Names are not checked for
        // uniqueness.
        if (value == NewGroupCode)
        {
            var group = new LayerGroupDocument
            {
                Id = "g" + Guid.NewGuid().ToString("N").Substring(0, 8),
                Name = "Nhóm " + (LayerGroups.Count + 1),
                // Nhóm mới nhận luôn bộ chọn hiện tại của lớp.
                ShowWhen = LayerShowWhen.Normalize(rule.ShowWhen),
                ShowProductId = rule.ShowProductId,
            };
            LayerGroups.Add(group);
            rule.GroupId = group.Id;
        }
        else
        {
            // An empty code ungroups the layer by storing null.
            rule.GroupId = string.IsNullOrEmpty(value) ? null : value;
        }
        // Pruning runs after every change, so a group left with no layers is dropped before
        // saving.
        PruneEmptyGroups();
        PersistSceneLayout();
        _ = ApplyLayerRulesAsync();
    }

    partial void OnLayerGroupNameChanged(string value)
    {
        if (_loadingRuleEditor || SelectedSceneLayer is not { } layer) { return; }
        if (GroupOf(layer.Key) is not { } group) { return; }
        // A blank name falls back to "Nhóm"; any other name is trimmed.
        group.Name = string.IsNullOrWhiteSpace(value) ? "Nhóm" : value.Trim();
        foreach (var row in SceneLayers) { row.GroupName = GroupOf(row.Key) is { } g ? (StickerKeyOfGroup(g) is { } k ? TagOf(k) : g.Name) : null; }
        // Tên hiện trong picker: cập nhật entry nếu có (thứ tự giữ nguyên).
        var option = LayerGroupOptions.FirstOrDefault(o => o.Code == group.Id);
        // The option is replaced in place with a copy, which keeps its position in the picker.
        if (option is not null) { LayerGroupOptions[LayerGroupOptions.IndexOf(option)] = option with { Label = "Nhóm · " + group.Name }; }
        PersistSceneLayout();
    }

    partial void OnLayerShowWhenCodeChanged(string value)
    {
        OnPropertyChanged(nameof(LayerShowWhenIsProduct));
        SaveLayerShowRule();
    }

    partial void OnLayerShowProductCodeChanged(string value) => SaveLayerShowRule();

    partial void OnLayerIsDynamicTvcImageChanged(bool value)
    {
        NotifyImageSetupTabs();
        if (_loadingRuleEditor || SelectedSceneLayer is not { IsDecor: true } layer) { return; }
        var rule = EnsureRule(layer.Key);
        rule.DynamicTvc = value ? DynamicTvcImage : null;
        if (value)
        {
            // A dynamic TVC image forces the layer to always show, with no product filter. The
            // warning appears only when neither the product on air nor any playlist product has a
            // TVC image.
            rule.ShowWhen = "always";
            rule.ShowProductId = null;
            if (TvcOf(TvcProductOnAir, DynamicTvcImage).Count == 0
                && PlaylistProducts.All(p => TvcOf(p.Id, DynamicTvcImage).Count == 0))
            { HostActivity = "Sản phẩm của kịch bản chưa có ảnh TVC — vào Sản phẩm → Sửa → Thêm TVC."; }
        }
        else
        {
            // When dynamic TVC is turned off, the key also leaves the dynamic hidden set.
            _dynamicHiddenKeys.Remove(layer.Key);
        }
        PersistLibraryCatalog();
        PersistSceneLayout();
        DecorateLayersWithRules();
        ApplyDynamicTvcSwitchAsync(layer, value);
    }

    partial void OnDynamicImageSourceChanged(string value)
    {
        if (_loadingRuleEditor || SelectedSceneLayer is not { IsDecor: true } layer) { return; }
        // Only the sample source is stored. Any other value is stored as null.
        EnsureRule(layer.Key).DynamicImageSource =
            value == DynamicImageSample ? DynamicImageSample : null;
        OnPropertyChanged(nameof(DynamicImageCounts));
        PersistSceneLayout();
        RefreshDynamicTvcAsync(null);
    }

    partial void OnDynamicImageSecondsChanged(int value)
    {
        if (_loadingRuleEditor || SelectedSceneLayer is not { IsDecor: true } layer) { return; }
        var rule = EnsureRule(layer.Key);
        // 6 is stored as null rather than as a number. Other values are clamped to 1..600, so 0
        // becomes 1 and 900 becomes 600.
        rule.DynamicImageSeconds = value == 6 ? null : Math.Clamp(value, 1, 600);
        PersistSceneLayout();
    }

    partial void OnIsFacebookGoLiveChanged(bool value) => NotifyFacebookFields();
    partial void OnFacebookAutoLiveChanged(bool value) => NotifyFacebookFields();
    [ObservableProperty] private bool _isFacebookBusy;
    [ObservableProperty] private bool _facebookConfigured;
    [ObservableProperty] private bool _hasFacebookPages;
    [ObservableProperty] private bool _isFacebookChatActive;
    partial void OnIsFacebookBusyChanged(bool value) => OnPropertyChanged(nameof(CanConnectFacebook));
    partial void OnFacebookConfiguredChanged(bool value) => OnPropertyChanged(nameof(CanConnectFacebook));
    partial void OnHasFacebookPagesChanged(bool value) => NotifyFacebookFields();
    partial void OnIsFacebookChatActiveChanged(bool value) => SyncLiveChatChrome();

    [ObservableProperty] private string _decorFrameBorderColor;
    [ObservableProperty] private int _decorFrameBorderSize;
    [ObservableProperty] private int _decorFrameOpacityPercent;
    [ObservableProperty] private int _decorFrameCornerRadius;
    [ObservableProperty] private bool _decorFrameFillTransparent;
    [ObservableProperty] private bool _decorFrameBorderGradient;
    [ObservableProperty] private string _decorFrameBorderColor2;
    [ObservableProperty] private bool _decorFrameLockRatio;
    partial void OnDecorFrameBorderColorChanged(string value) => ScheduleFrameRestyle(250);
    partial void OnDecorFrameBorderSizeChanged(int value) => ScheduleFrameRestyle(250);
    partial void OnDecorFrameOpacityPercentChanged(int value)
    {
        // Out-of-range values are written back clamped, for example 5 becomes 10. That re-enters
        // this handler, so the return keeps the restyle from being scheduled twice.
        var clamped = Math.Clamp(value, 10, 100);
        if (clamped != value) { DecorFrameOpacityPercent = clamped; return; }
        ScheduleFrameRestyle(250);
    }
    partial void OnDecorFrameCornerRadiusChanged(int value)
    {
        // A negative radius is reset to 0 through the same re-entry.
        if (value < 0) { DecorFrameCornerRadius = 0; return; }
        ScheduleFrameRestyle(250);
    }
    partial void OnDecorFrameFillTransparentChanged(bool value) => ScheduleFrameRestyle(250);
    partial void OnDecorFrameBorderGradientChanged(bool value) => ScheduleFrameRestyle(250);
    partial void OnDecorFrameBorderColor2Changed(string value) => ScheduleFrameRestyle(250);
    partial void OnDecorFrameLockRatioChanged(bool value)
    {
        // The lock applies to every frame layer, not just the selected one.
        foreach (var frame in SceneLayers.Where(l => l.IsFrame)) { frame.FrameLockAspect = value; }
        PersistSceneLayout();
    }

    // MARK: - Overlay dialog xác nhận + cửa sổ cài đặt

    [ObservableProperty] private bool _showConfirmOverlay;
    /// <summary>
    /// Both modal-host flags depend on this value, so both are re-raised.
    /// </summary>
    partial void OnShowConfirmOverlayChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowGlobalModalHost));
        OnPropertyChanged(nameof(ShowSettingsWindowModalHost));
    }

    [ObservableProperty] private bool _isSettingsWindowOpen;
    partial void OnIsSettingsWindowOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowGlobalModalHost));
        OnPropertyChanged(nameof(ShowSettingsWindowModalHost));
    }

    [ObservableProperty] private bool _isAuthenticated;
    partial void OnIsAuthenticatedChanged(bool value) => SyncShellVisibility();
}
