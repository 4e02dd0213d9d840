/*
 * Saves the create-or-edit avatar modal to the remote library as one sequential job with a
 * step-counted progress bar. SaveCreateAvatarAsync checks the form, then creates or updates the
 * avatar record, uploads videos, deletes clips queued for removal, and uploads or generates a
 * poster. It then saves transcripts and clip bindings and order through other members of the
 * partial class. Each finished step goes through a local helper that updates progress and yields
 * to the dispatcher, so the UI repaints between awaits. On success the modal closes and either
 * binds the new avatar to the studio session or refreshes home; failures end as a status message,
 * and finally clears the busy state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;

namespace WelroVex.Studio.ViewModels
{
    public partial class ShellViewModel : ObservableObject
    {
        // ─────────────────────────────────────────────
        // Create AVATAR modal (catalog / mới)
        // ─────────────────────────────────────────────
        private bool _bindCreatedAvatarToSession;
        /// <summary>
        /// Clip ids queued for deletion on the server; in edit mode each one counts as its own
        /// progress step, and DeleteRemovedAvatarClipsAsync processes them in a single call.
        /// </summary>
        private readonly List<string> _removedAvatarClipIds = new();
        /// <summary>
        /// Local paths of videos uploaded by a save, matched case-insensitively; a path is added
        /// only after its upload returns a clip.
        /// </summary>
        private readonly HashSet<string> _createAvatarCatalogClipPaths = new(StringComparer.OrdinalIgnoreCase);

        public Action? RequestPreviewLayerChromeRefresh { get; set; }

        /// <summary>
        /// The toolkit generates a SaveCreateAvatarCommand property from this method, dropping the
        /// Async suffix.
        /// </summary>
        [RelayCommand]
        private async Task SaveCreateAvatarAsync()
        {
            // Blocks re-entry: CreateAvatarBusy is set before the first await, so a second
            // invocation during a save returns here.
            if (CreateAvatarBusy)
                return;
            // The detail view is read-only, so saving is refused there.
            if (IsCreateAvatarDetailMode)
                return;
            if (!_remoteLibrary.IsConfigured)
            {
                CreateAvatarStatus = "Chưa kết nối API.";
                return;
            }
            // A null name becomes empty, and a whitespace-only name is rejected below.
            string name = (CreateAvatarName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                CreateAvatarStatus = "Nhập tên avatar.";
                return;
            }

            // Only video items whose file still exists on disk take part; image items and missing
            // files are dropped without a message.
            var videos = CreateAvatarMediaItems.Where(x => x.IsVideo && File.Exists(x.Path)).ToList();
            // Items without a ClipId are not on the server yet, and edit mode uploads only these.
            var newVideos = videos.Where(x => string.IsNullOrWhiteSpace(x.ClipId)).ToList();
            // Edit needs both the mode flag and a non-empty detail id; otherwise the save runs as
            // a create.
            bool isEdit = IsCreateAvatarEditMode && !string.IsNullOrWhiteSpace(CreateAvatarDetailId);
            // The rights checkbox is required only when creating.
            if (!isEdit && !CreateAvatarRightsConfirmed)
            {
                CreateAvatarStatus = "Xác nhận bạn có quyền dùng hình ảnh và giọng nói trong video (ô cuối modal).";
                return;
            }
            if (videos.Count == 0)
            {
                CreateAvatarStatus = "Thêm ít nhất 1 video của host.";
                return;
            }

            bool hasPoster = !string.IsNullOrWhiteSpace(CreateAvatarPosterPath) && File.Exists(CreateAvatarPosterPath);
            // A cover is generated only when creating without a poster; an edit without a poster
            // leaves the cover alone.
            bool autoCover = !isEdit && !hasPoster;
            int uploadCount = isEdit ? newVideos.Count : videos.Count;
            int removeCount = isEdit ? _removedAvatarClipIds.Count : 0;
            // The leading 1 is the record create or update, and the trailing 2 are transcripts and
            // bindings. For example, a create with 3 videos and no poster gives 1+0+3+1+2 = 7; an
            // edit adding 1 video, removing 2, with a poster gives 1+2+1+1+2 = 7.
            int totalSteps = 1 + removeCount + uploadCount + (hasPoster || autoCover ? 1 : 0) + 2;
            int step = 0;

            // Counts one finished step on the progress bar and shows what was done.
            async Task AdvanceCreateAvatarProgressAsync(string message)
            {
                step++;
                CreateAvatarBusyProgress = (double)step / totalSteps;
                CreateAvatarBusyProgressText = $"{step}/{totalSteps}";
                CreateAvatarStatus = message;
                // Yielding at Background priority lets pending rendering run, so the bar and text
                // visibly change before the next network call.
                await Dispatcher.Yield(DispatcherPriority.Background);
            }

            CreateAvatarBusy = true;
            CreateAvatarBusyIndeterminate = false;
            CreateAvatarBusyProgress = 0;
            CreateAvatarBusyProgressText = $"0/{totalSteps}";
            CreateAvatarStatus = isEdit
                ? (_createAvatarIsCatalog ? "Đang cập nhật avatar trên catalog…" : "Đang cập nhật avatar…")
                : (_createAvatarIsCatalog ? "Đang tạo avatar trên catalog…" : "Đang tạo avatar của bạn…");
            try
            {
                // Uses the canonical aspect if it is above 0.01, else the first video aspect above
                // 0.01, else 0. Values of 1 or more give landscape, so 16/9 ≈ 1.78 is landscape,
                // 0.5625 is portrait, and 0 falls to portrait.
                double orient = CreateAvatarCanonicalAspect > 0.01
                    ? CreateAvatarCanonicalAspect
                    : videos.Select(v => v.AspectRatio).FirstOrDefault(a => a > 0.01);
                string avatarOrientation = orient >= 1 ? "landscape" : "portrait";
                // The id is null on create; the recommended mode falls back to "video" when none
                // is selected.
                var req = new RemoteUpsertAiAvatarRequest(
                    isEdit ? CreateAvatarDetailId : null,
                    name,
                    (CreateAvatarGender ?? "").Trim(),
                    (CreateAvatarAge ?? "").Trim(),
                    (CreateAvatarIndustry ?? "").Trim(),
                    avatarOrientation,
                    CreateAvatarVoiceId,
                    CreateAvatarRecommendedMode?.Code ?? "video");

                string avatarId;
                if (isEdit)
                {
                    // ConfigureAwait(true) keeps continuations on the UI thread, which the bound
                    // properties set below require. A null result returns early with the modal
                    // still open, and finally clears the busy flag.
                    var updated = await _remoteLibrary.UpdateAiAvatarAsync(CreateAvatarDetailId!, req, default).ConfigureAwait(true);
                    if (updated == null)
                    {
                        CreateAvatarStatus = _createAvatarIsCatalog
                            ? "Không cập nhật được avatar (kiểm tra quyền PO)."
                            : "Không cập nhật được avatar (kiểm tra kết nối).";
                        return;
                    }

                    avatarId = updated.Id;
                    await AdvanceCreateAvatarProgressAsync("Đã cập nhật thông tin avatar.").ConfigureAwait(true);
                }
                else
                {
                    var created = await _remoteLibrary.CreateAiAvatarAsync(req, default).ConfigureAwait(true);
                    if (created == null)
                    {
                        CreateAvatarStatus = _createAvatarIsCatalog
                            ? "Không tạo được avatar (kiểm tra quyền PO)."
                            : "Không tạo được avatar (kiểm tra kết nối).";
                        return;
                    }

                    avatarId = created.Id;
                    await AdvanceCreateAvatarProgressAsync(_createAvatarIsCatalog
                        ? "Đã tạo avatar trên catalog."
                        : "Đã tạo avatar của bạn.").ConfigureAwait(true);
                }

                // In edit mode, clips that already have a ClipId are not uploaded again.
                var videosToUpload = isEdit ? newVideos : videos;
                for (var i = 0; i < videosToUpload.Count; i++)
                {
                    var fileLabel = System.IO.Path.GetFileName(videosToUpload[i].Path);
                    CreateAvatarStatus = $"Đang upload video {i + 1}/{videosToUpload.Count}: {fileLabel}";
                    // Yields so the per-file status shows before the upload starts.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    var uploaded = await _remoteLibrary.UploadAiAvatarVideoAsync(avatarId, videosToUpload[i].Path, default)
                        .ConfigureAwait(true);
                    // The loop stops at the first failed upload, and nothing uploaded earlier is
                    // rolled back here.
                    if (uploaded == null)
                    {
                        CreateAvatarStatus = $"Upload video {i + 1} thất bại ({fileLabel}).";
                        return;
                    }

                    // Writing the ClipId back means the item no longer counts as new if the modal
                    // is saved again in edit mode.
                    videosToUpload[i].ClipId = uploaded.ClipId;
                    videosToUpload[i].AvatarId = avatarId;
                    _createAvatarCatalogClipPaths.Add(videosToUpload[i].Path);
                    await AdvanceCreateAvatarProgressAsync($"Đã upload video {i + 1}/{videosToUpload.Count}: {fileLabel}").ConfigureAwait(true);
                }

                // Deletion runs after uploads in one call, then advances the bar once per removed
                // clip.
                if (removeCount > 0)
                {
                    CreateAvatarStatus = $"Đang xóa {removeCount} video…";
                    await DeleteRemovedAvatarClipsAsync(avatarId).ConfigureAwait(true);
                    for (var i = 0; i < removeCount; i++)
                        await AdvanceCreateAvatarProgressAsync($"Đã xóa video {i + 1}/{removeCount}.").ConfigureAwait(true);
                }

                if (hasPoster)
                {
                    var fileLabel = System.IO.Path.GetFileName(CreateAvatarPosterPath!);
                    CreateAvatarStatus = "Đang upload poster: " + fileLabel;
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    await _remoteLibrary.UploadAiAvatarPosterAsync(avatarId, CreateAvatarPosterPath!, default).ConfigureAwait(true);
                    await AdvanceCreateAvatarProgressAsync("Đã upload poster: " + fileLabel).ConfigureAwait(true);
                }
                else if (autoCover)
                {
                    CreateAvatarStatus = "Đang tạo ảnh bìa từ video đầu tiên…";
                    // Prefers the first existing video across the product groups; videos[0] is a
                    // valid fallback because an empty list returned earlier.
                    var first = AvatarProductGroups.SelectMany(g => g.Videos).FirstOrDefault(v => v.IsVideo && File.Exists(v.Path))
                                ?? videos[0];
                    // Frame extraction runs on the thread pool to keep the UI responsive; a null
                    // path means no frame, and the step is still counted.
                    string? thumbPath = await Task.Run(() => MediaThumbnailGenerator.TryWriteVideoFrame(first.Path))
                        .ConfigureAwait(true);
                    if (thumbPath != null)
                    {
                        // A failed cover upload is ignored here so the save can finish.
                        try
                        {
                            await _remoteLibrary.UploadAiAvatarPosterAsync(avatarId, thumbPath, default).ConfigureAwait(true);
                        }
                        catch
                        {
                        }
                    }
                    await AdvanceCreateAvatarProgressAsync("Đã tạo ảnh bìa.").ConfigureAwait(true);
                }

                CreateAvatarStatus = "Đang lưu lời thoại của video…";
                // Transcripts are saved before bindings and order, both against the same avatar
                // id.
                await SaveAvatarClipTranscriptsAsync(avatarId).ConfigureAwait(true);
                await AdvanceCreateAvatarProgressAsync("Đã lưu lời thoại của video.").ConfigureAwait(true);

                CreateAvatarStatus = "Đang lưu sản phẩm và thứ tự video…";
                await SaveAvatarClipBindingsAndOrderAsync(avatarId).ConfigureAwait(true);
                await AdvanceCreateAvatarProgressAsync("Đã lưu sản phẩm và thứ tự video.").ConfigureAwait(true);

                // When the saved avatar is the one bound to the session, its products are
                // refreshed in the background without awaiting.
                if (string.Equals(avatarId, BoundCatalogAvatarId, StringComparison.OrdinalIgnoreCase))
                    _ = RefreshSessionProductsAsync();

                CreateAvatarBusyProgress = 1;
                CreateAvatarBusyProgressText = $"{totalSteps}/{totalSteps}";
                CreateAvatarStatus = isEdit ? "Đã cập nhật avatar thành công." : "Đã lưu avatar thành công.";
                await Dispatcher.Yield(DispatcherPriority.Background);

                // Busy is cleared here so finally has nothing left to reset on success; setting
                // indeterminate to true brings the bar back to its idle mode.
                CreateAvatarBusy = false;
                CreateAvatarBusyIndeterminate = true;
                ShowCreateAvatarModal = false;
                IsCreateAvatarDetailMode = false;
                CreateAvatarDetailId = null;
                CreateAvatarPreviewEpoch++;
                // Raised explicitly because ShowGlobalModalHost is not one of the properties
                // assigned above.
                OnPropertyChanged(nameof(ShowGlobalModalHost));

                // Binding happens only for a create with the flag set while the studio is shown;
                // the flag is cleared first, so it applies to one save only.
                if (_bindCreatedAvatarToSession && !isEdit && ShowStudio)
                {
                    _bindCreatedAvatarToSession = false;
                    await BindMigratedAvatarAsync(avatarId, name).ConfigureAwait(true);
                }
                else
                    await RefreshHomeFromApiAsync().ConfigureAwait(true);

                if (!isEdit)
                {
                    // One-shot hook: it is cleared before invoking, so it fires at most once per
                    // registration, even if the callback starts another save.
                    var callback = _onAvatarCreated;
                    if (callback != null)
                    {
                        _onAvatarCreated = null;
                        callback(avatarId);
                    }
                }
            }
            catch (Exception ex)
            {
                // The modal stays open with the exception message, so the user can retry.
                CreateAvatarStatus = "Lỗi: " + ex.Message;
            }
            finally
            {
                // Covers both early returns and exceptions, which leave CreateAvatarBusy still
                // true.
                if (CreateAvatarBusy)
                {
                    CreateAvatarBusy = false;
                    CreateAvatarBusyIndeterminate = true;
                }
            }
        }
    }
}
