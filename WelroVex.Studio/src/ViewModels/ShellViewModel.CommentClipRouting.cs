/*
 * Handles three UI-side flows of the shell: sorting a live chat comment into a clip reply through
 * the backend AI, restarting the Mode A avatar playlist in place, and showing a preview video for
 * an avatar picker item. Comment routing checks login state first and uses the
 * `_clipRouteInFlight` flag so only one non-test comment is classified at a time. Every path that
 * cannot route hands off to `ClipFallback`. The soft swap stops the playlist, checks and binds a
 * fresh session, then restarts playback and rebuilds the scene. The picker preview either uses a
 * personal local file or downloads a catalog clip through `_catalogCache`.
 */
using System.IO;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Web.WebView2.Wpf;
using WelroVex.Studio.Application;
using WelroVex.Studio.Domain.Analytics;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Services;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Script;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    private async Task RouteClipCommentAsync(string author, string message, bool isTest, CommentFeedRowVm? row,
        SessionProductVm? product)
    {
        var auth = _authStore.Load();
        var products = LiveSessionProducts();
        // Routing needs an access token, a workspace id that parses as a Guid, a backend URL and
        // at least one live session product; if any is missing, the comment goes to the fallback
        // path.
        if (string.IsNullOrWhiteSpace(auth.AccessToken) || !Guid.TryParse(auth.WorkspaceId, out var workspaceId)
            || string.IsNullOrWhiteSpace(BackendUrl) || products.Count == 0)
        {
            ClipFallback(author, message, isTest, row, "chưa đăng nhập máy chủ");
            return;
        }

        // CompareExchange sets the flag to 1 only when it was 0, so a second non-test comment
        // arriving mid-call falls back instead of waiting; test comments skip this gate.
        if (Interlocked.CompareExchange(ref _clipRouteInFlight, 1, 0) != 0 && !isTest)
        {
            ClipFallback(author, message, isTest, row, "AI đang phân loại comment khác");
            return;
        }

        try
        {
            if (row is not null) row.AiState = "AI đang chọn clip…";
            var session = _clipOnAir;
            // The current product comes from the active clip session when there is one, otherwise
            // from `OnAirProductId`.
            var currentProductId = session?.ProductId ?? OnAirProductId;
            // `ConfigureAwait(true)` resumes on the captured context, so the later updates to
            // `row`, `HostActivity` and the queue calls run there.
            var route = await _apiClient.AiCommentRouteAsync(BackendUrl, auth.AccessToken!, workspaceId,
                message, products.Select(p => p.Id).ToList(), currentProductId, SessionLanguage, cancellationToken: default,
                productLanguage: SessionProductLanguage)
                .ConfigureAwait(true);
            // The credit refresh is fire-and-forget and runs only when the call reports a charge
            // above zero.
            if (route.CreditsCharged > 0) _ = RefreshCreditsAsync();
            // If clip replies were turned off while the AI call was pending, the result is
            // dropped.
            if (!_clipReplyActive) return;

            // Chuyển sang SP khác của session → đổi clip ngay
            if (route.Route == "switch"
                && route.ProductId is Guid switchTo && switchTo != currentProductId)
            {
                // A switch is queued only for a different product id; the name comes from the API,
                // then the passed product, then a fixed label.
                QueueClipSwitch(author, message, switchTo, route.ProductName ?? product?.Name ?? "sản phẩm", isTest, row);
                return;
            }

            var routeKind = ClipReplyRouter.FromApi(route.Route);
            switch (routeKind)
            {
                case ClipReplyRoute.Greeting:
                    QueueClipWelcome(author, isTest, row);
                    break;
                case ClipReplyRoute.None:
                    if (row is not null) row.AiState = "Bỏ qua";
                    HostActivity = $"AI: không cần trả lời @{author} — “{Short(message, 40)}”.";
                    break;
                default:
                    // Any other route kind is mapped to a reply group, and `Faq` is used when
                    // `GroupOf` yields null.
                    QueueClipReply(author, message,
                        ClipReplyRouter.GroupOf(routeKind) ?? ClipReplyGroup.Faq, isTest, row);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure, including an API error, falls back with the exception text as the
            // reason.
            ClipFallback(author, message, isTest, row, ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _clipRouteInFlight, 0);
        }
    }

    /// <summary>
    /// Throws `InvalidOperationException` when the rebuilt session has no clips or is not ready,
    /// after the playlist has already been stopped.
    /// </summary>
    private async Task SoftSwapModeAAsync(string reason)
    {
        LogAvatarBind($"SOFT_SWAP begin reason={reason}");
        // The scene refresh generation is incremented here and again just before the playlist
        // restarts.
        Interlocked.Increment(ref _liveSceneRefreshGeneration);
        try { _playlist.Stop(); } catch { /* ignore */ }

        var session = BuildModeASession();
        var clips = session.GetClips();
        if (clips.Count == 0) throw new InvalidOperationException("no avatar clips for soft-swap");
        if (!session.IsReady(out var notReadyReason))
            throw new InvalidOperationException(notReadyReason ?? "Mode A not ready");
        SyncPlaylistSessionAvatar(session);

        // The first clip is started, and the last argument is true when the session has only one
        // clip.
        await _modeA.AdvanceAvatarClipAsync(session, _broadcast, clips[0], clips.Count <= 1).ConfigureAwait(true);

        try { await ApplyChromaAsync().ConfigureAwait(true); } catch { /* ignore */ }
        HasAvatarLoaded = true;

        _playlistSession = session;
        // Set before `Start` so each later clip advance first re-syncs the session avatar.
        _playlist.BeforeAdvanceClip = SyncPlaylistSessionAvatar;
        Interlocked.Increment(ref _liveSceneRefreshGeneration);
        _playlist.Start(session, _broadcast, _modeA);

        try { await _broadcast.PlayAsync("avatar").ConfigureAwait(true); } catch { /* ignore */ }
        try { await _broadcast.SetVisibleAsync("avatar", session.AvatarVisible).ConfigureAwait(true); } catch { /* ignore */ }
        SetPlayingAvatar(clips[0]);

        RebuildSceneLayers();
        QueueRebuildAudioMixer();
        LogAvatarBind($"SOFT_SWAP end reason={reason} file={Path.GetFileName(clips[0])} " +
                      $"PreviewLive={IsPreviewLive}");
    }

    private async Task PreviewAvatarPickerItemAsync(AvatarPickerItemVm? item)
    {
        if (item is null) return;
        // Re-selecting the item already shown with a non-blank preview path does nothing.
        if (ReferenceEquals(SelectedAvatarPickerItem, item) &&
            !string.IsNullOrWhiteSpace(AvatarPickerPreviewPath))
        {
            return;
        }

        foreach (var x in AvatarPickerItems) x.IsSelected = false;
        item.IsSelected = true;
        SelectedAvatarPickerItem = item;
        AvatarPickerPreviewTitle = item.Name;
        AvatarPickerPreviewMeta = item.Subtitle;
        AvatarPickerPreviewPath = null;

        // Personal avatars use their stored local video and skip the download; a missing file only
        // changes the meta text.
        if (item.IsPersonal)
        {
            AvatarPickerPreviewPath = item.LocalVideoPath;
            if (string.IsNullOrWhiteSpace(AvatarPickerPreviewPath) || !File.Exists(AvatarPickerPreviewPath))
                AvatarPickerPreviewMeta = "Không tìm thấy video cá nhân.";
            return;
        }

        AvatarPickerBusy = true;
        AvatarPickerStatus = "Đang tải preview…";
        try
        {
            var avatar = await _remoteLibrary.GetAiAvatarAsync(item.Id).ConfigureAwait(true);
            // Takes the clip with the lowest `SortOrder` among those that have an asset id.
            var clip = avatar?.Clips?
                .OrderBy(c => c.SortOrder)
                .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.AssetId));
            if (clip is null)
            {
                AvatarPickerPreviewMeta = "Avatar catalog chưa có video.";
                AvatarPickerStatus = "";
                return;
            }

            // Asks the cache for a local copy named after the asset id, passing a delegate that
            // downloads catalog content to the destination and preferring the .mp4 extension.
            var path = await _catalogCache.EnsureDownloadedAsync(
                clip.AssetId,
                $"avatar-clip-{clip.AssetId}",
                0,
                async (dest, ct) =>
                    await _remoteLibrary.DownloadCatalogContentAsync(clip.AssetId, dest, ct).ConfigureAwait(false),
                ct: default,
                preferredExtension: ".mp4").ConfigureAwait(true);

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                AvatarPickerPreviewMeta = "Không tải được video preview.";
                return;
            }

            // The path is stored on the item so the preview can be reused.
            item.LocalVideoPath = path;
            AvatarPickerPreviewPath = path;
            AvatarPickerPreviewMeta = string.IsNullOrWhiteSpace(clip.Title)
                ? item.Subtitle
                : $"{item.Subtitle} · {clip.Title}";
            AvatarPickerStatus = "";
        }
        catch (Exception ex)
        {
            AvatarPickerPreviewMeta = $"Lỗi preview: {ex.Message}";
            AvatarPickerStatus = "";
        }
        finally
        {
            // The busy flag is cleared on success, early return and error alike.
            AvatarPickerBusy = false;
        }
    }
}
