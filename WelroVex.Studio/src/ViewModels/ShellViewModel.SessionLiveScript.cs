/*
 * Lets the studio shell run host live sessions from saved live scripts, each bundling the host's
 * videos, products and spoken lines. A script reaches a session through UseLiveScriptForAsync in
 * one of two ways: a new server session is created from the script and opened, or the script is
 * attached to the session already open. For the open session, LoadSessionLiveScriptAsync asks the
 * server which script applies and falls back to a cancellable background retry with growing
 * delays. BindLiveScriptAsync then replaces the avatar library with the script's clips,
 * downloading them through the catalog cache. _sessionLiveScriptId, _sessionLiveScript and
 * _sessionLiveScriptChecked are the shared state, and the load and retry paths compare
 * ActiveCloudSessionId after server calls before writing it.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Application.Settings;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Localization;
using WelroVex.Studio.Localization;
using WelroVex.Studio.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Settings;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    // ─── Kịch bản live ──────────────────────────────────
    // Phiên live của host dùng KỊCH BẢN: video + sản phẩm + câu thoại gắn chung một nguồn.

    /// <summary>Quyền sửa/xóa kịch bản live.</summary>
    public const string PermScriptsEdit = "scripts.edit";

    /// <summary>
    /// Records the mode of the last script bound by BindLiveScriptAsync: the lipsync mode constant
    /// for lipsync scripts, otherwise the literal "video".
    /// </summary>
    private string? _lastBoundAvatarMode;
    /// <summary>
    /// Gates the fire-and-forget library list refresh after creating a session or attaching a
    /// script, so that list is reloaded only if it was loaded before.
    /// </summary>
    private bool _libraryScriptsLoaded;

    [RelayCommand]
    private async Task LibraryDeleteLiveScriptAsync(LibraryLiveScriptRowVm? row)
    {
        // Stops when DenyWithout returns true for the scripts.edit permission; a null row is
        // ignored after that check.
        if (DenyWithout(PermScriptsEdit)) return;
        if (row is null) return;
        // A script still used by any session is refused before the confirmation dialog, so the
        // user is never asked to confirm a blocked delete; for example, SessionCount 2 only sets
        // the status message.
        if (row.Script.SessionCount > 0)
        {
            LibraryStatus = $"{row.Name} đang được {row.Script.SessionCount} phiên live dùng — đổi kịch bản của các phiên đó trước khi xóa.";
            return;
        }
        var confirm = await RequestConfirmAsync(
            "Xóa kịch bản live?",
            $"Xóa {row.Name}? Video tải lên riêng cho kịch bản và giọng đọc của các câu sẽ bị xóa theo. Avatar và sản phẩm giữ nguyên.",
            "Xóa", "Giữ lại", primaryIsDanger: true).ConfigureAwait(true);
        // Any result other than the primary button leaves the script in place.
        if (confirm is not StudioConfirmResult.Primary) return;
        try
        {
            // The list is reloaded only after the server delete succeeds; on failure the exception
            // message replaces the status and the list is left as is.
            await _remoteLibrary.DeleteLiveScriptAsync(row.Id).ConfigureAwait(true);
            LibraryStatus = $"Đã xóa {row.Name}.";
            await LoadLibraryLiveScriptsAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { LibraryStatus = ex.Message; }
    }

    /// <summary>Tạo phiên mới gắn sẵn một kịch bản rồi mở thẳng vào studio — không qua bước chọn avatar.</summary>
    private async Task<bool> CreateSessionFromLiveScriptAsync(Guid scriptId, string scriptName, Func<string, Task>? beforeOpen = null)
    {
        // Without a configured remote library nothing is created, and false tells the caller no
        // session was opened.
        if (!_remoteLibrary.IsConfigured) { LastError = "Chưa kết nối máy chủ."; return false; }
        IsBusy = true;
        BusyMessage = "Đang tạo phiên live…";
        RemoteStudioSessionListItem created;
        try
        {
            // The title is the script name plus the local time formatted dd/MM HH:mm, and
            // orientation follows the current canvas.
            created = await _remoteLibrary.CreateSessionFromLiveScriptAsync(
                scriptId,
                $"{scriptName} · {DateTime.Now:dd/MM HH:mm}",
                isPortrait: IsPortraitCanvas)
                .ConfigureAwait(true);
        }
        catch (SessionLimitReachedException limit)
        {
            // Busy state is cleared here, before the upgrade offer is awaited, because the finally
            // block only runs once this handler has returned.
            IsBusy = false;
            BusyMessage = "";
            await OfferUpgradeForSessionLimitAsync(limit).ConfigureAwait(true);
            return false;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            LibraryStatus = ex.Message;
            return false;
        }
        finally { IsBusy = false; BusyMessage = ""; }

        // Hook chạy TRƯỚC khi mở studio — mở xong mới áp thì phải nhảy qua lại.
        if (beforeOpen is not null)
        {
            // A failing hook does not abort: the session already exists on the server, so the
            // failure is only reported and the session still opens.
            try { await beforeOpen(created.Id).ConfigureAwait(true); }
            catch (Exception ex) { LibraryStatus = $"Phiên đã tạo, chưa áp được bố cục mặc định: {ex.Message}"; }
        }

        // The card mirrors the new server session locally and starts as a draft with no last-live
        // label.
        var card = new HomeSessionCardVm(
            created.Id,
            created.Title,
            "—",
            false,
            created.IsPortrait)
        {
            LastLiveLabel = "—",
            StatusBadge = "Nháp",
        };
        StampSessionOpened(card, created.LastOpenedUtc ?? created.UpdatedUtc);
        // Inserted at index 0 so the newest session heads the home list; it is then persisted and
        // the stats refreshed before the session is opened.
        MySessions.Insert(0, card);
        PersistHomeSessionCards();
        RefreshHomeStats();
        // Not awaited, so opening the session does not wait for the library list to reload.
        if (_libraryScriptsLoaded) _ = LoadLibraryLiveScriptsAsync();
        await OpenSession(card).ConfigureAwait(true);
        return true;
    }

    // ─── Bộ chọn kịch bản (giống cửa sổ chọn avatar) ───────────────────

    /// <summary>Vì sao mở bộ chọn: gắn cho phiên đang mở, hay tạo phiên mới (xong thì mở luôn).</summary>
    private enum LiveScriptPickerPurpose { CreateSession, AttachToSession }
    /// <summary>
    /// Set when the picker opens and read when a row or a create action is chosen, so it decides
    /// between attaching to the open session and creating a new one.
    /// </summary>
    private LiveScriptPickerPurpose _liveScriptPickerPurpose;

    public ObservableCollection<LibraryLiveScriptRowVm> LiveScriptPickerItems { get; } = [];

    /// <summary>
    /// Title and subtitle are computed from _liveScriptPickerPurpose, so OpenLiveScriptPickerAsync
    /// raises change notifications for them after setting it.
    /// </summary>
    public string LiveScriptPickerTitle => _liveScriptPickerPurpose == LiveScriptPickerPurpose.AttachToSession
        ? "Chọn kịch bản cho phiên live"
        : "Chọn kịch bản phiên live";

    public string LiveScriptPickerSubtitle => _liveScriptPickerPurpose == LiveScriptPickerPurpose.AttachToSession
        ? "Video, sản phẩm và câu thoại của phiên lấy từ kịch bản được chọn. Tạo kịch bản mới hoặc chọn kịch bản đã lưu."
        : "Mỗi phiên live chạy một kịch bản: video của host, sản phẩm và câu thoại. Tạo kịch bản mới hoặc chọn kịch bản đã lưu.";

    /// <summary>
    /// Reports empty only after loading has finished, so the empty state does not show while the
    /// list is still being fetched.
    /// </summary>
    public bool LiveScriptPickerEmpty => !IsLiveScriptPickerLoading && LiveScriptPickerItems.Count == 0;

    /// <summary>
    /// This header is notified in the picker's finally block, once the rows have been filled or
    /// loading has failed.
    /// </summary>
    public string LiveScriptPickerListHeader => $"Kịch bản đã lưu ({LiveScriptPickerItems.Count})";

    public bool HasLiveScriptPickerStatus => !string.IsNullOrWhiteSpace(LiveScriptPickerStatus);

    /// <summary>Phiên đang mở ĐÃ gắn kịch bản → không liệt nó vào danh sách của chính nó.</summary>
    private Guid? _sessionLiveScriptId;

    private async Task OpenLiveScriptPickerAsync(LiveScriptPickerPurpose purpose)
    {
        _liveScriptPickerPurpose = purpose;
        OnPropertyChanged(nameof(LiveScriptPickerTitle));
        OnPropertyChanged(nameof(LiveScriptPickerSubtitle));
        // Old rows and status are cleared and the loading flag is set before the picker is shown,
        // so it opens in a loading state rather than with the previous list.
        LiveScriptPickerItems.Clear();
        LiveScriptPickerStatus = "";
        IsLiveScriptPickerLoading = true;
        ShowLiveScriptPicker = true;
        try
        {
            // Newest scripts (highest UpdatedAt) come first; in attach mode the script already
            // bound to the open session is skipped.
            foreach (var s in (await LoadLiveScriptListAsync().ConfigureAwait(true)).OrderByDescending(s => s.UpdatedAt))
            {
                if (purpose == LiveScriptPickerPurpose.AttachToSession && s.Id == _sessionLiveScriptId) continue;
                LiveScriptPickerItems.Add(new LibraryLiveScriptRowVm(s, LiveScriptPosterFor(s.AvatarId)));
            }
        }
        catch (Exception ex) { LiveScriptPickerStatus = ex.Message; }
        finally { IsLiveScriptPickerLoading = false; OnPropertyChanged(nameof(LiveScriptPickerListHeader)); }
    }

    [RelayCommand]
    private void CloseLiveScriptPicker() => ShowLiveScriptPicker = false;

    [RelayCommand]
    private async Task PickLiveScriptAsync(LibraryLiveScriptRowVm? row)
    {
        if (row is null) return;
        // The picker is hidden before the attach or create work starts, and the purpose saved when
        // it opened decides which one runs.
        ShowLiveScriptPicker = false;
        await UseLiveScriptForAsync(_liveScriptPickerPurpose, row.Id, row.Name).ConfigureAwait(true);
    }

    /// <summary>Soạn kịch bản mới theo kiểu đã chọn; xong thì dùng theo mục đích đang mở bộ chọn.</summary>
    [RelayCommand]
    private async Task LiveScriptPickerCreateAsync(AvatarModeOption? option)
    {
        if (option is null) return;
        ShowLiveScriptPicker = false;
        // The purpose is copied into _liveScriptThen before the editor window opens, so the choice
        // between attach and create is still available after the picker has closed.
        _liveScriptThen = _liveScriptPickerPurpose;
        // Đẩy thẳng kiểu đang chọn — đừng bắt người ta chọn lại cái họ vừa chọn.
        await OpenNewLiveScriptAsync(option.Code).ConfigureAwait(true);
    }

    /// <summary>Gắn kịch bản vào phiên đang mở, hoặc tạo phiên mới từ nó.</summary>
    private Task UseLiveScriptForAsync(LiveScriptPickerPurpose purpose, Guid scriptId, string name)
        => purpose == LiveScriptPickerPurpose.AttachToSession
            ? AttachLiveScriptToSessionAsync(scriptId)
            : CreateSessionFromLiveScriptAsync(scriptId, name);

    /// <summary>
    /// Live scripts are in use except while the catalog template editor is active, and the
    /// script-related flags below depend on it.
    /// </summary>
    public bool UsesLiveScripts => !_catalogTemplateEditorActive;
    /// <summary>Phiên đang mở đã gắn kịch bản — banner hiện tên + nút sửa/đổi.</summary>
    public bool HasSessionLiveScript => UsesLiveScripts && _sessionLiveScript is not null;
    public string SessionLiveScriptName => _sessionLiveScript?.Name ?? "";
    public string SessionLiveScriptMeta
    {
        get
        {
            var s = _sessionLiveScript;
            if (s is null) return "";
            // The mode label distinguishes lipsync with voice from product video, followed by the
            // clip count; for example, a three-clip script ends in "· 3 video".
            return $"{(s.Mode == AvatarModeLipsync ? "Nhép miệng · Giọng đọc" : "Video sản phẩm")} · {s.Clips.Count} video";
        }
    }
    /// <summary>
    /// These CTA texts switch between script picking and catalog avatar picking with
    /// UsesLiveScripts, and they raise no notifications themselves.
    /// </summary>
    public string StudioAvatarCtaTitle => UsesLiveScripts ? "Chọn kịch bản live" : "Chọn Avatar AI";
    public string StudioAvatarCtaSubtitle => UsesLiveScripts ? "Video của host, sản phẩm và câu thoại" : "Catalog hoặc video cá nhân";
    public string StudioAvatarChangeTip => _localizer[UsesLiveScripts ? "Live_AvatarChangeTipScript" : "Live_AvatarChangeTipCatalog"];

    /// <summary>
    /// The properties above are computed and have no setters, so this must be called whenever
    /// script state or UsesLiveScripts changes; it also forwards to NotifyScriptPlaybackUi.
    /// </summary>
    private void NotifySessionScriptUi()
    {
        OnPropertyChanged(nameof(UsesLiveScripts));
        OnPropertyChanged(nameof(HasSessionLiveScript));
        OnPropertyChanged(nameof(SessionLiveScriptName));
        OnPropertyChanged(nameof(SessionLiveScriptMeta));
        OnPropertyChanged(nameof(StudioAvatarCtaTitle));
        OnPropertyChanged(nameof(StudioAvatarCtaSubtitle));
        OnPropertyChanged(nameof(StudioAvatarChangeTip));
        NotifyScriptPlaybackUi();
    }

    /// <summary>Trả phiên về trạng thái chưa tra — đổi phiên thì kịch bản cũ không được dính sang.</summary>
    /// <param name="scriptId">Nếu biết trước id (vừa tạo phiên kèm kịch bản) thì gán luôn, khỏi GET phiên.</param>
    private void ResetSessionLiveScript(Guid? scriptId = null)
    {
        // Clearing _sessionLiveScriptChecked keeps NeedsSessionLiveScript false until the server
        // has answered for the new session.
        _sessionLiveScriptId = scriptId;
        _sessionLiveScript = null;
        _sessionLiveScriptChecked = false;
        NotifySessionScriptUi();
    }

    /// <summary>
    /// Becomes true once the server has answered which script belongs to the active session, even
    /// when the answer is none.
    /// </summary>
    private bool _sessionLiveScriptChecked;
    /// <summary>
    /// Owns the background retry loop; starting a new loop cancels the previous one, so at most one
    /// loop remains uncancelled.
    /// </summary>
    private CancellationTokenSource? _sessionScriptRetryCts;

    private async Task LoadSessionLiveScriptAsync()
    {
        LogAvatarBind($"SCRIPT load session={ActiveCloudSessionId} uses={UsesLiveScripts} configured={_remoteLibrary.IsConfigured} id={_sessionLiveScriptId}");
        // Nothing loads during catalog template editing; without a configured library the retry
        // loop waits instead of failing.
        if (!UsesLiveScripts) return;
        if (!_remoteLibrary.IsConfigured) { StartSessionScriptRetry(); return; }
        try
        {
            var sessionId = ActiveCloudSessionId;
            // A known id (for example, one passed to ResetSessionLiveScript) skips the server
            // lookup; otherwise EnsureSessionLiveScriptAsync resolves the id, which may be null.
            var scriptId = _sessionLiveScriptId ?? await _remoteLibrary
                    .EnsureSessionLiveScriptAsync(sessionId)
                    .ConfigureAwait(true);
            // The user may have moved to another session while the server answered.
            if (ActiveCloudSessionId != sessionId) return;
            _sessionLiveScriptId = scriptId;
            // A null id means the session has no script, so loaded stays null while the session
            // still counts as checked.
            var loaded = scriptId is { } id
                ? await _remoteLibrary.GetLiveScriptAsync(id).ConfigureAwait(true)
                : null;
            // A second staleness check is needed because GetLiveScriptAsync is also awaited;
            // returning here skips the UI refresh and the settings for the session that was left.
            if (ActiveCloudSessionId != sessionId) return;
            _sessionLiveScript = loaded;
            // Set only on success, so NeedsSessionLiveScript stays false while loading keeps
            // failing and retrying.
            _sessionLiveScriptChecked = true;
        }
        catch (Exception ex)
        {
            // Any failure clears the loaded script and starts the retry loop with its default
            // first delay of 5 seconds.
            LogAvatarBind($"SCRIPT load fail session={ActiveCloudSessionId}: {ex.Message} → retry");
            _sessionLiveScript = null;
            StartSessionScriptRetry();
        }
        // The UI is refreshed after success and failure alike, while session settings are applied
        // only when a script was actually loaded.
        NotifySessionScriptUi();
        // Áp thông số phiên theo kịch bản.
        if (_sessionLiveScript is { } script) ApplyLiveScriptSessionSettings(script);
    }

    /// <summary>Khoảng chờ lần thử lại kế tiếp khi tải kịch bản của phiên.</summary>
    /// <remarks>Backoff 5s → 10s → 20s → 40s → tối đa 60s.</remarks>
    internal static TimeSpan NextScriptRetryDelay(TimeSpan current) =>
        TimeSpan.FromSeconds(Math.Min(60, Math.Max(5, current.TotalSeconds * 2)));

    /// <summary>Bắt đầu thử lại nền; lần đầu chờ <paramref name="firstDelay"/> (mặc định 5s).</summary>
    private void StartSessionScriptRetry(TimeSpan? firstDelay = null)
    {
        // Cancelling first stops an older loop at its next delay or post-call check; a fresh token
        // source is then stored before the new loop starts.
        _sessionScriptRetryCts?.Cancel();
        var cts = _sessionScriptRetryCts = new CancellationTokenSource();
        // The loop captures the session id now, so it ends by itself once the user moves to
        // another session.
        _ = RetrySessionScriptAsync(ActiveCloudSessionId, firstDelay ?? TimeSpan.FromSeconds(5), cts.Token);
    }

    private async Task RetrySessionScriptAsync(string sessionId, TimeSpan delay, CancellationToken ct)
    {
        while (true)
        {
            // Cancellation during the wait ends the loop silently.
            try { await Task.Delay(delay, ct).ConfigureAwait(true); }
            catch (OperationCanceledException) { return; }
            // The loop exits when the studio is closed, the session has changed, or a script has
            // already been loaded by another path.
            if (!ShowStudio || ActiveCloudSessionId != sessionId || _sessionLiveScript is not null) return;
            if (!UsesLiveScripts) return;
            // While the library is not configured no request is made and only the delay grows, for
            // example 5s, then 10s, then 20s.
            if (!_remoteLibrary.IsConfigured) { delay = NextScriptRetryDelay(delay); continue; }
            try
            {
                // Uses the same lookup as LoadSessionLiveScriptAsync: a known id is reused,
                // otherwise the server resolves it.
                var id = _sessionLiveScriptId
                    ?? await _remoteLibrary.EnsureSessionLiveScriptAsync(sessionId).ConfigureAwait(true);
                // Checks again after the server call, so a cancelled or stale loop writes nothing.
                if (ct.IsCancellationRequested || ActiveCloudSessionId != sessionId) return;
                _sessionLiveScriptId = id;
                // Marked checked before loading, so NeedsSessionLiveScript reflects the server's
                // answer.
                _sessionLiveScriptChecked = true;
                LogAvatarBind($"SCRIPT retry ok session={sessionId} script={id}");
                if (id is { } live)
                {
                    // Có kịch bản → nạp đủ: hiện banner + tải video.
                    await ReloadSessionLiveScriptAsync(live).ConfigureAwait(true);
                    // ReloadSessionLiveScriptAsync reports its own errors through LastError
                    // instead of throwing, so this check turns a failed reload into an exception
                    // that the catch below retries with a longer delay.
                    if (_sessionLiveScript is null) throw new InvalidOperationException("script not loaded");
                }
                else
                {
                    // The server reports no script for the session, so the UI is refreshed and
                    // products are reloaded without waiting.
                    NotifySessionScriptUi();
                    _ = RefreshSessionProductsAsync();
                }
                return;
            }
            catch (Exception ex)
            {
                // For example, a failure after a 20s wait schedules the next attempt after 40s,
                // then 60s, and every attempt after that also waits 60s.
                delay = NextScriptRetryDelay(delay);
                LogAvatarBind($"SCRIPT retry fail session={sessionId} next={delay.TotalSeconds}s: {ex.Message}");
            }
        }
    }

    /// <summary>Server đã trả lời mà phiên vẫn chưa có kịch bản.</summary>
    private bool NeedsSessionLiveScript => UsesLiveScripts && _sessionLiveScriptChecked && _sessionLiveScriptId is null;

    /// <summary>Video đang dựng có khớp kịch bản không — để không tải lại khi chỉ qua lại giữa avatar và sản phẩm.</summary>
    private bool LiveScriptClipsDiffer(RemoteLiveScript script)
    {
        // Compares asset-id sets case-insensitively, ignoring order and duplicates; the add slot,
        // library-only items and cards without a cloud id are left out of the current set. For
        // example, script ids "a1","A1","b2" against current "a1","b2" are equal, so the method
        // returns false.
        var scriptIds = PlaylistClips(script).Select(c => c.AssetId)
            .Where(a => !string.IsNullOrWhiteSpace(a)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var current = AvatarLibrary.Where(c => !c.IsAddSlot && !c.Item.IsLibraryOnly
            && !string.IsNullOrWhiteSpace(c.Item.CloudAssetId)).Select(c => c.Item.CloudAssetId!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A script with no usable clip ids never counts as different, so it never triggers a
        // rebind from here.
        return scriptIds.Count > 0 && !current.SetEquals(scriptIds);
    }

    /// <summary>Gắn một kịch bản cho phiên đang mở rồi kéo về video/sản phẩm của kịch bản.</summary>
    private async Task AttachLiveScriptToSessionAsync(Guid scriptId)
    {
        // Does nothing unless the library is configured and the studio is showing.
        if (!_remoteLibrary.IsConfigured || !ShowStudio) return;
        IsBusy = true; BusyMessage = "Đang gắn kịch bản vào phiên…";
        try
        {
            // The server link is stored first; local state changes only after that call succeeds.
            await _remoteLibrary.SetSessionLiveScriptAsync(ActiveCloudSessionId, scriptId).ConfigureAwait(true);
            _sessionLiveScriptId = scriptId;
            _sessionLiveScriptChecked = true;
            _sessionLiveScript = await _remoteLibrary.GetLiveScriptAsync(scriptId).ConfigureAwait(true);
            NotifySessionScriptUi();
            // keepLayout false makes the bind fit the avatar to the screen; if binding throws (for
            // example, the script has no videos), the error goes to LastError and the settings and
            // product refresh are skipped.
            await BindLiveScriptAsync(_sessionLiveScript!, keepLayout: false).ConfigureAwait(true);
            ApplyLiveScriptSessionSettings(_sessionLiveScript!);
            _ = RefreshSessionProductsAsync();
            // The library list is refreshed only if it was loaded before, and the refresh is not
            // awaited.
            if (_libraryScriptsLoaded) _ = LoadLibraryLiveScriptsAsync();
        }
        catch (Exception ex) { LastError = ex.Message; }
        finally { IsBusy = false; BusyMessage = ""; }

        // Đẩy phiên lên server, không chờ.
        try { _ = PushStudioSessionCloudAsync(); } catch { /* best-effort */ }
    }

    /// <summary>Nạp lại kịch bản của phiên — chỉ tải lại video khi video thật sự đổi hoặc chưa có avatar, để
    /// avatar đang chọn không bị tải mới mỗi lần bấm qua lại giữa các nhóm.</summary>
    private async Task ReloadSessionLiveScriptAsync(Guid scriptId)
    {
        try
        {
            // Loads the script and refreshes the banner before deciding whether the clips need
            // rebinding.
            var script = await _remoteLibrary.GetLiveScriptAsync(scriptId).ConfigureAwait(true);
            _sessionLiveScript = script;
            NotifySessionScriptUi();
            // Rebinds only when the script's clip set differs from the avatar library or no avatar
            // is loaded; keepLayout true keeps the current placement.
            if (LiveScriptClipsDiffer(script) || !HasAvatarLoaded)
            {
                IsBusy = true; BusyMessage = "Đang cập nhật video của kịch bản…";
                try { await BindLiveScriptAsync(script, keepLayout: true).ConfigureAwait(true); }
                finally { IsBusy = false; BusyMessage = ""; }
                try { PushStudioSessionCloudAsync(); } catch { /* best-effort */ }
            }
            // Thông số phiên theo kịch bản áp lại dù video có đổi hay không.
            ApplyLiveScriptSessionSettings(script);
            // Products are refreshed without waiting; any error along the way goes to LastError
            // and is not rethrown.
            _ = RefreshSessionProductsAsync();
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    /// <summary>
    /// Dựng khung Live cho phiên đang mở từ một kịch bản: BỎ HẾT avatar đang có trong thư viện, hiện
    /// đúng video của kịch bản.
    /// </summary>
    private async Task BindLiveScriptAsync(RemoteLiveScript script, bool keepLayout = false)
    {
        // Video của kịch bản, đã khử trùng theo assetId.
        var clips = PlaylistClips(script)
            .Where(c => !string.IsNullOrWhiteSpace(c.AssetId))
            .GroupBy(c => c.AssetId!, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // Throws before the current library is touched, so the existing avatars stay when the
        // script has no usable asset ids.
        if (clips.Count == 0)
            throw new InvalidOperationException("Kịch bản chưa có video — bấm “Sửa kịch bản” để thêm video.");
        LogAvatarBind($"BIND script={script.Id:D} clips={clips.Count}");

        // Playback is stopped and the loaded-avatar state is cleared before the library is
        // emptied; a failure while stopping is ignored so binding continues.
        try { _playlist.Stop(); } catch { /* best-effort */ }
        _playlistSession = null;
        HasAvatarLoaded = false;
        SetPlayingAvatar(null);
        // The scene refresh generation is incremented atomically before the library is rebuilt.
        Interlocked.Increment(ref _liveSceneRefreshGeneration);

        AvatarLibrary.Clear();
        // A blank avatar id leaves no catalog avatar bound, which later routes to the
        // personal-avatar path.
        BoundCatalogAvatarId = string.IsNullOrWhiteSpace(script.AvatarId) ? null : script.AvatarId;
        _lastBoundAvatarMode = script.Mode == AvatarModeLipsync ? AvatarModeLipsync : "video";

        var toDownload = clips.Count(c => _catalogCache.TryGetPath(c.AssetId!, "avatar-clip-" + c.AssetId) is null);
        MediaCardVm? first = null;
        var i = 0; var downloaded = 0;
        LogAvatarBind($"BIND script cache hit={clips.Count - toDownload} download={toDownload}");
        try
        {
            foreach (var clip in clips)
            {
                i++;
                if (toDownload > 0 && _catalogCache.TryGetPath(clip.AssetId!, "avatar-clip-" + clip.AssetId) is null) downloaded++;
                BusyMessage = toDownload == 0
                    ? $"Đang mở video từ máy {i}/{clips.Count}…"
                    : $"Đang tải video từ máy chủ {Math.Max(downloaded, 1)}/{toDownload}…";
                BusyProgressText = toDownload == 0 ? "" : "Chỉ tải lần đầu — lần sau mở thẳng từ máy";
                // Nhường UI thread để thông báo kịp hiện.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

                // Tải theo assetId.
                var dest = await _catalogCache.EnsureDownloadedAsync(
                    clip.AssetId!,
                    "avatar-clip-" + clip.AssetId,
                    0L,
                    async (dst, ct2) => await _remoteLibrary.DownloadCatalogContentAsync(clip.AssetId!, dst, ct2).ConfigureAwait(false),
                    default,
                    ".mp4")
                    .ConfigureAwait(true);
                // A clip that did not land on disk is logged and skipped; i has already advanced,
                // so default names keep each clip's position in the script.
                if (string.IsNullOrWhiteSpace(dest) || !File.Exists(dest))
                {
                    LogAvatarBind($"BIND script clip miss asset={clip.AssetId}");
                    continue;
                }

                // Each bind creates fresh library items with new ids, and ContentSha256 reuses the
                // cache key used above.
                var item = new MediaLibraryItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Role = MediaRole.Avatar,
                    FileKind = MediaFileKind.Video,
                    DisplayName = string.IsNullOrWhiteSpace(clip.Title) ? $"{script.Name} · video {i}" : clip.Title,
                    LocalPath = dest,
                    CloudAssetId = clip.AssetId,
                    ContentSha256 = "avatar-clip-" + clip.AssetId,
                    Visible = true,
                };
                var card = new MediaCardVm(item);
                AvatarLibrary.Add(card);
                // first holds the first clip that actually loaded.
                first ??= card;
            }
        }
        finally { BusyProgressText = ""; }
        // Throws only when every clip failed, and by then the library has already been cleared.
        if (first is null) throw new InvalidOperationException("Không tải được video của kịch bản.");

        // Chọn clip đầu tiên.
        foreach (var c in AvatarLibrary) c.IsSelected = false;
        // All avatar and decor selections are cleared so only the first clip is selected; it then
        // becomes the playing path, and the library is persisted and redrawn.
        foreach (var c in DecorLibrary) c.IsSelected = false;
        first.IsSelected = true;
        SelectedAvatar = first;
        SelectedPlaylistItem = first.LocalPath;
        AvatarPath = first.LocalPath;
        SyncAvatarPathFromPlaylist();
        PersistLibraryCatalog();
        RebuildSceneLayers();
        RefreshAvatarLibraryVisible();

        BusyMessage = "Đang gắn video lên preview…";
        // With a catalog avatar id, the avatar details are fetched to bind the catalog look; a
        // null result falls back to the personal path named after the script.
        var detail = BoundCatalogAvatarId is null
            ? null
            : await _remoteLibrary.GetAiAvatarAsync(BoundCatalogAvatarId).ConfigureAwait(true);
        if (detail is not null)
        {
            ApplyStudioBoundAvatarFromCatalog(detail, first.Thumbnail);
            _ = HydrateStudioBoundAvatarPosterAsync(detail.PosterContentPath);
        }
        else
        {
            ApplyStudioBoundAvatarPersonal(script.Name, first.Thumbnail);
        }
        // Fits to screen unless keepLayout is set and the current normalized size is usable; a
        // width or height of 0.01 or less counts as unset, so keepLayout true with AvatarNormW 0
        // still fits.
        await ApplyAvatarBindLikeModeAAsync("live-script", fitScreen: !keepLayout || AvatarNormW <= 0.01 || AvatarNormH <= 0.01)
            .ConfigureAwait(true);
        LogAvatarBind($"BIND script end clips={AvatarLibrary.Count}");
    }

    /// <summary>
    /// Does nothing when no script is loaded for the session; otherwise opens the editor on that
    /// script with its mode.
    /// </summary>
    [RelayCommand]
    private Task EditSessionLiveScriptAsync()
        => _sessionLiveScript is { } s ? OpenLiveScriptWindowAsync(s.Id, s.Mode) : Task.CompletedTask;

    /// <summary>
    /// Opens the picker in attach mode, which hides the session's current script from the list.
    /// </summary>
    [RelayCommand]
    private Task ChangeSessionLiveScriptAsync() => OpenLiveScriptPickerAsync(LiveScriptPickerPurpose.AttachToSession);

    /// <summary>
    /// Passes no script id, only the chosen mode and an optional play order.
    /// </summary>
    private Task OpenNewLiveScriptAsync(string mode, string? playOrder = null)
        => OpenLiveScriptWindowAsync(null, mode, playOrder);

    /// <summary>Soạn kịch bản mới từ một mẫu có sẵn.</summary>
    [RelayCommand]
    private async Task LiveScriptPickerCreateTemplateAsync(LiveScriptTemplateVm? template)
    {
        // Works like LiveScriptPickerCreateAsync, except that the mode and play order come from
        // the chosen template.
        if (template is null) return;
        ShowLiveScriptPicker = false;
        _liveScriptThen = _liveScriptPickerPurpose;
        await OpenNewLiveScriptAsync(template.Template.Mode, template.Template.PlayOrder).ConfigureAwait(true);
    }

    private void RemoveVideoFromModalLists(CreateAvatarMediaItemVm video)
    {
        // The selection is cleared first if it points at the removed video; the video is then
        // removed from every product group, the lipsync list and the full list, and any list that
        // doesn't hold it is left unchanged.
        if (ReferenceEquals(SelectedAvatarVideo, video))
            SelectedAvatarVideo = null;
        foreach (var g in AvatarProductGroups)
            g.Videos.Remove(video);
        LipsyncVideos.Remove(video);
        CreateAvatarMediaItems.Remove(video);
    }

}
