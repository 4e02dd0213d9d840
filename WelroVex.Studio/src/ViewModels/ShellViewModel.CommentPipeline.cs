/*
 * Runs the shell's live-session plumbing: it connects the broadcast engine, moves chat comments
 * into the on-screen feed, loads and stores the media library, and restores and starts stream
 * destinations. Comment handlers may run off the UI thread. They put comments and reply plans into
 * queues and call one scheduler that keeps a single flush task alive at a time. That task hands
 * the work to the dispatcher, which moves a few items per round into the bound collections and the
 * unseen-comment counter. Library loading fixes up each card's layout, selects defaults and then
 * merges the result into the stored catalog. The go-live dialog uses a separate path that checks
 * the destination, prepares the platform and then toggles streaming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Comments.Youtube;
using WelroVex.Studio.Domain.Diagnostics;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Script;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Media;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Starts the media runtime when needed, connects the broadcast engine and prepares the main scene.
    /// A user-started connect (openDialogOnError) also shows a failure in a dialog.
    /// </summary>
    private async Task EnsureRuntimeAndConnectAsync(bool autoApply, bool manageBusy = true, bool openDialogOnError = false)
    {
        // An already connected engine returns at once and leaves IsBusy and the preview state as
        // they are.
        if (_broadcast.IsConnected)
            return;
        // When this call manages the busy flag, a call made during another busy operation is
        // dropped, not queued.
        if (manageBusy && IsBusy)
            return;
        if (manageBusy)
            IsBusy = true;

        // Both branches clear the frame and the live flag. They differ only in IsPreviewLoading,
        // so the loading indicator appears only while the studio view is shown.
        if (ShowStudio)
        {
            IsPreviewLoading = true;
            IsPreviewLive = false;
            PreviewFrame = null;
        }
        else
        {
            IsPreviewLoading = false;
            IsPreviewLive = false;
            PreviewFrame = null;
        }

        // The error is cleared before the attempt, so an earlier message does not stay on screen
        // through a later success.
        LastError = "";
        BroadcastStatus = _localizer["Shell_BroadcastConnecting"];
        try
        {
            try
            {
                // ConfigureAwait(true) keeps each continuation on the UI context, because bound
                // properties are set after the awaits. A failed runtime start becomes an exception
                // so that the single outer catch handles it.
                var (ok, error) = await _runtime.EnsureRunningAsync(default).ConfigureAwait(true);
                if (!ok)
                    throw new InvalidOperationException(error ?? "Media Runtime unavailable");

                await _broadcast.ConnectAsync(default).ConfigureAwait(true);
                // The order is fixed: connect, then size the canvas at a fixed 30 fps, then create
                // the "main" scene the later steps rely on.
                var (width, height) = ResolveCanvasPixelSize();
                await _broadcast.InitializeAsync(new InitializeCanvasRequest(width, height, 30), default).ConfigureAwait(true);
                await _broadcast.CreateSceneAsync("main", default).ConfigureAwait(true);

                // The mic input is registered muted and silent; a missing device must not block the connection.
                try
                {
                    await _broadcast.AddAudioInputAsync(new AddAudioInputRequest("mic", MicDeviceId, false), default).ConfigureAwait(true);
                    await _broadcast.SetMutedAsync("mic", true, default).ConfigureAwait(true);
                    await _broadcast.SetVolumeAsync("mic", 0d, default).ConfigureAwait(true);
                }
                catch
                {
                }

                // A failure while loading scene media is only recorded in LastError. The
                // connection stays up and the status and preview steps still run.
                if (autoApply && ShowStudio)
                {
                    try
                    {
                        await TryLoadSceneMediaAsync().ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.Message;
                    }
                }

                // The detailed status line is built only while the engine reports connected. If
                // GetStatusAsync throws, a generic online text is shown instead.
                if (_broadcast.IsConnected)
                {
                    try
                    {
                        var status = await _broadcast.GetStatusAsync(default).ConfigureAwait(true);
                        BroadcastStatus = $"broadcast: {status.Mode} · {status.State} · {status.Width}x{status.Height}@{status.Fps}";
                    }
                    catch
                    {
                        BroadcastStatus = _localizer["Shell_BroadcastOnline"];
                    }

                    // The preview loop runs only while the studio view is visible. Otherwise any
                    // running loop is stopped and the loading indicator is cleared.
                    if (ShowStudio)
                    {
                        StartPreviewLoop();
                    }
                    else
                    {
                        StopPreviewLoop();
                        IsPreviewLoading = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in the runtime, connect, canvas or scene steps sets the offline status
                // and stops the preview. It also tries to disconnect, so a half-built connection
                // is torn down before a later retry, and any error from that disconnect is
                // ignored.
                LastError = ex.Message;
                BroadcastStatus = _localizer["Shell_BroadcastOffline"];
                StopPreviewLoop();
                IsPreviewLive = false;
                IsPreviewLoading = false;
                try
                {
                    await _broadcast.DisconnectAsync(default).ConfigureAwait(true);
                }
                catch
                {
                }

                // The dialog is not awaited, so this method finishes without waiting for the user
                // to close it.
                if (openDialogOnError)
                    _ = RequestConfirmAsync(_localizer["Shell_BroadcastOffline"], ex.Message, "Đóng", "");
            }
        }
        finally
        {
            // The busy flag is cleared only when this call set it. RefreshStrings runs after every
            // attempt that got past the early returns, whether it succeeded or failed.
            if (manageBusy)
                IsBusy = false;
            RefreshStrings();
        }
    }

    private void LoadKnowledge()
    {
        // All knowledge fields and the gate text come from this single Load result, so the
        // displayed values stay consistent with each other.
        var knowledge = _knowledgeStore.Load();
        KnowledgeProductName = knowledge.ProductName;
        KnowledgePrice = knowledge.Price;
        KnowledgeShipping = knowledge.Shipping;
        KnowledgeReturn = knowledge.ReturnPolicy;
        KnowledgeVariants = knowledge.Variants;
        KnowledgePromotion = knowledge.Promotion;
        KnowledgeGateText = SessionKnowledgeGate.Evaluate(knowledge).DisplayText;
    }

    private void ApplyCommentSettings()
    {
        // With auto-reply off the assistant is configured with "suggest" instead of
        // AutoReplyMode.
        _comments.Configure(new HostAssistantSettings(CommentAutoReply ? AutoReplyMode : "suggest", true));
    }

    private void OnCommentRawReceived(LiveComment comment)
    {
        // The shared counter is incremented atomically, so receive sequence numbers are unique
        // across this handler and the YouTube handler. This handler only logs and queues nothing
        // for the feed.
        var seq = Interlocked.Increment(ref _commentRecvCount);
        AppendCommentPipelineLog($"recv\t{seq}\t{comment.Source}\t{comment.Author}\t{SanitizeLog(comment.Message)}");
    }

    /// <summary>Queues a YouTube chat comment for the feed; keeps at most 48 waiting.</summary>
    private void OnYoutubeCommentLight(LiveComment comment)
    {
        var seq = Interlocked.Increment(ref _commentRecvCount);
        AppendCommentPipelineLog($"recv\t{seq}\tyoutube\t{comment.Author}\t{SanitizeLog(comment.Message)}");
        // Enqueue happens first and trimming second, so the oldest waiting comments are the ones
        // dropped. For example, a 49th comment causes one dequeue from the front and leaves 48.
        _pendingYoutubeComments.Enqueue(comment);
        while (_pendingYoutubeComments.Count > 48 && _pendingYoutubeComments.TryDequeue(out _))
        {
        }
        ScheduleCommentFeedFlush();
    }

    private void OnCommentPlanned(CommentReplyPlan plan)
    {
        // Reply plans have no cap here. The flush drains at most one per round.
        _pendingCommentPlans.Enqueue(plan);
        ScheduleCommentFeedFlush();
    }

    /// <summary>
    /// Batches feed updates onto the UI dispatcher, spaced 450 ms apart (750 ms while the preview is live).
    /// </summary>
    private void ScheduleCommentFeedFlush()
    {
        // The flag goes from 0 to 1 for only one caller, so at most one flush task is pending.
        // Other callers return and rely on the re-check in the finally block.
        if (Interlocked.CompareExchange(ref _commentFlushScheduled, 1, 0) != 0)
            return;

        // Without an application dispatcher the flag is released and nothing is flushed. Queued
        // items wait until a later call schedules a flush.
        var disp = System.Windows.Application.Current?.Dispatcher;
        if (disp is null)
        {
            Interlocked.Exchange(ref _commentFlushScheduled, 0);
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                // Example: with 450 ms spacing and the last flush 200 ms ago, the task waits 250
                // ms. If the last flush was 600 ms ago, it does not wait.
                var spacingMs = IsPreviewLive ? 750 : 450;
                var sinceLast = DateTime.UtcNow - _lastCommentUiFlushUtc;
                if (sinceLast < TimeSpan.FromMilliseconds(spacingMs))
                    await Task.Delay(spacingMs - (int)sinceLast.TotalMilliseconds).ConfigureAwait(false);

                // Background priority lets input and rendering run ahead of the flush. The
                // timestamp is taken only after the flush has finished on the UI thread.
                await disp.InvokeAsync(FlushPendingCommentsToFeed, DispatcherPriority.Background);
                _lastCommentUiFlushUtc = DateTime.UtcNow;
            }
            catch
            {
            }
            finally
            {
                // The flag is released before the re-check. A flush moves at most 6 comments and 1
                // plan, so a backlog drains over several spaced rounds. Exceptions are swallowed,
                // but the flag is still reset.
                Interlocked.Exchange(ref _commentFlushScheduled, 0);
                if (!_pendingYoutubeComments.IsEmpty || !_pendingCommentPlans.IsEmpty)
                    ScheduleCommentFeedFlush();
            }
        });
    }

    private void FlushPendingCommentsToFeed()
    {
        // This is captured before any insert, so the code after the loops can tell that the feed
        // started out empty.
        var wasEmpty = CommentRows.Count == 0;
        var added = 0;

        // At most 6 comments are taken per flush. Each one is inserted at index 0, so the feed
        // reads newest first, and each is also passed to OnHostComment together with its row.
        while (added < 6 && _pendingYoutubeComments.TryDequeue(out var comment))
        {
            added++;
            var shown = Interlocked.Increment(ref _commentShownCount);
            var row = new CommentFeedRowVm(comment.Author, comment.Message, comment.PublishedAt, comment.CommentId);
            CommentRows.Insert(0, row);
            OnHostComment(comment.Author, comment.Message, false, row);
            AppendCommentPipelineLog($"show\t{shown}\t{comment.Author}\t{SanitizeLog(comment.Message)}");
        }

        CommentItemVm? lastPlanned = null;
        var plans = 0;
        // Only one plan is taken per flush, and it also counts toward the number of rows added.
        while (plans < 1 && _pendingCommentPlans.TryDequeue(out var plan))
        {
            plans++;
            added++;
            var item = new CommentItemVm(plan);
            lastPlanned = item;
            var shown = Interlocked.Increment(ref _commentShownCount);
            CommentRows.Insert(0, new CommentFeedRowVm(item.Author, item.Message, plan.Comment.PublishedAt, plan.Comment.CommentId));
            AppendCommentPipelineLog($"show\t{shown}\t{item.Author}\t{SanitizeLog(item.Message)}");

            // Speech needs all five conditions: the rollout allows auto TTS, no AI host is active,
            // the plan asks to speak, the comment is not marked exactly "catchup" and the engine
            // is connected. Only plans that pass are added to CommentFeed.
            if (YoutubeChatRollout.AllowAutoTts &&
                !IsAiHostActive &&
                plan.ShouldSpeak &&
                !string.Equals(plan.Comment.SourceMetadata, "catchup", StringComparison.Ordinal) &&
                _broadcast.IsConnected)
            {
                CommentFeed.Insert(0, item);
                SpeakCommentReplyAsync(item, false);
            }
        }

        if (added > 0)
        {
            // The oldest rows at the bottom are removed down to 40, and the plain-text feed is
            // rebuilt from the rows that remain.
            while (CommentRows.Count > 40)
                CommentRows.RemoveAt(CommentRows.Count - 1);

            YoutubeFeedText = string.Join("\n", CommentRows.Select(r => r.Line));

            // If the user has scrolled away from the top, new rows add to the unseen badge. At the
            // top, the badge is cleared.
            if (!_commentFeedAtTop)
            {
                AccumulateUnseenComments(added);
            }
            else
            {
                UnseenCommentCount = 0;
                RefreshNewCommentsButton();
            }

            CommentStatusText = lastPlanned is not null
                ? $"recv {_commentRecvCount} · show {_commentShownCount} · @{lastPlanned.Author}"
                : $"recv {_commentRecvCount} · show {_commentShownCount}";

            // SyncLiveChatChrome handles the change from an empty feed. In every other case, the
            // empty-state and list flags are set directly.
            if (wasEmpty || CommentRows.Count == 0)
            {
                SyncLiveChatChrome();
            }
            else
            {
                CommentFeedEmpty = false;
                ShowCommentFeedEmpty = false;
                ShowCommentFeedList = ShowCommentFeed;
            }
        }

        // Runs even when nothing was added, so CommentFeed never stays above 20
        // after a flush.
        while (CommentFeed.Count > 20)
            CommentFeed.RemoveAt(CommentFeed.Count - 1);
    }

    public void NotifyCommentFeedScrollPosition(bool atTop)
    {
        // The view reports its scroll position here. Reaching the top clears the badge, and a
        // later flush will not add to it while the feed stays at the top.
        _commentFeedAtTop = atTop;
        if (atTop && UnseenCommentCount > 0)
        {
            UnseenCommentCount = 0;
            RefreshNewCommentsButton();
        }
    }

    private void AccumulateUnseenComments(int added)
    {
        if (added <= 0)
            return;
        // The count is capped at 99. For example, 97 plus 6 gives 99.
        UnseenCommentCount = Math.Min(99, UnseenCommentCount + added);
        RefreshNewCommentsButton();
    }

    private void RefreshNewCommentsButton()
    {
        ShowNewCommentsButton = UnseenCommentCount > 0;
        // The label is empty at zero, uses a fixed singular text at one, and includes the count
        // otherwise.
        NewCommentsButtonLabel = UnseenCommentCount <= 0
            ? ""
            : UnseenCommentCount == 1
                ? "Có 1 bình luận mới"
                : $"Có {UnseenCommentCount} bình luận mới";
    }

    [RelayCommand]
    private void JumpToNewestComments()
    {
        // The top flag is set here without waiting for the view, so flushes that arrive before the
        // scroll finishes clear the badge instead of adding to it. The scroll callback may be
        // null.
        UnseenCommentCount = 0;
        RefreshNewCommentsButton();
        _commentFeedAtTop = true;
        RequestScrollCommentFeedToTop?.Invoke();
    }

    private void ScheduleLatestAvatarLoad(string url, string author)
    {
        // The dispatcher is read on the calling thread before the background task starts.
        var disp = System.Windows.Application.Current?.Dispatcher;
        if (disp is null)
            return;

        Task.Run(() =>
        {
            // The image is decoded at 64 off the UI thread. When loading fails, the task returns
            // and the previously shown avatar and author stay.
            ImageSource? img = CommentItemVm.TryLoadAvatarFrozen(url, 64);
            if (img is null)
                return;

            disp.BeginInvoke(new Action(() =>
            {
                LatestCommentAvatar = img;
                LatestCommentAuthor = author;
                HasLatestCommentAvatar = true;
            }), DispatcherPriority.SystemIdle);
        });
    }

    /// <summary>
    /// Tabs and line breaks become spaces, so each log entry stays one tab-separated line.
    /// </summary>
    private static string SanitizeLog(string s) =>
        s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    private static void AppendCommentPipelineLog(string line)
    {
        // The "o" round-trip timestamp is taken at call time, before the background write, so it
        // records when the event happened. Separate Task.Run writes are not ordered with each
        // other, and write failures are ignored.
        var full = $"{DateTimeOffset.UtcNow:o}\t{line}\n";
        Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CommentPipelineLogPath)!);
                LogFile.Append(CommentPipelineLogPath, full);
            }
            catch
            {
            }
        });
    }

    private void LoadScript()
    {
        // ScriptParts is cleared and refilled in SortOrder order, so stale parts from an earlier
        // load do not remain.
        _script = _scriptStore.Load();
        ScriptParts.Clear();
        foreach (var part in _script.Parts.OrderBy(x => x.SortOrder))
            ScriptParts.Add(part);

        // The first content part (the opening one) is preferred, otherwise the first by sort order;
        // with no parts this is null.
        SelectedScriptPart = ScriptParts.FirstOrDefault(p => p.Kind == ScriptPartKind.Content)
                             ?? ScriptParts.FirstOrDefault();
    }

    private void LoadMediaLibrary()
    {
        // All three collections are rebuilt from the stored library on each call.
        AvatarLibrary.Clear();
        DecorLibrary.Clear();
        PlaylistItems.Clear();

        foreach (var libraryItem in _mediaLibrary.Load())
        {
            var card = new MediaCardVm(libraryItem);
            // Avatar cards go straight into their list without any layout normalization.
            if (libraryItem.Role == MediaRole.Avatar)
            {
                AvatarLibrary.Add(card);
                continue;
            }

            DecorLibrary.Add(card);
            // Background decor always covers the whole canvas at (0,0) with size 1×1. Other decor
            // is first probed for its aspect ratio.
            if (card.IsBackground)
            {
                card.Item.NormX = 0d;
                card.Item.NormY = 0d;
                card.Item.NormW = 1d;
                card.Item.NormH = 1d;
            }
            else
            {
                MediaAspectProbe.ApplyToItem(card.Item);
                // A width or height below 0.01 is treated as unset, and the item is refitted at a
                // 0.32 size for the current canvas aspect. Otherwise, when the aspect ratio is
                // known, the existing box is adjusted to keep that ratio.
                if (card.Item.NormW < 0.01 || card.Item.NormH < 0.01)
                    MediaAspectProbe.FitDecorNorms(card.Item, 0.32, CurrentCanvasAspect);
                else if (card.Item.AspectRatio > 0.01)
                    DecorLayoutMath.EnforceMediaAspect(card.Item, true, CurrentCanvasAspect);
            }
            // This runs for every decor card, including backgrounds.
            SanitizeFullBleedDecor(card);
        }

        // The first avatar is selected by default. For decor, the first background card is
        // preferred over the first decor card.
        if (AvatarLibrary.Count > 0)
            SelectMediaCard(AvatarLibrary[0]);
        if (DecorLibrary.Count > 0)
            SelectMediaCard(DecorLibrary.FirstOrDefault(c => c.IsBackground) ?? DecorLibrary[0]);

        // The normalized layouts are saved first, and then the legacy path properties and scene
        // layers are rebuilt from the selection.
        PersistLibraryCatalog();
        SyncAvatarPathFromPlaylist();
        SyncLegacyDecorPaths();
        RebuildSceneLayers();

        // Thumbnails are built on a background thread from a snapshot list, so later changes to
        // the collections do not affect what it enumerates.
        var pendingCards = AvatarLibrary.Concat(DecorLibrary).ToList();
        Task.Run(() => EnsureLibraryThumbnails(pendingCards));
    }

    private void SeedLibraryFromLegacyPaths()
    {
        try
        {
            // An avatar is imported from the legacy path only when the avatar library is empty.
            if (!string.IsNullOrWhiteSpace(AvatarPath) && File.Exists(AvatarPath) && AvatarLibrary.Count == 0)
            {
                var avatar = new MediaCardVm(_mediaLibrary.Import(MediaRole.Avatar, AvatarPath, false));
                AvatarLibrary.Add(avatar);
                SyncAvatarPathFromPlaylist();
                SelectMediaCard(avatar);
            }

            // The background and overlay are imported only when no decor card already has that
            // path (compared case-insensitively). Only the background import changes the
            // selection.
            if (!string.IsNullOrWhiteSpace(BackgroundPath) && File.Exists(BackgroundPath) &&
                DecorLibrary.All(c => !string.Equals(c.LocalPath, BackgroundPath, StringComparison.OrdinalIgnoreCase)))
            {
                var background = new MediaCardVm(_mediaLibrary.Import(MediaRole.Decor, BackgroundPath, true));
                DecorLibrary.Add(background);
                SelectMediaCard(background);
            }

            if (!string.IsNullOrWhiteSpace(OverlayImagePath) && File.Exists(OverlayImagePath) &&
                DecorLibrary.All(c => !string.Equals(c.LocalPath, OverlayImagePath, StringComparison.OrdinalIgnoreCase)))
            {
                var overlay = new MediaCardVm(_mediaLibrary.Import(MediaRole.Decor, OverlayImagePath, false));
                DecorLibrary.Add(overlay);
            }

            SyncAvatarPathFromPlaylist();
            SyncLegacyDecorPaths();
            PersistLibraryCatalog();
        }
        catch (Exception ex)
        {
            // An exception skips any remaining imports and the final persist step, and its message
            // is shown in LastError.
            LastError = ex.Message;
        }
    }

    /// <summary>
    /// Merges the in-memory library into the stored catalog, keeping known thumbnails and
    /// dropping other entries that point to the same cloud asset.
    /// </summary>
    private void PersistLibraryCatalog()
    {
        // Nothing is saved while the catalog template editor is active.
        if (_catalogTemplateEditorActive)
            return;

        var items = AvatarLibrary.Select(c => c.Item)
            .Concat(DecorLibrary.Select(c => c.Item))
            .ToList();

        // Avatar sort orders are renumbered to match list positions. Decor sort orders are left as
        // they are.
        for (var i = 0; i < AvatarLibrary.Count; i++)
            AvatarLibrary[i].Item.SortOrder = i;

        // Stored entries act as the base of the merge. Entries with the same Id (compared
        // case-insensitively) are replaced, and stored entries with no match in memory are kept.
        var stored = _mediaLibrary.Load().ToList();
        var byId = new Dictionary<string, MediaLibraryItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var existing in stored)
        {
            if (!string.IsNullOrWhiteSpace(existing.Id))
                byId[existing.Id] = existing;
        }

        foreach (var item in items)
        {
            // An item with no Id gets a new GUID written as 32 hex digits.
            if (string.IsNullOrWhiteSpace(item.Id))
                item.Id = Guid.NewGuid().ToString("N");

            // An item without a thumbnail keeps the thumbnail recorded for its Id in the stored
            // catalog.
            if (byId.TryGetValue(item.Id, out var previous) &&
                string.IsNullOrWhiteSpace(item.ThumbnailPath) &&
                !string.IsNullOrWhiteSpace(previous.ThumbnailPath))
            {
                item.ThumbnailPath = previous.ThumbnailPath;
            }
            byId[item.Id] = item;

            // Every other entry with the same CloudAssetId is removed, whether it came from
            // storage or from memory. Example: if item a and then item b both use cloud asset X,
            // only b is saved.
            if (!string.IsNullOrWhiteSpace(item.CloudAssetId))
            {
                var duplicates = byId
                    .Where(kv => !string.Equals(kv.Key, item.Id, StringComparison.OrdinalIgnoreCase) &&
                                 string.Equals(kv.Value.CloudAssetId, item.CloudAssetId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (var duplicate in duplicates)
                    byId.Remove(duplicate.Key);
            }
        }

        // The catalog is written sorted by Role and then by SortOrder.
        _mediaLibrary.Save(byId.Values.OrderBy(i => i.Role).ThenBy(i => i.SortOrder).ToList());
    }

    private void SyncLegacyDecorPaths()
    {
        // BackgroundPath follows the first background card and becomes empty when there is none.
        var background = DecorLibrary.FirstOrDefault(c => c.IsBackground);
        BackgroundPath = background?.LocalPath ?? "";

        var selected = SelectedDecor;
        // The overlay is the selected decor when that decor is not a background. Otherwise it is
        // the first non-background card, or an empty path when there is none.
        var overlay = selected is not null && !selected.IsBackground
            ? SelectedDecor
            : DecorLibrary.FirstOrDefault(c => !c.IsBackground);
        OverlayImagePath = overlay?.LocalPath ?? "";
    }

    private void SetPlayingAvatar(string path)
    {
        // Paths are compared case-insensitively. A blank path clears IsPlaying on every card.
        foreach (var card in AvatarLibrary)
            card.IsPlaying = !string.IsNullOrWhiteSpace(path) &&
                             string.Equals(card.LocalPath, path, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Restores the last used stream platform and destination; environment variables override the saved server and key.
    /// </summary>
    private void LoadPersistedStreamDestination()
    {
        var envUrl = Environment.GetEnvironmentVariable("WELROVEX_RTMP_URL");
        var envKey = Environment.GetEnvironmentVariable("WELROVEX_RTMP_KEY");
        var platform = _streamDestination.LoadLastPlatform();
        var saved = _streamDestination.Load(platform);
        _activeStreamPlatform = platform;

        // The server URL comes from the first non-blank source: the environment variable, then the
        // saved value, then the platform default.
        if (!string.IsNullOrWhiteSpace(envUrl))
            StreamServerUrl = envUrl;
        else if (!string.IsNullOrWhiteSpace(saved.ServerUrl))
            StreamServerUrl = saved.ServerUrl;
        else
            StreamServerUrl = StreamDestinationSettings.DefaultServerUrl(platform);

        // The stream key follows the same order but has no default. With no non-blank source, the
        // current StreamKey is left unchanged.
        if (!string.IsNullOrWhiteSpace(envKey))
            StreamKey = envKey;
        else if (!string.IsNullOrWhiteSpace(saved.StreamKey))
            StreamKey = saved.StreamKey;

        // The saved bitrate is restored only when neither environment variable is set and the
        // saved value is positive.
        if (string.IsNullOrWhiteSpace(envUrl) && string.IsNullOrWhiteSpace(envKey) && saved.BitrateKbps > 0)
            BitrateKbps = saved.BitrateKbps.ToString();

        // The suppression flag is true only while the service name is being assigned here. It is
        // cleared right after.
        _suppressStreamServiceSwitch = true;
        SelectedStreamServiceName = StreamServiceProfile.For(platform).DisplayName;
        _suppressStreamServiceSwitch = false;
        RefreshStreamServiceLimitsUi();
    }

    private void PersistStreamDestination(StreamPlatform platform, int kbps)
    {
        // Nothing is saved while _facebookLive is set. The values are trimmed before saving, and
        // save failures are ignored.
        if (_facebookLive is not null)
            return;

        try
        {
            _streamDestination.Save(platform, new StreamDestinationSettings(StreamServerUrl.Trim(), StreamKey.Trim(), kbps));
        }
        catch
        {
        }
    }

    public void PrepareGoLiveConfig(StreamPlatform platform)
    {
        // The destination for the platform is loaded before the titles are set and the
        // per-platform prepare steps run in a fixed order.
        LoadStreamDestinationForPlatform(platform);
        LastError = "";

        string title;
        switch (platform)
        {
            case StreamPlatform.Youtube:
                title = _localizer["Shell_GoLiveYoutube"];
                break;
            case StreamPlatform.TikTok:
                title = _localizer["Shell_GoLiveTikTok"];
                break;
            case StreamPlatform.Shopee:
                title = _localizer["Shell_GoLiveShopee"];
                break;
            case StreamPlatform.Facebook:
                title = _localizer["Shell_GoLiveFacebook"];
                break;
            default:
                title = _localizer["Shell_GoLiveSection"];
                break;
        }

        GoLiveConfigTitle = title;
        GoLiveConfigSubtitle = _localizer["Shell_GoLiveConfigSubtitle"];
        RefreshStreamServiceLimitsUi();
        PrepareFacebookGoLive(platform);
        PrepareShopeeGoLive(platform);
        PrepareRtmpGoLive(platform);
        PrepareGoLivePolicy(platform);
    }

    [RelayCommand]
    private void OpenGoLiveYoutube() => OpenGoLiveConfig(StreamPlatform.Youtube);

    [RelayCommand]
    private void OpenGoLiveTikTok() => OpenGoLiveConfig(StreamPlatform.TikTok);

    [RelayCommand]
    private void OpenGoLiveShopee() => OpenGoLiveConfig(StreamPlatform.Shopee);

    [RelayCommand]
    private void OpenGoLiveFacebook() => OpenGoLiveConfig(StreamPlatform.Facebook);

    /// <summary>While set, confirms raised by Start show in the go-live dialog, not MainWindow.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGlobalModalHost))]
    private bool _isGoLiveConfigWindowOpen;

    /// <summary>Stops a running stream, otherwise opens the go-live dialog for the platform.</summary>
    private void OpenGoLiveConfig(StreamPlatform platform)
    {
        // While streaming, this command stops the stream instead of opening the dialog. The toggle
        // is not awaited.
        if (IsStreaming)
        {
            ToggleStreamAsync();
            return;
        }

        var owner = System.Windows.Application.Current?.MainWindow;
        var window = new GoLiveConfigWindow(this, platform);
        if (owner is not null)
            window.Owner = owner;
        // ShowDialog blocks until the dialog closes, and the finally block resets the flag even if
        // the dialog throws.
        IsGoLiveConfigWindowOpen = true;
        try
        {
            window.ShowDialog();
        }
        finally
        {
            IsGoLiveConfigWindowOpen = false;
        }
    }

    public async Task<bool> StartStreamingFromConfigAsync(StreamPlatform platform)
    {
        // The platform is recorded even when a stream is already running, and in that case the
        // method returns true without doing anything else.
        _activeStreamPlatform = platform;
        if (IsStreaming)
            return true;

        // A server/key the dialog can already tell is wrong (TikTok ingest, expired key) is shown
        // instead of starting.
        if (ValidateRtmpGoLive() is { } reason)
        {
            LastError = reason;
            return false;
        }

        if (!await EnsureLiveHoursAllowedAsync().ConfigureAwait(true))
            return false;

        // Auto mode creates the Page live / Shopee room and sets its push URL and key; a failed
        // prepare shows its reason in the platform's status text and stops the start.
        if (!await PrepareFacebookLiveAsync().ConfigureAwait(true)
            || !await PrepareShopeeLiveAsync().ConfigureAwait(true))
            return false;

        // The follow-up hooks get the actual streaming state after the toggle, and the return
        // value reports that same state.
        await ToggleStreamAsync().ConfigureAwait(true);
        await AfterFacebookStartAsync(IsStreaming).ConfigureAwait(true);
        await AfterShopeeStartAsync(IsStreaming).ConfigureAwait(true);
        return IsStreaming;
    }
}
