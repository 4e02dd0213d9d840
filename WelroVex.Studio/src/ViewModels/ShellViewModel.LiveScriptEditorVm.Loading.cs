/*
 * Loads a saved or new AI reply script into the editor and rebuilds its product groups, avatar
 * videos and voice lines from server data. LoadAsync fetches the product catalog and avatar
 * choices, then for a saved script copies its settings and hands off to LoadScriptContentAsync.
 * LoadScriptContentAsync builds clip items through MapClipsParallelAsync and then fills Groups on
 * the calling context, with a lip-sync path and a video path. RefreshFromServerAsync clears the
 * current session before running the same load steps. Both entry points finish by storing
 * Signature() as the saved baseline.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>Biên tập một kịch bản AI trả lời — chọn avatar rồi tải lên video / câu thoại.</summary>
    public sealed partial class LiveScriptEditorVm : ObservableObject
    {
        /// <summary>
        /// Returns the group for productId, creating it if absent, so repeated calls with the same
        /// id never duplicate a tab. A null id matches and creates the shared group; any other id
        /// creates a product group.
        /// </summary>
        private AvatarProductGroupVm EnsureGroup(Guid? productId, string? fallbackName = null)
        {
            // The lookup also matches null, so a second call for the shared group returns the one
            // already inserted.
            var existing = Groups.FirstOrDefault(g => g.ProductId == productId);
            if (existing is not null) return existing;
            AvatarProductGroupVm group;
            if (productId is null)
            {
                // The shared group goes to index 0 so it stays the first tab even when product
                // groups were added before it.
                group = new AvatarProductGroupVm(null, IsLipsync ? "Câu chung" : "Video chung", "");
                Groups.Insert(0, group);
            }
            else
            {
                // A product missing from the catalog still gets a group: the name falls back to
                // fallbackName, then to a default label, and the price label becomes empty.
                var p = _products!.FirstOrDefault(x => x.Id == productId);
                group = new AvatarProductGroupVm(productId, p?.Name ?? fallbackName ?? "Sản phẩm", p?.PriceLabel ?? "")
                {
                    ImageUrl = (p?.ImageUrls ?? Array.Empty<string>()).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)),
                    ShortCode = ProductShortCode.Of(p?.ShortCode, p?.Name ?? fallbackName),
                    // Giá hiển thị lấy từ catalog hiện tại.
                    LivePrice = FormatLivePrice(p?.PriceLabel)
                };
                // NotifyContent runs only when a new group is created; an existing group returns
                // early without raising it.
                Groups.Add(group);
            }
            NotifyContent();
            return group;
        }

        /// <summary>
        /// A null id is never known, so callers treat lines or clips with no product as belonging
        /// to the shared group.
        /// </summary>
        private bool IsKnownProduct(Guid? id) => id is Guid pid && _products!.Any(x => x.Id == pid);

        /// <summary>Tải lại sản phẩm + cấu hình + video/câu thoại từ server (mất phần chưa lưu — đã hỏi trước).</summary>
        public bool CanRefreshFromServer => !IsBusy && !IsLoading;

        /// <summary>
        /// The command refuses to run while busy or already loading; unsaved edits need an explicit
        /// confirmation before they are discarded.
        /// </summary>
        [RelayCommand]
        private async Task RefreshFromServerAsync()
        {
            if (!CanRefreshFromServer) return;
            if (IsDirty)
            {
                var r = await _shell.RequestConfirmAsync(
                    "Tải lại từ máy chủ?",
                    "Thay đổi chưa lưu trên cửa sổ này sẽ mất.", "Tải lại", "Hủy", primaryIsDanger: true);
                // Any answer other than the primary button, including dismissal, cancels the
                // reload and keeps the current session untouched.
                if (r != StudioConfirmResult.Primary) return;
            }

            // Quên toàn bộ phiên hiện tại trước khi kéo lại — để Load thấy như mở kịch bản lần đầu.
            StopAudio();
            // Selection is cleared before the collections are emptied, so nothing stays selected
            // from a list that no longer exists.
            SelectedVideo = null;
            SelectedTab = null;
            Groups.Clear();
            AvatarVideos.Clear();
            // Local video, thumbnail and pending-thumbnail caches are dropped too, so reloaded
            // items do not reuse entries from the previous session.
            _localVideos.Clear();
            _thumbs.Clear();
            _thumbsPending.Clear();
            _avatarDetail = null;
            _bindings = Array.Empty<RemoteAvatarClipBinding>();
            // Rebuilding the library after the clears shows an empty view until the reload fills
            // it again.
            RebuildLibrary();

            // Kịch bản chưa lưu — chỉ tải lại sản phẩm + danh sách avatar; kịch bản đã có thì tải lại cả nội dung.
            if (ScriptId is null)
            {
                IsLoading = true;
                WorkingText = "Đang tải lại…";
                try
                {
                    // Passing true forces a fresh product fetch rather than a cached list.
                    var p = await _shell.LoadWorkspaceProductsAsync(true).ConfigureAwait(true);
                    _products = p.ToList();
                    if (IsLipsync)
                        await _shell.EnsureAvatarScriptVoicesAsync().ConfigureAwait(true);
                    RebuildAvatarChoices();
                    // With an avatar already chosen, the editor resets to that avatar's content;
                    // without one only the product and avatar lists change.
                    if (Avatar?.Id is string avatarId) await ResetForAvatarAsync(avatarId, false).ConfigureAwait(true);
                    else Notify.Success("Đã tải lại sản phẩm và danh sách avatar.");
                }
                catch (Exception ex)
                {
                    Notify.Error(ex.Message, "Không tải lại được");
                }
                finally
                {
                    IsLoading = false;
                    // Even after a failed reload, the signature of whatever state remains becomes
                    // the saved baseline, so the editor does not report unsaved changes left over
                    // from the cleared session.
                    _savedSignature = Signature();
                    NotifyContent();
                }
                return;
            }

            try
            {
                // A saved script goes through the full LoadAsync path, which reloads settings,
                // lines and clips together.
                await LoadAsync().ConfigureAwait(true);
                Notify.Success("Đã tải lại kịch bản, sản phẩm và video avatar.");
            }
            catch (Exception ex)
            {
                Notify.Error(ex.Message, "Không tải lại được");
            }
        }

        /// <summary>
        /// Loads products, avatar choices and, for a saved script, its settings and content. Every
        /// exception is caught here and shown as an error notification, and the finally block
        /// always clears the loading flags.
        /// </summary>
        public async Task LoadAsync()
        {
            // _loading stays true for the whole load and is cleared only in finally, so it covers
            // every property assignment made below.
            _loading = true;
            IsLoading = true;
            WorkingText = ScriptId is null ? "Đang chuẩn bị…" : "Đang tải kịch bản…";
            try
            {
                var products = await _shell.LoadWorkspaceProductsAsync(true).ConfigureAwait(true);   // ForceRefresh — mở kịch bản mới nhất, không cache TTL
                _products = products.ToList();
                if (IsLipsync)
                    await _shell.EnsureAvatarScriptVoicesAsync().ConfigureAwait(true);
                RebuildAvatarChoices();

                // Kịch bản đã lưu: cấu hình lấy từ server.
                string? voiceCode = null;
                if (ScriptId is Guid sid)
                {
                    var script = await _shell._remoteLibrary.GetLiveScriptAsync(sid).ConfigureAwait(true);
                    Name = script.Name;
                    // Any stored mode other than the automatic one becomes "manual", so unknown
                    // values never reach the UI.
                    ReplyMode = script.ReplyMode == AutoReplyMode ? AutoReplyMode : "manual";
                    // Scripts saved without an AI block get these defaults instead of null checks
                    // on each field.
                    var ai = script.Ai ?? new RemoteLiveScriptAiSettings(
                        60, "manual", 20, true, false, false, 0, 8, false, false);
                    ReplyRatePerHour = ai.ReplyRatePerHour;
                    VoiceReplyMode = ai.VoiceReplyMode == AutoReplyMode ? AutoReplyMode : "manual";
                    VoiceReplyRatePerHour = ai.VoiceReplyRatePerHour;
                    AutoSwitchClip = ai.AutoSwitchClip;
                    InsertVoiceNextClip = ai.InsertVoiceNextClip;
                    // Làm tròn xuống bước 10, kẹp 0–50.
                    InsertVoiceClipVolume = System.Math.Clamp(ai.InsertVoiceClipVolume / 10 * 10, 0, 50)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Only 6 and 10 are kept; any other stored value, such as 12, shows as "8".
                    AnswerClipSeconds = ai.AnswerClipSeconds is 6 or 10
                        ? ai.AnswerClipSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : "8";
                    AssistantReply = ai.AssistantReply;
                    DisablePromoReply = ai.DisablePromoReply;
                    DisableAiReply = ai.DisableAiReply;
                    PlayOrder = ShellViewModel.NormalizePlayOrder(script.PlayOrder, IsLipsync);
                    // A language code not in the options, including null, falls back to the first
                    // option; a null product language is compared as an empty code.
                    Language = LanguageOptions.FirstOrDefault(o => o.Code == script.Language) ?? LanguageOptions[0];
                    ProductLanguage = ProductLanguageOptions.FirstOrDefault(o => o.Code == (script.ProductLanguage ?? "")) ?? ProductLanguageOptions[0];
                    VoiceReply = script.VoiceReply;
                    // Kịch bản cũ (thiếu khối ai) kế thừa mode bình luận cho câu thoại.
                    if (IsLipsync && script.Ai is null) VoiceReplyMode = ReplyMode;
                    voiceCode = script.Voice;
                    if (script.AvatarId is string asid)
                        Avatar = ChoiceFor(asid, script.AvatarName);
                    // The avatar is set before content is loaded, because lip-sync content loading
                    // reads script.AvatarId to fetch the avatar's clip pool.
                    await LoadScriptContentAsync(script).ConfigureAwait(true);
                }

                // Câu thoại hiện là hành vi đồng bộ với bình luận nên form mới luôn mở theo bình luận.
                if (IsLipsync && ScriptId is null)
                    VoiceReplyMode = AutoReplyMode;

                // A lip-sync editor always ends up with at least the shared group selected, even
                // for a new script with no lines.
                if (IsLipsync && Groups.Count == 0)
                {
                    EnsureGroup(null);
                    SelectedTab = Groups[0];
                }

                // A blank stored voice uses the default host voice; if that code is not among the
                // options, the first option is used, or null when there are none.
                var code = string.IsNullOrWhiteSpace(voiceCode) ? DefaultHostVoice : voiceCode;
                Voice = VoiceOptions.FirstOrDefault(v => v.Code == code) ?? VoiceOptions.FirstOrDefault();

                // Dòng chưa có tên giọng → lấy tên theo mã giọng của dòng.
                foreach (var l in AllLines.Where(l => l.VoiceName is null))
                    l.VoiceName = VoiceOptions.FirstOrDefault(v => v.Code == l.VoiceCode)?.Name;

                // Câu lệch giọng kịch bản → nhắc đồng nhất giọng.
                if (IsLipsync && MismatchedVoiceLines() is { Count: > 0 } mismatch)
                    Notify.Warning($"{mismatch.Count} câu đang dùng giọng khác “{Voice?.Name}” của kịch bản — bấm “Đồng nhất giọng” ở chân khối Sản phẩm & câu thoại để cả phiên một giọng.", "Giọng đọc chưa đồng nhất");
            }
            catch (Exception ex)
            {
                Notify.Error(ex.Message, "Không tải được kịch bản");
            }
            finally
            {
                _loading = false;
                IsLoading = false;
                _savedSignature = Signature();
                NotifyContent();
            }
        }

        /// <summary>
        /// Builds the groups and video items for a loaded script. The lip-sync path loads the
        /// avatar pool plus uploaded clips and places lines by product; the video path places each
        /// clip in its product's group.
        /// </summary>
        private async Task LoadScriptContentAsync(RemoteLiveScript script)
        {
            // Clearing the content baseline here means it is rebuilt from the freshly loaded
            // content.
            _contentBaseline = null;

            {
                // Nhóm chung (câu thoại) + nhóm theo sản phẩm còn tồn tại.
                if (IsLipsync) EnsureGroup(null);
                foreach (var sp in script.Products)
                {
                    // Products the catalog no longer has get no group here; their content is
                    // handled per item below.
                    if (IsKnownProduct(sp.Id)) EnsureGroup(sp.Id, sp.Name);
                }

                var missing = 0;
                if (IsLipsync)
                {
                    // Video của avatar đang gắn với kịch bản.
                    if (script.AvatarId is string avid) await LoadAvatarPoolAsync(avid).ConfigureAwait(true);
                    // The pool is copied to a list so indices stay stable while the parallel
                    // mapping reads clips[i].
                    var clips = PoolClips.ToList();
                    // Tải song song (4 luồng), báo tiến độ lên WorkingText.
                    WorkingText = clips.Count == 0 ? "Đang mở kịch bản…" : $"Đang mở video avatar (0/{clips.Count})…";
                    var results = await MapClipsParallelAsync(clips.Count, async i =>
                    {
                        // Each worker continues off the UI thread; it only builds the item and
                        // sets properties on it, and the items are added to AvatarVideos later on
                        // the UI context.
                        var item = await NewAvatarClipItemAsync(clips[i]).ConfigureAwait(false);
                        if (item is null) return null;
                        // Clip đã lưu trong kịch bản → gắn id + loại.
                        if (script.Clips.FirstOrDefault(c => c.AvatarClipId == clips[i].Id) is { } k)
                        {
                            item.ClipId = k.Id;
                            // Any saved kind other than "idle" is stored as "other".
                            item.ClipKind = k.Kind == "idle" ? "idle" : "other";
                        }
                        return item;
                    }, done => WorkingText = $"Đang mở video avatar ({done}/{clips.Count})…").ConfigureAwait(true);
                    // Results come back in pool order regardless of which download finished first,
                    // so AvatarVideos keeps the pool's order.
                    foreach (var item in results)
                    {
                        if (item is null) { missing++; continue; }
                        AvatarVideos.Add(item);
                    }
                    // Video tải lên riêng — gộp theo AssetId để không trùng.
                    var uploads = script.Clips.Where(c => c.Source == "upload")
                        .GroupBy(c => c.AssetId, StringComparer.Ordinal)
                        .Select(g => g.First()).ToList();
                    if (uploads.Count > 0)
                    {
                        results = await MapClipsParallelAsync(uploads.Count,
                            i => NewScriptClipItemAsync(uploads[i], script.AvatarId),
                            done => WorkingText = $"Đang mở video tải lên ({done}/{uploads.Count})…").ConfigureAwait(true);
                        foreach (var item in results)
                        {
                            if (item is null) { missing++; continue; }
                            AvatarVideos.Add(item);
                        }
                    }

                    // Câu thoại vào đúng nhóm sản phẩm; sản phẩm xoá → rớt về nhóm chung.
                    foreach (var line in script.Lines)
                    {
                        // A line whose product was removed goes to the shared group and loses its
                        // product id and name, so saving stores it as a general line.
                        var known = IsKnownProduct(line.ProductId);
                        var group = EnsureGroup(known ? line.ProductId : null, line.ProductName);
                        group.Lines.Add(new AvatarScriptLineVm
                        {
                            ServerId = line.Id,
                            Text = line.Text,
                            ProductId = known ? line.ProductId : null,
                            ProductName = known ? line.ProductName : null,
                            VoiceSource = line.VoiceSource == "file" ? "file" : "ai",
                            // Giọng riêng của dòng (rỗng = dùng giọng kịch bản).
                            VoiceCode = line.VoiceCode ?? "",
                            // Rỗng → quy về "other".
                            Category = string.IsNullOrWhiteSpace(line.Category) ? "other" : line.Category,
                            HasServerAudio = line.HasAudio,
                            AudioFileName = line.AudioFileName,
                            DurationMs = line.DurationMs,
                            AudioUpdatedAt = line.AudioUpdatedAt
                        });
                    }

                    foreach (var g in Groups)
                    {
                        RenumberLines(g);
                        // Only product groups can be hidden; the shared group has no id and is
                        // always visible.
                        g.IsHiddenInScript = g.ProductId is Guid hp && (script.HiddenProductIds ?? Array.Empty<Guid>()).Contains(hp);
                        // A price record saved with the script wins; otherwise an existing
                        // non-blank LivePrice is kept, otherwise the catalog label is formatted.
                        g.LivePrice = (script.ProductPrices ?? Array.Empty<RemoteLiveScriptProductPrice>())
                            .FirstOrDefault(p => g.ProductId is Guid gp && p.ProductId == gp)?.PriceLabel
                            ?? (string.IsNullOrWhiteSpace(g.LivePrice) ? FormatLivePrice(g.PriceLabel) : g.LivePrice);
                    }

                    SelectedTab = Groups.FirstOrDefault();
                    // The first non-idle video is preferred, so the preview opens on real content
                    // rather than an idle loop.
                    SelectedVideo = AvatarVideos.FirstOrDefault(v => !v.IsIdle)
                                    ?? AvatarVideos.FirstOrDefault();
                }
                else
                {
                    // The counter starts at zero for this load, and a non-zero value after the
                    // clips are built triggers the info message below.
                    _syncedFromAvatar = 0;
                    // Tải lớp avatar trước; lỗi → bỏ liên kết chủ đề.
                    if (script.AvatarId is string aid && aid.Length > 0)
                    {
                        // A failure loading the avatar pool does not stop the script loading; only
                        // the topic bindings are dropped.
                        try { await LoadAvatarPoolAsync(aid).ConfigureAwait(true); }
                        catch { _bindings = Array.Empty<RemoteAvatarClipBinding>(); }
                    }
                    var clips = script.Clips!;
                    WorkingText = clips.Count == 0 ? "Đang mở kịch bản…" : $"Đang mở video (0/{clips.Count})…";
                    // SONG SONG (mức 4); nhóm xây tuần tự sau.
                    var results = await MapClipsParallelAsync<(CreateAvatarMediaItemVm Item, Guid? ProductId, string? ProductName)?>(clips.Count, async i =>
                    {
                        var clip = clips[i];
                        var item = await NewScriptClipItemAsync(clip, script.AvatarId).ConfigureAwait(false);
                        if (item is null) return null;
                        item.IsSilent = clip.Silent;
                        item.IsHiddenInScript = clip.Hidden;
                        return (item, clip.ProductId, clip.ProductName);
                    }, done => WorkingText = $"Đang mở video ({done}/{clips.Count})…").ConfigureAwait(true);
                    // Groups are filled here on the UI context in clip order. Unlike the lip-sync
                    // path, a clip whose product is not in the catalog still gets its own group,
                    // named from the clip.
                    foreach (var r in results)
                    {
                        if (r is null) { missing++; continue; }
                        EnsureGroup(r.Value.ProductId, r.Value.ProductName).Videos.Add(r.Value.Item);
                    }
                    foreach (var g in Groups)
                    {
                        g.IsHiddenInScript = g.ProductId is Guid hp && (script.HiddenProductIds ?? Array.Empty<Guid>()).Contains(hp);
                        // Nhãn giá đã chốt luôn hiển thị ở khối video; fallback catalog chỉ khi kịch bản chưa có bản ghi giá.
                        g.LivePrice = (script.ProductPrices ?? Array.Empty<RemoteLiveScriptProductPrice>())
                            .FirstOrDefault(p => g.ProductId is Guid gp && p.ProductId == gp)?.PriceLabel
                            ?? (string.IsNullOrWhiteSpace(g.LivePrice) ? FormatLivePrice(g.PriceLabel) : g.LivePrice);
                    }

                    // Selection starts at the first video of the first group in Groups order,
                    // which puts the shared group's videos first when it exists.
                    SelectedVideo = Groups.SelectMany(g => g.Videos).FirstOrDefault();
                    if (_syncedFromAvatar > 0)
                        Notify.Info($"{_syncedFromAvatar} video có Chủ đề mới ở Avatar AI — đã cập nhật, bấm Lưu để lưu vào kịch bản.");
                }

                // Failed items were counted as null results in either path and never added, so
                // saving without them drops them from the script.
                if (missing > 0)
                    Notify.Warning($"Không mở được {missing} video — lưu lại sẽ bỏ các video đó khỏi kịch bản.");
            }
        }

        /// <summary>
        /// Chạy <paramref name="map"/> song song cho <paramref name="count"/> phần tử, tối đa
        /// <paramref name="maxDegree"/> luồng (kẹp 1–8); tiến độ báo về UI thread.
        /// </summary>
        private async Task<T[]> MapClipsParallelAsync<T>(int count, Func<int, Task<T>> map, Action<int>? onProgress, int maxDegree = 4)
        {
            // Each result is written to its own index, so the output order matches input order
            // however the tasks interleave.
            var results = new T[count];
            // A zero count returns an empty array at once and never reports progress.
            if (count == 0) return results;
            // The requested degree is clamped, so 12 becomes 8 and 0 becomes 1.
            using var gate = new SemaphoreSlim(Math.Clamp(maxDegree, 1, 8));
            int done = 0;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            await Task.WhenAll(Enumerable.Range(0, count).Select(async i =>
            {
                await gate.WaitAsync().ConfigureAwait(false);
                // If map throws, the exception propagates out of WhenAll to the caller, but the
                // finally block still releases the slot and counts the item as done.
                try { results[i] = await map(i).ConfigureAwait(false); }
                finally
                {
                    gate.Release();
                    // Interlocked keeps the done count exact when several workers finish at the
                    // same moment.
                    int n = Interlocked.Increment(ref done);
                    // Progress phải về UI thread (WorkingText là property raise PropertyChanged trực tiếp).
                    if (dispatcher is null) onProgress?.Invoke(n);
                    else dispatcher.BeginInvoke(new Action(() => onProgress?.Invoke(n)));
                }
            })).ConfigureAwait(false);
            // The method resumes off the UI context, so callers await it with ConfigureAwait(true)
            // to return to the UI thread before touching collections.
            return results;
        }
    }
}
