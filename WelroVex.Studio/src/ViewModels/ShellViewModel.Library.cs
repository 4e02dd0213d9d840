/*
 * Loads an avatar's details into the shared create-avatar modal, downloads its poster and video
 * clips through the catalog cache, and handles the modal's poster, voice and close commands.
 * OpenAvatarDetailAsync resets the form, which bumps a generation counter. It then fills fields
 * from the card, awaits the remote detail, downloads the assets, builds the clip items and finally
 * clears the loading flags. After each await it compares its captured generation with the current
 * one and stops if a newer reset has happened, so only the latest open writes to the form. Clip
 * aspect ratios come from the probe cache or a background probe, and the first usable ratio
 * becomes the canonical aspect that TryAcceptProbedAvatarVideo measures other videos against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// 300 MiB, which is 314,572,800 bytes. TryAcceptProbedAvatarVideo compares file lengths
    /// against it.
    /// </summary>
    private const long MaxAvatarVideoBytes = 300L * 1024 * 1024;
    // Bumped by every form reset, so a detail load that another open has replaced stops after
    // its next await.
    private int _createAvatarFormGeneration;

    /// <summary>
    /// Mở chi tiết avatar từ library: nạp form, poster và các clip video.
    /// </summary>
    private async Task OpenAvatarDetailAsync(HomeAvatarSampleVm card, bool editMode)
    {
        // A card without an id is ignored before the form is reset, so a modal that is already
        // open stays untouched.
        if (string.IsNullOrWhiteSpace(card.Id))
        {
            return;
        }

        // An edit request on a card the user can't manage does nothing; it does not fall back to
        // view mode.
        if (editMode && !card.CanManage)
        {
            return;
        }

        // The reset increments the generation, and the value is captured right after it. A
        // view-only open passes detailMode true, which makes the poster pick and clear commands
        // refuse.
        ResetCreateAvatarForm(detailMode: !editMode);
        var generation = _createAvatarFormGeneration;
        // Non-private avatars are catalog avatars.
        SetCreateAvatarTarget(isCatalog: !card.IsPrivate);
        CanEditClipTranscript = card.CanManage;
        CreateAvatarDetailId = card.Id;
        CreateAvatarName = card.Name ?? "";
        // Falls back to "Nữ" when the card has no gender, matching the reset default.
        CreateAvatarGender = string.IsNullOrWhiteSpace(card.Gender) ? "Nữ" : card.Gender;
        CreateAvatarAge = card.AgeTag ?? "";
        CreateAvatarIndustry = card.Industry ?? "";
        if (card.HasThumbnail && card.Thumbnail is not null)
        {
            // The thumbnail is decoded at width 1080. If that load returns null, the card's
            // in-memory thumbnail is used instead.
            CreateAvatarPosterPreview = SessionThumbnailStore.LoadForUi(card.ThumbnailPath, 1080)
                                        ?? card.Thumbnail;
        }

        // The modal is shown in its loading state before any network work, so the user sees the
        // card's fields at once.
        CreateAvatarStatus = editMode ? "Đang tải để chỉnh sửa…" : "Đang tải chi tiết…";
        IsCreateAvatarContentLoading = true;
        CreateAvatarBusy = false;
        CreateAvatarBusyIndeterminate = true;
        CreateAvatarBusyProgressText = "";
        ShowCreateAvatarModal = true;
        CreateAvatarPreviewEpoch++;

        try
        {
            // Returning inside the try still runs the finally, which clears the loading overlay.
            if (!_remoteLibrary.IsConfigured)
            {
                CreateAvatarStatus = "Chưa kết nối API.";
                return;
            }

            var detail = await _remoteLibrary.GetAiAvatarAsync(card.Id).ConfigureAwait(true);
            if (generation != _createAvatarFormGeneration) return;
            if (detail is null)
            {
                CreateAvatarStatus = "Không tải được chi tiết avatar.";
                return;
            }

            CreateAvatarName = detail.Name ?? card.Name ?? "";
            CreateAvatarRecommendedMode = VideoLibraryMode;
            // Keeps the gender taken from the card when the detail has none.
            CreateAvatarGender = string.IsNullOrWhiteSpace(detail.GenderTag) ? CreateAvatarGender : detail.GenderTag;
            // Age options are rebuilt before the age is set. An age tag that is missing from the
            // list is inserted at the front, so the selected value always has a matching option.
            SyncCreateAvatarAgeOptions();
            if (!string.IsNullOrWhiteSpace(detail.AgeTag))
            {
                if (!CreateAvatarAgeOptions.Contains(detail.AgeTag))
                {
                    CreateAvatarAgeOptions.Insert(0, detail.AgeTag);
                }

                CreateAvatarAge = detail.AgeTag;
            }

            CreateAvatarIndustry = detail.Industry ?? "";
            CreateAvatarVoiceId = detail.SuggestedVoiceId;
            // ApplyCreateAvatarVoiceSelection may overwrite the id just set, replacing it with the
            // matched option's Id or with null for a blank id.
            ApplyCreateAvatarVoiceSelection(detail.SuggestedVoiceId);

            if (!string.IsNullOrWhiteSpace(detail.PosterContentPath))
            {
                // Chỉ tải poster khi chưa có ảnh thumbnail để hiển thị.
                if (!card.HasThumbnail || CreateAvatarPosterPreview is null)
                {
                    // When ExtractCatalogAssetId gives null, the whole content path serves as the
                    // download key.
                    string posterFetchKey = ExtractCatalogAssetId(detail.PosterContentPath)
                                            ?? detail.PosterContentPath;
                    var posterPath = await TryDownloadCatalogAssetAsync(posterFetchKey, ".jpg")
                        .ConfigureAwait(true);
                    if (generation != _createAvatarFormGeneration) return;
                    if (!string.IsNullOrWhiteSpace(posterPath))
                    {
                        CreateAvatarPosterPath = posterPath;
                        // If the downloaded file doesn't decode, the preview already shown is
                        // kept.
                        CreateAvatarPosterPreview = TryLoadImage(posterPath) ?? CreateAvatarPosterPreview;
                    }
                }
            }

            // Blank asset ids are dropped, the clips are sorted by SortOrder, and duplicates are
            // removed case-insensitively, keeping the lowest SortOrder. For example, A(2), a(1),
            // B(3) become a(1), B(3), because the sort is stable and GroupBy keeps first-seen
            // order.
            var clips = (detail.Clips ?? Array.Empty<RemoteAiAvatarClipDto>())
                .Where(c => !string.IsNullOrWhiteSpace(c.AssetId))
                .OrderBy(c => c.SortOrder)
                .GroupBy(c => c.AssetId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            if (clips.Count == 0)
            {
                await BuildAvatarProductGroupsAsync().ConfigureAwait(true);
                if (generation != _createAvatarFormGeneration) return;
                CreateAvatarStatus = "Avatar chưa có video.";
                NotifyCreateAvatarMediaUi();
                return;
            }

            CreateAvatarStatus = $"Đang tải {clips.Count} video…";
            // Downloads run in parallel. Task.WhenAll keeps input order, so paths[i] belongs to
            // clips[i]. Failures come back as null rather than as exceptions, so one bad clip
            // doesn't fail the batch.
            var paths = await Task.WhenAll(clips.Select(c =>
                TryDownloadCatalogAssetAsync(c.AssetId, ".mp4"))).ConfigureAwait(true);
            if (generation != _createAvatarFormGeneration) return;
            int loaded = 0;
            var pendingProbe = new List<CreateAvatarMediaItemVm>();
            for (var i = 0; i < clips.Count; i++)
            {
                var rc = clips[i];
                var path = paths[i];
                // A skipped clip leaves a gap in sortIndex, which uses i + 1. If clip 2 of 3
                // fails, the items get indices 1 and 3.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    continue;
                }

                // A cached probe counts only with an aspect of at least 0.01. Otherwise the item
                // starts with zero size and is queued for the background probe.
                var cachedProbe = MediaAspectProbe.TryGetCached(path, out var probedCache) && probedCache.AspectRatio >= 0.01
                    ? (MediaAspectProbe.Result?)probedCache
                    : null;
                var displayName = !string.IsNullOrWhiteSpace(rc.Title)
                    ? rc.Title
                    : Path.GetFileName(path);
                var item = new CreateAvatarMediaItemVm(
                    path,
                    isVideo: true,
                    thumb: null,
                    cachedProbe.HasValue ? cachedProbe.Value.AspectRatio : 0,
                    cachedProbe.HasValue ? cachedProbe.Value.PixelWidth : 0,
                    cachedProbe.HasValue ? cachedProbe.Value.PixelHeight : 0,
                    displayName,
                    rc.Role,
                    rc.DurationMs,
                    sortIndex: i + 1)
                {
                    ClipId = rc.Id,
                    AvatarId = card.Id,
                    Transcript = rc.Transcript ?? "",
                };
                item.MarkTranscriptSaved();
                // Only the first clip with a usable aspect sets the canonical aspect, and only
                // while none is set yet.
                if (CreateAvatarCanonicalAspect < 0.01 && item.AspectRatio > 0.01)
                {
                    CreateAvatarCanonicalAspect = item.AspectRatio;
                }

                CreateAvatarMediaItems.Add(item);
                _createAvatarCatalogClipPaths.Add(path);
                QueueAvatarVideoThumbnail(item);
                if (cachedProbe is null)
                {
                    pendingProbe.Add(item);
                }

                loaded++;
            }

            if (pendingProbe.Count > 0)
            {
                // Fire-and-forget: the task is not awaited and its exceptions are not observed
                // here.
                _ = ProbeAvatarClipSizesAsync(pendingProbe);
            }

            try
            {
                await ApplyClipBindingsToModalAsync(card.Id).ConfigureAwait(true);
            }
            catch
            {
                // Lỗi gán clip được bỏ qua; video đã hiển thị.
            }

            await BuildAvatarProductGroupsAsync().ConfigureAwait(true);
            if (generation != _createAvatarFormGeneration) return;
            NotifyAvatarEditUi();
            // loaded counts only the items actually added, so it is 0 when every download failed
            // or its file was missing.
            CreateAvatarStatus = loaded == 0 ? "Không tải được video." : $"Đã tải {loaded} video · chọn video để xem và chỉnh thông tin.";
            NotifyCreateAvatarMediaUi();
            CreateAvatarPreviewEpoch++;
        }
        catch (Exception ex)
        {
            // A stale load never overwrites the status of the form that replaced it.
            if (generation == _createAvatarFormGeneration) CreateAvatarStatus = "Lỗi: " + ex.Message;
        }
        finally
        {
            // This runs on every exit, including the early returns for an unconfigured API,
            // missing detail or no clips. The loading overlay is cleared unless a newer load
            // owns it.
            if (generation == _createAvatarFormGeneration)
            {
                IsCreateAvatarContentLoading = false;
                CreateAvatarBusy = false;
                CreateAvatarBusyIndeterminate = true;
            }
        }
    }

    /// <summary>
    /// Each probe runs on the thread pool. Results come back in item order and are applied after
    /// resuming on the captured context, where the collection lives.
    /// </summary>
    private async Task ProbeAvatarClipSizesAsync(IReadOnlyList<CreateAvatarMediaItemVm> items)
    {
        var probed = await Task.WhenAll(items.Select(item => Task.Run(() =>
        {
            return MediaAspectProbe.TryProbe(item.Path, out var r) && r.AspectRatio >= 0.01
                ? (MediaAspectProbe.Result?)r
                : null;
        }))).ConfigureAwait(true);

        for (var i = 0; i < items.Count; i++)
        {
            if (probed[i] is not { } r)
            {
                continue;
            }

            // Items cleared by a later form reset are no longer in the collection, so late probe
            // results can't touch the new form.
            if (!CreateAvatarMediaItems.Contains(items[i]))
            {
                continue;
            }

            items[i].ApplyProbe(r.AspectRatio, r.PixelWidth, r.PixelHeight);
            // A background probe sets the canonical aspect only if no clip has set it yet.
            if (CreateAvatarCanonicalAspect < 0.01)
            {
                CreateAvatarCanonicalAspect = r.AspectRatio;
            }
        }
    }

    private void ResetCreateAvatarForm(bool detailMode)
    {
        // Incremented first, so every in-flight detail load sees a mismatch at its next check and
        // stops.
        _createAvatarFormGeneration++;
        _bindCreatedAvatarToSession = false;
        CreateAvatarMode = "video";
        ResetAvatarProductGroups();
        StopScriptAudio();
        ResetAvatarLipsync();
        IsCreateAvatarDetailMode = detailMode;
        CreateAvatarDetailId = null;
        CreateAvatarRightsConfirmed = false;
        CreateAvatarName = "";
        CreateAvatarRecommendedMode = VideoLibraryMode;
        CreateAvatarGender = "Nữ";
        SyncCreateAvatarAgeOptions();
        // The age defaults to the first option after the sync, or "" when there are none.
        CreateAvatarAge = CreateAvatarAgeOptions.FirstOrDefault() ?? "";
        CreateAvatarIndustry = "";
        CreateAvatarVoiceId = null;
        CreateAvatarVoiceLabel = "(không chọn)";
        CreateAvatarSelectedVoice = null;
        CreateAvatarPosterPath = null;
        CreateAvatarPosterPreview = null;
        CreateAvatarStatus = "";
        CreateAvatarBusy = false;
        IsCreateAvatarContentLoading = false;
        CreateAvatarBusyProgress = 0;
        CreateAvatarBusyIndeterminate = true;
        CreateAvatarBusyProgressText = "";
        CreateAvatarRatioWarning = "";
        CreateAvatarCanonicalAspect = 0;
        CreateAvatarMediaItems.Clear();
        _createAvatarCatalogClipPaths.Clear();
        _createAvatarPreviewFirstPath = "";
        NotifyCreateAvatarMediaUi();
        CreateAvatarPreviewEpoch++;
        // The options are rebuilt with a placeholder entry that has an empty id first, followed by
        // the home voice samples. The selection then points at that placeholder.
        CreateAvatarVoiceOptions.Clear();
        CreateAvatarVoiceOptions.Add(new HomeVoiceSampleVm("(không chọn)", "", null));
        foreach (var v in HomeVoiceSamples)
        {
            CreateAvatarVoiceOptions.Add(v);
        }

        CreateAvatarSelectedVoice = CreateAvatarVoiceOptions.FirstOrDefault();
    }

    /// <summary>
    /// A blank id selects the placeholder. Ids are matched case-insensitively, and a match supplies
    /// its own Id and Name. An unknown id such as "v-9" is kept, shown as its own label, and has no
    /// selected option.
    /// </summary>
    private void ApplyCreateAvatarVoiceSelection(string? voiceId)
    {
        if (string.IsNullOrWhiteSpace(voiceId))
        {
            CreateAvatarVoiceId = null;
            CreateAvatarVoiceLabel = "(không chọn)";
            CreateAvatarSelectedVoice = CreateAvatarVoiceOptions.FirstOrDefault();
            return;
        }

        var match = CreateAvatarVoiceOptions.FirstOrDefault(v =>
            string.Equals(v.Id, voiceId, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            CreateAvatarVoiceId = voiceId;
            CreateAvatarVoiceLabel = voiceId;
            CreateAvatarSelectedVoice = null;
            return;
        }

        CreateAvatarVoiceId = match.Id;
        CreateAvatarVoiceLabel = match.Name;
        CreateAvatarSelectedVoice = match;
    }

    /// <summary>
    /// Tải asset từ catalog library API về cache trên đĩa.
    /// </summary>
    private async Task<string?> TryDownloadCatalogAssetAsync(string assetId, string preferredExtension)
    {
        // Blank ids return null without touching the cache.
        if (string.IsNullOrWhiteSpace(assetId))
        {
            return null;
        }

        try
        {
            // Cache entries use assetId as the key and "avatar-clip-{assetId}" as the name,
            // posters included. The cache calls the delegate with a destination path when it needs
            // the content. No cancellation token is passed.
            var cached = await _catalogCache.EnsureDownloadedAsync(
                assetId,
                $"avatar-clip-{assetId}",
                0L,
                (dest, ct) => _remoteLibrary.DownloadCatalogContentAsync(assetId, dest, ct),
                default,
                preferredExtension: preferredExtension).ConfigureAwait(true);
            // Returns a path only when the cached file exists. Any exception during the download
            // also yields null.
            return string.IsNullOrWhiteSpace(cached) || !File.Exists(cached) ? null : cached;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Đóng modal tạo avatar.</summary>
    [RelayCommand]
    private void CloseCreateAvatarModal()
    {
        // The modal can't be closed while an operation is busy.
        if (CreateAvatarBusy)
        {
            return;
        }

        StopScriptAudio();
        // Clears the pending callback, so it can't fire after this modal closes.
        _onAvatarCreated = null;
        IsCreateAvatarContentLoading = false;
        ShowCreateAvatarModal = false;
        IsCreateAvatarDetailMode = false;
        CreateAvatarDetailId = null;
        CreateAvatarPreviewEpoch++;
    }

    /// <summary>Tuỳ chọn ảnh bìa avatar.</summary>
    [RelayCommand]
    private void PickCreateAvatarPoster()
    {
        // The poster is read-only in detail mode.
        if (IsCreateAvatarDetailMode)
        {
            return;
        }

        var dlg = new OpenFileDialog
        {
            Title = "Chọn poster avatar",
            Filter = "Ảnh|*.png;*.jpg;*.jpeg;*.webp;*.gif|Tất cả|*.*",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        CreateAvatarPosterPath = dlg.FileName;
        // If the image fails to load, the path stays set while the preview is null.
        CreateAvatarPosterPreview = TryLoadImage(dlg.FileName);
        CreateAvatarPreviewEpoch++;
    }

    /// <summary>Bỏ poster tạo avatar.</summary>
    [RelayCommand]
    private void ClearCreateAvatarPoster()
    {
        if (IsCreateAvatarDetailMode)
        {
            return;
        }

        CreateAvatarPosterPath = null;
        CreateAvatarPosterPreview = null;
        CreateAvatarPreviewEpoch++;
    }

    private bool TryAcceptProbedAvatarVideo(
        string path,
        MediaAspectProbe.Result probed,
        out CreateAvatarMediaItemVm? item,
        out string rejectReason)
    {
        item = null;
        rejectReason = "";
        // The size check comes first. For example, a 350 MB file gives "350 MB, tối đa 300 MB";
        // integer division truncates the MB values.
        if (new FileInfo(path).Length > MaxAvatarVideoBytes)
        {
            rejectReason = $"{new FileInfo(path).Length / (1024 * 1024)} MB, tối đa {MaxAvatarVideoBytes / (1024 * 1024)} MB";
            return false;
        }

        // The deviation is relative to the canonical aspect. For example, a canonical 0.5625 and a
        // probed 0.60 give 0.0375 / 0.5625 ≈ 0.067, which is rejected when the tolerance is below
        // that.
        if (CreateAvatarCanonicalAspect > 0.01)
        {
            var delta = Math.Abs(probed.AspectRatio - CreateAvatarCanonicalAspect) / CreateAvatarCanonicalAspect;
            if (delta > AvatarVideoAspectTolerance)
            {
                rejectReason = $"ratio {probed.AspectRatio:0.00}";
                return false;
            }
        }
        else
        {
            // With no canonical aspect yet, the first accepted video sets it without any ratio
            // check.
            CreateAvatarCanonicalAspect = probed.AspectRatio;
        }

        // Builds the item with only path, aspect and size; name, role, duration and sort index
        // keep their defaults.
        item = new CreateAvatarMediaItemVm(path, isVideo: true, null, probed.AspectRatio, probed.PixelWidth, probed.PixelHeight);
        return true;
    }

    /// <summary>Chọn giọng mặc định cho avatar từ catalog voice.</summary>
    [RelayCommand]
    private void SelectCreateAvatarVoice(HomeVoiceSampleVm voice)
    {
        // A null voice or one with a blank id, such as the placeholder option, resets to no voice.
        if (voice is null || string.IsNullOrWhiteSpace(voice.Id))
        {
            CreateAvatarVoiceId = null;
            CreateAvatarVoiceLabel = "(không chọn)";
            CreateAvatarSelectedVoice = CreateAvatarVoiceOptions.FirstOrDefault();
            return;
        }

        CreateAvatarVoiceId = voice.Id;
        CreateAvatarVoiceLabel = voice.Name;
        CreateAvatarSelectedVoice = voice;
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
    /// Decoding at width 320 keeps memory small, and Freeze makes the image usable across threads.
    /// A relative path or an unreadable file throws, which yields null.
    /// </summary>
    private static ImageSource? TryLoadImage(string path)
    {
        try
        {
            var src = new BitmapImage();
            src.BeginInit();
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.UriSource = new Uri(path, UriKind.Absolute);
            src.DecodePixelWidth = 320;
            src.EndInit();
            src.Freeze();
            return src;
        }
        catch
        {
            return null;
        }
    }
}
