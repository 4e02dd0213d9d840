/*
 * Covers four groups of shell behaviour: exporting a session card as a .caldaza package,
 * multi-selecting scene layers so other layers follow a dragged primary layer, gating features by
 * staff permissions and a per-session edit lock, and saving or closing the product editor. Group
 * selection lives in _multiKeys. A drag or resize takes a snapshot into _followers and
 * _followerPrimary0. The snapshot is then used in a fixed order: BeginFollowerCapture, then
 * FollowersLive on each move, then EndFollowerDrag. The edit lock is held through _lockedSessionId
 * and renewed by _sessionLockTimer while the studio is shown. _caldazaImportBusy prevents an
 * export from starting while another package job runs.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Controls;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;
using Microsoft.Win32;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Only the owner can export. The command also needs a token, a workspace id that parses as a
    /// Guid, a backend URL and a configured remote library, because the package is built from
    /// server data with that token and workspace.
    /// </summary>
    [RelayCommand]
    private async Task ExportValraLinAsync(HomeSessionCardVm card)
    {
        // DenyUnlessOwner shows its own warning and returns true for staff accounts, so the
        // command just exits.
        if (DenyUnlessOwner())
            return;
        if (card == null || _caldazaImportBusy)
            return;
        var auth = _authStore.Load();
        if (string.IsNullOrWhiteSpace(auth.AccessToken) || !Guid.TryParse(auth.WorkspaceId, out var workspaceId)
            || string.IsNullOrWhiteSpace(BackendUrl) || !_remoteLibrary.IsConfigured)
        {
            LibraryStatus = "Đăng nhập để xuất gói tài nguyên.";
            return;
        }
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Xuất gói tài nguyên WelroVex",
            Filter = "Gói WelroVex (*.caldaza)|*.caldaza",
            FileName = SafeFileName(card.Title, 0) + ".caldaza",
            AddExtension = true,
        };
        // ShowDialog returns bool?, so cancel and null both return here. No busy flags have been
        // set yet, so nothing needs undoing.
        if (dlg.ShowDialog() != true)
            return;
        // Each export gets its own folder under the temp path, named "export-" plus the first 10
        // hex characters of a new Guid. The finally block removes it.
        var temp = Path.Combine(Path.GetTempPath(), "WelroVex", "export-" + Guid.NewGuid().ToString("N")[..10]);
        // The busy flags are set just before the try, so the finally block always clears them,
        // even when building or writing throws.
        _caldazaImportBusy = true;
        IsBusy = true;
        // The build step adds warnings to notes. They appear in the summary dialog only when there
        // is at least one.
        var notes = new List<string>();
        try
        {
            var (manifest, files) = await BuildValraLinFromSessionAsync(card, auth.AccessToken, workspaceId, temp, notes)
                .ConfigureAwait(true);
            BusyMessage = "Đang ghi gói…";
            // The write runs on a thread-pool thread. ConfigureAwait(true) brings execution back
            // to the UI thread for the dialog and property updates.
            await Task.Run(() => ValraLin.Write(dlg.FileName, manifest, files)).ConfigureAwait(true);
            // Converts bytes to MiB. For example, 3,670,016 bytes is 3.5, shown as "3.5" by the
            // 0.# format.
            var mb = new FileInfo(dlg.FileName).Length / 1048576.0;
            // Sums the clips of every avatar, although the dialog names only the first avatar.
            var clipCount = manifest.Avatars.Sum(a => a.Clips.Count);
            await RequestConfirmAsync("Đã xuất gói",
                $"{Path.GetFileName(dlg.FileName)} ({mb:0.#} MB)\n\n"
                + $"• {manifest.Products.Count} sản phẩm\n"
                + $"• Avatar {manifest.Avatars.FirstOrDefault()?.Name} ({clipCount} video)\n"
                + $"• Kịch bản + phiên live dựng sẵn ({manifest.Session?.Media.Count ?? 0} media)"
                + (notes.Count > 0 ? "\n\nLưu ý:\n" + string.Join("\n", notes) : "")
                + "\n\nGửi file này cho khách: Sản phẩm / Avatar AI → Nhập gói .caldaza (hoặc kéo thả vào app).",
                "Đóng", "", false).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any failure while building or writing shows the exception message. Nothing here
            // deletes a partly written output file.
            await RequestConfirmAsync("Không xuất được gói", ex.Message, "Đóng", "", false).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
            BusyMessage = "";
            _caldazaImportBusy = false;
            // Deleting the temp folder is best effort. It also throws when the folder was never
            // created, and that error is swallowed so it cannot replace the export result.
            try
            {
                Directory.Delete(temp, recursive: true);
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// True only for two or more keys. The code clears any group that drops to one key, so a single
    /// key never stands alone as a group.
    /// </summary>
    public bool HasMultiSelection => _multiKeys.Count > 1;
    /// <summary>
    /// Returns a new list of the layers in the current drag snapshot, or null when no capture is
    /// active.
    /// </summary>
    public IReadOnlyCollection<SceneLayerVm>? LayerFollowers =>
        _followers is { Count: > 0 } f ? f.Select(i => i.Layer).ToList() : null;

    /// <summary>
    /// Locked, background and camera layers never join a group. The same check removes them again
    /// in ReapplyMultiSelection and BeginFollowerCapture.
    /// </summary>
    private static bool CanMultiSelect(SceneLayerVm l) =>
        !l.Locked && !l.IsBackground && !l.IsCamera;

    /// <summary>
    /// A plain click selects a single layer. A plain click in the preview on a member of an
    /// existing group keeps the group, so the next drag moves the whole group. A Ctrl-click toggles
    /// the layer in or out of the group.
    /// </summary>
    public void ClickSceneLayer(SceneLayerVm? layer, bool ctrl, bool fromPreview)
    {
        // A Ctrl-click on empty space changes nothing. A plain click on empty space clears the
        // selection.
        if (layer == null) { if (!ctrl) SelectSceneLayer(null); return; }
        if (!ctrl)
        {
            if (!fromPreview || _multiKeys.Count <= 1 || !_multiKeys.Contains(layer.Key))
                _multiKeys.Clear();
            SelectSceneLayer(layer);
            return;
        }
        // A Ctrl-click on a layer that cannot join a group is ignored, and the selection stays as
        // it was.
        if (!CanMultiSelect(layer)) return;
        // The first Ctrl-click seeds the group with the current selection if that layer qualifies.
        // With A selected, Ctrl-clicking B gives {A, B}.
        if (_multiKeys.Count == 0)
        {
            // chưa chọn nhóm: món đang chọn (nếu movable) vào nhóm trước
            var cur = SelectedSceneLayer;
            if (cur != null && CanMultiSelect(cur)) _multiKeys.Add(cur.Key);
        }
        if (_multiKeys.Contains(layer.Key))
        {
            _multiKeys.Remove(layer.Key);
            // The new primary is chosen before the group may be cleared. It is the current
            // selection if it is still a member, otherwise the first member in SceneLayers order.
            // With {A, B} and B selected, Ctrl-clicking B leaves {A}: A becomes the primary and
            // the group dissolves into a single selection of A.
            var prim = SelectedSceneLayer is { } sl && _multiKeys.Contains(sl.Key) ? sl
                : SceneLayers.FirstOrDefault(l => _multiKeys.Contains(l.Key));
            if (_multiKeys.Count <= 1) _multiKeys.Clear();
            SelectSceneLayer(prim);
        }
        else
        {
            _multiKeys.Add(layer.Key);
            SelectSceneLayer(layer);
        }
        // Nothing in this method is notified automatically when the key set changes, so the
        // preview chrome refresh and HasMultiSelection are raised here by hand.
        RequestPreviewLayerChromeRefresh?.Invoke();
        OnPropertyChanged(nameof(HasMultiSelection));
    }

    /// <summary>
    /// Reconciles the group after the selection or the layer list changes. The selected layer must
    /// be a member, or the whole group is dropped.
    /// </summary>
    private void ReapplyMultiSelection()
    {
        if (_multiKeys.Count > 0 && (SelectedSceneLayer == null
            || !_multiKeys.Contains(SelectedSceneLayer.Key)))
            _multiKeys.Clear();
        if (_multiKeys.Count > 0)
        {
            // Removes keys whose layer no longer exists or can no longer be grouped. Layers are
            // matched by key, ignoring case.
            _multiKeys.RemoveWhere(k =>
            {
                var l = SceneLayers.FirstOrDefault(x => string.Equals(x.Key, k, StringComparison.OrdinalIgnoreCase));
                return l == null || !CanMultiSelect(l);
            });
            if (_multiKeys.Count <= 1) _multiKeys.Clear();
        }
        // The selected layer is skipped because its IsSelected state is set by the selection path.
        // Every other layer mirrors its membership in the group.
        foreach (var l in SceneLayers)
            if (!ReferenceEquals(l, SelectedSceneLayer))
                l.IsSelected = _multiKeys.Contains(l.Key);
        OnPropertyChanged(nameof(HasMultiSelection));
    }

    /// <summary>
    /// Takes the snapshot that followers are positioned from during a drag or resize. It first
    /// clears any earlier capture, so a rejected start leaves no stale followers behind.
    /// </summary>
    private void BeginFollowerCapture(SceneLayerVm? primary, bool isResize)
    {
        _followers = null;
        _followerKey = null;
        // A capture needs a group of at least two with the primary inside it.
        if (primary == null || _multiKeys.Count < 2 || !_multiKeys.Contains(primary.Key)) return;
        var list = SceneLayers
            .Where(l => !ReferenceEquals(l, primary) && _multiKeys.Contains(l.Key) && CanMultiSelect(l))
            .Select(l => new FollowerItem(l, l.NormX, l.NormY, l.NormW, l.NormH))
            .ToList();
        if (list.Count == 0) return;
        _followers = list;
        _followerKey = primary.Key;
        _followerResize = isResize;
        // The primary's width and height are clamped to 0.0001 so the scale division in
        // ApplyFollowers never divides by zero.
        _followerPrimary0 = (primary.NormX, primary.NormY,
            Math.Max(0.0001, primary.NormW), Math.Max(0.0001, primary.NormH));
    }

    /// <summary>
    /// Positions followers from the snapshot, not from the previous frame, so repeated moves do not
    /// add up drift. It acts only for the primary that was captured, matched by key ignoring case.
    /// </summary>
    private void ApplyFollowers(SceneLayerVm primary, bool pushHost)
    {
        if (_followers == null || !string.Equals(_followerKey, primary.Key, StringComparison.OrdinalIgnoreCase)) return;
        var p0 = _followerPrimary0;
        if (_followerResize)
        {
            // Scales each follower's offset and size by the primary's size change. For example, a
            // primary captured at 0.1, 0.1, 0.2, 0.2 and now at 0.1, 0.1, 0.4, 0.3 gives sx 2 and
            // sy 1.5. A follower at 0.2, 0.3, 0.1, 0.1 then moves to 0.3, 0.4, 0.2, 0.15.
            var sx = primary.NormW / p0.W;
            var sy = primary.NormH / p0.H;
            // When the scale factors differ by 0.002 or more, the resize is non-uniform. Each
            // follower then gets its own ratio so it can stretch.
            var uniform = Math.Abs(sx - sy) < 0.002;
            foreach (var f in _followers)
            {
                if (!uniform)
                    MarkOwnRatio(f.Layer);
                MoveLayerBox(f.Layer,
                    primary.NormX + (f.X - p0.X) * sx,
                    primary.NormY + (f.Y - p0.Y) * sy,
                    Math.Max(0.005, f.W * sx), Math.Max(0.005, f.H * sy));
            }
        }
        else
        {
            // A plain move adds the same delta to every snapshot box and leaves the sizes
            // unchanged.
            var dx = primary.NormX - p0.X;
            var dy = primary.NormY - p0.Y;
            foreach (var f in _followers)
                MoveLayerBox(f.Layer, f.X + dx, f.Y + dy, f.W, f.H);
        }
        // Transforms are pushed to the host without awaiting. Only the caller decides when this
        // happens.
        if (pushHost)
            foreach (var f in _followers)
                PushLayerTransformAsync(f.Layer, false);
    }

    /// <summary>
    /// Applies only to media layers that are not extra frame layers. It switches to box fit and
    /// removes both aspect locks so a non-uniform resize is kept.
    /// </summary>
    private void MarkOwnRatio(SceneLayerVm l)
    {
        var media = l.Media;
        if (media == null || IsExtraFrameLayer(l)) return;
        media.Item.FitMode = FitModeBox;
        EnsureRule(l.Key).LockRatio = false;
        l.FrameLockAspect = false;
    }

    private void FollowersLive(SceneLayerVm primary)
    {
        if (_followers == null) return;
        // Local positions update on every move. Pushes to the broadcast host happen only while it
        // is connected, and at most once every 80 ms.
        var push = _broadcast.IsConnected
                   && (DateTime.UtcNow - _followerPushUtc).TotalMilliseconds >= 80;
        if (push) _followerPushUtc = DateTime.UtcNow;
        ApplyFollowers(primary, pushHost: push);
    }

    /// <summary>
    /// Capture fields are cleared first, so every exit leaves no capture. For an active drag they
    /// are restored briefly for one last ApplyFollowers without a push, then cleared again before
    /// the per-layer saves.
    /// </summary>
    private void EndFollowerDrag(SceneLayerVm? primary)
    {
        var followers = _followers;
        var active = followers is { Count: > 0 } && primary != null
                     && string.Equals(_followerKey, primary.Key, StringComparison.OrdinalIgnoreCase);
        _followers = null;
        _followerKey = null;
        if (!active) return;
        _followers = followers;
        _followerKey = primary!.Key;
        ApplyFollowers(primary, pushHost: false);
        _followers = null;
        _followerKey = null;
        foreach (var f in followers!)
        {
            // Compares only size against the snapshot, with a 0.0005 threshold. A move that
            // changes position only counts as not moved, so restyling happens only after a resize.
            var moved = Math.Abs(f.Layer.NormW - f.W) > 0.0005
                     || Math.Abs(f.Layer.NormH - f.H) > 0.0005;
            if (f.Layer.IsAvatar || f.Layer.IsFrame)
                SyncPersistFieldsFromLayer(f.Layer);
            if (f.Layer.IsFrame)
            {
                // Frame followers are rastered again only when their size changed and the decor
                // frame needs it. They are pushed in either case.
                if (moved && DecorFrameNeedsRaster) ScheduleFrameRestyle();
                PushLayerTransformAsync(f.Layer, false);
            }
            else if (IsExtraFrameLayer(f.Layer))
            {
                PushLayerTransformAsync(f.Layer, false);
                if (moved) ScheduleExtraFrameRestyle(f.Layer);
            }
            else if (f.Layer.IsText && TextByKey(f.Layer.Key) is { IsBoxFit: true } boxFitText)
            {
                if (string.Equals(boxFitText.Id, _activeTextId, StringComparison.OrdinalIgnoreCase))
                    ScheduleDecorTextRefresh();
                else
                    _ = UpsertTextItemBasicAsync(boxFitText);
            }
            else
                PushLayerTransformAsync(f.Layer, false);
            if (f.Layer.Media != null) SyncProductSlotFrom(f.Layer);
        }
        // The avatar sync and the two persist calls run once after the loop rather than once per
        // follower.
        if (followers!.Any(f => f.Layer.IsAvatar))
            SyncPlaylistSessionAvatar();
        RequestPreviewLayerChromeRefresh?.Invoke();
        PersistLibraryCatalog();
        PersistSceneLayout();
    }

    /// True nếu phiên đang đăng nhập là tài khoản nhân viên (có staffRole).
    public bool IsStaffAccount => StaffRole != null;
    /// True nếu là tài khoản chủ shop.
    public bool IsWorkspaceOwnerAccount => !IsStaffAccount;

    /// Nhân viên có quyền không. Chủ tài khoản luôn true. Quyền không rõ hợp lệ → false.
    public bool Can(string permission) => !IsStaffAccount || StaffPermissions?.Contains(permission) == true;

    public bool CanGoLive => Can(PermLiveRun);
    public bool CanManageSessions => Can(PermSessionsManage);
    public bool CanEditProducts => Can(PermProductsEdit);
    /// Nhập/làm mới catalog: cần quyền sửa kho + mở rộng all-products.
    public bool CanImportProducts => Can(PermProductsEdit) && Can(PermProductsAll);
    public bool CanEditAvatars => Can(PermAvatarsEdit);
    public bool CanEditScripts => Can(PermScriptsEdit);
    public bool CanUseAiCreate => Can(PermAiCreate);

    /// Menu chuột phải thẻ phiên: chủ shop hoặc ai có quyền quản phiên.
    public bool CanUseSessionCardMenu => CanManageSessions || IsWorkspaceOwnerAccount;

    /// Sửa bố cục phiên TRONG STUDIO cần quyền riêng PermSessionsLayout + không phiên
    /// đang bị người khác giữ khoá sửa.
    public bool CanEditLayout => Can(PermSessionsLayout) && !IsSessionLockedByOther;
    /// Panel bên phải hiện: thiết lập layer HOẶC info kịch bản — KHÔNG BAO GIỜ trống.
    public bool ShowLayerSetupPanel => !LayerSetupEmpty && CanEditLayout;
    /// <summary>
    /// The complement of ShowLayerSetupPanel, so exactly one of the two panels is always shown.
    /// </summary>
    public bool ShowScriptInfoPanel => !ShowLayerSetupPanel;
    public bool IsLayoutReadOnly => !CanEditLayout;
    /// Chủ shop giành quyền sửa phiên đang bị giữ.
    public bool CanTakeSessionLock => IsSessionLockedByOther && IsWorkspaceOwnerAccount;

    /// Chỉ hiện banner khi studio đang mở.
    public bool ShowSessionReadOnlyBanner => ShowStudio && IsLayoutReadOnly;
    /// <summary>
    /// The lock message takes precedence over the missing-permission message.
    /// </summary>
    public string SessionReadOnlyText => IsSessionLockedByOther
        ? $"{SessionLockHolder} đang sửa phiên này — bạn đang xem ở chế độ chỉ xem, thay đổi không được lưu."
        : "Chế độ chỉ xem: tài khoản của bạn không có quyền sửa bố cục phiên. Vẫn phát live và điều khiển phiên bình thường.";

    /// <summary>
    /// These properties are computed with no backing field, so each must be raised by name when the
    /// role or permissions change. A new derived property needs adding to this list.
    /// </summary>
    private void RaiseStaffAccessChanged()
    {
        foreach (var p in new[]
        {
            nameof(IsStaffAccount), nameof(IsWorkspaceOwnerAccount),
            nameof(CanGoLive), nameof(CanManageSessions), nameof(CanEditProducts),
            nameof(CanImportProducts), nameof(CanEditAvatars), nameof(CanEditScripts),
            nameof(CanUseAiCreate), nameof(CanEditLayout), nameof(IsLayoutReadOnly),
            nameof(CanTakeSessionLock), nameof(ShowSessionReadOnlyBanner),
            nameof(SessionReadOnlyText), nameof(HasRenewalNotice), nameof(CanUseSessionCardMenu),
            nameof(ShowLayerSetupPanel), nameof(ShowScriptInfoPanel),
            nameof(ShowHomeSteps), nameof(CanCreateSessionWithScript),
        })
            OnPropertyChanged(p);
        // Staff accounts hide the plan badge and the upgrade button. This method never shows them
        // again for an owner.
        if (IsStaffAccount)
        {
            ShowPlanBadge = false;
            ShowUpgradeButton = false;
        }
        SaveSessionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns true after warning when the permission is missing, so a caller can write "if
    /// (DenyWithout(p)) return;".
    /// </summary>
    private bool DenyWithout(string permission)
    {
        if (Can(permission)) return false;
        Notify.Warning("Tài khoản nhân viên của bạn không có quyền này. Nhờ chủ shop cấp quyền ở account-portal.example/tai-khoan.");
        return true;
    }

    private bool DenyUnlessOwner()
    {
        if (IsWorkspaceOwnerAccount) return false;
        Notify.Warning("Chỉ chủ tài khoản dùng được chức năng này.");
        return true;
    }

    /// Server đổi quyền nhân viên → panel tự cập nhật khi đọc lại GetMe,
    /// tối đa một lần mỗi StaffAccessRefreshMin.
    public void RefreshStaffAccessSoon()
    {
        // Runs only for signed-in staff. The timestamp is set before the request, so a failed
        // request also waits a full StaffAccessRefreshMin before the next try.
        if (!IsAuthenticated || !IsStaffAccount) return;
        if (DateTimeOffset.UtcNow - _staffAccessReadAt < StaffAccessRefreshMin) return;
        _staffAccessReadAt = DateTimeOffset.UtcNow;
        _ = RefreshStaffAccessAsync();
    }

    private async Task RefreshStaffAccessAsync()
    {
        var auth = _authStore.Load();
        if (string.IsNullOrWhiteSpace(auth.AccessToken) || string.IsNullOrWhiteSpace(BackendUrl)) return;
        var me = await _apiClient.GetMeAsync(BackendUrl, auth.AccessToken).ConfigureAwait(true);
        if (me == null) return;
        // Permissions are compared as joined strings, so a change of order also counts as a
        // change. Changes to role or credits alone show no notice.
        var before = string.Join(",", StaffPermissions ?? Array.Empty<string>());
        StaffRole = me.StaffRole;
        StaffPermissions = me.StaffPermissions;
        StaffCreditDailyLimit = me.StaffCreditDailyLimit;
        // A missing used-today count becomes 0.
        StaffCreditsUsedToday = me.StaffCreditsUsedToday ?? 0;
        var after = string.Join(",", StaffPermissions ?? Array.Empty<string>());
        if (before != after)
        {
            Notify.Info("Chủ shop vừa đổi quyền của tài khoản bạn — Studio đã cập nhật.");
            // Quyền sửa bố cục vừa được trao → giữ khoá sửa phiên
            if (ShowStudio && Can(PermSessionsLayout) && _lockedSessionId == null)
                await TakeSessionEditLockAsync(force: false).ConfigureAwait(true);
        }
    }

    /// Đồng bộ khoá sửa phiên theo studio: vào sửa thì giữ khoá, rời studio
    /// thì (đang khoá) trả lại ngay để người khác mở sửa được.
    private void OnStudioVisibleForLock(bool visible)
    {
        OnPropertyChanged(nameof(ShowSessionReadOnlyBanner));
        if (visible)
        {
            _ = TakeSessionEditLockAsync(force: false);
        }
        else
        {
            // Leaving the studio stops renewal and clears the lock state. The lock is released on
            // the server only if this client held one.
            _sessionLockTimer?.Stop();
            var id = _lockedSessionId;
            _lockedSessionId = null;
            IsSessionLockedByOther = false;
            SessionLockHolder = "";
            if (id != null)
                _ = _remoteLibrary.ReleaseSessionEditLockAsync(id);
        }
    }

    private async Task TakeSessionEditLockAsync(bool force)
    {
        // Without layout permission or a configured remote library, no lock is requested and the
        // timer is not started.
        if (!Can(PermSessionsLayout) || !_remoteLibrary.IsConfigured) return;
        // The session id is read before the await so a late reply can be checked against the
        // session that is active now.
        var sessionId = ActiveCloudSessionId;
        var status = await _remoteLibrary.AcquireSessionEditLockAsync(sessionId, force).ConfigureAwait(true);
        // async có thể về sau khi đã rời phiên — không đụng trạng thái của phiên khác
        if (!ShowStudio || sessionId != ActiveCloudSessionId) return;
        // A null status counts as not locked by another user. It returns before the timer starts
        // and keeps any _lockedSessionId already set.
        if (status == null)
        {
            IsSessionLockedByOther = false; // lỗi mạng / server cũ: fail-open
            return;
        }
        if (status.Mine)
        {
            _lockedSessionId = sessionId;
            IsSessionLockedByOther = false;
        }
        else
        {
            _lockedSessionId = null;
            SessionLockHolder = status.UserName;
            IsSessionLockedByOther = true;
        }
        if (_sessionLockTimer == null)
        {
            // The timer is created once and reused. Every 30 seconds it renews the lock, and it is
            // restarted after each status received.
            _sessionLockTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            { Interval = TimeSpan.FromSeconds(30) };
            _sessionLockTimer.Tick += (_, _) => _ = RenewSessionEditLockAsync();
        }
        _sessionLockTimer.Start();
    }

    private async Task RenewSessionEditLockAsync()
    {
        // Renewal stops itself once the studio is hidden.
        if (!ShowStudio)
        {
            _sessionLockTimer?.Stop();
            return;
        }
        // Compares the lock state before and after the renewal so the user hears about each change
        // exactly once.
        var wasLocked = IsSessionLockedByOther;
        await TakeSessionEditLockAsync(force: false).ConfigureAwait(true);
        if (wasLocked && !IsSessionLockedByOther)
            Notify.Info("Người kia đã rời phiên — bạn sửa được phiên này. Mở lại phiên để tải bản mới nhất trước khi sửa.");
        else if (!wasLocked && IsSessionLockedByOther)
            Notify.Warning(SessionLockHolder + " đã giành quyền sửa phiên này — thay đổi của bạn từ giờ không được lưu.");
    }

    [RelayCommand]
    private async Task TakeSessionLockAsync()
    {
        // Only the owner can take the lock, and only while another user holds it.
        if (!CanTakeSessionLock) return;
        var ok = await RequestConfirmAsync(
            "Giành quyền sửa phiên?",
            SessionLockHolder + " đang mở phiên này để sửa. Giành quyền thì thay đổi chưa lưu của người đó sẽ không lưu được.",
            primaryText: "Giành quyền sửa",
            secondaryText: "",
            cancelText: "Huỷ");
        if (ok != StudioConfirmResult.Primary) return;
        await TakeSessionEditLockAsync(force: true).ConfigureAwait(true);
        // Success is reported only when the forced request actually left the lock with this user.
        if (!IsSessionLockedByOther)
            Notify.Success("Bạn đang sửa phiên này. Mở lại phiên để tải bản mới nhất nếu người kia vừa lưu.");
    }

    public bool HasProductEditorStatus => !string.IsNullOrWhiteSpace(ProductEditorStatus);

    private async Task<IReadOnlyList<IndustryOptionVm>> LoadIndustryOptionsAsync()
    {
        {
            // The cache is reused only with more than one entry. A list holding just the general
            // fallback is fetched again on the next call.
            if (_industryOptions is { Count: > 1 })
                return _industryOptions;
        }
        var items = new List<IndustryOptionVm>();
        var auth = _authStore.Load();
        if (!string.IsNullOrWhiteSpace(auth.AccessToken) && !string.IsNullOrWhiteSpace(BackendUrl))
        {
            try
            {
                foreach (var ind in await _apiClient
                             .GetIndustryProfilesAsync(BackendUrl, auth.AccessToken).ConfigureAwait(true))
                    items.Add(new IndustryOptionVm(ind.Code, ind.Name, ind));
            }
            catch
            {
                /* fallback general below */
            }
        }
        // Moves "general" to the front. OrderBy is stable, so the server order of the other
        // entries is kept.
        items = items.OrderBy(i => i.Code == "general" ? 0 : 1).ToList();
        // When the user is not signed in, the request fails or the list is empty, a single general
        // option with no profile is used.
        if (items.Count == 0)
            items.Add(new IndustryOptionVm("general", "Chung", null));
        _industryOptions = items;
        return items;
    }

    private async Task OpenProductEditorAsync(ApiWorkspaceProduct? product)
    {
        // Clears the routing flags. Any flag a caller set before this call is lost, so a caller
        // must set it afterwards.
        _productEditorAddsToSession = false;
        _productEditorAddsToModal = false;
        _productEditorForQuickSession = false;
        ProductEditorStatus = "";
        var industries = await LoadIndustryOptionsAsync().ConfigureAwait(true);
        ProductEditor = new ProductEditorVm(industries, product);
        ProductEditor.BackendBase = BackendUrl ?? "";
        ShowProductEditor = true;
    }

    [RelayCommand]
    private async Task SaveProductEditorAsync()
    {
        var editor = ProductEditor;
        if (editor == null || ProductEditorBusy) return;
        // On failed validation the editor stays open with its field errors.
        if (!editor.Validate())
        {
            ProductEditorStatus = "Kiểm tra lại các ô báo lỗi.";
            return;
        }
        var auth = _authStore.Load();
        if (string.IsNullOrWhiteSpace(auth.AccessToken) || !Guid.TryParse(auth.WorkspaceId, out var ws)
            || string.IsNullOrWhiteSpace(BackendUrl))
        {
            ProductEditorStatus = "Chưa đăng nhập máy chủ.";
            return;
        }

        ProductEditorBusy = true;
        ProductEditorStatus = "Đang lưu…";
        try
        {
            var saved = await _apiClient.SaveWorkspaceProductAsync(
                BackendUrl, auth.AccessToken, ws, editor.Id, editor.BuildRequest()).ConfigureAwait(true);
            ShowProductEditor = false;
            ProductEditor = null;
            ProductEditorStatus = "";
            LibraryStatus = editor.IsNew ? $"Đã tạo {saved.Name}." : $"Đã lưu {saved.Name}.";
            // The cached product list is dropped so product pickers read the new price.
            _workspaceProductsCache = null; // giá vừa đổi — các nơi chọn sp đọc giá mới
            // Each routing flag is cleared before it is acted on, so a saved product is added to
            // the session or the avatar modal at most once.
            if (_productEditorAddsToSession)
            {
                _productEditorAddsToSession = false;
                AddSessionProduct(saved.Id, saved.Name);
            }
            if (_productEditorAddsToModal)
            {
                _productEditorAddsToModal = false;
                if (ShowCreateAvatarModal)
                    AddAvatarProductGroup(saved);
            }
            ResumeQuickSessionAfterProduct(saved.Id);
            await LoadLibraryProductsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A duplicate SKU is detected by the text of the exception message. It becomes a field
            // error and the editor stays open.
            if (ex.Message.Contains("SKU_EXISTS", StringComparison.Ordinal))
            {
                editor.SkuError = "Mã SKU này đã dùng cho sản phẩm khác trong kho.";
                ProductEditorStatus = "Kiểm tra lại các ô báo lỗi.";
                return;
            }
            ProductEditorStatus = ProductErrorText(ex.Message);
        }
        finally
        {
            // Runs after the early return from the catch as well, so the editor is never left
            // locked in the busy state.
            ProductEditorBusy = false;
        }
    }

    [RelayCommand]
    private async Task CloseProductEditorAsync()
    {
        // The editor cannot be closed while a save is running.
        if (ProductEditorBusy) return;
        if (ProductEditor is { IsDirty: true })
        {
            var leave = await RequestConfirmAsync(
                "Bỏ thay đổi?",
                "Các thay đổi chưa lưu của sản phẩm này sẽ mất.",
                primaryText: "Bỏ thay đổi",
                secondaryText: "",
                primaryIsDanger: true,
                cancelText: "Tiếp tục sửa");
            if (leave != StudioConfirmResult.Primary) return;
        }
        ShowProductEditor = false;
        ProductEditor = null;
        ProductEditorStatus = "";
        _productEditorAddsToSession = false;
        _productEditorAddsToModal = false;
        // Passes null so quick-session setup resumes without a newly created product.
        ResumeQuickSessionAfterProduct(null);
    }
}
