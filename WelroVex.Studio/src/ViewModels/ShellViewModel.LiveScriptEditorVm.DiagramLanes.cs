/*
 * Builds and edits the video script diagram: RebuildDiagram turns each group's videos into
 * sections of lanes laid out by ScriptDiagram for the current PlayOrder, and the commands let the
 * user pick, replace, remove, hide and reorder videos in those lanes. A video's lane is never
 * stored; it is recomputed each time from its ClipKind, IsSilent and whether its group is
 * unassigned. Commands that change those fields or the order of group.Videos finish by calling
 * NotifyContent or ScheduleDiagram. The lane picker (PickLane, PickItems) and the library list are
 * both filled by BuildPickItems and share a background thumbnail loader whose cache is keyed by
 * local file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;
using Microsoft.Win32;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    public sealed partial class LiveScriptEditorVm : ObservableObject
    {
        /// <summary>
        /// Recreates DiagramSections from scratch on every call, so lane view models are not kept
        /// between rebuilds. A script that is not a video script gets an empty diagram and an
        /// untouched library.
        /// </summary>
        private void RebuildDiagram()
        {
            DiagramSections.Clear();
            if (!IsVideo) return;

            // If the plan has any shared-scope lane, a group with a null ProductId is created when
            // none exists, so shared lanes always have a section to live in.
            var lanes = ScriptDiagram.LanesFor(PlayOrder);
            if (lanes.Any(l => l.Scope == DiagramScope.Shared))
                EnsureGroupQuiet(null);

            // Product groups come first and unassigned groups last, so the shared section appears
            // below the product sections. An unassigned group gets the shared lanes and any other
            // group gets the product lanes.
            foreach (var g in Groups.Where(g => !g.IsUnassigned)
                                    .Concat(Groups.Where(g => g.IsUnassigned)))
            {
                var scope = g.IsUnassigned ? DiagramScope.Shared : DiagramScope.Product;
                var laneDefs = lanes.Where(l => l.Scope == scope).ToList();
                // A group is skipped only when it has neither lanes for its scope nor any videos.
                if (laneDefs.Count == 0 && g.Videos.Count == 0) continue;

                var laneVms = laneDefs.Select(l =>
                {
                    // A video belongs to a lane when LaneOf, given the same group flag, returns
                    // that lane definition. Videos for which LaneOf returns null are collected
                    // into an extra lane with no definition, which is never disabled.
                    var items = g.Videos.Where(v =>
                        ScriptDiagram.LaneOf(PlayOrder, v.ClipKind, v.IsSilent, g.IsUnassigned) == l);
                    return new DiagramLaneVm(l, g, items, IsLaneDisabled(l.Key));
                }).ToList();
                var outOfPlan = g.Videos.Where(v =>
                    ScriptDiagram.LaneOf(PlayOrder, v.ClipKind, v.IsSilent, g.IsUnassigned) is null).ToList();
                if (outOfPlan.Count > 0)
                    laneVms.Add(new DiagramLaneVm(null, g, outOfPlan, false));

                DiagramSections.Add(new DiagramSectionVm(g, laneVms));
            }

            // Summary and template properties depend on the rebuilt sections. The library list is
            // rebuilt together with the diagram.
            OnPropertyChanged(nameof(DiagramMissingSummary));
            OnPropertyChanged(nameof(HasDiagramMissing));
            RebuildLibrary();
            OnPropertyChanged(nameof(TemplateTitle));
            OnPropertyChanged(nameof(TemplateDescription));
        }

        public string DiagramMissingSummary
        {
            get
            {
                // Each missing lane gives "lane title · section title", for example lane A in
                // section B gives "A · B". Entries are joined with ", " after the prefix. The
                // empty result when nothing is missing is what HasDiagramMissing tests.
                var missing = DiagramSections.SelectMany(s =>
                        s.Lanes.Where(l => l.IsMissing).Select(l => $"{l.Title} · {s.Title}"))
                    .ToList();
                return missing.Count == 0 ? "" : "Còn thiếu: " + string.Join(", ", missing);
            }
        }

        public bool HasDiagramMissing => DiagramMissingSummary.Length > 0;

        /// <summary>
        /// Only the two reply lanes can be disabled, through the promo and AI reply flags; any
        /// other key maps to false.
        /// </summary>
        private bool IsLaneDisabled(string key) => key switch
        {
            "reply_promo" => DisablePromoReply,
            "reply_ai" => DisableAiReply,
            _ => false
        };

        [RelayCommand]
        private void ToggleLaneHidden(DiagramLaneVm? lane)
        {
            // Does nothing for a null lane, a lane that cannot be hidden, or when editing is not
            // allowed. The new state is the opposite of the lane's current IsHidden.
            if (lane is null || !lane.CanHide || !CanEdit) return;
            var hidden = !lane.IsHidden;
            // For the two reply lanes the state is also kept in the matching disable flag, which
            // IsLaneDisabled reads on the next rebuild.
            if (lane.Lane?.Key == "reply_promo") DisablePromoReply = hidden;
            else if (lane.Lane?.Key == "reply_ai") DisableAiReply = hidden;

            // Every video in the lane gets the same hidden flag, so the lane is hidden through its
            // items as well.
            foreach (var item in lane.Items)
                item.IsHiddenInScript = hidden;

            ScheduleDiagram();
            NotifyAnswerSetup();
            OnPropertyChanged(nameof(IsDirty));
        }

        /// <summary>
        /// Adds the shared group "Video chung" at the front only when no group has the given
        /// product id. Its Videos.CollectionChanged is wired to OnDiagramVideosChanged, so edits
        /// inside it trigger the same diagram updates as other groups.
        /// </summary>
        private void EnsureGroupQuiet(Guid? productId)
        {
            if (Groups.Any(g => g.ProductId == productId)) return;
            var vm = new AvatarProductGroupVm(null, "Video chung", "");
            vm.Videos.CollectionChanged += OnDiagramVideosChanged;
            Groups.Insert(0, vm);
        }

        public bool IsPickerOpen => PickLane is not null;
        public string PickTitle
        {
            get
            {
                var lane = PickLane;
                // The title shows the lane title, then "Dùng chung" for the unassigned group or
                // the group's name otherwise.
                return lane is null ? "" : $"Chọn video cho ô “{lane.Title}” · {(lane.Group.IsUnassigned ? "Dùng chung" : lane.Group.Name)}";
            }
        }
        public string PickHint => PickLane?.Hint ?? "";
        public bool PickEmpty => PickItems.Count == 0;

        [RelayCommand]
        private async Task OpenLanePickerAsync(DiagramLaneVm? lane)
        {
            // Only lanes with a definition can be filled; the extra lane for out-of-plan videos
            // has a null Lane and is ignored here.
            if (lane?.Lane is null || !CanEdit) return;

            var avatarId = Avatar?.Id;
            // The avatar's clip pool is reloaded when the loaded detail belongs to a different
            // avatar. If loading fails, an error is shown and the picker stays closed.
            if (avatarId is not null && _avatarDetail?.Id != avatarId)
            {
                try { await LoadAvatarPoolAsync(avatarId).ConfigureAwait(true); }
                catch (System.Exception ex)
                {
                    Notify.Error(ex.Message, "Không tải được video của avatar");
                    return;
                }
            }

            // Items are refilled before PickLane is set, so the picker opens with its list ready.
            // Thumbnails then load in the background without being awaited.
            PickItems.Clear();
            foreach (var p in BuildPickItems(true))
                PickItems.Add(p);
            OnPropertyChanged(nameof(PickEmpty));
            PickLane = lane;
            _ = LoadPickThumbsAsync(PickItems.ToList());
        }

        private async Task LoadPickThumbsAsync(IReadOnlyList<DiagramPickVm> items)
        {
            // Only items that have an avatar clip and no thumbnail yet are processed, one at a
            // time.
            foreach (var item in items.Where(i => i.Thumb is null && i.AvatarClip is not null))
            {
                // Checked before each download, so closing the picker stops further work unless
                // the item is still listed in the library.
                if (!IsPickerOpen && !LibraryItems.Contains(item)) return;
                var local = await _shell.TryDownloadCatalogAssetAsync(item.AvatarClip!.AssetId, ".mp4")
                    .ConfigureAwait(true);
                // A failed or empty download skips that item and moves on to the next.
                if (string.IsNullOrWhiteSpace(local)) continue;
                // Thumbnails are cached per local path, so an asset shared by the picker and the
                // library is captured only once.
                if (_thumbs.TryGetValue(local, out var cached))
                {
                    item.Thumb = cached;
                    continue;
                }
                // Capture runs off the UI thread, and any exception becomes null, so the item
                // simply keeps no thumbnail. ConfigureAwait(true) returns to the UI context before
                // Thumb is set.
                var thumb = await Task.Run(() =>
                {
                    try { return MediaThumbnailGenerator.TryCaptureVideoThumbnail(local); }
                    catch { return null; }
                }).ConfigureAwait(true);
                if (thumb is not null) { _thumbs[local] = thumb; item.Thumb = thumb; }
            }
        }

        [RelayCommand]
        private void ClosePicker() => PickLane = null;

        [RelayCommand]
        private async Task PickVideoAsync(DiagramPickVm? pick)
        {
            // Requires an open picker whose lane has a definition. The target group is taken from
            // PickLane before any await.
            if (pick is null || PickLane?.Lane is not { } lane) return;
            var group = PickLane.Group;

            CreateAvatarMediaItemVm? item = null;
            // An existing item is removed from every group first, so after the move it appears
            // only once.
            if (pick.Existing is { } existing)
            {
                foreach (var g in Groups) g.Videos.Remove(existing);
                item = existing;
            }
            else if (pick.Template is { } template)
            {
                item = pick.IsLocal ? CloneLocal(template) : CloneUpload(template);
            }
            else if (pick.AvatarClip is { } remote)
            {
                // The loading indicator covers only the remote clip download, and the finally
                // block clears it even if the download throws.
                IsLoading = true;
                WorkingText = "Đang tải video…";
                try { item = await NewAvatarClipItemAsync(remote).ConfigureAwait(true); }
                finally { IsLoading = false; }
            }

            // Reached when the pick has no usable source or the download produced nothing.
            if (item is null)
            {
                Notify.Warning("Không tải được video này.");
                return;
            }

            // Giving the item the lane's kind and silent flag makes LaneOf place it in this lane.
            // The product fields follow the group, with no product name for the unassigned group.
            item.ClipKind = lane.Kind;
            item.IsSilent = lane.Silent;
            item.IsHiddenInScript = false;
            item.ProductId = group.ProductId;
            item.ProductName = group.IsUnassigned ? null : group.Name;

            // Inserts just after the last video already in this lane, falling back to
            // LaneInsertIndex for an empty lane. Example: lane videos at indexes 1 and 3 give
            // Max(2, 4) = 4.
            var afterLane = group.Videos
                .Select((v, i) => (v, i))
                .Where(x => ScriptDiagram.LaneOf(PlayOrder, x.v.ClipKind, x.v.IsSilent, group.IsUnassigned) == lane)
                .Select(x => x.i + 1)
                .DefaultIfEmpty(LaneInsertIndex(group, lane))
                .Max();
            group.Videos.Insert(System.Math.Min(afterLane, group.Videos.Count), item);
            PickLane = null;
            SelectedVideo = item;
            NotifyContent();
        }

        /// <summary>
        /// Returns the position just after the last video that belongs to any lane ordered before
        /// this one in the same scope, or 0 if there is none. Example: with lanes [A, B, C] and
        /// target C, videos [A, B, out-of-plan, A] give last = 3, so the result is 4.
        /// </summary>
        private int LaneInsertIndex(AvatarProductGroupVm group, DiagramLane lane)
        {
            var order = ScriptDiagram.LanesFor(PlayOrder)
                .Where(l => l.Scope == lane.Scope).ToList();
            var before = order.TakeWhile(l => l != lane).ToHashSet();
            var last = -1;
            for (var i = 0; i < group.Videos.Count; i++)
            {
                var v = ScriptDiagram.LaneOf(PlayOrder, group.Videos[i].ClipKind, group.Videos[i].IsSilent,
                    group.IsUnassigned);
                if (v is not null && before.Contains(v)) last = i;
            }
            return last + 1;
        }

        [RelayCommand]
        private void RemoveFromDiagram(CreateAvatarMediaItemVm? video)
        {
            if (video is null || !CanEdit) return;
            // The video is removed from whichever group holds it. If it was selected, the
            // selection moves to the first remaining video, or null when none is left.
            foreach (var g in Groups) g.Videos.Remove(video);
            if (ReferenceEquals(SelectedVideo, video))
                SelectedVideo = Groups.SelectMany(g => g.Videos).FirstOrDefault();
            NotifyContent();
        }

        [RelayCommand]
        private async Task ReplaceLaneVideoAsync(CreateAvatarMediaItemVm? video)
        {
            if (video is null || !CanEdit || !IsVideo) return;

            // The owning group and index are kept so the replacement takes exactly the same slot.
            var group = Groups.FirstOrDefault(g => g.Videos.Contains(video));
            if (group is null) return;
            var index = group.Videos.IndexOf(video);
            if (index < 0) return;

            var dlg = new OpenFileDialog
            {
                Title = "Chọn video thay thế",
                Filter = "Video (*.mp4;*.mov;*.webm;*.m4v)|*.mp4;*.mov;*.webm;*.m4v",
                Multiselect = false
            };
            // A cancelled dialog or blank file name returns before the loading state is set.
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FileName)) return;

            IsLoading = true;
            WorkingText = "Đang tải video thay thế…";
            try
            {
                var replacement = await BuildReplacementItemAsync(video, dlg.FileName).ConfigureAwait(true);
                if (replacement is null)
                {
                    Notify.Error("Không tải được video thay thế (kiểm tra kết nối / quyền avatar).");
                    return;
                }

                // Copying placement first keeps the replacement in the same lane and product.
                // Removing and then inserting at the old index, clamped to Count, keeps the order
                // unchanged.
                CopyPlacementMeta(video, replacement);
                group.Videos.RemoveAt(index);
                group.Videos.Insert(System.Math.Min(index, group.Videos.Count), replacement);
                if (ReferenceEquals(SelectedVideo, video))
                    SelectedVideo = replacement;
                NotifyContent();
                Notify.Success(replacement.IsScriptAvatarClip || replacement.ScriptSource == LocalSource
                    ? "Đã thay video. Bản cũ vẫn còn trên avatar (hoặc chờ Lưu nếu chưa tải lên)."
                    : "Đã thay video. File cũ trên server được giữ nếu còn tham chiếu.");
            }
            catch (System.Exception ex)
            {
                Notify.Error(ex.Message, "Thay video thất bại");
            }
            finally { IsLoading = false; }
        }

        private async Task<CreateAvatarMediaItemVm?> BuildReplacementItemAsync(
            CreateAvatarMediaItemVm previous,
            string path)
        {
            // Having no avatar counts as private. The avatar id falls back to the previous item's
            // AvatarId.
            var privateAvatar = Avatar is null || Avatar.IsPrivate;
            var avatarId = Avatar?.Id ?? previous.AvatarId;

            if (privateAvatar && !string.IsNullOrWhiteSpace(avatarId))
            {
                // Private path: upload to the avatar and return null if no clip id comes back. The
                // pool is then reloaded so the new clip can be found and used.
                var uploaded = await _shell._remoteLibrary.UploadAiAvatarVideoAsync(avatarId, path)
                    .ConfigureAwait(true);
                var clipId = uploaded?.ClipId;
                if (string.IsNullOrWhiteSpace(clipId)) return null;

                try { await LoadAvatarPoolAsync(avatarId).ConfigureAwait(true); }
                catch { /* pool may be stale */ }

                var remote = (_avatarDetail?.Clips ?? System.Array.Empty<RemoteAiAvatarClipDto>()).FirstOrDefault(c =>
                    string.Equals(c.Id, clipId, System.StringComparison.Ordinal));
                CreateAvatarMediaItemVm? item = null;
                if (remote is not null)
                    item = await NewAvatarClipItemAsync(remote).ConfigureAwait(true);
                // If the clip is not in the pool or cannot be built, a probed local item is tagged
                // with the avatar source, clip id and avatar id instead.
                if (item is null)
                {
                    item = await CreateProbedLocalItemAsync(path).ConfigureAwait(true);
                    item.ScriptSource = "avatar";
                    item.AvatarClipId = clipId;
                    item.AvatarId = avatarId;
                }

                // Topics are split on commas, trimmed, and empty entries dropped, so " a, ,b "
                // becomes ["a", "b"]. The binding copies the previous kind, product and note, and
                // any failure is ignored.
                var pp = (previous.TopicsText ?? "").Split(',',
                    System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
                try
                {
                    await _shell._remoteLibrary.UpsertAvatarClipBindingAsync(
                        clipId,
                        new RemoteUpsertAvatarClipBinding(
                            avatarId,
                            previous.ClipKind,
                            previous.ProductId,
                            pp,
                            (previous.Note ?? "").Trim()))
                        .ConfigureAwait(true);
                }
                catch { /* best-effort */ }

                return item;
            }

            // Public avatar with a saved script: the file is uploaded to the script and then
            // downloaded back as an asset. A missing asset id or a failed download yields null.
            if (!privateAvatar && ScriptId is { } sid)
            {
                var uploaded = await _shell._remoteLibrary.UploadLiveScriptVideoAsync(sid, path)
                    .ConfigureAwait(true);
                if (string.IsNullOrWhiteSpace(uploaded.AssetId)) return null;
                var item = await DownloadVideoAsync(
                    uploaded.AssetId,
                    Path.GetFileNameWithoutExtension(path),
                    uploaded.DurationMs).ConfigureAwait(true);
                if (item is null) return null;
                item.ScriptSource = "upload";
                item.ScriptAssetId = uploaded.AssetId;
                return item;
            }

            // Used when neither upload path applies, for example a private avatar with no id or a
            // script with no ScriptId.
            var local = await CreateProbedLocalItemAsync(path).ConfigureAwait(true);
            local.ScriptSource = LocalSource;
            return local;
        }

        private async Task<CreateAvatarMediaItemVm> CreateProbedLocalItemAsync(string path)
        {
            MediaAspectProbe.Result? probed = null;
            // Probing runs on a worker thread. A ratio below 0.01 is treated as unknown, so ratio,
            // width and height are all passed as 0.
            await Task.Run(() =>
            {
                if (MediaAspectProbe.TryProbe(path, out var result) && result.AspectRatio >= 0.01)
                    probed = result;
            }).ConfigureAwait(true);

            // Seconds are converted to whole milliseconds, so 12.5 becomes 12500. The duration
            // stays null when it cannot be read.
            var seconds = ReplyTiming.ReadMp4Seconds(path);
            var item = new CreateAvatarMediaItemVm(
                path,
                true,
                null,
                probed?.AspectRatio ?? 0,
                probed?.PixelWidth ?? 0,
                probed?.PixelHeight ?? 0,
                Path.GetFileNameWithoutExtension(path),
                null,
                seconds is { } s ? (long)(s * 1000) : null,
                0)
            {
                ScriptSource = LocalSource
            };
            ApplyThumbnail(item);
            return item;
        }

        /// <summary>
        /// Moves every placement field onto the replacement. Transcript is copied only when the old
        /// one is non-blank, so the new item keeps its own otherwise.
        /// </summary>
        private static void CopyPlacementMeta(CreateAvatarMediaItemVm from, CreateAvatarMediaItemVm to)
        {
            to.ClipKind = from.ClipKind;
            to.IsSilent = from.IsSilent;
            to.IsHiddenInScript = from.IsHiddenInScript;
            to.ProductId = from.ProductId;
            to.ProductName = from.ProductName;
            to.TopicsText = from.TopicsText;
            to.Note = from.Note;
            if (!string.IsNullOrWhiteSpace(from.Transcript)) to.Transcript = from.Transcript;
            to.RoleCode = from.RoleCode;
        }

        [RelayCommand] private void MoveInLaneLeft(CreateAvatarMediaItemVm? v) => MoveInLane(v, -1);
        [RelayCommand] private void MoveInLaneRight(CreateAvatarMediaItemVm? v) => MoveInLane(v, 1);

        /// <summary>
        /// Collects the list indexes of videos in the same lane and swaps the video with its lane
        /// neighbour. Example: lane indexes [1, 4] moving left gives Move(4, 1) then Move(2, 4), so
        /// videos between them keep their order.
        /// </summary>
        private void MoveInLane(CreateAvatarMediaItemVm? video, int step)
        {
            if (video is null || !CanEdit) return;
            var group = Groups.FirstOrDefault(g => g.Videos.Contains(video));
            if (group is null) return;
            var lane = ScriptDiagram.LaneOf(PlayOrder, video.ClipKind, video.IsSilent, group.IsUnassigned);
            var idx = group.Videos
                .Select((v, i) => (v, i))
                .Where(x => ScriptDiagram.LaneOf(PlayOrder, x.v.ClipKind, x.v.IsSilent, group.IsUnassigned) == lane)
                .Select(x => x.i).ToList();
            var k = idx.IndexOf(group.Videos.IndexOf(video));
            var target = k + step;
            // Does nothing when the video is not found in its lane or the move would pass either
            // end of the lane.
            if (k < 0 || target < 0 || target >= idx.Count) return;

            var a = System.Math.Min(idx[k], idx[target]);
            var b = System.Math.Max(idx[k], idx[target]);
            group.Videos.Move(b, a);
            group.Videos.Move(a + 1, b);
            NotifyContent();
        }

        public bool LibraryEmpty => LibraryItems.Count == 0;
        public string LibraryTitle => Avatar is null
            ? "Video của avatar mới"
            : $"Video của {Avatar.Name}";

        /// <summary>
        /// The hint depends on whether the avatar is new, private, or a template avatar.
        /// </summary>
        public string LibraryHint => Avatar is null
            ? "Thêm video từ máy rồi kéo vào ô của sơ đồ. Tạo kịch bản sẽ lưu các video này vào avatar mới."
            : Avatar.IsPrivate
                ? "Kéo video vào ô của sơ đồ. Video thêm từ máy được lưu vào avatar khi lưu kịch bản."
                : "Kéo video vào ô của sơ đồ. Avatar mẫu: video thêm từ máy chỉ lưu trong kịch bản này.";

        public bool IsNewAvatar => IsVideo && Avatar is null;

        private void NotifyLibrary()
        {
            OnPropertyChanged(nameof(LibraryTitle));
            OnPropertyChanged(nameof(LibraryHint));
            OnPropertyChanged(nameof(IsNewAvatar));
        }

        /// <summary>
        /// Cleared first and left empty for scripts that are not video scripts. Because
        /// LoadPickThumbsAsync checks LibraryItems, thumbnails keep loading for library items even
        /// after the picker closes.
        /// </summary>
        private void RebuildLibrary()
        {
            LibraryItems.Clear();
            if (!IsVideo) return;
            foreach (var pick in BuildPickItems(true))
                LibraryItems.Add(pick);
            OnPropertyChanged(nameof(LibraryEmpty));
            NotifyLibrary();
            _ = LoadPickThumbsAsync(LibraryItems.ToList());
        }
    }
}
