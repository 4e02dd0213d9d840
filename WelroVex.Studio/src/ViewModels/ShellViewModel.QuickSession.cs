/*
 * Manages three things for the live shell: the per-session product pause state used by the clip
 * cycle, keeping product-slot scene layers on one shared frame, and a three-step wizard that
 * builds a live session from picked products and a host avatar. Pause state lives in
 * _pausedProducts; IsProductOff and LiveSessionProducts read it, CycleOpts hands a copy to the
 * cycle planners, and CycleReplanForOptions rebuilds the queued cycle when options change
 * mid-live. Slot sync copies one layer's frame onto same-kind sibling layers and pushes them to
 * the host when connected. The wizard opens with OpenQuickSessionAsync, loads data in
 * ReloadQuickSessionAsync, advances through QuickSessionNextAsync and ends in
 * CreateQuickSessionAsync, which saves a script and then deletes it if the session cannot be
 * created.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Ids of products the seller paused for this session; CycleOpts passes planners a new set
    /// built from it, so later toggles do not change options a planner already holds.
    /// </summary>
    private readonly HashSet<Guid> _pausedProducts = new();
    /// <summary>
    /// True only while ResetProductPause writes ProductOrderShuffle back to false.
    /// </summary>
    private bool _productOrderQuiet;

    /// <summary>
    /// Every workspace product for the wizard, newest update first; QuickSessionProducts holds only
    /// the part of it that passes the search filter.
    /// </summary>
    private List<QuickSessionProductVm> _quickSessionProductSource = new();
    /// <summary>
    /// Picked ids kept apart from the filtered list, so a pick survives a search that hides it and
    /// a reload that rebuilds the rows.
    /// </summary>
    private readonly HashSet<Guid> _quickSessionSelectedProducts = new();

    /// <summary>
    /// Set when the wizard hands off to the product editor, so ResumeQuickSessionAfterProduct
    /// reopens the wizard only for that hand-off.
    /// </summary>
    private bool _productEditorForQuickSession;
    /// <summary>
    /// Same hand-off flag for the create-avatar modal, read by ResumeQuickSessionAfterAvatar.
    /// </summary>
    private bool _createAvatarForQuickSession;

    /// <summary>
    /// Volatile so each read sees the latest write without a lock; while false,
    /// CycleReplanForOptions does nothing.
    /// </summary>
    private volatile bool _cycleActive;
    /// <summary>
    /// The cycle step already planned to play next; a Video or ProductPause slot here makes a
    /// replan leave the queue as it is.
    /// </summary>
    private CycleStep? _cycleNext;

    public ObservableCollection<SceneLayerVm> SceneLayers { get; } = new();
    [ObservableProperty] private string? _title = "WelroVex Studio";
    [ObservableProperty] private string? _lastError;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _busyMessage;
    [ObservableProperty] private bool _productOrderShuffle = false;
    [ObservableProperty] private bool _showQuickSession;
    [ObservableProperty] private int _quickSessionStep = 1;
    [ObservableProperty] private bool _isQuickSessionLoading;
    [ObservableProperty] private string _quickSessionStatus = "";
    [ObservableProperty] private string _quickSessionName = "";
    [ObservableProperty] private bool _quickSessionAiReply = true;
    [ObservableProperty] private string _quickSessionProductSearch = "";

    /// <summary>Thêm/bớt host hoặc video giữa lúc đang live — replan hàng đợi cycle ngay, không đợi xong bài đang phát.</summary>
    private void CycleReplanForOptions()
    {
        if (!_cycleActive)
            return;

        // Clip-reply mode keeps its own queue, so it gets its own replan instead of the cycle one.
        if (_clipReplyActive)
        {
            ClipReplyReplanForOptions();
            return;
        }

        // With the playlist stopped there is nothing playing to plan after, so the whole cycle is
        // reset instead.
        if (!_playlist.IsRunning)
        {
            CycleReset();
            return;
        }

        if (_cycleNext is { Slot: CycleSlot.Video or CycleSlot.ProductPause })
            return;

        // Queued items and the pending step are dropped first, so CyclePlanNext plans from the
        // current options and not from what was queued before the change.
        RemoveCycleQueueItems();
        _cycleNext = null;
        CyclePlanNext();
    }

    private void OnProductPauseClipChanged()
    {
        // With nothing paused no row can be paused or leaving, so the UI refresh and answer drop
        // are skipped.
        if (_pausedProducts.Count == 0)
            return;
        RefreshProductPauseUi();
        DropOffProductAnswers();
    }

    /// <summary>The seller stopped this product for the session (its clips are not queued).</summary>
    private bool IsProductPaused(Guid productId) => _pausedProducts.Contains(productId);

    /// <summary>
    /// Paused and no longer on air. A paused product whose clip is still playing is only leaving
    /// ("Dừng sau khi cất"); it is off once the media has moved on.
    /// </summary>
    private bool IsProductOff(Guid productId) => IsProductPaused(productId) && OnAirProductId != productId;

    /// <summary>The session products that are not off, in session order.</summary>
    private List<SessionProductVm> LiveSessionProducts() =>
        SessionProducts.Where(p => !IsProductOff(p.Id)).ToList();

    /// <summary>Paused products and the shuffle switch, as the clip cycle planners take them.</summary>
    private CycleOptions CycleOpts => new(_pausedProducts.ToHashSet(), ProductOrderShuffle);

    /// <summary>Shows each playlist product's pause state: paused, and leaving while its clip is still on air.</summary>
    private void RefreshProductPauseUi()
    {
        // Read once so every row is compared with the same on-air product.
        var onAir = OnAirProductId;
        foreach (var row in PlaylistProducts)
        {
            row.IsPaused = IsProductPaused(row.Id);
            // For example, a paused product A still on air shows paused and leaving; once the
            // media moves on, A shows paused only.
            row.IsLeaving = row.IsPaused && row.Id == onAir;
        }
    }

    private void ResetProductPause()
    {
        _pausedProducts.Clear();
        // The quiet flag brackets only the shuffle write; everything after it runs with the flag
        // back at false.
        _productOrderQuiet = true;
        ProductOrderShuffle = false;
        _productOrderQuiet = false;
        // Runs after the clear so every row drops its pause badge.
        RefreshProductPauseUi();
    }

    #region Đồng bộ layer sản phẩm

    /// <summary>Layer là một vị trí sản phẩm trên sân khấu: không phải host/nền/hiệu ứng, không thuộc group,
    /// có gắn sản phẩm và hiện theo sản phẩm.</summary>
    private bool IsProductSlotLayer(SceneLayerVm layer)
    {
        // Checks run in order and the first failing one rejects the layer; after these, Media is
        // known to be non-null.
        if (layer is null || !layer.IsDecor || layer.IsBackground) return false;
        if (layer.Media is null || layer.Media.IsBackground || layer.Media.Item.IsEffect) return false;
        if (GroupOf(layer.Key) is not null) return false;
        var rule = RuleFor(layer.Key);
        if (rule is null) return false;
        // A layer bound to a product counts only when its show rule normalizes to "product"; a
        // layer with no product id never counts.
        if (rule.ShowProductId is not null)
            return LayerShowWhen.Normalize(rule.ShowWhen) == "product";
        return false;
    }

    private List<SceneLayerVm> ProductSlotSiblings(SceneLayerVm layer)
    {
        if (!IsProductSlotLayer(layer)) return new List<SceneLayerVm>();
        // Siblings share the media kind, so image slots align only with image slots and video
        // slots only with video slots.
        var wantVideo = layer.Media.IsVideo;
        return SceneLayers
            .Where(l => !ReferenceEquals(l, layer) && IsProductSlotLayer(l) && l.Media.IsVideo == wantVideo)
            .ToList();
    }

    /// <summary>Chép khung hình (v/trí, kích thước, xoay, cách fit) từ <paramref name="source"/> sang
    /// mọi layer sản phẩm khác cùng loại (ảnh/video): chỗ chính xác y chang nhau.
    /// Khung ghi cả vào media item, rồi đẩy Host nếu đang live.</summary>
    private bool SyncProductSlotFrom(SceneLayerVm source, bool pushHost = true)
    {
        var siblings = ProductSlotSiblings(source);
        // A lone slot has no one to copy to, so it reports no change.
        if (siblings.Count == 0) return false;

        // The source's own rotation is given to every target; below 0.01 the target's rotation
        // entry is removed rather than stored as near zero.
        var angle = OwnRotation(source.Key);
        var changed = new List<SceneLayerVm>();
        foreach (var target in siblings)
        {
            // Targets already matching within the SameSlotFrame tolerances are left alone, so they
            // are neither counted as changed nor pushed.
            if (SameSlotFrame(source, target, angle)) continue;
            target.NormX = source.NormX;
            target.NormY = source.NormY;
            target.NormW = source.NormW;
            target.NormH = source.NormH;
            // The frame goes into the media item as well as the layer, and fit mode and fit scale
            // are copied from the source item.
            var targetItem = target.Media.Item;
            var sourceItem = source.Media.Item;
            targetItem.NormX = source.NormX;
            targetItem.NormY = source.NormY;
            targetItem.NormW = source.NormW;
            targetItem.NormH = source.NormH;
            targetItem.FitMode = sourceItem.FitMode;
            targetItem.FitScalePercent = sourceItem.FitScalePercent;
            if (Math.Abs(angle) < 0.01) LayerRotations.Remove(target.Key);
            else LayerRotations[target.Key] = angle;
            changed.Add(target);
        }
        if (changed.Count == 0) return false;
        // Rotation refresh happens once, after every target is written.
        RefreshLayerTurns();
        // Fire-and-forget push of only the layers that changed, and only while the broadcast is
        // connected; the method returns without waiting for it.
        if (pushHost && _broadcast.IsConnected) _ = PushProductSlotSiblingsAsync(changed);
        return true;
    }

    /// <summary>
    /// Position and size match within 0.0005 in normalized units (under one pixel on a
    /// 1920-pixel-wide frame), rotation within 0.05, fit mode ignoring case, and fit scale exactly.
    /// </summary>
    private bool SameSlotFrame(SceneLayerVm a, SceneLayerVm b, double angle)
        => Math.Abs(a.NormX - b.NormX) < 0.0005 && Math.Abs(a.NormY - b.NormY) < 0.0005
           && Math.Abs(a.NormW - b.NormW) < 0.0005 && Math.Abs(a.NormH - b.NormH) < 0.0005
           && Math.Abs(OwnRotation(b.Key) - angle) < 0.05
           && string.Equals(a.Media.Item.FitMode, b.Media.Item.FitMode, StringComparison.OrdinalIgnoreCase)
           && a.Media.Item.FitScalePercent == b.Media.Item.FitScalePercent;

    private async Task PushProductSlotSiblingsAsync(List<SceneLayerVm> layers)
    {
        // Layers are pushed in order without the aspect check. The first failure stops the
        // remaining pushes, and the exception is swallowed.
        try
        {
            foreach (var layer in layers)
                await PushLayerTransformAsync(layer, false).ConfigureAwait(true);
        }
        catch { /* best effort */ }
    }

    /// <summary>Đưa mọi layer sản phẩm về cùng một khung (lấy layer đầu tiên làm gốc) — dùng khi vài layer
    /// lệch nhau từ trước, hoặc khi reference key chỉ định (source vừa được người dùng kéo xong).</summary>
    private bool AlignProductSlots(string? referenceKey = null)
    {
        // Layers already covered by a synced group, so each group syncs once, from its first
        // member in the list.
        var done = new HashSet<SceneLayerVm>();
        var changed = false;
        var slots = SceneLayers.Where(IsProductSlotLayer).ToList();
        // A matching reference key, compared ignoring case, is moved to the front so it becomes
        // the source for its group; an unknown key leaves the order as it is.
        if (referenceKey is not null)
        {
            var pivot = slots.FirstOrDefault(l => string.Equals(l.Key, referenceKey, StringComparison.OrdinalIgnoreCase));
            if (pivot is not null) { slots.Remove(pivot); slots.Insert(0, pivot); }
        }
        foreach (var slot in slots)
        {
            // Example: slots A (image), B (video), C (image). A syncs C and marks both done, B has
            // no video sibling and returns false, and C is skipped as already done.
            if (!done.Add(slot)) continue;
            foreach (var sibling in ProductSlotSiblings(slot)) done.Add(sibling);
            // OR-ed so the method returns true if any group changed.
            changed |= SyncProductSlotFrom(slot, pushHost: true);
        }
        return changed;
    }

    #endregion

    #region Tạo nhanh phiên live / CTAs

    public ObservableCollection<QuickSessionProductVm> QuickSessionProducts { get; } = new();
    public ObservableCollection<QuickSessionAvatarVm> QuickSessionAvatars { get; } = new();

    public bool IsQuickSessionStep1 => QuickSessionStep == 1;
    public bool IsQuickSessionStep2 => QuickSessionStep == 2;
    public bool IsQuickSessionStep3 => QuickSessionStep == 3;
    public bool CanQuickSessionGoBack => QuickSessionStep > 1;
    public bool IsQuickSessionLastStep => QuickSessionStep == 3;
    public bool HasQuickSessionStatus => !string.IsNullOrWhiteSpace(QuickSessionStatus);
    /// <summary>
    /// The first selected avatar; PickQuickSessionAvatar keeps at most one selected.
    /// </summary>
    public QuickSessionAvatarVm? QuickSessionAvatar => QuickSessionAvatars.FirstOrDefault(a => a.IsSelected);
    /// <summary>
    /// Built from the full source rather than the filtered list, so picks hidden by the search
    /// still count, in source order.
    /// </summary>
    public IReadOnlyList<QuickSessionProductVm> QuickSessionPickedProducts =>
        _quickSessionProductSource.Where(p => _quickSessionSelectedProducts.Contains(p.Id)).ToList();

    /// <summary>
    /// Both empty flags stay false while loading, so the empty state does not show before the data
    /// arrives.
    /// </summary>
    public bool QuickSessionProductsEmpty => !IsQuickSessionLoading && _quickSessionProductSource.Count == 0;
    public bool QuickSessionAvatarsEmpty => !IsQuickSessionLoading && QuickSessionAvatars.Count == 0;

    public string QuickSessionStepTitle => QuickSessionStep switch
    {
        1 => "Bạn muốn bán gì?",
        2 => "Ai sẽ dẫn phiên live?",
        _ => "Kịch bản & tên phiên"
    };

    public string QuickSessionStepHint => QuickSessionStep switch
    {
        1 => "Chọn một hoặc nhiều sản phẩm. Chưa có thì thêm mới — dán link sản phẩm để AI điền giúp.",
        2 => "Chọn host mẫu hoặc avatar của bạn. Video của avatar được sắp theo sản phẩm tự động.",
        _ => "WelroVex tự tạo kịch bản từ sản phẩm và video của host. Sửa chi tiết sau trong phiên live."
    };

    public string QuickSessionProductCountLabel =>
        _quickSessionSelectedProducts.Count == 0 ? "Chưa chọn sản phẩm" : $"Đã chọn {_quickSessionSelectedProducts.Count} sản phẩm";

    public string QuickSessionNextLabel => IsQuickSessionLastStep ? "Tạo & vào phiên live" : "Tiếp tục";

    /// <summary>
    /// Step 1 needs at least one product, step 2 an avatar, and step 3 (or any higher value) a
    /// non-blank name.
    /// </summary>
    public bool CanQuickSessionNext => QuickSessionStep switch
    {
        1 => _quickSessionSelectedProducts.Count > 0,
        2 => QuickSessionAvatar is not null,
        _ => !string.IsNullOrWhiteSpace(QuickSessionName)
    };

    public string QuickSessionSummaryProducts =>
        string.Join(", ", QuickSessionPickedProducts.Select(p => p.Row.Name));

    public string QuickSessionSummaryAvatar
    {
        get
        {
            var a = QuickSessionAvatar;
            if (a is null) return "—";
            return $"{a.Name} · {a.MetaLabel}";
        }
    }

    public string QuickSessionSummaryScript
    {
        get
        {
            var a = QuickSessionAvatar;
            // A lip-sync avatar gets its own summary whatever the AI-reply switch says.
            if (a is not null && a.IsLipsync)
                return "Nhép miệng: thêm câu thoại trong kịch bản sau khi vào phiên. AI trả lời bình luận bằng giọng của host.";
            return QuickSessionAiReply
                ? "Video sản phẩm phát lần lượt, AI tự trả lời bình luận và chuyển video theo sản phẩm được hỏi."
                : "Video sản phẩm phát lần lượt, bạn tự chọn câu trả lời bình luận.";
        }
    }

    /// <summary>
    /// None of these computed properties raise change events themselves, so each change to step,
    /// selection, avatars or loading state must be followed by this call.
    /// </summary>
    private void NotifyQuickSession()
    {
        OnPropertyChanged(nameof(IsQuickSessionStep1));
        OnPropertyChanged(nameof(IsQuickSessionStep2));
        OnPropertyChanged(nameof(IsQuickSessionStep3));
        OnPropertyChanged(nameof(CanQuickSessionGoBack));
        OnPropertyChanged(nameof(IsQuickSessionLastStep));
        OnPropertyChanged(nameof(QuickSessionStepTitle));
        OnPropertyChanged(nameof(QuickSessionStepHint));
        OnPropertyChanged(nameof(QuickSessionNextLabel));
        OnPropertyChanged(nameof(CanQuickSessionNext));
        OnPropertyChanged(nameof(QuickSessionProductCountLabel));
        OnPropertyChanged(nameof(QuickSessionAvatar));
        OnPropertyChanged(nameof(QuickSessionSummaryProducts));
        OnPropertyChanged(nameof(QuickSessionSummaryAvatar));
        OnPropertyChanged(nameof(QuickSessionSummaryScript));
        OnPropertyChanged(nameof(QuickSessionProductsEmpty));
        OnPropertyChanged(nameof(QuickSessionAvatarsEmpty));
    }

    [RelayCommand]
    private async Task OpenQuickSessionAsync()
    {
        // Creating a session needs a configured remote library with a workspace id that parses as
        // a Guid.
        if (!_remoteLibrary.IsConfigured || !Guid.TryParse(_remoteLibrary.WorkspaceId, out _))
        {
            LastError = "Đăng nhập để tạo phiên live.";
            return;
        }

        // Each open starts from a blank product pick and step 1; the avatar pick is not cleared
        // here, since ReloadQuickSessionAsync carries it over by id.
        _quickSessionSelectedProducts.Clear();
        QuickSessionName = "";
        QuickSessionAiReply = true;
        QuickSessionProductSearch = "";
        QuickSessionStatus = "";
        QuickSessionStep = 1;
        ShowQuickSession = true;
        await ReloadQuickSessionAsync().ConfigureAwait(true);
    }

    private async Task ReloadQuickSessionAsync(Guid? selectProduct = null, string? selectAvatar = null)
    {
        IsQuickSessionLoading = true;
        // Captured before the avatar list is cleared; an explicit selectAvatar wins over the
        // current pick.
        var keepAvatar = selectAvatar ?? QuickSessionAvatar?.Id;
        try
        {
            var products = await LoadWorkspaceProductsAsync(force: true).ConfigureAwait(true);
            _quickSessionProductSource = products
                .OrderByDescending(p => p.UpdatedAt)
                .Select(p => new QuickSessionProductVm(new LibraryProductRowVm(p)))
                .ToList();

            // A just-saved product is picked, then IntersectWith drops any picked id the reload no
            // longer returns, including that new id if it is missing.
            if (selectProduct is { } newId)
                _quickSessionSelectedProducts.Add(newId);
            _quickSessionSelectedProducts.IntersectWith(_quickSessionProductSource.Select(p => p.Id));
            foreach (var p in _quickSessionProductSource)
                p.IsSelected = _quickSessionSelectedProducts.Contains(p.Id);

            FilterQuickSessionProducts();

            // Only avatars with at least one clip or in lip-sync mode are listed, private ones
            // first, then by name ignoring case.
            var avatars = await _remoteLibrary.ListAiAvatarsAsync().ConfigureAwait(true);
            QuickSessionAvatars.Clear();
            foreach (var a in avatars
                         .Where(a => a.ClipCount > 0 || a.Mode == AvatarModeLipsync)
                         .OrderByDescending(a => a.IsPrivate).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // The matching home sample is passed when one shares the avatar id, otherwise
                // null.
                var row = new QuickSessionAvatarVm(a, HomeAvatarSamples.FirstOrDefault(c => c.Id == a.Id))
                {
                    IsSelected = a.Id == keepAvatar
                };
                QuickSessionAvatars.Add(row);
            }
        }
        catch (Exception ex)
        {
            // On failure the message goes to the wizard status; products loaded before the failure
            // stay listed.
            QuickSessionStatus = "Không tải được dữ liệu: " + ex.Message;
        }
        finally
        {
            // The loading flag is cleared and every derived property raised whether or not the
            // load succeeded.
            IsQuickSessionLoading = false;
            NotifyQuickSession();
        }
    }

    private void FilterQuickSessionProducts()
    {
        // An empty or blank query lists every product; otherwise a product matches when its name
        // or SKU contains the query, ignoring case.
        var q = (QuickSessionProductSearch ?? "").Trim();
        QuickSessionProducts.Clear();
        foreach (var p in _quickSessionProductSource.Where(p =>
                     q.Length == 0 ||
                     p.Row.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                     p.Row.Sku.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            QuickSessionProducts.Add(p);
    }

    [RelayCommand]
    private void ToggleQuickSessionProduct(QuickSessionProductVm product)
    {
        if (product is null) return;
        // The row flag and the picked set are changed together so they stay in step.
        product.IsSelected = !product.IsSelected;
        if (product.IsSelected)
            _quickSessionSelectedProducts.Add(product.Id);
        else
            _quickSessionSelectedProducts.Remove(product.Id);
        NotifyQuickSession();
    }

    [RelayCommand]
    private void PickQuickSessionAvatar(QuickSessionAvatarVm avatar)
    {
        if (avatar is null) return;
        foreach (var a in QuickSessionAvatars)
            a.IsSelected = ReferenceEquals(a, avatar);
        NotifyQuickSession();
    }

    [RelayCommand]
    private void QuickSessionBack()
    {
        // At step 1 this does nothing.
        if (QuickSessionStep > 1) QuickSessionStep--;
    }

    [RelayCommand]
    private async Task QuickSessionNextAsync()
    {
        // Rechecked here so a command fired while Next is disabled cannot skip a step.
        if (!CanQuickSessionNext) return;
        if (QuickSessionStep < 3)
        {
            QuickSessionStep++;
            // Entering step 3 with no name fills in the first picked product's name, or "Phiên
            // live" when none is picked.
            if (QuickSessionStep == 3 && string.IsNullOrWhiteSpace(QuickSessionName))
                QuickSessionName = QuickSessionPickedProducts.FirstOrDefault()?.Row.Name ?? "Phiên live";
            return;
        }

        await CreateQuickSessionAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private void CloseQuickSession()
    {
        // Ignored while busy, so the wizard stays up during script creation.
        if (IsBusy) return;
        ShowQuickSession = false;
    }

    [RelayCommand]
    private async Task QuickSessionAddProductAsync()
    {
        // The wizard is hidden first; the hand-off flag is set only after OpenProductEditorAsync
        // returns.
        ShowQuickSession = false;
        await OpenProductEditorAsync(null).ConfigureAwait(true);
        _productEditorForQuickSession = true;
    }

    private void ResumeQuickSessionAfterProduct(Guid? savedId)
    {
        // Only an editor opened from the wizard brings it back; the reload then picks the saved
        // product, without being awaited.
        if (!_productEditorForQuickSession) return;
        _productEditorForQuickSession = false;
        ShowQuickSession = true;
        _ = ReloadQuickSessionAsync(savedId);
    }

    [RelayCommand]
    private async Task QuickSessionCreateAvatarAsync()
    {
        ShowQuickSession = false;
        // Unlike the product path, the flag is set before the modal opens.
        _createAvatarForQuickSession = true;
        await OpenCreateAvatarModalAsync(null).ConfigureAwait(true);
    }

    private void ResumeQuickSessionAfterAvatar()
    {
        if (!_createAvatarForQuickSession) return;
        _createAvatarForQuickSession = false;
        ShowQuickSession = true;
        _ = ReloadQuickSessionAsync();
    }

    [RelayCommand]
    private async Task QuickSessionUseSavedScriptAsync()
    {
        // Choosing a saved script leaves the wizard for the script picker with the create-session
        // purpose.
        ShowQuickSession = false;
        await OpenLiveScriptPickerAsync(LiveScriptPickerPurpose.CreateSession).ConfigureAwait(true);
    }

    private async Task CreateQuickSessionAsync()
    {
        // Without a picked avatar there is nothing to create.
        if (QuickSessionAvatar is not { } avatar) return;

        var products = QuickSessionPickedProducts.Select(p => p.Id).ToList();
        var name = QuickSessionName.Trim();
        var mode = avatar.IsLipsync ? AvatarModeLipsync : "video";

        QuickSessionStatus = "";
        IsBusy = true;
        BusyMessage = "Đang tạo kịch bản…";
        RemoteLiveScript script;
        try
        {
            // The server creates the script; its clips are then copied field for field into the
            // save request together with the picked product ids.
            script = await _remoteLibrary.CreateLiveScriptAsync(name, mode, avatar.Id).ConfigureAwait(true);
            var clips = script.Clips.Select(c => new RemoteSaveLiveScriptClip(
                    c.Id, c.Source, c.AvatarClipId, c.Title, c.Kind, c.ProductId, c.Topics, c.Note, c.Transcript, c.AssetId,
                    c.Silent, c.Hidden))
                .ToList();
            // Video mode sends an empty line list and lip-sync sends null; the reply mode is
            // AutoReplyMode when AI reply is on, otherwise "manual".
            await _remoteLibrary.SaveLiveScriptAsync(script.Id,
                new RemoteSaveLiveScript(name, avatar.Id, script.Voice, clips, products,
                    mode == "video" ? Array.Empty<RemoteSaveAvatarScriptLine>() : null,
                    null,
                    QuickSessionAiReply ? AutoReplyMode : "manual")).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // On failure the wizard stays open with the error in its status, and the finally block
            // still clears the busy state.
            QuickSessionStatus = "Không tạo được kịch bản: " + ex.Message;
            return;
        }
        finally
        {
            IsBusy = false;
            BusyMessage = "";
        }

        ShowQuickSession = false;

        // The picked products are captured now so the layout callback gets them when the session
        // id is known.
        var picked = QuickSessionPickedProducts.Select(p => p.Row.Product).ToList();
        if (await CreateSessionFromLiveScriptAsync(
                script.Id,
                name,
                id => ApplyQuickSessionLayoutAsync(id, picked)).ConfigureAwait(true))
        {
            // The library script list is reloaded only if it was loaded before.
            if (_libraryScriptsLoaded)
                _ = LoadLibraryLiveScriptsAsync();
        }
        else
        {
            try
            {
                // A session that could not be created leaves no script behind; errors from this
                // delete are ignored.
                await _remoteLibrary.DeleteLiveScriptAsync(script.Id).ConfigureAwait(true);
            }
            catch
            {
            }
        }
    }

    #endregion
}
