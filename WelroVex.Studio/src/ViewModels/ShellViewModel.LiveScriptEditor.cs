/*
 * Loads an avatar's clips into a live script editor and handles the editor's commands for product
 * groups, script lines and line audio. ResetForAvatarAsync fetches the avatar detail and clip
 * bindings, turns each clip into a video item in parallel, and places the items in AvatarVideos in
 * lipsync mode or in per-product groups otherwise. A load counter, _avatarLoadGen, lets a newer
 * load make an older one drop its results. Video items come from downloaded catalog MP4s, and
 * their aspect ratio and thumbnail come from caches or from background work. Line edits renumber
 * the group and then call NotifyTab, and most commands return at once while IsWorking is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    public sealed partial class LiveScriptEditorVm : ObservableObject
    {
        /// <summary>
        /// Rebuilds the editor for an avatar; keepLines keeps the existing groups, lines and
        /// selected tab and replaces only the videos.
        /// </summary>
        private async Task ResetForAvatarAsync(string avatarId, bool keepLines = false)
        {
            // The counter is bumped before any await, so a later call leaves this value stale and
            // every check against it after an await ends this load quietly.
            var gen = ++_avatarLoadGen;
            StopAudio();
            SelectedVideo = null;
            if (!keepLines)
            {
                SelectedTab = null;
                Groups.Clear();
            }
            AvatarVideos.Clear();
            IsLoading = true;
            WorkingText = "Đang tải video của avatar…";
            try
            {
                await LoadAvatarPoolAsync(avatarId).ConfigureAwait(true);
                if (gen != _avatarLoadGen)
                {
                    return; // avatar đã đổi trong lúc chờ — lượt tải sau lo việc của nó
                }
                // Lipsync mode puts all videos in AvatarVideos, so it only needs the group with a
                // null product id to hold lines.
                if (IsLipsync)
                {
                    EnsureGroup(null);
                }

                // Snapshot the pool so the index-based factory below and the progress count both
                // see one fixed list.
                var clips = PoolClips.ToList();
                WorkingText = clips.Count > 0 ? $"Đang mở video (0/{clips.Count})…" : "Đang mở avatar…";
                // Items come back in clip order, with null for each clip that could not be opened;
                // the progress callback only writes WorkingText while this load is still the
                // current one.
                var materialized = await MapClipsParallelAsync(
                    clips.Count,
                    i => NewAvatarClipItemAsync(clips[i]),
                    done => { if (gen == _avatarLoadGen) { WorkingText = $"Đang mở video ({done}/{clips.Count})…"; } },
                    4)
                    .ConfigureAwait(true);
                if (gen != _avatarLoadGen)
                {
                    return;
                }
                // Null items are clips whose MP4 could not be downloaded; they are counted here
                // and reported after the zero-video check.
                var skipped = 0;
                foreach (var item in materialized)
                {
                    if (item is null)
                    {
                        skipped++;
                    }
                    else if (IsLipsync)
                    {
                        AvatarVideos.Add(item);
                    }
                    else
                    {
                        // ProductId is set only for products still known to the workspace, so
                        // clips bound to deleted products land in the null-product group.
                        EnsureGroup(item.ProductId, item.ProductName).Videos.Add(item);
                    }
                }
                SelectedVideo = IsLipsync
                    ? AvatarVideos.FirstOrDefault()
                    : Groups.SelectMany(g => g.Videos).FirstOrDefault();
                // With keepLines the earlier tab survives; otherwise the first group becomes the
                // tab.
                SelectedTab ??= Groups.FirstOrDefault();
                var total = IsLipsync ? AvatarVideos.Count : Groups.Sum(g => g.Videos.Count);
                // Returning here still runs the finally block, so loading state and the baseline
                // are reset even with no videos.
                if (total == 0)
                {
                    Notify.Warning("Avatar chưa có video — thêm video ở Chỉnh sửa avatar.");
                    return;
                }
                if (skipped > 0)
                {
                    Notify.Warning($"Không mở được {skipped} video của {Avatar?.Name}.");
                }
            }
            catch (Exception ex)
            {
                Notify.Error(ex.Message, "Không tải được video của avatar");
            }
            finally
            {
                // Only the newest load clears IsLoading and records the baseline, so a stale load
                // can't mark a newer one finished or count its half-built content as saved.
                if (gen == _avatarLoadGen)
                {
                    IsLoading = false;
                    // The signature taken after loading becomes the unchanged state, so freshly
                    // loaded content does not count as an edit.
                    _contentBaseline = ContentSignature();
                    NotifyContent();
                }
            }
        }

        /// <summary>Avatar + bể clip + binding.</summary>
        private async Task LoadAvatarPoolAsync(string avatarId)
        {
            // A null result leaves _bindings empty, and PoolClips then yields nothing.
            _avatarDetail = await _shell._remoteLibrary.GetAiAvatarAsync(avatarId).ConfigureAwait(true);
            // Bindings are only fetched in video mode; in every other case BindingOf returns null
            // for each clip.
            _bindings = IsVideo && _avatarDetail is not null
                ? await _shell._remoteLibrary.ListAvatarClipBindingsAsync(avatarId).ConfigureAwait(true)
                : [];
        }

        /// <summary>Bể clip hợp lệ: có asset, theo thứ tự avatar đã ghi.</summary>
        private IEnumerable<RemoteAiAvatarClipDto> PoolClips =>
            (_avatarDetail?.Clips ?? [])
            .Where(c => !string.IsNullOrWhiteSpace(c.AssetId))
            .OrderBy(c => c.SortOrder);

        /// <summary>
        /// Ordinal match on clip id; if several bindings share an id, the first one wins, and no
        /// match gives null.
        /// </summary>
        private RemoteAvatarClipBinding? BindingOf(string clipId) =>
            _bindings.FirstOrDefault(b => string.Equals(b.ClipId, clipId, StringComparison.Ordinal));

        /// <summary>Một clip avatar → mục video của kịch bản: ghim clip/asset, nhóm từ Binding (sản phẩm đã xóa rơi về Chung).</summary>
        private async Task<CreateAvatarMediaItemVm?> NewAvatarClipItemAsync(RemoteAiAvatarClipDto clip)
        {
            // Null from the download makes the whole item null, which callers count as skipped or
            // leave out.
            var item = await DownloadVideoAsync(clip.AssetId, clip.Title, clip.DurationMs).ConfigureAwait(true);
            if (item is null)
            {
                return null;
            }
            item.ScriptSource = "avatar";
            item.AvatarClipId = clip.Id;
            item.AvatarId = _avatarDetail?.Id;
            item.Transcript = clip.Transcript ?? "";
            var b = BindingOf(clip.Id);
            if (IsLipsync)
            {
                // Lipsync keeps only the idle kind; every other binding kind, or no binding,
                // becomes other.
                item.ClipKind = b?.Kind == "idle" ? "idle" : "other";
                return item;
            }
            item.ClipKind = b?.Kind ?? "other";
            if (IsKnownProduct(b?.ProductId)) // sản phẩm đã xóa không được gán vào nhóm
            {
                item.ProductId = b!.ProductId;
                item.ProductName = b.ProductName;
            }
            else if (item.ClipKind == "product")
            {
                item.ClipKind = "other";
            }
            // Topics are shown as one comma-separated string, e.g. ["a","b"] becomes "a, b".
            item.TopicsText = b is null ? "" : string.Join(", ", b.Topics);
            item.Note = b?.Note ?? "";
            return item;
        }

        /// <summary>Một dòng kịch bản → mục video: ghim clip/asset; topics ưu tiên binding hiện hành của avatar.</summary>
        private async Task<CreateAvatarMediaItemVm?> NewScriptClipItemAsync(RemoteLiveScriptClip clip, string? avatarId)
        {
            var item = await DownloadVideoAsync(clip.AssetId, clip.Title, clip.DurationMs).ConfigureAwait(true);
            if (item is null)
            {
                return null;
            }
            item.ClipId = clip.Id;
            // Any source other than upload is treated as an avatar clip.
            item.ScriptSource = clip.Source == "upload" ? "upload" : "avatar";
            item.AvatarClipId = clip.AvatarClipId; // giữ nguyên dù clip nguồn có bị xóa
            item.AvatarId = avatarId;
            if (item.IsScriptUpload)
            {
                item.ScriptAssetId = clip.AssetId; // ghim video riêng trong kịch bản (không thuộc bể avatar)
            }
            item.Transcript = clip.Transcript ?? "";
            item.ClipKind = clip.Kind;
            if (IsKnownProduct(clip.ProductId))
            {
                item.ProductId = clip.ProductId;
                item.ProductName = clip.ProductName;
            }
            item.TopicsText = string.Join(", ", clip.Topics ?? []);
            item.Note = clip.Note ?? "";
            // For avatar clips whose binding still exists, the avatar's current topics replace the
            // stored ones; e.g. stored "a, b" against binding topics a, b, c becomes "a, b, c" and
            // is counted once as synced.
            if (!item.IsScriptUpload && clip.AvatarClipId is { } boundId && BindingOf(boundId) is { } binding)
            {
                var live = string.Join(", ", binding.Topics);
                if (live != item.TopicsText)
                {
                    // Interlocked keeps the count correct when several items are built at the same
                    // time.
                    Interlocked.Increment(ref _syncedFromAvatar);
                }
                item.TopicsText = live;
            }
            return item;
        }

        /// <summary>File MP4 từ catalog + khung preview.</summary>
        private async Task<CreateAvatarMediaItemVm?> DownloadVideoAsync(string assetId, string? title, long? durationMs)
        {
            // ConfigureAwait(false) lets the rest of this method run off the caller's context;
            // callers await it with ConfigureAwait(true) and resume on their own context.
            var path = await _shell.TryDownloadCatalogAssetAsync(assetId, ".mp4").ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            double aspect = 0;
            int pw = 0, ph = 0;
            // A cached ratio below 0.01 is treated as missing, which leaves aspect and size at
            // zero.
            if (MediaAspectProbe.TryGetCached(path, out var cached) && cached.AspectRatio >= 0.01)
            {
                aspect = cached.AspectRatio;
                pw = cached.PixelWidth;
                ph = cached.PixelHeight;
            }
            else
            {
                // The probe only fills the cache for later loads, and its exceptions are swallowed
                // so a bad file can't fault an unobserved task.
                _ = Task.Run(() => { try { MediaAspectProbe.TryProbe(path, out _); } catch { } });
            }
            // A blank title is passed as null rather than as an empty string.
            var item = new CreateAvatarMediaItemVm(path, isVideo: true, thumb: null,
                aspectRatio: aspect, pixelWidth: pw, pixelHeight: ph,
                displayTitle: string.IsNullOrWhiteSpace(title) ? null : title,
                durationMs: durationMs);
            ApplyThumbnail(item);
            return item;
        }

        /// <summary>Khung preview của video: lấy từ cache khi đã có, không thì decode chạy nền.</summary>
        private void ApplyThumbnail(CreateAvatarMediaItemVm item)
        {
            // Items that share a path share one cached frame.
            if (_thumbs.TryGetValue(item.Path, out var cached))
            {
                item.Thumb = cached;
                return;
            }
            // If a decode for this path is already running, return; that decode's dispatcher pass
            // will also set this item's thumbnail.
            if (!_thumbsPending.Add(item.Path))
            {
                return;
            }
            var path = item.Path;
            // The dispatcher is read before Task.Run because the decode runs on a pool thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            _ = Task.Run(() =>
            {
                try
                {
                    var frame = MediaThumbnailGenerator.TryCaptureVideoThumbnail(path);
                    if (frame is not null)
                    {
                        _thumbs[path] = frame;
                        // Updating the UI-bound items is marshalled to the dispatcher, and every
                        // item in Groups and AvatarVideos with the same path, compared
                        // case-insensitively, gets the frame.
                        dispatcher?.BeginInvoke(() =>
                        {
                            foreach (var group in Groups)
                            {
                                foreach (var v in group.Videos)
                                {
                                    if (string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase))
                                    {
                                        v.Thumb = frame;
                                    }
                                }
                            }
                            foreach (var v in AvatarVideos)
                            {
                                if (string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase))
                                {
                                    v.Thumb = frame;
                                }
                            }
                        });
                    }
                }
                finally
                {
                    // The pending mark is cleared even when decoding fails or yields null, so a
                    // later ApplyThumbnail for the same path can try again.
                    _thumbsPending.Remove(path);
                }
            });
        }

        /// <summary>Sản phẩm đã có trong kịch bản — kiểm để không thêm trùng.</summary>
        public bool HasProduct(Guid productId) => Groups.Any(g => g.ProductId == productId);

        /// <summary>
        /// Needs an avatar in video mode because the product's videos come from that avatar's
        /// clips; the library picker calls back into AddProductFromLibraryAsync.
        /// </summary>
        [RelayCommand]
        private Task AddProductAsync()
        {
            if (IsWorking)
            {
                return Task.CompletedTask;
            }
            if (IsVideo && Avatar is null)
            {
                Notify.Warning("Chọn avatar trước khi thêm sản phẩm.");
                return Task.CompletedTask;
            }
            return _shell.OpenProductLibraryForLiveScriptAsync(this);
        }

        /// <summary>Thêm một sản phẩm của workspace. Sản phẩm không có video của avatar thì vẫn thêm được (AI dùng làm tri thức), nhưng báo trước một câu.</summary>
        public async Task AddProductFromLibraryAsync(ApiWorkspaceProduct product)
        {
            // A product already in the script is ignored without a message.
            if (HasProduct(product.Id))
            {
                return;
            }
            // Also records the product in _products, skipping a product with the same id.
            if (_products.All(p => p.Id != product.Id))
            {
                _products.Add(product);
            }
            var group = EnsureGroup(product.Id, product.Name);
            // In lipsync mode a product gets lines only, so the new group is selected and no clips
            // are loaded.
            if (IsLipsync)
            {
                SelectedTab = group;
                Notify.Success($"Đã thêm {product.Name} — thêm câu thoại hoặc bấm “AI Tạo kịch bản”.");
                return;
            }
            var added = 0;
            if (Avatar?.Id is { } avatarId)
            {
                try
                {
                    if (_avatarDetail?.Id != avatarId) // bảo đảm bể khớp avatar đang mở trước khi lọc
                    {
                        await LoadAvatarPoolAsync(avatarId).ConfigureAwait(true);
                    }
                    // Takes the pool clips bound to this product and builds them one by one; clips
                    // that fail to download are left out.
                    foreach (var clip in PoolClips.Where(c => BindingOf(c.Id)?.ProductId == product.Id).ToList())
                    {
                        var item = await NewAvatarClipItemAsync(clip).ConfigureAwait(true);
                        if (item is not null)
                        {
                            group.Videos.Add(item);
                            added++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The new group stays in place, possibly with some videos already added, but
                    // NotifyContent is not called on this path.
                    Notify.Error(ex.Message, "Không tải được video của avatar");
                    return;
                }
            }
            NotifyContent();
            if (added > 0)
            {
                Notify.Success($"Đã thêm {product.Name} với {added} video của avatar.");
            }
            else
            {
                Notify.Info($"Đã thêm {product.Name} — avatar chưa có video gắn sản phẩm này (gắn ở Chỉnh sửa avatar). AI vẫn dùng sản phẩm làm tri thức.");
            }
        }

        /// <summary>Bỏ một nhóm khỏi kịch bản (có xác nhận nếu đang có câu thoại). Sản phẩm vẫn còn trong workspace và có thể thêm lại.</summary>
        [RelayCommand]
        private async Task RemoveProductAsync(AvatarProductGroupVm? group)
        {
            // The group without a product can't be removed.
            if (group is null || group.IsUnassigned || IsWorking)
            {
                return;
            }
            // Confirmation is only asked when lines would be lost, and any answer other than the
            // primary button keeps the group.
            if (group.Lines.Count > 0
                && await _shell.RequestConfirmAsync("Xóa sản phẩm khỏi kịch bản?",
                    $"{group.Name} có {group.Lines.Count} câu thoại — các câu này bị xóa theo. Sản phẩm vẫn còn trong kho.",
                    primaryText: "Xóa", secondaryText: "Giữ lại", true, "").ConfigureAwait(true) != StudioConfirmResult.Primary)
            {
                return;
            }
            if (PlayingLine is not null && group.Lines.Contains(PlayingLine))
            {
                StopAudio();
            }
            // The position is read before removal so the tab can move to the neighbour on the
            // left.
            var index = Groups.IndexOf(group);
            var hadSelection = SelectedVideo is not null && group.Videos.Contains(SelectedVideo);
            Groups.Remove(group);
            if (hadSelection)
            {
                // If the selected video belonged to this group, selection moves to the first
                // remaining video, or null.
                SelectedVideo = Groups.SelectMany(g => g.Videos).FirstOrDefault();
            }
            if (ReferenceEquals(SelectedTab, group))
            {
                // E.g. removing the group at index 2 selects index 1; removing index 0 selects the
                // new first group, or null when none is left.
                SelectedTab = Groups.ElementAtOrDefault(Math.Max(0, index - 1));
            }
            NotifyContent();
            Notify.Success(IsVideo && group.Videos.Count > 0
                ? $"Đã bỏ {group.Name} và {group.Videos.Count} video của nó khỏi kịch bản (avatar giữ nguyên)."
                : $"Đã bỏ {group.Name} khỏi kịch bản.");
        }

        /// <summary>
        /// Uses the chosen voice or DefaultHostVoice, and for the group with no product the line
        /// gets no product name.
        /// </summary>
        private AvatarScriptLineVm NewLine(AvatarProductGroupVm group, string text = "", string category = "other")
            => new()
            {
                Text = text,
                ProductId = group.ProductId,
                ProductName = group.IsUnassigned ? null : group.Name,
                VoiceCode = Voice?.Code ?? DefaultHostVoice,
                VoiceName = Voice?.Name,
                Category = category,
            };

        /// <summary>
        /// Keeps Index and IsLast in step with list order; with three lines they get 0, 1, 2 and
        /// only the last has IsLast true.
        /// </summary>
        private static void RenumberLines(AvatarProductGroupVm group)
        {
            for (var i = 0; i < group.Lines.Count; i++)
            {
                group.Lines[i].Index = i;
                group.Lines[i].IsLast = i == group.Lines.Count - 1;
            }
            group.NotifyLines();
        }

        /// <summary>Thêm câu vào nhóm (bấm từ ô của chính nhóm, hoặc nhóm đang chọn).</summary>
        [RelayCommand]
        private void AddLine(AvatarProductGroupVm? group)
        {
            // Called from a group's own button or, with no argument, for the selected tab.
            var target = group ?? SelectedTab;
            if (target is null || IsWorking)
            {
                return;
            }
            SelectedTab = target; // câu sắp thêm rơi đúng nhóm hiển thị
            // The cap counts lines across all groups, not per group.
            if (AllLines.Count() >= MaxScriptLines)
            {
                Notify.Warning($"Tối đa {MaxScriptLines} câu mỗi kịch bản.");
                return;
            }
            // The first line of an empty group without a product is given the opening category;
            // every other new line is other.
            target.Lines.Add(NewLine(target, category: target.IsUnassigned && target.Lines.Count == 0 ? "opening" : "other"));
            RenumberLines(target);
            NotifyTab();
        }

        [RelayCommand]
        private void RemoveLine(AvatarScriptLineVm? line)
        {
            if (line is null || IsWorking)
            {
                return;
            }
            // Stops playback first when the line being removed is the one playing.
            if (ReferenceEquals(PlayingLine, line))
            {
                StopAudio();
            }
            // A null result means the line is no longer in any group.
            var group = Groups.FirstOrDefault(g => g.Lines.Contains(line));
            if (group is null)
            {
                return; // dòng đã gỡ rồi
            }
            group.Lines.Remove(line);
            RenumberLines(group);
            NotifyTab();
        }

        /// <summary>AI viết câu thoại cho một nhóm (bấm ở ô của nhóm, hoặc nhóm đang chọn) — thay thế hoặc viết thêm (chống trùng câu đã có).</summary>
        [RelayCommand]
        private async Task GenerateTabLinesAsync(AvatarProductGroupVm? group)
        {
            var tab = group ?? SelectedTab;
            if (tab is null || IsWorking)
            {
                return;
            }
            SelectedTab = tab; // chắc chắn câu mới rơi vào nhóm hiển thị
            // Needs a token, a workspace id that parses as a Guid, and a backend URL; otherwise it
            // reports an error and returns.
            var state = _shell._authStore.Load();
            if (string.IsNullOrWhiteSpace(state.AccessToken) || !Guid.TryParse(state.WorkspaceId, out var workspaceId) || string.IsNullOrWhiteSpace(_shell.BackendUrl))
            {
                Notify.Error("Chưa đăng nhập máy chủ.", "AI chưa viết được câu thoại");
                return;
            }
            // With no lines in the tab there is nothing to replace, so the new lines are simply
            // appended.
            var replace = false;
            if (tab.Lines.Count > 0)
            {
                var choice = await _shell.RequestConfirmAsync("AI viết câu thoại",
                    $"{tab.Name} đang có {tab.Lines.Count} câu. AI viết bộ câu mới thay thế, hay viết thêm các câu khác vào sau?",
                    primaryText: "Thay thế", secondaryText: "Thêm vào sau", false, "Hủy").ConfigureAwait(true);
                if (choice is StudioConfirmResult.None)
                {
                    return; // Hủy
                }
                replace = choice == StudioConfirmResult.Primary;
            }
            // Lines that will be replaced free up room; e.g. with a cap of 30, 28 lines in total
            // and 5 in this tab, replace gives room 7 and append gives 2.
            var room = MaxScriptLines - AllLines.Count() + (replace ? tab.Lines.Count : 0);
            if (room <= 0)
            {
                Notify.Warning($"Kịch bản đã đủ {MaxScriptLines} câu — xóa bớt câu trước khi tạo thêm.");
                return;
            }
            // A group without a product asks for up to 6 lines, a product group up to 10, and both
            // are capped by room.
            var ask = Math.Min(tab.IsUnassigned ? 6 : 10, room);
            // When appending, the tab's non-blank trimmed lines are sent so the AI avoids
            // repeating them.
            var existing = replace
                ? new List<string>()
                : tab.Lines.Select(l => l.Text.Trim()).Where(t => t.Length > 0).ToList();
            IsBusy = true;
            WorkingText = $"AI đang viết {ask} câu thoại cho {tab.Name}…";
            try
            {
                var result = await _shell._apiClient.AiGenerateScriptLinesAsync(
                    _shell.BackendUrl, state.AccessToken, workspaceId, tab.ProductId, ask, Language?.Code, notes: null, existing: existing).ConfigureAwait(true);
                if (replace)
                {
                    if (PlayingLine is not null && tab.Lines.Contains(PlayingLine))
                    {
                        StopAudio();
                    }
                    // Old lines are cleared only after the request succeeds, so a failed request
                    // keeps them.
                    tab.Lines.Clear();
                }
                // Take(room) keeps the cap even if the server returns more lines than were asked
                // for.
                foreach (var line in result.Lines.Take(room))
                {
                    tab.Lines.Add(NewLine(tab, line.Text, line.Category));
                }
                RenumberLines(tab);
                NotifyTab();
                if (result.CreditsCharged > 0)
                {
                    _shell.RefreshCreditsAsync();
                }
                Notify.Success(
                    $"AI đã viết {Math.Min(result.Lines.Count, room)} câu cho {tab.Name}{(result.CreditsCharged > 0 ? $" · −{result.CreditsCharged} credit" : "")}. Sửa lại nếu cần; giọng đọc được tạo khi nghe thử hoặc khi lưu.");
                // Cờ tuân thủ: chỉ nhắc, không chặn — biên tập viên quyết.
                if (result.Flags is { Count: > 0 })
                {
                    // Flags are shown once per distinct text, at most five, in one warning that
                    // stays for 15 seconds.
                    Notify.Show(ToastKind.Warning,
                        string.Join("\n", result.Flags.DistinctBy(f => f.Text).Take(5).Select(f => "• “" + f.Text + "” — " + f.Reason)),
                        "Xem lại vài câu trước khi lên live", TimeSpan.FromSeconds(15));
                }
            }
            catch (Exception ex)
            {
                Notify.Error(AiLiveRoomViewModel.Describe(ex), "Không tạo được câu thoại");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Mỗi file ghi âm thành một câu: lời viết nháp lấy từ tên file. Thêm nhiều file cùng lúc thì giữ thứ tự tên file.
        /// </summary>
        [RelayCommand]
        private void AddAudioLines(AvatarProductGroupVm? group)
        {
            var target = group ?? SelectedTab;
            if (target is null || IsWorking)
            {
                return;
            }
            SelectedTab = target;
            var dialog = new OpenFileDialog
            {
                Title = "Chọn các file ghi âm (mỗi file thành một câu)",
                Filter = AudioFileFilter,
                Multiselect = true,
                CheckFileExists = true,
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            var room = MaxScriptLines - AllLines.Count();
            var tooBig = new List<string>();
            var added = 0;
            // Files are added in case-insensitive name order under the current culture.
            foreach (var path in dialog.FileNames.OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase))
            {
                // Once the cap is reached the loop stops; the files left over are counted as
                // skipped below.
                if (added >= room)
                {
                    break;
                }
                var info = new FileInfo(path);
                // MaxAudioFileBytes is 15 × 1024 × 1024, which matches the 15 MB in the messages.
                if (info.Length > MaxAudioFileBytes)
                {
                    tooBig.Add(info.Name);
                    continue;
                }
                // Only the first line added to an empty group without a product gets the opening
                // category, because Lines grows during the loop.
                var line = NewLine(target, TextOfAudioFile(info.Name), category: target.IsUnassigned && target.Lines.Count == 0 ? "opening" : "other");
                SetLineAudioFile(line, info);
                target.Lines.Add(line);
                added++;
            }
            RenumberLines(target);
            NotifyTab();
            // E.g. five files a to e with room 3 and b too big: a, c and d are added, b goes to
            // tooBig, the loop stops at e, so skipped is 5 - 3 - 1 = 1.
            var skipped = dialog.FileNames.Length - added - tooBig.Count;
            Notify.Show(tooBig.Count > 0 || skipped > 0 ? ToastKind.Warning : ToastKind.Success,
                $"Đã thêm {added} câu từ file ghi âm — sửa nội dung câu cho khớp lời đọc."
                + (tooBig.Count > 0 ? $" Bỏ qua {tooBig.Count} file > 15 MB." : "")
                + (skipped > 0 ? $" Bỏ qua {skipped} file vì kịch bản tối đa {MaxScriptLines} câu." : ""));
        }

        [RelayCommand]
        private void PickLineAudio(AvatarScriptLineVm? line)
        {
            if (line is null || IsWorking)
            {
                return;
            }
            var dialog = new OpenFileDialog
            {
                Title = "Chọn file ghi âm cho câu",
                Filter = AudioFileFilter,
                CheckFileExists = true,
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            var info = new FileInfo(dialog.FileName);
            // Too-large files are rejected before the line or its playback is touched.
            if (info.Length > MaxAudioFileBytes)
            {
                Notify.Warning("File âm thanh tối đa 15 MB.");
                return;
            }
            if (ReferenceEquals(PlayingLine, line))
            {
                StopAudio();
            }
            // Existing text is kept; only an empty line takes the file name as draft text.
            if (string.IsNullOrWhiteSpace(line.Text))
            {
                line.Text = TextOfAudioFile(info.Name); // câu trống: dùng tên file làm lời viết nháp
            }
            SetLineAudioFile(line, info);
            // Tells the view that this line's voice state changed after the file was set.
            NotifyLineVoice(line);
        }

        /// <summary>
        /// Sinh giọng AI cho câu ngay.
        /// </summary>
        [RelayCommand]
        private async Task GenerateLineVoiceAsync(AvatarScriptLineVm? line)
        {
            if (line is null || IsWorking)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(line.Text))
            {
                Notify.Warning("Nhập câu thoại trước khi tạo giọng AI.");
                return;
            }
            // A line that already has an AI voice is not generated again; only a text edit leads
            // to a new voice.
            if (line.HasAiVoice)
            {
                Notify.Info($"Câu {line.IndexLabel} đã có giọng AI — bấm ▶ để nghe; sửa câu thì giọng được tạo lại.");
                return;
            }
            // Guards against a second click while this line's voice is still being made.
            if (line.IsGeneratingVoice)
            {
                return;
            }
            if (ReferenceEquals(PlayingLine, line))
            {
                StopAudio();
            }
            // A recorded file and an AI voice don't coexist, so the file is dropped before
            // generating.
            if (line.IsFile)
            {
                ClearLineAudio(line); // giọng AI thay file ghi âm — bỏ file cũ
            }
            // Generates through the same batch routine used for many lines, here with a single
            // line.
            await GenerateVoicesAsync([line]).ConfigureAwait(true);
        }
    }
}
