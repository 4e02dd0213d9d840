/*
 * Keeps the live host's text and decor sources in step with the editor's layout, which is stored
 * as fractions of the canvas. For text, it polls a host source until its rendered pixel size stops
 * changing and converts that size to fractions. It then re-anchors the box by its alignment and
 * writes the result to the editor fields, the scene layer and the text document, sending a new
 * transform only when the position moved. Line wrapping measures text with WPF and scales it by
 * `_decorTextMeasureRatio`, a factor that is recalibrated against the host's real width after each
 * sync. Live text refreshes are debounced by a generation counter. Decor images and videos are
 * added or swapped, then placed and shown, with some paths repeating the placement after growing
 * delays.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Application.ModeA;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Script;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Domain.Settings;
using Microsoft.Web.WebView2.Core;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Bumped once per scheduled refresh. A pending refresh runs only if the value it captured
    /// still equals this field, so a newer schedule cancels any older one still waiting.
    /// </summary>
    private int _decorTextRefreshGeneration;
    /// <summary>
    /// Factor from locally measured WPF width to the host's rendered width.
    /// SyncDecorTextBoxToHostAsync sets it, clamped to 0.5..1.5, and wrapping and widest-line
    /// measures multiply by it.
    /// </summary>
    private double _decorTextMeasureRatio;
    /// <summary>
    /// Set while editor fields are assigned in code. ScheduleDecorTextRefresh returns early while
    /// it is true, so those assignments queue no host refresh.
    /// </summary>
    private bool _loadingTextEditor;

    /// <summary>
    /// Does nothing when disconnected. The canvas size is read once and reused for every text.
    /// </summary>
    private async Task FitAllAutoTextBoxesToHostAsync()
    {
        if (!_broadcast.IsConnected)
        {
            return;
        }
        EngineStatus status = await _broadcast.GetStatusAsync(default).ConfigureAwait(true);
        // Blank texts are skipped. The filtered list is copied with ToList, so the loop walks a
        // fixed snapshot across its awaits.
        foreach (TextLayerDocument text in _textLayers.Where(t => !string.IsNullOrWhiteSpace(t.Text)).ToList())
        {
            // Texts that are not box-fit are resized to what the host rendered. Box-fit texts are
            // re-sent instead: the active one through the editor's live path, the others through
            // the basic upsert.
            if (!text.IsBoxFit)
            {
                // Math.Max(1, …) keeps a zero status width or height from reaching the division in
                // the fit.
                await FitAutoTextBoxToHostAsync(text, Math.Max(1, status.Width), Math.Max(1, status.Height)).ConfigureAwait(true);
            }
            else if (string.Equals(text.Id, _activeTextId, StringComparison.OrdinalIgnoreCase))
            {
                await UpsertDecorTextLiveAsync(false).ConfigureAwait(true);
            }
            else
            {
                await UpsertTextItemBasicAsync(text).ConfigureAwait(true);
            }
        }
        // Z order is re-applied when any text in the whole list is box-fit, including blank ones
        // skipped above.
        if (_textLayers.Any(t => t.IsBoxFit))
        {
            await ApplyZOrderLiveAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Polls the source's pixel size up to 10 times, 40 ms apart. Any read error abandons the fit
    /// without changing anything.
    /// </summary>
    private async Task FitAutoTextBoxToHostAsync(TextLayerDocument t, int cw, int ch)
    {
        (int, int) last = (0, 0);
        for (int i = 0; i < 10; i++)
        {
            (int, int) size;
            try
            {
                size = await _broadcast.GetSourceSizeAsync(t.SourceId, default).ConfigureAwait(true);
            }
            catch
            {
                return;
            }
            // Stops once two reads in a row agree and are positive. For example, reads (0,0),
            // (300,80), (300,80) break on the third read with last = (300,80). If the size never
            // settles, last keeps the tenth read.
            if (size.Item1 > 0 && size.Item2 > 0 && size.Item1 == last.Item1 && size.Item2 == last.Item2)
            {
                break;
            }
            last = size;
            await Task.Delay(40).ConfigureAwait(true);
        }
        if (last.Item1 <= 0 || last.Item2 <= 0 || cw <= 0 || ch <= 0)
        {
            return;
        }
        // Pixels become canvas fractions. For example, 300 px on a 1280 px canvas gives 0.234. The
        // clamp keeps each value between 0.005 and the full canvas.
        double normW = Math.Clamp((double)last.Item1 / cw, 0.005, 1d);
        double normH = Math.Clamp((double)last.Item2 / ch, 0.005, 1d);
        // A change below 0.0005 on both axes counts as no change, so the layout is not rewritten.
        if (Math.Abs(normW - t.W) < 0.0005 && Math.Abs(normH - t.H) < 0.0005)
        {
            return;
        }
        double normX = t.X;
        // Re-anchors to the alignment: center keeps the midpoint, right keeps the right edge, and
        // anything else keeps X. For example, X 0.1, W 0.4 shrinking to 0.2 with center gives X
        // 0.2.
        if (string.Equals(t.Align, "center", StringComparison.OrdinalIgnoreCase))
        {
            normX += (t.W - normW) / 2d;
        }
        else if (string.Equals(t.Align, "right", StringComparison.OrdinalIgnoreCase))
        {
            normX += t.W - normW;
        }
        // Clamps the box inside the canvas. Max(0, …) keeps the upper bound from going below zero.
        normX = Math.Clamp(normX, 0d, Math.Max(0d, 1d - normW));
        double normY = Math.Clamp(t.Y, 0d, Math.Max(0d, 1d - normH));
        // Compared against the old X and Y before they are overwritten just below.
        bool moved = Math.Abs(normX - t.X) > 0.0005 || Math.Abs(normY - t.Y) > 0.0005;
        t.X = normX;
        t.Y = normY;
        t.W = normW;
        t.H = normH;
        // Editor mirror fields change only for the active text. `_suppressTextNormRefresh` is held
        // true during the assignments and reset in finally, even if a setter throws.
        if (string.Equals(t.Id, _activeTextId, StringComparison.OrdinalIgnoreCase))
        {
            _suppressTextNormRefresh = true;
            try
            {
                DecorTextNormW = normW;
                DecorTextNormH = normH;
                DecorTextNormX = normX;
                DecorTextNormY = normY;
            }
            finally
            {
                _suppressTextNormRefresh = false;
            }
        }
        // The scene layer is matched by Key, ignoring case. A missing layer is skipped.
        SceneLayerVm layer = SceneLayers.FirstOrDefault(l => string.Equals(l.Key, t.Key, StringComparison.OrdinalIgnoreCase));
        if (layer != null)
        {
            layer.NormX = normX;
            layer.NormY = normY;
            layer.NormW = normW;
            layer.NormH = normH;
        }
        // The host transform is sent only when the position moved; a size change alone updates
        // local state only. The position is converted back to pixels, and errors are ignored.
        if (moved)
        {
            try
            {
                await SetTurnedTransformAsync(new SetTransformRequest(t.SourceId, normX * cw, normY * ch, 0d, 0d, 0d, null, null), default).ConfigureAwait(true);
            }
            catch
            {
            }
        }
        RequestPreviewLayerChromeRefresh?.Invoke();
        PersistSceneLayout();
    }

    /// <summary>
    /// An unknown key is a no-op.
    /// </summary>
    private void RemoveTextItem(string key)
    {
        TextLayerDocument text = TextByKey(key);
        if (text == null)
        {
            return;
        }
        bool wasActive = string.Equals(text.Id, _activeTextId, StringComparison.OrdinalIgnoreCase);
        if (wasActive)
        {
            // The active text's pending editor edits are saved into its document before the
            // document is dropped.
            SaveActiveTextFromEditor();
        }
        LayerAnims.RemoveAll(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
        _textLayers.Remove(text);
        // The source id is copied to a local for the background removal below.
        string sourceId = text.SourceId;
        _textHostPresent.Remove(sourceId);
        if (_broadcast.IsConnected)
        {
            // Host removal runs fire-and-forget and ignores errors, so local state does not wait
            // for the host.
            Task.Run(async () =>
            {
                try
                {
                    await _broadcast.RemoveSourceAsync(sourceId, default).ConfigureAwait(false);
                }
                catch
                {
                }
            });
        }
        // If the removed text was active, the editor loads the first remaining text. If none
        // remain, the editor is cleared under `_loadingTextEditor`, so no refresh is queued, and
        // the active id resets to "text".
        if (wasActive)
        {
            if (_textLayers.Count > 0)
            {
                LoadTextIntoEditor(_textLayers[0]);
            }
            else
            {
                _loadingTextEditor = true;
                try
                {
                    DecorText = "";
                    ShowDecorText = false;
                }
                finally
                {
                    _loadingTextEditor = false;
                }
                _activeTextId = "text";
            }
        }
        RebuildSceneLayers();
        RefreshTextFrameLists();
        PersistSceneLayout();
    }

    /// <summary>
    /// Measures one line in bold at the given size, using the current UI culture and 1 pixel per
    /// DIP, including trailing spaces. Empty input gives 0. A null font means the editor font, and
    /// a blank font means Segoe UI.
    /// </summary>
    private double MeasureDecorTextLineWpf(string s, int fontSize, string font = null)
    {
        if (string.IsNullOrEmpty(s))
        {
            return 0d;
        }
        if (font == null)
        {
            font = DecorTextFont;
        }
        var typeface = new Typeface(new FontFamily(string.IsNullOrWhiteSpace(font) ? "Segoe UI" : font.Trim()), System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal);
        return new FormattedText(s, CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, typeface, fontSize, Brushes.White, 1d).WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Returns the width, on a 720-wide scale, that text can use before it reaches the canvas edge
    /// it grows toward. A null t reads the editor fields instead of a document.
    /// </summary>
    private double DecorTextRoomPx(TextLayerDocument t = null)
    {
        double x = Math.Clamp(t?.X ?? DecorTextNormX, 0d, 1d);
        double w = Math.Clamp(t?.W ?? DecorTextNormW, 0d, 1d);
        string align = (t?.Align ?? DecorTextAlign)?.ToLowerInvariant();
        double room;
        // Right-aligned text grows leftward from X+W. Centered text gets twice the distance from
        // its midpoint to the nearer edge. Any other or null alignment grows rightward from X.
        switch (align)
        {
            case "right":
                room = x + w;
                break;
            case "center":
                room = 2d * Math.Min(x + w / 2d, 1d - (x + w / 2d));
                break;
            default:
                room = 1d - x;
                break;
        }
        bool outline = t == null ? DecorTextOutline : t.Outline;
        int outlineSize = t?.OutlineSize ?? DecorTextOutlineSize;
        int outlinePx = outline ? Math.Max(0, outlineSize) * 2 : 0;
        // 2% margin, minus the outline on both sides. For example, left-aligned with X 0.25 and
        // outline 3 gives 0.75*720*0.98 - 6 = 523.2.
        return room * 720d * 0.98 - outlinePx;
    }

    /// <summary>
    /// Widest line of the editor text, scaled to host pixels. CRLF and CR are turned into LF and
    /// each line is trimmed before measuring. Empty text yields one empty line, so the result is 0.
    /// </summary>
    private double MeasureDecorTextWidestPx(int fontSize)
    {
        return (DecorText ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n', StringSplitOptions.None)
            .Select(l => MeasureDecorTextLineWpf(l.Trim(), fontSize, null))
            .DefaultIfEmpty(0d)
            .Max() * _decorTextMeasureRatio;
    }

    /// <summary>
    /// Word-wraps each '\n'-separated line to the room of the box. The room never drops below 1.5
    /// times the font size.
    /// </summary>
    private string WrapDecorTextToFrame(string text, int fontSize, TextLayerDocument t = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        double room = Math.Max(fontSize * 1.5, DecorTextRoomPx(t));
        double ratio = _decorTextMeasureRatio;
        double Measure(string p)
        {
            // t?.Font is null when t is null, which makes the measure use the editor font.
            return MeasureDecorTextLineWpf(p, fontSize, t?.Font) * ratio;
        }
        var lines = new List<string>();
        foreach (string line in text.Split('\n', StringSplitOptions.None))
        {
            // A line that fits, including an empty one, is kept whole.
            if (Measure(line) <= room)
            {
                lines.Add(line);
                continue;
            }
            string current = "";
            // Greedy packing: words join current while the joined text fits. Consecutive spaces
            // produce empty words, which add a space each.
            foreach (string word in line.Split(' ', StringSplitOptions.None))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (Measure(candidate) <= room)
                {
                    current = candidate;
                    continue;
                }
                // When the next word does not fit, current is pushed as a line. The word is then
                // rebuilt character by character into a fresh current, so a word wider than the
                // room splits across lines and its tail starts the next line.
                if (current.Length > 0)
                {
                    lines.Add(current);
                }
                current = "";
                foreach (char ch in word)
                {
                    if (current.Length > 0 && Measure(current + ch) > room)
                    {
                        lines.Add(current);
                        current = "";
                    }
                    current += ch;
                }
            }
            // The last piece is always added, even when empty.
            lines.Add(current);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Same settle-polling as the auto fit, but only 6 tries, on the active text's source.
    /// </summary>
    private async Task SyncDecorTextBoxToHostAsync(int cw, int ch)
    {
        (int, int) last = (0, 0);
        for (int i = 0; i < 6; i++)
        {
            (int, int) size;
            try
            {
                size = await _broadcast.GetSourceSizeAsync(ActiveTextSourceId, default).ConfigureAwait(true);
            }
            catch
            {
                return;
            }
            if (size.Item1 > 0 && size.Item2 > 0 && size.Item1 == last.Item1 && size.Item2 == last.Item2)
            {
                break;
            }
            last = size;
            await Task.Delay(40).ConfigureAwait(true);
        }
        if (last.Item1 <= 0 || last.Item2 <= 0)
        {
            return;
        }
        // Widest line of the text last sent, measured at the size it was sent with and without the
        // ratio.
        double widest = _decorTextLastSent.Split('\n', StringSplitOptions.None)
            .Select(l => MeasureDecorTextLineWpf(l, _decorTextLastSentSize, null))
            .DefaultIfEmpty(0d)
            .Max();
        int outlinePx = DecorTextOutline ? Math.Max(0, DecorTextOutlineSize) * 2 : 0;
        // Recalibrates only when that width exceeds 20 px. For example, a host width of 540 px, no
        // outline and a local width of 600 px give a ratio of 0.9.
        if (widest > 20d)
        {
            double ratio = Math.Clamp((last.Item1 - outlinePx) / widest, 0.5, 1.5);
            double previous = _decorTextMeasureRatio;
            _decorTextMeasureRatio = ratio;
            // A relative change above 5% queues a refresh after 60 ms, which re-sends the text
            // measured with the new ratio.
            if (Math.Abs(ratio - previous) / previous > 0.05)
            {
                ScheduleDecorTextRefresh(60);
            }
        }
        double normW = Math.Clamp((double)last.Item1 / cw, 0.005, 1d);
        double normH = Math.Clamp((double)last.Item2 / ch, 0.005, 1d);
        if (Math.Abs(normW - DecorTextNormW) < 0.0005 && Math.Abs(normH - DecorTextNormH) < 0.0005)
        {
            return;
        }
        double oldW = DecorTextNormW;
        double normX = DecorTextNormX;
        // Re-anchoring needs a usable old width; at 0.001 or below, X is kept as is.
        if (oldW > 0.001)
        {
            if (string.Equals(DecorTextAlign, "center", StringComparison.OrdinalIgnoreCase))
            {
                normX += (oldW - normW) / 2d;
            }
            else if (string.Equals(DecorTextAlign, "right", StringComparison.OrdinalIgnoreCase))
            {
                normX += oldW - normW;
            }
        }
        normX = Math.Clamp(normX, 0d, Math.Max(0d, 1d - normW));
        double normY = Math.Clamp(DecorTextNormY, 0d, Math.Max(0d, 1d - normH));
        bool moved = Math.Abs(normX - DecorTextNormX) > 0.0005 || Math.Abs(normY - DecorTextNormY) > 0.0005;
        // The editor fields, the active scene layer and the active text document all receive the
        // same four values.
        _suppressTextNormRefresh = true;
        try
        {
            DecorTextNormW = normW;
            DecorTextNormH = normH;
            DecorTextNormX = normX;
            DecorTextNormY = normY;
        }
        finally
        {
            _suppressTextNormRefresh = false;
        }
        SceneLayerVm layer = ActiveTextLayer;
        if (layer != null)
        {
            layer.NormX = normX;
            layer.NormY = normY;
            layer.NormW = normW;
            layer.NormH = normH;
        }
        TextLayerDocument text = TextByKey(ActiveTextKey);
        if (text != null)
        {
            text.X = normX;
            text.Y = normY;
            text.W = normW;
            text.H = normH;
        }
        if (moved)
        {
            try
            {
                await SetTurnedTransformAsync(new SetTransformRequest(ActiveTextSourceId, normX * cw, normY * ch, 0d, 0d, 0d, null, null), default).ConfigureAwait(true);
            }
            catch
            {
            }
        }
        PersistSceneLayout();
        RequestPreviewLayerChromeRefresh?.Invoke();
    }

    /// <summary>
    /// Tries to place a text source after 80, 200 and 500 ms, which is 780 ms in total. It stops on
    /// the first success, and also when the host disconnects or the source is no longer in
    /// `_textHostPresent`. x and y are pixels.
    /// </summary>
    private async Task NudgeDecorTextTransformAsync(string sourceId, double x, double y)
    {
        try
        {
            foreach (int delay in new[] { 80, 200, 500 })
            {
                await Task.Delay(delay).ConfigureAwait(true);
                if (!_broadcast.IsConnected || !_textHostPresent.Contains(sourceId))
                {
                    return;
                }
                try
                {
                    await SetTurnedTransformAsync(new SetTransformRequest(sourceId, x, y, 0d, 0d, 0d, null, null), default).ConfigureAwait(true);
                    return;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Debounce entry point, with a default delay of 220 ms. It is skipped while the editor is
    /// loading or the host is disconnected. The returned task is discarded.
    /// </summary>
    private void ScheduleDecorTextRefresh(int delayMs = 220)
    {
        if (_loadingTextEditor || !_broadcast.IsConnected)
        {
            return;
        }
        int generation = Interlocked.Increment(ref _decorTextRefreshGeneration);
        _ = RunDecorTextRefreshAsync(generation, delayMs);
    }

    /// <summary>
    /// For example, calls at 0 ms and 100 ms with 220 ms delays give generations 1 and 2. The first
    /// wakes at 220 ms, sees 2, and exits; only the second runs, at 320 ms.
    /// </summary>
    private async Task RunDecorTextRefreshAsync(int generation, int delayMs)
    {
        try
        {
            // ConfigureAwait(false) resumes on the thread pool, so the live upsert is marshalled
            // back onto the WPF dispatcher below.
            await Task.Delay(delayMs).ConfigureAwait(false);
            if (generation != _decorTextRefreshGeneration)
            {
                return;
            }
            System.Windows.Threading.Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }
            await dispatcher.InvokeAsync<Task>(async () =>
            {
                // Generation and connection are checked again on the dispatcher, because either
                // may change while the call waits in the queue.
                if (generation != _decorTextRefreshGeneration)
                {
                    return;
                }
                if (!_broadcast.IsConnected)
                {
                    return;
                }
                await UpsertDecorTextLiveAsync(false).ConfigureAwait(true);
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only when a new source was created. A successful SetVisible call is used as the
    /// sign that the source already exists.
    /// </summary>
    private async Task<bool> AddDecorImageSourceAsync(string mediaPath, string sourceId)
    {
        bool exists = false;
        try
        {
            await _broadcast.SetVisibleAsync(sourceId, true, default).ConfigureAwait(false);
            exists = true;
        }
        catch
        {
        }
        if (exists)
        {
            try
            {
                // An existing source gets its file swapped and returns false. If the swap throws,
                // the source is removed and added again and true is returned. Errors from that
                // removal or re-add reach the caller.
                await _broadcast.ReplaceMediaAsync(new ReplaceMediaRequest(sourceId, mediaPath, false, false), default).ConfigureAwait(false);
            }
            catch
            {
                await _broadcast.RemoveSourceAsync(sourceId, default).ConfigureAwait(false);
                await _broadcast.AddImageAsync(new AddImageRequest(sourceId, mediaPath, false), default).ConfigureAwait(false);
                return true;
            }
            return false;
        }
        await _broadcast.AddImageAsync(new AddImageRequest(sourceId, mediaPath, false), default).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Puts one decor card on the live host now: adds its source, or swaps the file of the source
    /// already there, then applies its look and places it. <paramref name="path"/> is the file to
    /// show (e.g. a dynamic TVC file); null uses the card's dynamic file, else its own file.
    /// <paramref name="restartPlayback"/> false leaves a video's playback as it is; null or true
    /// (re)starts it. Errors from adding or swapping the source reach the caller.
    /// </summary>
    private async Task AddDecorLayerLiveAsync(MediaCardVm card, string? path = null, bool? restartPlayback = null)
    {
        // Nothing happens when disconnected or when the card resolves to no source id.
        var sourceId = ResolveDecorSourceId(card);
        if (!_broadcast.IsConnected || string.IsNullOrWhiteSpace(sourceId))
        {
            return;
        }
        var file = path ?? DynamicTvcPathOf(card) ?? card.LocalPath;
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
        {
            return;
        }
        // The card's own file keeps the card's kind; another file (a dynamic TVC) has the kind of
        // the sticker's TVC.
        bool isVideo = string.Equals(file, card.LocalPath, StringComparison.OrdinalIgnoreCase)
            ? card.IsVideo
            : DynamicTvcKindOf(card) == "video";
        bool play = restartPlayback != false;
        bool added;
        if (isVideo)
        {
            // For video, whether the source is new depends on SourceLikelyExistsAsync. A new
            // source is added and muted; an existing one has its file replaced, with AutoPlay
            // following play.
            added = !await SourceLikelyExistsAsync(sourceId).ConfigureAwait(true);
            if (added)
            {
                // New decor videos loop muted, as in the scene sync.
                await _broadcast.AddVideoAsync(new AddVideoRequest(sourceId, file, Loop: true)).ConfigureAwait(true);
                try { await _broadcast.SetMutedAsync(sourceId, true).ConfigureAwait(true); } catch { }
            }
            else
            {
                await _broadcast.ReplaceMediaAsync(new ReplaceMediaRequest(sourceId, file, Loop: true, AutoPlay: play)).ConfigureAwait(true);
            }
            if (play)
            {
                try { await _broadcast.PlayAsync(sourceId).ConfigureAwait(true); } catch { }
            }
        }
        else
        {
            added = await AddDecorImageSourceAsync(file, sourceId).ConfigureAwait(true);
        }
        // Records which file is now bound to this source id.
        _hostBoundPathBySourceId[sourceId] = file;
        // force is true only when the source was just created.
        await ApplyLayerLookAsync(sourceId, LookFor(card), force: added).ConfigureAwait(true);

        // Backgrounds cover the canvas; other layers go to the card's position.
        var layer = new DecorLayer
        {
            SourceId = sourceId,
            Path = file,
            IsVideo = isVideo,
            Visible = card.Visible,
            IsBackground = card.IsBackground,
            X = card.Item.NormX,
            Y = card.Item.NormY,
            W = card.Item.NormW,
            H = card.Item.NormH,
        };
        // Backgrounds get the cover layout and their visibility, with errors ignored, and no
        // transform.
        if (layer.IsBackground)
        {
            try
            {
                await ModeABroadcastOrchestrator.EnsureLayoutAsync(_broadcast, sourceId, "cover", default).ConfigureAwait(true);
                await _broadcast.SetVisibleAsync(sourceId, layer.Visible && !IsHostSourceRuleHidden(sourceId), default).ConfigureAwait(true);
            }
            catch
            {
            }
            return;
        }
        // Other layers are placed with a single attempt and no retry loop.
        await NudgeDecorTransformOnceAsync(layer).ConfigureAwait(true);
    }

    /// <summary>
    /// Places a layer and shows or hides it, repeating after 0, 80, 200, 400, 800, 1500 and 2800
    /// ms, about 5.8 s in total. All errors are swallowed.
    /// </summary>
    private async Task NudgeDecorTransformAsync(DecorLayer layer)
    {
        if (string.IsNullOrWhiteSpace(layer.SourceId))
        {
            return;
        }
        try
        {
            EngineStatus status = await _broadcast.GetStatusAsync(default).ConfigureAwait(true);
            int width = Math.Max(1, status.Width);
            int height = Math.Max(1, status.Height);
            double x = layer.X * width;
            double y = layer.Y * height;
            // A width or height of 0.01 or less falls back to 0.28, and the result is clamped to
            // 0.04..8 canvas widths or heights. For example, W 0 on a 1920 px canvas gives 537.6
            // px.
            double w = Math.Clamp(layer.W > 0.01 ? layer.W : 0.28, 0.04, 8d) * width;
            double h = Math.Clamp(layer.H > 0.01 ? layer.H : 0.28, 0.04, 8d) * height;
            foreach (int delay in new[] { 0, 80, 200, 400, 800, 1500, 2800 })
            {
                if (delay > 0)
                {
                    await Task.Delay(delay).ConfigureAwait(true);
                }
                try
                {
                    await ModeABroadcastOrchestrator.EnsureTransformAsync(_broadcast, layer.SourceId, x, y, w, h, default, TurnOfSource(layer.SourceId)).ConfigureAwait(true);
                    await _broadcast.SetVisibleAsync(layer.SourceId, layer.Visible && !IsHostSourceRuleHidden(layer.SourceId), default).ConfigureAwait(true);
                    // An image stops after its first successful pass. A video does not stop early,
                    // so every delay re-applies its transform and visibility, up to 7 times.
                    if (!layer.IsVideo)
                    {
                        return;
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs after entering the mode: it ensures all overlays, then places the avatar and each decor
    /// layer. Failures in each step are swallowed, so later steps still run.
    /// </summary>
    private async Task NudgeOverlaysAfterEnterAsync()
    {
        if (!_broadcast.IsConnected)
        {
            return;
        }
        try
        {
            ModeASession session = BuildModeASession();
            AssignSessionDecorSourceIds(session);
            try
            {
                await ModeABroadcastOrchestrator.EnsureOverlaysAsync(session, _broadcast, CancellationToken.None, true, true).ConfigureAwait(true);
                string lastError = LastError ?? "";
                // After the overlay pass, LastError is cleared if it contains any of these
                // connection or preview message fragments.
                if (lastError.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase)
                    || lastError.Contains("actively refused", StringComparison.OrdinalIgnoreCase)
                    || lastError.Contains("Preview unavailable", StringComparison.OrdinalIgnoreCase)
                    || lastError.Contains("Không xem được preview", StringComparison.OrdinalIgnoreCase))
                {
                    LastError = "";
                }
            }
            catch
            {
            }
            // The avatar is placed only when both its width and height exceed 0.01. Playback is
            // then attempted, and any error is ignored.
            if (session.AvatarW > 0.01 && session.AvatarH > 0.01)
            {
                try
                {
                    EngineStatus status = await _broadcast.GetStatusAsync(default).ConfigureAwait(true);
                    int width = Math.Max(1, status.Width);
                    int height = Math.Max(1, status.Height);
                    double x = session.AvatarX * width;
                    double y = session.AvatarY * height;
                    double w = Math.Clamp(session.AvatarW, 0.04, 8d) * width;
                    double h = Math.Clamp(session.AvatarH, 0.04, 8d) * height;
                    await ModeABroadcastOrchestrator.EnsureTransformAsync(_broadcast, "avatar", x, y, w, h, default, TurnOfSource("avatar")).ConfigureAwait(true);
                    await _broadcast.SetVisibleAsync("avatar", session.AvatarVisible, default).ConfigureAwait(true);
                    try
                    {
                        await _broadcast.PlayAsync("avatar", default).ConfigureAwait(true);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            }
            foreach (DecorLayer layer in session.GetValidDecorLayers())
            {
                if (string.IsNullOrWhiteSpace(layer.SourceId))
                {
                    continue;
                }
                // Backgrounds get the cover layout and visibility only.
                if (layer.IsBackground)
                {
                    try
                    {
                        await ModeABroadcastOrchestrator.EnsureLayoutAsync(_broadcast, layer.SourceId, "cover", default).ConfigureAwait(true);
                        await _broadcast.SetVisibleAsync(layer.SourceId, layer.Visible && !IsHostSourceRuleHidden(layer.SourceId), default).ConfigureAwait(true);
                    }
                    catch
                    {
                    }
                    continue;
                }
                // Each other layer is placed once right away. The delayed retry loop is then
                // started without awaiting it, so the loop moves on to the next layer.
                await NudgeDecorTransformOnceAsync(layer).ConfigureAwait(true);
                _ = NudgeDecorTransformAsync(layer);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A single placement and visibility pass, using the same sizing rules as the retry loop. All
    /// errors are swallowed.
    /// </summary>
    private async Task NudgeDecorTransformOnceAsync(DecorLayer layer)
    {
        if (string.IsNullOrWhiteSpace(layer.SourceId))
        {
            return;
        }
        try
        {
            EngineStatus status = await _broadcast.GetStatusAsync(default).ConfigureAwait(true);
            int width = Math.Max(1, status.Width);
            int height = Math.Max(1, status.Height);
            double x = layer.X * width;
            double y = layer.Y * height;
            double w = Math.Clamp(layer.W > 0.01 ? layer.W : 0.28, 0.04, 8d) * width;
            double h = Math.Clamp(layer.H > 0.01 ? layer.H : 0.28, 0.04, 8d) * height;
            await ModeABroadcastOrchestrator.EnsureTransformAsync(_broadcast, layer.SourceId, x, y, w, h, default, TurnOfSource(layer.SourceId)).ConfigureAwait(true);
            await _broadcast.SetVisibleAsync(layer.SourceId, layer.Visible && !IsHostSourceRuleHidden(layer.SourceId), default).ConfigureAwait(true);
        }
        catch
        {
        }
    }
}
