/*
 * Builds the product list and playable clips for a live session and runs the seller-facing clip
 * host. RefreshSessionProductsAsync loads the avatar's clip bindings, avatar detail, the workspace
 * library and the optional voice script. It turns them into session clips and product rows, then
 * ApplySessionProducts adds the seller's extra products and rebuilds the dependent rows. Host and
 * reply modes are plain strings that commands switch and that two resets restore, one from a cloud
 * document and one to defaults. InitClipHost routes playlist and queue events onto the UI thread,
 * and the Clip-Reply cycle tracks the on-air clip, the planned next clip and pending triggers.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>
    /// Extra product ids are kept as "D"-format strings and compared case-insensitively;
    /// ApplySessionProducts skips any entry that does not parse as a Guid.
    /// </summary>
    private List<string> _sessionExtraProductIds = [];
    /// <summary>
    /// Only "clip" or "voice"; SetHostMode and ApplySessionHostFromDocument turn any other value
    /// into "clip".
    /// </summary>
    private string _sessionHostMode = "clip";
    private string _sessionReplyMode = "manual";
    /// <summary>
    /// Each refresh increments this counter; a load whose captured value no longer matches after
    /// its awaits drops its results.
    /// </summary>
    private int _sessionProductsGen;
    private RemoteAvatarScript? _sessionAvatarScript;
    /// <summary>
    /// Per-product count of clips already queued, used modulo the playable count to rotate picks;
    /// both session resets clear it.
    /// </summary>
    private readonly Dictionary<Guid, int> _productClipCursor = new();
    /// <summary>
    /// Records which pending triggers the planned next clip consumed, so RestoreServed can give
    /// back exactly those.
    /// </summary>
    private (bool Reply, bool SwitchTo, bool Welcome) _clipNextServed;
    /// <summary>
    /// Pending state as it was before the next clip was planned; RestoreServed copies fields back
    /// from it.
    /// </summary>
    private ClipReplyPending _clipNextPendingBefore = ClipReplyPending.None;
    private (string Path, string Reason)? _runNextPriority;
    /// <summary>
    /// ClipReplyReset swaps in a whole new set rather than changing it in place; volatile makes
    /// each new reference visible to other threads.
    /// </summary>
    private volatile HashSet<string>? _cycleAllowed;
    public const string PlayOrderSequential = "sequential";
    private string _sessionPlayOrder = PlayOrderSequential;
    private bool _sessionVoiceReply;
    /// <summary>
    /// These same default values are assigned again in ApplySessionHostFromDocument and
    /// ResetSessionHost, so all three must change together.
    /// </summary>
    private RemoteLiveScriptAiSettings? _sessionAi = new(60, "manual", 20, true, false, false, 0, 8, false, false);
    private string _sessionHostVoice = "";
    /// <summary>
    /// Mirrors HostModeIsVoice in a volatile field; SetHostMode and both resets update it together
    /// with _sessionHostMode.
    /// </summary>
    private volatile bool _voiceModeActive;

    public ObservableCollection<QueuedClipVm> QueuedClips { get; } = [];

    /// <summary>
    /// Computed property, so SyncQueuedClips raises its change notification by hand.
    /// </summary>
    public bool HasQueuedClips => QueuedClips.Count > 0;

    public bool HostModeIsClip => _sessionHostMode == "clip";
    public bool HostModeIsVoice => _sessionHostMode == "voice";

    public bool ReplyModeIsManual => _sessionReplyMode == "manual";
    public bool ReplyModeIsAuto => _sessionReplyMode == "auto";

    private async Task RefreshSessionProductsAsync()
    {
        // Captured before the first await; the check after the awaits compares it to detect a
        // newer refresh.
        var gen = ++_sessionProductsGen;

        // Ra mắt phiên livestream: 1 kịch bản AI cho cả ngày, người bán thêm sản phẩm bên cạnh.
        if (UsesLiveScripts && _sessionLiveScriptId is { } scriptId)
        {
            // A live script supplies its own products, so the avatar path below is skipped; the
            // generation is passed on for the same stale-result check.
            await RefreshSessionLiveScriptAsync(scriptId, gen).ConfigureAwait(true);
            return;
        }

        var avatarId = BoundCatalogAvatarId;

        // With no bound avatar, empty bindings and a null detail are used without calling the
        // server, which leads to no clips and no avatar products.
        var bindingsTask = string.IsNullOrWhiteSpace(avatarId)
            ? Task.FromResult<IReadOnlyList<RemoteAvatarClipBinding>>(
                Array.Empty<RemoteAvatarClipBinding>())
            : _remoteLibrary.ListAvatarClipBindingsAsync(avatarId);
        // ConfigureAwait(true) resumes on the captured context, so the collection updates below
        // happen where the awaits began.
        var bindings = await bindingsTask.ConfigureAwait(true);

        var detailTask = string.IsNullOrWhiteSpace(avatarId)
            ? Task.FromResult<RemoteAiAvatarDetail?>(null)
            : _remoteLibrary.GetAiAvatarAsync(avatarId);
        var detail = await detailTask.ConfigureAwait(true);

        var library = await LoadSessionLibraryAsync(force: false).ConfigureAwait(true);

        RemoteAvatarScript? script = null;
        if (!string.IsNullOrWhiteSpace(avatarId))
        {
            try
            {
                // Any failure leaves script null; the product list is then built from bindings and
                // extras only.
                script = await _remoteLibrary.GetAvatarScriptAsync(avatarId).ConfigureAwait(true);
            }
            catch
            {
                // Không có kịch bản giọng đọc — vẫn dùng được clip / extras.
            }
        }

        // Người bán đã đổi Avatar/renderer trong lúc chờ server → bỏ danh sách sản phẩm này.
        if (gen != _sessionProductsGen)
            return;

        _sessionAvatarScript = script;
        _sessionClips = BuildSessionClips(detail, bindings);
        RefreshIdleClipPaths();

        // Products are playable only in clip mode; in voice mode every row gets canPlay false.
        var clipMode = _sessionHostMode == "clip";
        var list = new List<SessionProductVm>();
        foreach (var binding in bindings.Where(static b => b.ProductId is not null))
        {
            // The first binding for a product wins, so its ProductName labels the row.
            if (list.Any(p => p.Id == binding.ProductId))
                continue;
            // clipCount counts session clips tied to the product and only decides canPlay; the
            // row's displayed count is lineCount, the number of bindings. Example: three bindings
            // and zero matched clips show 3 but cannot play.
            var clipCount = _sessionClips.Count(c => c.ProductId == binding.ProductId);
            var lineCount = bindings.Count(b => b.ProductId == binding.ProductId);
            list.Add(new SessionProductVm(
                binding.ProductId!.Value,
                binding.ProductName ?? "Sản phẩm",
                fromAvatar: true,
                clipCount: lineCount,
                canPlay: clipMode && clipCount > 0));
        }

        // Script products missing from the bindings are added with their script line count and are
        // never playable here.
        foreach (var line in script?.Products ?? [])
        {
            if (list.Any(p => p.Id == line.Id))
                continue;
            list.Add(new SessionProductVm(
                line.Id,
                line.Name,
                fromAvatar: true,
                clipCount: script!.Lines.Count(l => l.ProductId == line.Id),
                canPlay: false));
        }

        // Extras and the UI rebuild happen only after the generation check has passed.
        ApplySessionProducts(list, library);
    }

    /// <summary>Gộp sản phẩm avatar + extras (union bền) + tên từ thư viện server, rồi đồng bộ UI phiên.</summary>
    private void ApplySessionProducts(
        List<SessionProductVm> list,
        IReadOnlyList<ApiWorkspaceProduct> library)
    {
        // Extras go after the avatar and script products, and ids already listed are skipped.
        foreach (var raw in _sessionExtraProductIds)
        {
            if (!Guid.TryParse(raw, out var id) || list.Any(p => p.Id == id))
                continue;

            var inLibrary = library.FirstOrDefault(x => x.Id == id);
            // An empty library keeps every extra with the fallback name; a non-empty library drops
            // ids it does not contain.
            if (inLibrary is null && library.Count > 0)
                continue; // has catalog but id not in it — skip ghost

            list.Add(new SessionProductVm(
                id,
                inLibrary?.Name ?? "Sản phẩm",
                fromAvatar: false,
                clipCount: 0,
                canPlay: false));
        }

        // The contents are replaced rather than the collection itself, so anything bound to
        // SessionProducts keeps the same instance.
        SessionProducts.Clear();
        foreach (var vm in list)
            SessionProducts.Add(vm);
        OnPropertyChanged(nameof(SessionProductsEmpty));

        // The rows rebuilt here read SessionProducts and _sessionClips, so they must run after
        // both are set.
        RebuildSessionClipRows();
        RebuildPlaylistProductsAsync();
        RebuildVoiceLineRowsFromScript();
        if (_playlist.IsRunning)
            UpdateNowPlaying(_playlist.CurrentPath);
    }

    [RelayCommand]
    private void ToggleSessionProductPopup() => IsSessionProductPopupOpen = !IsSessionProductPopupOpen;

    /// <summary>
    /// Updates the stored id list and the visible rows at once, without waiting for a full refresh;
    /// a duplicate id changes neither.
    /// </summary>
    private void AddSessionProduct(Guid productId, string name)
    {
        var idStr = productId.ToString("D");
        if (!_sessionExtraProductIds.Contains(idStr, StringComparer.OrdinalIgnoreCase))
            _sessionExtraProductIds.Add(idStr);

        if (SessionProducts.All(p => p.Id != productId))
        {
            SessionProducts.Add(new SessionProductVm(productId, name, fromAvatar: false));
            OnPropertyChanged(nameof(SessionProductsEmpty));
        }
    }

    [RelayCommand]
    private void RemoveSessionProduct(SessionProductVm? product)
    {
        // Avatar-sourced products cannot be removed; only seller-added extras can.
        if (product is null || product.FromAvatar)
            return;

        _sessionExtraProductIds.RemoveAll(id =>
            string.Equals(id, product.Id.ToString("D"), StringComparison.OrdinalIgnoreCase));
        SessionProducts.Remove(product);
        OnPropertyChanged(nameof(SessionProductsEmpty));
        RefreshSessionProductLibraryStates();
    }

    [RelayCommand]
    private void SetHostMode(string? mode)
    {
        // If the normalized mode equals the current one the method returns early, so no queue
        // clear, notification or refresh happens.
        var next = mode == "voice" ? "voice" : "clip";
        if (next == _sessionHostMode)
            return;
        _sessionHostMode = next;
        if (next != "clip")
            _clipQueue.Clear(); // switching to voice abandons pending clip plays
        if (next != "voice")
            StopVoiceHost();   // leaving voice ends the suggestion loop
        else
            _ = EnsureHostVoiceOptionsAsync();
        _voiceModeActive = next == "voice";
        NotifyHostModeUi();
        // Not awaited; the refresh is needed because canPlay depends on the host mode.
        _ = RefreshSessionProductsAsync();
    }

    [RelayCommand]
    private void SetReplyMode(string? mode)
    {
        // Unlike SetHostMode there is no early return, so the UI is notified even when nothing
        // changed.
        _sessionReplyMode = mode == AutoReplyMode ? AutoReplyMode : "manual";
        NotifyHostModeUi();
    }

    private void NotifyHostModeUi()
    {
        OnPropertyChanged(nameof(HostModeIsClip));
        OnPropertyChanged(nameof(ShowPlaylistNextFooter));
        NotifyPlaylistTitle();
        OnPropertyChanged(nameof(HostModeIsVoice));
        OnPropertyChanged(nameof(ReplyModeIsManual));
        OnPropertyChanged(nameof(ReplyModeIsAuto));
        NotifyScriptPlaybackUi();
    }

    /// <summary>
    /// Restores host state from a saved cloud document. Play order, voice reply and AI settings go
    /// back to defaults instead of being read from the document, and queue, cursors and pause state
    /// are cleared.
    /// </summary>
    private void ApplySessionHostFromDocument(RemoteStudioSessionDocument cloud)
    {
        // ToList copies the list, so later Add or Remove calls do not change the document's list.
        _sessionExtraProductIds = (cloud.ExtraProductIds ?? new List<string>()).ToList();
        // A missing or unparseable id becomes null and resets the live script.
        Guid? liveScriptId = Guid.TryParse(cloud.LiveScriptId, out var parsed) ? parsed : null;
        ResetSessionLiveScript(liveScriptId);
        _sessionAvatarScript = null;
        StopVoiceHost();
        ResetHostBrain();
        _sessionHostMode = cloud.HostMode == "voice" ? "voice" : "clip";
        _sessionReplyMode = cloud.ReplyMode == AutoReplyMode ? AutoReplyMode : "manual";
        ApplyBroadcastModeFromDocument(cloud.BroadcastMode, cloud.CameraDeviceId);
        _sessionPlayOrder = PlayOrderSequential;
        _sessionVoiceReply = true;
        _sessionAi = new RemoteLiveScriptAiSettings(60, "manual", 20, true, false, false, 0, 8, false, false);
        _voiceModeActive = _sessionHostMode == "voice";
        _sessionHostVoice = cloud.HostVoice ?? "";
        LoadHostStats(cloud.HostStats);
        if (_sessionHostMode == "voice")
            _ = EnsureHostVoiceOptionsAsync();
        _clipQueue.Clear();
        _productClipCursor.Clear();
        ResetProductPause();
        ClipQueueStatus = "";
        NotifyHostModeUi();
    }

    /// <summary>
    /// Full reset to the default clip/manual state, which also empties products, clips, rows and
    /// the now-playing text.
    /// </summary>
    private void ResetSessionHost()
    {
        _sessionExtraProductIds = new List<string>();
        ResetSessionLiveScript(null);
        _sessionAvatarScript = null;
        StopVoiceHost();
        ResetHostBrain();
        _sessionHostMode = "clip";
        _sessionReplyMode = "manual";
        ApplyBroadcastModeFromDocument(null, null);
        _sessionPlayOrder = PlayOrderSequential;
        _sessionVoiceReply = true;
        _sessionAi = new RemoteLiveScriptAiSettings(60, "manual", 20, true, false, false, 0, 8, false, false);
        _voiceModeActive = false;
        _sessionHostVoice = "";
        LoadHostStats(null);
        SessionProducts.Clear();
        OnPropertyChanged(nameof(SessionProductsEmpty));
        _sessionClips = [];
        RefreshIdleClipPaths();
        RebuildSessionClipRows();
        RebuildVoiceLineRowsFromScript();
        _clipQueue.Clear();
        _productClipCursor.Clear();
        ResetProductPause();
        ClipQueueStatus = "";
        NowPlayingClipText = "";
        NotifyHostModeUi();
    }

    /// <summary>
    /// Sets the clip queue as the playlist's priority queue, then subscribes handlers that each hop
    /// to the UI thread through RunOnUi.
    /// </summary>
    private void InitClipHost()
    {
        _playlist.PriorityQueue = _clipQueue;

        _clipQueue.Changed += () => RunOnUi(SyncQueuedClips);

        // Handlers run in this order for each clip change: log, now-playing text, cycle, product
        // pause, sequence, reply lane.
        _playlist.ClipChanged += (_, path) => RunOnUi(() =>
        {
            if (path is not null)
                RunLogClip(path);
            UpdateNowPlaying(path);
            CycleOnClipChanged(path);
            OnProductPauseClipChanged();
            OnSequenceClipChanged(path);
            OnReplyLaneClipChanged(path);
        });

        _playlist.PriorityClipStarted += clip => RunOnUi(() =>
        {
            _runNextPriority = (clip.Path, clip.Reason);
            ClipQueueStatus = $"Đang phát theo yêu cầu: {clip.ProductName ?? clip.Title}";

            var info = _sessionClips.FirstOrDefault(c =>
                c.LocalPath is not null &&
                string.Equals(c.LocalPath, clip.Path, StringComparison.OrdinalIgnoreCase));
            // The stat uses the session clip with a matching path when there is one; otherwise
            // only the queued clip's product name is recorded.
            RecordHostStat(s => s.RecordClipPlay(info?.ProductId, info?.ProductName ?? clip.ProductName));
        });
    }

    /// <summary>
    /// Without a current Application the action is dropped. On the UI thread it runs inline;
    /// otherwise it is posted through InvokeAsync and not awaited.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;
        if (dispatcher.CheckAccess())
            action();
        else
            _ = dispatcher.InvokeAsync(action);
    }

    /// <summary>
    /// Rebuilds the visible queue from a fresh snapshot each time instead of applying changes one
    /// by one.
    /// </summary>
    private void SyncQueuedClips()
    {
        QueuedClips.Clear();
        foreach (var c in _clipQueue.Snapshot())
            QueuedClips.Add(new QueuedClipVm(c));
        OnPropertyChanged(nameof(HasQueuedClips));
        RefreshNextProductLabel();
    }

    private void UpdateNowPlaying(string? path)
    {
        var info = _sessionClips.FirstOrDefault(c =>
            c.LocalPath is not null &&
            string.Equals(c.LocalPath, path, StringComparison.OrdinalIgnoreCase));
        // Example: product "Áo" with title "Demo" gives "Đang phát: Áo · Demo"; an unknown path
        // ending in demo.mp4 gives "Đang phát: demo"; a null or blank path gives "".
        NowPlayingClipText = info is not null
            ? $"Đang phát: {(info.ProductName is { Length: > 0 } p ? p + " · " : "")}{info.Title}"
            : string.IsNullOrWhiteSpace(path)
                ? ""
                : $"Đang phát: {System.IO.Path.GetFileNameWithoutExtension(path)}";
        MarkCurrentClipRow(path);
    }

    /// <summary>Map avatar clips (+ binding products) into the clips the playlist can play.</summary>
    private IReadOnlyList<SessionClipInfo> BuildSessionClips(
        RemoteAiAvatarDetail? detail,
        IReadOnlyList<RemoteAvatarClipBinding> bindings)
    {
        // No avatar detail means no session clips, so nothing can be queued.
        if (detail is null)
            return [];

        // Add-slot and library-only entries have no local playable file, so they are left out.
        var localLive = AvatarLibrary.Where(c => !c.IsAddSlot && !c.Item.IsLibraryOnly).ToList();

        return detail.Clips
            .OrderBy(c => c.SortOrder)
            .Select(c =>
            {
                // Uses the first binding whose ClipId matches exactly; a clip with no binding gets
                // kind "other" and no product.
                var b = bindings.FirstOrDefault(x => string.Equals(x.ClipId, c.Id, StringComparison.Ordinal));
                var local = localLive.FirstOrDefault(x =>
                    string.Equals(x.Item.CloudAssetId, c.AssetId, StringComparison.OrdinalIgnoreCase));
                // Path stays null when no local copy exists or its file is gone; QueueProductClip
                // ignores such clips.
                var path = local is not null && File.Exists(local.LocalPath) ? local.LocalPath : null;
                return new SessionClipInfo(
                    c.Id, c.AssetId,
                    string.IsNullOrWhiteSpace(c.Title) ? "Video" : c.Title,
                    b?.Kind ?? "other",
                    b?.ProductId, b?.ProductName,
                    b?.Topics ?? [],
                    path,
                    c.Transcript ?? "",
                    b?.Note ?? "",
                    c.Role ?? "");
            })
            .ToList();
    }

    [RelayCommand]
    private void PlayProductClip(SessionProductVm? product)
    {
        if (product is null)
            return;
        if (IsProductPaused(product.Id))
        {
            ClipQueueStatus = $"{product.Name}: đang dừng phát — bấm ▶ Phát lại ở khối Sản phẩm.";
            return;
        }
        // A false result covers both a paused product and a product with no playable clip; the
        // pause case was already handled above.
        if (!QueueProductClip(product.Id, "Người bán chọn"))
            ClipQueueStatus = $"{product.Name}: chưa có video phát được trong phiên.";
        else
            RunLogSeller("Bấm phát video sản phẩm", product.Id, product.Name);
    }

    /// <summary>Enqueue a clip for <paramref name="productId"/>, rotating through its clips. False if none available.</summary>
    internal bool QueueProductClip(Guid productId, string reason)
    {
        // Paused products are refused here as well, because other code can call this method
        // besides PlayProductClip.
        if (IsProductPaused(productId))
            return false; // người bán đang dừng phát sản phẩm này (tạm dừng / không giới thiệu)

        // Only clips that are actually playable for this product. Prefer clips outside
        // intro/outro and sequence-only kinds; a product that has only such clips
        // falls back to its full playable clip list.
        var playable = _sessionClips.Where(c =>
            c.ProductId == productId && c.LocalPath is not null && !c.IsIdle && !c.IsSilent).ToList();
        if (playable.Count == 0)
            return false;
        // Example: clips [intro, demo, outro] narrow to [demo]; clips [intro, outro] have nothing
        // left, so both stay in the pool.
        var byRole = playable
            .Where(c => c.Kind is not ("intro" or "outro") && !ReplyClipPlanner.IsSequenceOnly(c.Kind))
            .ToList();
        if (byRole.Count > 0) playable = byRole;

        // The cursor counts up from 0 and is taken modulo the current pool size. With two clips,
        // calls pick indices 0, 1, 0, 1; if the pool size changes, the rotation shifts.
        var idx = _productClipCursor.GetValueOrDefault(productId);
        var pick = playable[idx % playable.Count];
        _productClipCursor[productId] = idx + 1;
        _clipQueue.Enqueue(pick.LocalPath!, pick.Title, pick.ProductName, reason);
        RecordHostStat(s => s.RecordClipRequest());
        // The message depends on whether the playlist is already running when the clip is queued.
        ClipQueueStatus = _playlist.IsRunning
            ? $"{pick.ProductName}: sẽ phát sau video hiện tại."
            : $"{pick.ProductName}: đã xếp hàng — phát khi avatar chạy.";
        return true;
    }

    [RelayCommand]
    private void RemoveQueuedClip(QueuedClipVm? item)
    {
        if (item is not null)
            _clipQueue.Remove(item.Id);
    }

    /// <summary>
    /// Any group other than the two named ones is labelled "hỏi chung".
    /// </summary>
    private static string GroupLabel(ClipReplyGroup group) => group switch
    {
        ClipReplyGroup.Khuyenmai => "khuyến mãi",
        ClipReplyGroup.Hoi => "hỏi AI",
        _ => "hỏi chung",
    };

    // ----- Clip-Reply Cycle (the default host flow) --------------------
    // reset() seeds from the clip currently on air, or when idle from the first
    // unplayed product, so the first comment for each product gets a Welcome+product combo.

    private void ClipReplyReset()
    {
        // Clears the on-air clip, the planned clip, the served flags and pending triggers before
        // deciding whether the cycle can run.
        var pool = PlannerClips();
        _clipOnAir = null;
        _clipNext = null;
        _clipNextServed = default;
        _clipPending = ClipReplyPending.None;
        // Outside clip mode, or when the pool has no cycle, both flags are turned off and nothing
        // is planned.
        if (!HostModeIsClip || !ClipReplyCycle.HasCycle(pool))
        {
            _clipReplyActive = false;
            _cycleActive = false;
            return;
        }
        _clipReplyActive = true;
        _cycleActive = true; // Clip-Reply IS the shared cycle mechanism's clip flow
        var running = _playlist.IsRunning ? _playlist.CurrentPath : null;
        if (running is not null)
        {
            // Start from the clip that's CURRENTLY playing (mid-phase).
            _clipOnAir = ClipReplyCycle.StepOf(pool, running, null);
            // While a clip is running, only that clip's path is allowed until ClipReplyPlanNext
            // plans the next one.
            _cycleAllowed = new HashSet<string>([running], StringComparer.OrdinalIgnoreCase);
            ClipReplyPlanNext();
        }
        else
        {
            // Idle — serve the next UNPLAYED product's Welcome+product combo first.
            _clipNext = ClipReplyCycle.First(pool, CycleOpts, _cycleRng);
            // When there is no first clip the allowed set is empty and the cycle stays inactive.
            _cycleAllowed = new HashSet<string>(
                _clipNext is not null ? [_clipNext.Path] : [],
                StringComparer.OrdinalIgnoreCase);
            _clipReplyActive = _clipNext is not null;
            _cycleActive = _clipNext is not null;
        }
    }

    /// <summary>
    /// Real clip starts feed the machine: a user-picked / skipped clip may jump through
    /// several carousel steps unserved — they're skipped silently as far as pending
    /// triggers are concerned (the trigger rides the NEXT served product clip's turn).
    /// </summary>
    private void ClipReplyOnClipChanged(string? path)
    {
        var pool = PlannerClips();
        // If the planned clip started, it simply becomes on air. Any other path means the plan was
        // skipped, so the consumed triggers are given back and the step is taken from the path.
        if (_clipNext is { } n && string.Equals(n.Path, path, StringComparison.OrdinalIgnoreCase))
            _clipOnAir = n;
        else
        {
            if (_clipNext is not null)
                RestoreServed(); // we skipped the planned clip — give the turn back
            // When StepOf cannot place the path, the previous on-air step is kept.
            _clipOnAir = ClipReplyCycle.StepOf(pool, path, _clipOnAir) ?? _clipOnAir;
        }
        // A planned trigger rides the next SERVED product turn — count those turns.
        if (_clipOnAir is { Slot: ClipReplySlot.Product or ClipReplySlot.Recommend }) // a MENTIONED product counts as a turn
            _clipPending = _clipPending with { Turn = _clipPending.Turn + 1 };
        // The old plan and its queued cycle items are cleared before a new plan, so stale queue
        // entries cannot play.
        _clipNext = null;
        _clipNextServed = default;
        RemoveCycleQueueItems();
        ClipReplyPlanNext();
    }

    /// <summary>Re-serving the same clip: give back only what that pick consumed.</summary>
    private void RestoreServed()
    {
        // Reply and SwitchTo go back to their pre-pick values only if the pick consumed them.
        // Welcome is OR-ed, so a Welcome that is set now stays set, and a consumed one returns if
        // it was pending before.
        var (srvReply, srvSwitch, srvWelcome) = _clipNextServed;
        var pre = _clipNextPendingBefore;
        _clipPending = _clipPending with
        {
            Reply    = srvReply  ? pre.Reply    : _clipPending.Reply,
            SwitchTo = srvSwitch ? pre.SwitchTo : _clipPending.SwitchTo,
            Welcome  = _clipPending.Welcome || (srvWelcome && pre.Welcome),
        };
    }
}
