using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel
{
    /// <summary>UI timer that paints the newest decoded JPEG preview frame (about 30 Hz).</summary>
    private DispatcherTimer? _jpegBlitTimer;

    /// <summary>Starts the JPEG blit timer; call on the UI thread (EnsureJpegBlitTimer marshals).</summary>
    private void StartJpegBlitTimerCore()
    {
        if (_jpegBlitTimer is null)
        {
            _jpegBlitTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(33),
            };
            _jpegBlitTimer.Tick += OnJpegBlitTimerTick;
        }
        if (!_jpegBlitTimer.IsEnabled)
            _jpegBlitTimer.Start();
    }

    /// <summary>Stops the blit timer and drops a frame not yet painted, so a later start can't paint a stale one.</summary>
    private void StopJpegBlitTimerCore()
    {
        _jpegBlitTimer?.Stop();
        Interlocked.Exchange(ref _jpegPending, null);
        Interlocked.Exchange(ref _jpegHasPending, 0);
    }

    /// <summary>
    /// Applies the fit preset queued by <c>QueueSelectedLayerFitPreset</c> on the UI thread. Only
    /// the latest click counts: an older generation does nothing.
    /// </summary>
    private async Task ApplyQueuedFitPresetAsync(int gen)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;
        await dispatcher.InvokeAsync(() =>
        {
            if (gen != Volatile.Read(ref _fitPresetApplyGen))
                return;
            ApplySelectedLayerFit(_pendingFitPresetMode);
        });
    }

    /// <summary>
    /// Recomputes the selected layer's cover/contain/original box for a new fit scale, on the UI
    /// thread. With liveSession the layer belongs to the scene on air: ApplySelectedLayerFit pushes
    /// the new box to the host through the throttled transform path as well as saving it.
    /// </summary>
    private async Task ApplyLayerFitForCurrentMediaAsync(string mode, int scalePercent, bool liveSession)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;
        await dispatcher.InvokeAsync(() =>
        {
            if (SelectedSceneLayer is not { } layer)
                return;
            // The new scale is already stored, so the stored mode is cleared first; otherwise the
            // fit would take its "same mode, same scale" shortcut and keep the old box.
            if (layer.IsAvatar)
                _sceneLayout.AvatarFitMode = null;
            else if (layer.Media is not null)
                layer.Media.Item.FitMode = null;
            ApplySelectedLayerFit(mode, scalePercent, fromPresetButton: false);
        });
    }

    /// <summary>
    /// Measures a block of text lines in the bold decor face at <paramref name="size"/> px. With a
    /// line factor of 1 the result is the width of the widest line; with a larger factor it is
    /// the height of the block, lines spaced at size × factor.
    /// </summary>
    private double MeasureText(string[] lines, int size, string font, double lineHeightFactor)
    {
        if (lineHeightFactor > 1)
            return Math.Max(1, lines.Length) * size * lineHeightFactor;
        var typeface = new Typeface(new FontFamily(string.IsNullOrWhiteSpace(font) ? "Segoe UI" : font.Trim()),
            System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal);
        double widest = 0;
        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line)) continue;
            var ft = new FormattedText(line, CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                typeface, size, Brushes.White, 1d);
            widest = Math.Max(widest, ft.WidthIncludingTrailingWhitespace);
        }
        return widest;
    }

    // ----- Diagnostics comment script (WELROVEX_DIAG_COMMENT_SCRIPT) -----

    /// <summary>Script comments whose reply dispatch is still pending.</summary>
    private int _pendingInserts;

    /// <summary>
    /// Reply dispatch of the comment script: the newest feed row gets its AI reply, as the seller's
    /// "reply with AI" gives it.
    /// </summary>
    private Func<CancellationToken, Task> _chatTestDispatchInserts => _ =>
    {
        if (CommentRows.Count > 0)
            ReplyWithAi(CommentRows[0]);
        return Task.CompletedTask;
    };

    /// <summary>
    /// Feeds a comment into the same queue the chat pollers use, so it reaches the feed and the
    /// host's reply logic. Script comments (isReal false) are tagged with source "diag".
    /// </summary>
    private void RecordLiveComment(string author, string text, bool isReal)
    {
        _pendingYoutubeComments.Enqueue(new WelroVex.Studio.Domain.Comments.LiveComment(
            Guid.NewGuid().ToString("N"), author, text,
            Source: isReal ? "live" : "diag",
            ReceivedAt: DateTimeOffset.UtcNow));
        ScheduleCommentFeedFlush();
    }

    /// <summary>True when the comment is exactly one price question ("giá bao nhiêu…").</summary>
    private static bool IsPriceQuestion(string text)
        => WelroVex.Studio.Domain.Host.ReplyIntent.Detect(text) == WelroVex.Studio.Domain.Host.ReplyIntent.Price;

    /// <summary>Moves queued comments into the feed (and the host's reply logic) now, on the UI thread.</summary>
    private async Task FlushCommentsAsync(CancellationToken cancellationToken)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;
        await dispatcher.InvokeAsync(FlushPendingCommentsToFeed, DispatcherPriority.Background, cancellationToken);
    }

    public sealed partial class LiveScriptEditorVm
    {
        /// <summary>Names of the groups holding a video that matches, comma separated ("" when none).</summary>
        private string UsedInGroups(Func<CreateAvatarMediaItemVm, bool> match)
            => string.Join(", ", Groups.Where(g => g.Videos.Any(match))
                .Select(g => g.IsUnassigned ? "Cả phiên" : g.Name));
    }
}

/// <summary>
/// Observable list built once from a finished list (e.g. a combo's options rebuilt on each get),
/// raising no per-item notifications.
/// </summary>
public sealed class CompactObservableCollection<T> : ObservableCollection<T>
{
    public CompactObservableCollection(IEnumerable<T> items) : base(items)
    {
    }
}
