/*
 * Keeps the open live session in step with its server-side script, avatar and clip data, runs the
 * product-library panel, and tracks unsaved session edits. When a session opens,
 * SyncSessionResourcesOnOpenAsync compares a stored sync stamp with the current revision, script
 * and clip fingerprint. From that it decides whether to rebind script videos, rebind the catalog
 * avatar or only refresh products, and then it stores a new stamp. The product panel has three
 * modes, chosen by _productLibraryForModal and _productLibraryScriptEditor: adding to a script
 * editor, adding avatar product groups, or adding session products. Edits are detected by
 * comparing a serialized session snapshot, taken at save time, with a fresh one taken each second
 * by a dispatcher timer.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;
using Media = System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelroVex.Studio.Application.ModeA;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Queue of upcoming clips; MarkSessionDiagram reads a snapshot of its paths to flag which
    /// diagram tiles play next.
    /// </summary>
    private readonly ModeAClipQueue _clipQueue = new();
    /// <summary>
    /// True when the library panel serves the modal (script editor or avatar product groups)
    /// instead of the session; the subtitle, pick-only flag and add/remove handling all branch on
    /// it.
    /// </summary>
    private bool _productLibraryForModal;
    /// <summary>
    /// Set by SessionProductCreateNewAsync after the editor opens, to record whether the new
    /// product goes to the session or to the modal.
    /// </summary>
    private bool _productEditorAddsToSession;
    private bool _productEditorAddsToModal;

    /// <summary>
    /// Paths are compared case-insensitively; a tile that is on air is never also marked next, even
    /// when it sits in the queue. The next label lists at most the first three queued clips, so a
    /// five-clip queue shows clips 1 → 2 → 3.
    /// </summary>
    private void MarkSessionDiagram(string? onAir)
    {
        if (SessionDiagramSections.Count == 0)
            return;

        // Snapshot once before the loop so every tile is checked against the same queue contents.
        var queued = _clipQueue.Snapshot().Select(q => q.Path).ToList();
        foreach (var tile in SessionDiagramSections.SelectMany(s => s.Lanes).SelectMany(l => l.Tiles))
        {
            tile.IsCurrent = onAir is not null
                && string.Equals(tile.LocalPath, onAir, StringComparison.OrdinalIgnoreCase);
            tile.IsNext = !tile.IsCurrent
                && queued.Any(q => string.Equals(q, tile.LocalPath, StringComparison.OrdinalIgnoreCase));
        }

        SessionDiagramNowLabel = onAir is null ? "Chưa phát" : "Đang phát: " + ClipDisplayName(onAir);
        SessionDiagramNextLabel = queued.Count == 0
            ? ""
            : "Kế tiếp: " + string.Join(" → ", queued.Take(3).Select(ClipDisplayName));
    }

    /// <summary>
    /// Builds an order-independent key of the script's clip asset IDs: blanks are dropped,
    /// duplicates are removed case-insensitively and the rest is sorted. For example, IDs b, A, a,
    /// "" give "A|b". A null script gives "".
    /// </summary>
    internal static string ScriptClipFingerprint(RemoteLiveScript? script)
    {
        if (script is null)
            return "";

        return string.Join("|", PlaylistClips(script)
            .Select(c => c.AssetId)
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when any non-blank asset ID in the script has no library item (add slot excluded) with
    /// that cloud ID and an existing local file. A script with no clips gives false.
    /// </summary>
    private bool ScriptClipsMissingLocally(RemoteLiveScript script)
    {
        var live = AvatarLibrary
            .Where(c => !c.IsAddSlot && !string.IsNullOrWhiteSpace(c.Item.CloudAssetId) && File.Exists(c.LocalPath))
            .Select(c => c.Item.CloudAssetId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return PlaylistClips(script)
            .Select(c => c.AssetId)
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Any(a => !live.Contains(a));
    }

    private async Task SyncSessionResourcesOnOpenAsync()
    {
        if (!_remoteLibrary.IsConfigured || !UsesLiveScripts)
            return;

        // A null stamp means this session was never synced on this machine; the layout, script and
        // avatar flags then stay false and no notice is shown.
        var stamp = SessionSyncStampStore.Load(ActiveCloudSessionId);
        var script = _sessionLiveScript;
        // Falls back to the bound catalog avatar when the script names none;
        // PersistSessionSyncStamp uses the same rule, so stored and compared IDs match.
        var avatarId = string.IsNullOrWhiteSpace(script?.AvatarId) ? BoundCatalogAvatarId : script.AvatarId;
        var clipFingerprint = ScriptClipFingerprint(script);
        var firstOpen = stamp is null;
        var layoutChanged = stamp is not null
            && (stamp.SessionRevision != _sessionCloudRevision || stamp.SessionUpdatedUtc != _sessionCloudUpdatedUtc);
        var scriptChanged = script is not null && stamp is not null
            && (stamp.ScriptId != script.Id || stamp.ScriptUpdatedAt != script.UpdatedAt);
        var avatarChanged = stamp is not null
            && !string.Equals(stamp.AvatarId ?? "", avatarId ?? "", StringComparison.OrdinalIgnoreCase);
        // Can be true even on a first open, because the clip-difference and missing-file checks do
        // not need a stamp.
        var videoSetChanged = script is not null
            && (LiveScriptClipsDiffer(script)
                || ScriptClipsMissingLocally(script)
                || stamp is not null && !string.Equals(stamp.ClipFingerprint, clipFingerprint, StringComparison.Ordinal));
        var needVideoBind = script is not null
            && (!HasAvatarLoaded || videoSetChanged || scriptChanged && ScriptClipsMissingLocally(script));
        // Applies only when there is no script. Because of short-circuiting, the server check of
        // catalog clips runs only when the avatar is loaded and unchanged.
        var avatarNeedsRebind = script is null
            && !string.IsNullOrWhiteSpace(BoundCatalogAvatarId)
            && (!HasAvatarLoaded
                || avatarChanged
                || await CatalogAvatarClipsChangedAsync(BoundCatalogAvatarId).ConfigureAwait(true));

        var changed = new List<string>();
        if (!firstOpen)
        {
            if (layoutChanged) changed.Add("bố cục");
            if (scriptChanged) changed.Add("kịch bản");
            if (videoSetChanged || needVideoBind) changed.Add("video");
            if (avatarChanged || avatarNeedsRebind) changed.Add("avatar");
        }

        // At most one binding branch runs, and script binding wins. A bind failure is logged and
        // put in LastError, but the product refresh and the stamp save below still happen.
        if (needVideoBind && script is not null)
        {
            try
            {
                BusyMessage = changed.Count > 0
                    ? "Đang cập nhật video của kịch bản…"
                    : "Đang gắn video của kịch bản…";
                await BindLiveScriptAsync(script, true).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LogAvatarBind("OPEN sync script bind fail: " + ex.Message);
            }
        }
        else if (avatarNeedsRebind && !string.IsNullOrWhiteSpace(BoundCatalogAvatarId))
        {
            try
            {
                BusyMessage = "Đang cập nhật avatar…";
                await BindCatalogAvatarModelAsync(BoundCatalogAvatarId, null).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                LogAvatarBind("OPEN sync avatar bind fail: " + ex.Message);
            }
        }
        else if (avatarChanged && !string.IsNullOrWhiteSpace(avatarId))
        {
            await RefreshStudioBoundAvatarFromCatalogIdAsync(avatarId).ConfigureAwait(true);
        }

        // The refresh is awaited, with errors ignored, when products may follow the new script or
        // clips or when this is the first open. Otherwise it runs in the background without being
        // awaited.
        if (scriptChanged || videoSetChanged || needVideoBind || firstOpen)
        {
            BusyMessage = "Đang cập nhật sản phẩm…";
            try
            {
                await RefreshSessionProductsAsync().ConfigureAwait(true);
            }
            catch
            {
            }
        }
        else
        {
            _ = RefreshSessionProductsAsync();
        }

        if (changed.Count > 0)
            Notify.Info("Đã cập nhật từ máy chủ: " + string.Join(", ", changed.Distinct()), null);

        // Saved even after a failed bind, so the next open compares against the state just seen.
        PersistSessionSyncStamp();
    }

    private void PersistSessionSyncStamp()
    {
        var script = _sessionLiveScript;
        var avatarId = string.IsNullOrWhiteSpace(script?.AvatarId) ? BoundCatalogAvatarId : script.AvatarId;
        SessionSyncStampStore.Save(new SessionSyncStamp
        {
            SessionId = ActiveCloudSessionId,
            SessionRevision = _sessionCloudRevision,
            SessionUpdatedUtc = _sessionCloudUpdatedUtc,
            ScriptId = script?.Id,
            ScriptUpdatedAt = script?.UpdatedAt,
            AvatarId = avatarId,
            ClipFingerprint = ScriptClipFingerprint(script),
        });
    }

    public bool SessionProductLibraryPickOnly => _productLibraryForModal;

    /// <summary>
    /// The text depends on the mode: script editor (lipsync or not), avatar groups (lipsync avatar
    /// or not), or the session.
    /// </summary>
    public string SessionProductLibrarySubtitle =>
        _productLibraryForModal
            ? (_productLibraryScriptEditor is { } editor
                ? (editor.IsLipsync
                    ? "Thêm sản phẩm vào kịch bản — mỗi sản phẩm có các câu thoại riêng."
                    : "Thêm sản phẩm vào kịch bản — kèm các video của avatar đã gắn với sản phẩm.")
                : IsLipsyncAvatar
                ? "Thêm sản phẩm đã lưu — mỗi sản phẩm có các câu kịch bản và giọng đọc riêng."
                : "Thêm sản phẩm đã lưu — mỗi sản phẩm thành một block để kéo video vào.")
            : "Thêm sản phẩm đã lưu vào phiên live để AI host dùng làm tri thức khi trả lời bình luận.";

    public ObservableCollection<SessionProductLibraryRowVm> SessionProductLibraryRows { get; } = new();

    /// <summary>
    /// Full sorted list from the last load; SessionProductLibraryRows holds only the rows that
    /// match the search.
    /// </summary>
    private List<SessionProductLibraryRowVm> _sessionProductLibraryAll = new();
    /// <summary>
    /// Null means there is no baseline; RefreshSessionDirty then stops polling.
    /// </summary>
    private string? _savedSessionFingerprint;
    private DispatcherTimer? _sessionDirtyTimer;

    /// <summary>
    /// False while loading, so the empty message does not flash before rows arrive.
    /// </summary>
    public bool SessionProductLibraryEmpty =>
        !IsSessionProductLibraryLoading && SessionProductLibraryRows.Count == 0;

    public bool HasSessionProductLibraryStatus => SessionProductLibraryStatus.Length > 0;

    /// <summary>
    /// Tells an empty store apart from a search with no matches.
    /// </summary>
    public string SessionProductLibraryEmptyText =>
        _sessionProductLibraryAll.Count == 0
            ? (SessionProductLibraryPickOnly
                ? "Kho sản phẩm trống — tạo sản phẩm ở Thư viện → Sản phẩm."
                : "Kho sản phẩm trống — bấm “Tạo sản phẩm mới”.")
            : "Không có sản phẩm khớp từ khóa.";

    [RelayCommand]
    private async Task SessionProductCreateNewAsync()
    {
        // Captured before the panel is hidden, because the next lines clear
        // ShowSessionProductLibrary.
        var forModal = ShowSessionProductLibrary && _productLibraryForModal;
        IsSessionProductPopupOpen = false;
        ShowSessionProductLibrary = false;
        await OpenProductEditorAsync(null).ConfigureAwait(true);
        _productEditorAddsToSession = !forModal;
        _productEditorAddsToModal = forModal;
    }

    [RelayCommand]
    private Task OpenSessionProductLibraryAsync() => OpenProductLibraryAsync(forModal: false);

    [RelayCommand]
    private Task OpenModalProductLibraryAsync()
    {
        // No-op when avatar products can't be added. Clearing the script editor puts the panel
        // into avatar-group mode.
        if (!CanAddAvatarProduct)
            return Task.CompletedTask;
        _productLibraryScriptEditor = null;
        return OpenProductLibraryAsync(forModal: true);
    }

    /// <summary>
    /// Resets search, status and rows before loading, then sorts by name in the current culture,
    /// ignoring case. The loading flag is cleared in finally; a load exception still reaches the
    /// caller.
    /// </summary>
    private async Task OpenProductLibraryAsync(bool forModal)
    {
        _productLibraryForModal = forModal;
        // These computed properties read _productLibraryForModal, so the view is told to re-read
        // them.
        OnPropertyChanged(nameof(SessionProductLibrarySubtitle));
        OnPropertyChanged(nameof(SessionProductLibraryPickOnly));
        IsSessionProductPopupOpen = false;
        SessionProductLibrarySearch = "";
        SessionProductLibraryStatus = "";
        _sessionProductLibraryAll = new List<SessionProductLibraryRowVm>();
        SessionProductLibraryRows.Clear();
        ShowSessionProductLibrary = true;
        IsSessionProductLibraryLoading = true;
        try
        {
            var products = await LoadSessionLibraryAsync(true).ConfigureAwait(true);
            _sessionProductLibraryAll = products
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(p => new SessionProductLibraryRowVm(p))
                .ToList();
            RefreshSessionProductLibraryStates();
            FilterSessionProductLibrary();
        }
        finally
        {
            IsSessionProductLibraryLoading = false;
        }
    }

    [RelayCommand]
    private void CloseSessionProductLibrary() => ShowSessionProductLibrary = false;

    /// <summary>
    /// Ignores null rows and rows already added. In script-editor mode the row is marked added at
    /// once and the editor call is not awaited. In avatar mode the states are re-derived from the
    /// groups. In session mode only this row is flagged.
    /// </summary>
    [RelayCommand]
    private void AddSessionProductFromLibrary(SessionProductLibraryRowVm? row)
    {
        if (row is null || row.IsAdded)
            return;

        if (_productLibraryForModal && _productLibraryScriptEditor is { } editor)
        {
            row.LockedLabel = "Đã thêm";
            row.IsFromScript = true;
            row.IsAdded = true;
            SessionProductLibraryStatus = $"Đã thêm {row.Name} vào kịch bản.";
            _ = editor.AddProductFromLibraryAsync(row.Product);
            return;
        }

        if (_productLibraryForModal)
        {
            AddAvatarProductGroup(row.Product);
            RefreshSessionProductLibraryStates();
            SessionProductLibraryStatus = $"Đã thêm {row.Name} — bấm \"Thêm video\" ở dòng sản phẩm để gán video.";
            return;
        }

        AddSessionProduct(row.Product.Id, row.Product.Name);
        row.IsAdded = true;
        SessionProductLibraryStatus = $"Đã thêm {row.Name} vào phiên.";
    }

    [RelayCommand]
    private void RemoveSessionProductFromLibrary(SessionProductLibraryRowVm? row)
    {
        // Rows from the script or avatar report CanRemove false and are skipped.
        if (row is null || !row.CanRemove)
            return;

        if (_productLibraryForModal)
        {
            // Looks up the group by product ID, then re-derives all row states so locked labels
            // stay correct.
            RemoveAvatarProductGroup(AvatarProductGroups.FirstOrDefault(g => g.ProductId == row.Product.Id));
            RefreshSessionProductLibraryStates();
            SessionProductLibraryStatus = $"Đã bỏ {row.Name} khỏi kịch bản.";
            return;
        }

        RemoveSessionProduct(SessionProducts.FirstOrDefault(p => p.Id == row.Product.Id));
        SessionProductLibraryStatus = $"Đã bỏ {row.Name} khỏi phiên.";
    }

    /// <summary>
    /// Sets each row's added and locked state from the target of the current mode:
    /// editor.HasProduct, an avatar group (locked when the group can't be removed), or a session
    /// product (locked when it came from the avatar).
    /// </summary>
    private void RefreshSessionProductLibraryStates()
    {
        if (_productLibraryForModal && _productLibraryScriptEditor is { } editor)
        {
            foreach (var row in _sessionProductLibraryAll)
            {
                row.LockedLabel = "Đã thêm";
                row.IsFromScript = editor.HasProduct(row.Product.Id);
                row.IsAdded = row.IsFromScript;
            }

            return;
        }

        if (_productLibraryForModal)
        {
            foreach (var row in _sessionProductLibraryAll)
            {
                var group = AvatarProductGroups.FirstOrDefault(g => g.ProductId == row.Product.Id);
                row.LockedLabel = "Đã có video";
                row.IsFromScript = group is not null && !group.CanRemove;
                row.IsAdded = group is not null;
            }

            return;
        }

        foreach (var row in _sessionProductLibraryAll)
        {
            var session = SessionProducts.FirstOrDefault(p => p.Id == row.Product.Id);
            row.IsFromScript = session?.FromAvatar ?? false;
            row.IsAdded = session is not null;
        }
    }

    /// <summary>
    /// The trimmed term must match name, SKU or category, ignoring case in the current culture; an
    /// empty term keeps every row. The empty flags are raised because they depend on the row count.
    /// </summary>
    private void FilterSessionProductLibrary()
    {
        var term = SessionProductLibrarySearch.Trim();
        SessionProductLibraryRows.Clear();
        foreach (var row in _sessionProductLibraryAll)
        {
            if (term.Length == 0
                || row.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || row.Sku.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || row.Category.Contains(term, StringComparison.CurrentCultureIgnoreCase))
            {
                SessionProductLibraryRows.Add(row);
            }
        }

        OnPropertyChanged(nameof(SessionProductLibraryEmpty));
        OnPropertyChanged(nameof(SessionProductLibraryEmptyText));
    }

    /// <summary>
    /// Serializes the session document for change detection. The avatar asset and host stats are
    /// cleared, and dynamic text layers are blanked (cloned first), so a ticking clock never marks
    /// the session dirty.
    /// </summary>
    private string SessionFingerprint()
    {
        var doc = BuildRemoteSessionDocument();
        doc.AvatarAssetId = null;
        doc.HostStats = null;
        // Đồng hồ chạy mỗi giây — KHÔNG ăn vào ngưỡng "có thay đổi".
        if (doc.TextLayers.Any(t =>
                t.IsDynamic && string.Equals(t.Text, doc.DecorText, StringComparison.Ordinal)))
        {
            // Decor text that mirrors a dynamic layer is cleared for the same reason.
            doc.DecorText = "";
        }

        doc.TextLayers = doc.TextLayers
            .Select(t =>
            {
                if (!t.IsDynamic) return t;
                var copy = t.Clone();
                copy.Text = "";
                return copy;
            })
            .ToList();
        return System.Text.Json.JsonSerializer.Serialize(doc);
    }

    /// <summary>
    /// Records the saved baseline; if serialization fails the baseline is null, and the next tick
    /// stops polling. The timer is created once at background priority and restarted on every save.
    /// </summary>
    private void MarkSessionSaved()
    {
        try { _savedSessionFingerprint = SessionFingerprint(); }
        catch { _savedSessionFingerprint = null; }

        HasUnsavedSessionChanges = false;
        if (_sessionDirtyTimer is null)
        {
            _sessionDirtyTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _sessionDirtyTimer.Tick += (_, _) => RefreshSessionDirty();
        }

        _sessionDirtyTimer.Start();
    }

    /// <summary>
    /// Stops polling when the studio is hidden, there is no baseline, or a save is running; the
    /// dirty flag is cleared only in the hidden case. MarkSessionSaved is the only place the timer
    /// restarts.
    /// </summary>
    private void RefreshSessionDirty()
    {
        if (!ShowStudio || _savedSessionFingerprint is null || IsSavingSession)
        {
            if (!ShowStudio) HasUnsavedSessionChanges = false;
            _sessionDirtyTimer?.Stop();
            return;
        }
        try
        {
            // A serialization error leaves the previous flag as it is.
            HasUnsavedSessionChanges = SessionFingerprint() != _savedSessionFingerprint;
        }
        catch
        {
            // giữ trạng thái cũ
        }
    }

    /// <summary>
    /// Saving needs pending edits, no save already running, the catalog template editor closed, and
    /// layout editing allowed.
    /// </summary>
    private bool CanSaveSession() =>
        HasUnsavedSessionChanges && !IsSavingSession && !_catalogTemplateEditorActive && CanEditLayout;

    /// <summary>
    /// Nút "Lưu" trên thanh tác vụ: đồng bộ phiên ngay, rồi đánh dấu đã lưu.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveSession))]
    private async Task SaveSessionAsync()
    {
        // Checked again because the command can also be run directly.
        if (!CanEditLayout) return;

        // An ended trial shows the upgrade offer and saves nothing.
        if (IsTrialEnded)
        {
            await OfferUpgradeForTrialEndedAsync().ConfigureAwait(true);
            return;
        }

        IsSavingSession = true;
        try
        {
            // Local state is written first (catalog, scene snapshot to disk only, home cards),
            // then cloud work is flushed with throwOnError. A failed upload therefore skips
            // MarkSessionSaved and leaves the session dirty.
            _unsavedNewSessionId = null;
            PersistLibraryCatalog();
            System.Threading.Interlocked.Increment(ref _scenePersistGen);
            SnapshotSceneLayoutToStore(saveDisk: true, pushCloud: false);
            PersistHomeSessionCards();
            await FlushDeferredCloudSyncAsync(throwOnError: true).ConfigureAwait(true);
            MarkSessionSaved();
        }
        catch (Exception ex)
        {
            LastError = $"Không lưu được phiên: {ex.Message}";
        }
        finally
        {
            // Reset in finally so a failed save does not block the next save.
            IsSavingSession = false;
        }
    }

    public ObservableCollection<ReceivedSessionShareVm> ReceivedSessionShares { get; } = new();

    public bool HasReceivedSessionShares => ReceivedSessionShares.Count > 0;

    /// <summary>
    /// The header count reads the collection at access time.
    /// </summary>
    public string ReceivedSessionSharesHeader =>
        $"Được chia sẻ với bạn ({ReceivedSessionShares.Count})";
}
