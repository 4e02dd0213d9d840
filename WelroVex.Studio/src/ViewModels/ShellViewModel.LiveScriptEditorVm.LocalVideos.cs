/*
 * Manages the script editor's single video library. It builds the pick list from three sources:
 * the current avatar's pool clips, script-uploaded assets already placed in groups, and local
 * files not yet uploaded. It also adds and removes local files, and uploads those local files
 * before saving. Local files sit in _localVideos and are matched to placed group videos by path,
 * ignoring case. MaterializeLocalVideosAsync may first create an avatar. It then uploads each
 * distinct path and rewrites the placed copies in place as avatar clips or script uploads. Finally
 * it reloads the avatar pool.
 */
using System.Diagnostics.CodeAnalysis;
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
    /// <summary>Sửa kịch bản: tên + <strong>một kho video</strong> cho mọi code.</summary>
    public sealed partial class LiveScriptEditorVm : ObservableObject
    {
        [ObservableProperty] private string _name = "";

        [ObservableProperty] private bool _autoSwitchClip = true;

        // ------------------------------------------------------------------ library

        private List<DiagramPickVm> BuildPickItems(bool includeLocal)
        {
            // Entries are appended in a fixed order: avatar pool clips, then one entry per
            // uploaded script asset, then local files if requested.
            var byGroupClip = new List<DiagramPickVm>();
            // Each placed video is paired with its group so later lookups can read the group's
            // name and assigned state.
            var placed = Groups.SelectMany(g => g.Videos.Select(v => (g, v))).ToList();

            // Pool clips are listed only when the loaded avatar detail belongs to the selected
            // Avatar, so a pool left over from another avatar is not shown.
            if (Avatar is not null && _avatarDetail?.Id == Avatar.Id)
            {
                foreach (var clip in PoolClips)
                {
                    // FirstOrDefault on these tuples yields (null, null) when nothing matches,
                    // which is why first.v and first.g are null-checked below.
                    var multiUses = placed.Where(p => p.v.AvatarClipId == clip.Id).ToList();
                    var first = multiUses.FirstOrDefault(p => p.g.IsAssigned);
                    // For example, a clip placed once in an unassigned group and twice in assigned
                    // groups gets UsedCount 2, with Code taken from the first assigned placement.
                    // Existing and Thumb come from the first placement in any group. DurationMs
                    // 2500 shows as "2.5 s" and 3000 as "3 s".
                    byGroupClip.Add(new DiagramPickVm
                    {
                        Code = first.v?.RoleCode ?? "",
                        ProductName = first.g is { IsUnassigned: false } ? first.g.Name : (BindingOf(clip.Id)?.ProductName ?? ""),
                        Title = string.IsNullOrWhiteSpace(clip.Title) ? "Video" : clip.Title,
                        Transcript = (clip.Transcript ?? "").Trim(),
                        DurationLabel = clip.DurationMs is { } ms ? $"{ms / 1000.0:0.#} s" : "",
                        UsedCount = multiUses.Count(p => p.g.IsAssigned),
                        AvatarClip = clip,
                        Existing = placed.FirstOrDefault(p => p.v.AvatarClipId == clip.Id).v,
                        UsedIn = UsedInGroups(v => v.AvatarClipId == clip.Id),
                        Thumb = placed.FirstOrDefault(p => p.v.AvatarClipId == clip.Id).v?.Thumb,
                    });
                }
            }

            // Script uploads are grouped by ScriptAssetId with ordinal comparison, and the first
            // placement of each asset stands for the group.
            foreach (var p in placed.Where(p => p.v.IsScriptUpload)
                .GroupBy(p => p.v.ScriptAssetId, StringComparer.Ordinal)
                .Select(x => x.First()))
            {
                var (dg, v) = p;
                // Unlike pool clips, this count includes placements in unassigned groups.
                var uses = placed.Where(q => q.v.IsScriptUpload && q.v.ScriptAssetId == v.ScriptAssetId).ToList();
                byGroupClip.Add(new DiagramPickVm
                {
                    Title = v.DisplayTitle,
                    Transcript = (v.Transcript ?? "").Trim(),
                    DurationLabel = v.DurationLabel,
                    Template = v,
                    Code = v.RoleCode ?? "",
                    ProductName = dg.IsUnassigned ? "" : dg.Name,
                    UsedCount = uses.Count,
                    UsedIn = UsedInGroups(x => x.IsScriptUpload && x.ScriptAssetId == v.ScriptAssetId),
                    Thumb = v.Thumb,
                });
            }

            // A local file's usage counts placed items with the local source and the same path,
            // ignoring case.
            if (includeLocal)
                foreach (var v in _localVideos)
                {
                    byGroupClip.Add(new DiagramPickVm
                    {
                        Title = v.DisplayTitle,
                        DurationLabel = v.DurationLabel,
                        Template = v,
                        IsLocal = true,
                        UsedCount = placed.Count(p => p.v.ScriptSource == LocalSource && string.Equals(p.v.Path, v.Path, StringComparison.OrdinalIgnoreCase)),
                        UsedIn = UsedInGroups(x => x.ScriptSource == LocalSource && string.Equals(x.Path, v.Path, StringComparison.OrdinalIgnoreCase)),
                        Thumb = v.Thumb,
                    });
                }

            return byGroupClip;
        }

        // ------------------------------------------------------------------ Local videos

        [RelayCommand]
        private async Task AddLocalVideosAsync()
        {
            // Adding is allowed only when the script is editable and in video mode.
            if (!CanEdit || !IsVideo) return;
            var dlg = new OpenFileDialog { Title = "Chọn video", Filter = "Video (*.mp4;*.mov;*.webm;*.m4v)|*.mp4;*.mov;*.webm;*.m4v", Multiselect = true };
            if (dlg.ShowDialog() != true) return;
            int added = 0;
            foreach (var path in dlg.FileNames)
            {
                // Files already in the pool (same path, ignoring case) are skipped.
                if (_localVideos.Any(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
                MediaAspectProbe.Result? probed = null;
                // The probe runs off the UI thread. A ratio below 0.01 counts as unknown, so
                // ratio, width and height all become 0. ConfigureAwait(true) resumes on the UI
                // thread before the collection is touched.
                await Task.Run(() => { if (MediaAspectProbe.TryProbe(path, out var r) && r.AspectRatio >= 0.01) probed = r; }).ConfigureAwait(true);
                // Seconds become milliseconds by truncation, e.g. 12.3456 s gives 12345 ms. A
                // missing duration stays null.
                var secs = ReplyTiming.ReadMp4Seconds(path);
                var fresh = new CreateAvatarMediaItemVm(path, true, null, probed?.AspectRatio ?? 0, probed?.PixelWidth ?? 0, probed?.PixelHeight ?? 0,
                    Path.GetFileNameWithoutExtension(path), null, secs.HasValue ? (long)(secs.Value * 1000) : null) { ScriptSource = LocalSource };
                ApplyThumbnail(fresh);
                _localVideos.Add(fresh);
                added++;
            }
            // The limit is compared with the number added in this call. The files stay in the pool
            // either way.
            if (added > MaxLiveScriptVideos)
                Services.Notify.Warning($"Tối đa {MaxLiveScriptVideos} video trong kịch bản.");
            RebuildLibrary();
        }

        /// <summary>
        /// Removing a local file also removes every placed copy of that path from every group.
        /// </summary>
        [RelayCommand]
        private void RemoveLocalVideo(DiagramPickVm? pick)
        {
            // Only local picks that carry a template are accepted, and only while editing.
            if (pick is not { IsLocal: true } p || p.Template is not { } local || !CanEdit) return;
            _localVideos.Remove(local);
            // ToList snapshots the matches so g.Videos can be modified inside the loop.
            foreach (var g in Groups)
                foreach (var placed in g.Videos.Where(v => v.ScriptSource == LocalSource && string.Equals(v.Path, local.Path, StringComparison.OrdinalIgnoreCase)).ToList())
                    g.Videos.Remove(placed);
            RebuildLibrary();
            // Group content changed here, so the content notification is raised in addition to the
            // library rebuild.
            NotifyContent();
        }

        public async Task DropOnLaneAsync(DiagramLaneVm lane, DiagramPickVm pick)
        {
            // PickLane is set only for the call so PickVideoAsync places the pick on this lane,
            // then it is cleared.
            if (lane.Lane is null || !CanEdit) return;
            PickLane = lane;
            await PickVideoAsync(pick).ConfigureAwait(true);
            PickLane = null;
        }

        // ------------------------------------------------------------------ Materialize & save

        private static CreateAvatarMediaItemVm CloneLocal(CreateAvatarMediaItemVm local) =>
            new(local.Path, true, null, local.AspectRatio, local.PixelWidth, local.PixelHeight, local.DisplayTitle, null, local.DurationMs)
            { ScriptSource = LocalSource, Thumb = local.Thumb };

        /// <summary>
        /// Both clone helpers build a new item from the source's path, size, title and duration,
        /// carrying the thumbnail over. The upload clone also keeps the asset id and transcript so
        /// the copy points at the same stored asset.
        /// </summary>
        private static CreateAvatarMediaItemVm CloneUpload(CreateAvatarMediaItemVm v) =>
            new(v.Path, true, null, v.AspectRatio, v.PixelWidth, v.PixelHeight, v.DisplayTitle, null, v.DurationMs)
            { ScriptSource = "upload", ScriptAssetId = v.ScriptAssetId, Transcript = v.Transcript, Thumb = v.Thumb };

        /// <summary>Upload video local lên để lưu; chuyển chúng sang chế độ tái dùng.</summary>
        private async Task<bool> MaterializeLocalVideosAsync(Func<Task<Guid>> scriptId)
        {
            var placedLocal = Groups.SelectMany(g => g.Videos).Where(v => v.ScriptSource == LocalSource).ToList();
            // Paths from the pool and from placed items are merged and deduplicated ignoring case,
            // so each file is uploaded once.
            var paths = _localVideos.Select(v => v.Path)
                .Concat(placedLocal.Select(v => v.Path))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With an avatar chosen and nothing local, there is nothing to do. With no avatar, the
            // code continues and creates one even if there are no paths.
            if (Avatar is not null && paths.Count == 0) return true;
            var avatarId = Avatar?.Id;
            // New or private avatars receive the files as avatar clips. Otherwise they become
            // script assets under the id returned by scriptId, which is requested for each upload.
            var intoAvatar = Avatar is null || Avatar.IsPrivate;
            if (Avatar is null)
            {
                WorkingText = "Đang tạo avatar mới…";
                var created = await _shell._remoteLibrary.CreateAiAvatarAsync(
                    new RemoteUpsertAiAvatarRequest(null, NewAvatarName.Trim(), NewAvatarGender, (NewAvatarAge ?? "").Trim(), "", "portrait", null, "video")).ConfigureAwait(true);
                // Failing to create the avatar stops the save before anything is uploaded.
                if (created is null) { await ShowSaveBlockedAsync("Không tạo được avatar mới (kiểm tra kết nối).").ConfigureAwait(true); return false; }
                avatarId = created.Id;
            }
            for (var i = 0; i < paths.Count; i++)
            {
                var path = paths[i];
                WorkingText = $"Đang tải video {i + 1}/{paths.Count} lên…";
                string? clipId = null, assetId = null;
                if (intoAvatar)
                { var up = await _shell._remoteLibrary.UploadAiAvatarVideoAsync(avatarId!, path).ConfigureAwait(true); clipId = up?.ClipId; }
                else
                { var up = await _shell._remoteLibrary.UploadLiveScriptVideoAsync(await scriptId().ConfigureAwait(true), path).ConfigureAwait(true); assetId = up.AssetId; }
                // An upload with no id stops the save. Files uploaded earlier in the loop stay
                // converted.
                if (clipId is null && assetId is null) { await ShowSaveBlockedAsync($"Tải video “{Path.GetFileName(path)}” lên thất bại.").ConfigureAwait(true); return false; }
                foreach (var v in placedLocal.Where(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase)))
                {
                    // Placed items are rewritten in place, switching their source to the uploaded
                    // clip or asset.
                    if (clipId is not null) { v.ScriptSource = "avatar"; v.AvatarClipId = clipId; v.AvatarId = avatarId; }
                    else { v.ScriptSource = "upload"; v.ScriptAssetId = assetId; }
                }
                // Uploaded paths leave the pool, so a retried save does not upload them again.
                _localVideos.RemoveAll(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));
            }
            if (Avatar is null && avatarId is not null)
            {
                var first = paths.FirstOrDefault();
                if (first is not null)
                {
                    try
                    {
                        // For a newly created avatar, a frame from the first file at 720 becomes
                        // its poster. Errors are swallowed so a poster failure does not fail the
                        // save.
                        var local = await Task.Run(() => Media.MediaThumbnailGenerator.TryWriteVideoFrame(first, 720)).ConfigureAwait(true);
                        if (local is not null) await _shell._remoteLibrary.UploadAiAvatarPosterAsync(avatarId, local).ConfigureAwait(true);
                    }
                    catch { }
                }
                // The new avatar becomes the selected choice, and the home refresh is started
                // without awaiting it.
                Avatar = new LiveScriptAvatarChoiceVm(avatarId, NewAvatarName.Trim(), "", "", null, true);
                _shell.RefreshHomeFromApiCoreAsync();
            }
            // The pool is reloaded so the newly uploaded clips appear. Errors are ignored.
            if (avatarId is not null && intoAvatar)
                try { await LoadAvatarPoolAsync(avatarId).ConfigureAwait(true); } catch { }
            return true;
        }
    }
}
