/*
 * Part of the shell view model that links the session's decor layers and text and frame boxes to
 * canvas geometry, and builds the playlist for a live script session. Applying a script sets the
 * host mode, reply mode and normalized play order, then rebuilds the voice rows.
 * RebuildSessionClipRows splits _sessionClips into script rows and realtime rows and gives each
 * clip a code. On each playback switch, MarkCurrentClipRow or MarkCurrentVoiceLine sets the
 * IsCurrent flags, the playlist title, the now-playing labels and the diagram marker. These steps
 * share _sessionPlayOrder, _lastScriptClipRow, _sessionClipCodes and _voiceScriptLines, and the
 * mark methods only work after the rows have been rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Localization;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Localization;
using WelroVex.Studio.Services;
using Microsoft.Web.WebView2.Core;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Application = System.Windows.Application;
using FontFamily = System.Windows.Media.FontFamily;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using ColorConverter = System.Windows.Media.ColorConverter;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Clipboard = System.Windows.Clipboard;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using MediaPlayer = System.Windows.Media.MediaPlayer;
using Microsoft.Win32;
using CheckBox = System.Windows.Controls.CheckBox;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Keyboard = System.Windows.Input.Keyboard;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using ListView = System.Windows.Controls.ListView;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Panel = System.Windows.Controls.Panel;
using ToolTip = System.Windows.Controls.ToolTip;
using Path = System.IO.Path;
using Orientation = System.Windows.Controls.Orientation;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Separator = System.Windows.Controls.Separator;
using MediaCardVm = WelroVex.Studio.ViewModels.MediaCardVm;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Window = System.Windows.Window;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Session decor paths → stable Web Library SourceIds.
    /// Root layers may repeat the same path — match greedily.
    /// </summary>
    private void AssignSessionDecorSourceIds(ModeASession session)
    {
        // Library-only cards can never be bound to a layer; every other decor card can be matched
        // once.
        var pool = DecorLibrary
            .Where(c => !c.Item.IsLibraryOnly)
            .ToList();

        foreach (var layer in session.DecorLayers)
        {
            // A layer without a path keeps whatever SourceId it already has.
            if (string.IsNullOrWhiteSpace(layer.Path))
                continue;

            // A card matches only when its background flag is the same and its local path is
            // equal, ignoring case.
            var idx = pool.FindIndex(c =>
                c.IsBackground == layer.IsBackground
                && string.Equals(c.LocalPath, layer.Path, StringComparison.OrdinalIgnoreCase));

            if (idx < 0)
            {
                // An existing SourceId survives a failed match; the orphan placeholder is written
                // only when the layer had none.
                if (string.IsNullOrWhiteSpace(layer.SourceId))
                    layer.SourceId = layer.IsBackground ? "decor_bg_orphan" : "decor_orphan";
                continue;
            }

            var card = pool[idx];
            // The card is removed once used, so a second layer with the same path binds to the
            // next card with that path; once those run out, later layers fall into the no-match
            // branch.
            pool.RemoveAt(idx);

            // If the resolved id is blank, the layer keeps its previous SourceId and is not
            // blanked.
            var sid = ResolveDecorSourceId(card);
            if (!string.IsNullOrWhiteSpace(sid))
                layer.SourceId = sid;
        }
    }

    /// <summary>
    /// Returns true if reading the media state succeeds. Otherwise, when allowed, it tries to make
    /// the source visible as a second probe, which has the side effect of showing it. Any exception
    /// from either call counts as a miss, and both awaits resume on the captured context.
    /// </summary>
    private async Task<bool> SourceLikelyExistsAsync(string sourceId, bool allowVisibleProbe = true)
    {
        try
        {
            await _broadcast.GetMediaStateAsync(sourceId).ConfigureAwait(true);
            return true;
        }
        catch
        {
            if (!allowVisibleProbe)
                return false;

            try
            {
                await _broadcast.SetVisibleAsync(sourceId, true).ConfigureAwait(true);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    private void FitDecorTextNormsToContent()
    {
        // There are three early exits: empty text, box fit mode and a present text host. In each
        // of them the current norms stay unchanged.
        var raw = (DecorText ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return;
        if (DecorTextFitIsBox)
            return;
        // WYSIWYG-bekannte OBS-Textquelle: Größe kommt vom Editor, Auto-Fit würde nur OBS zoomen.
        if (_decorTextHostPresent)
            return;

        // A font size of zero or below falls back to 42, and a blank font name falls back to Segoe
        // UI.
        var size = DecorTextFontSize > 0 ? DecorTextFontSize : 42;
        var family = string.IsNullOrWhiteSpace(DecorTextFont) ? "Segoe UI" : DecorTextFont.Trim();

        try
        {
            // Text is measured in bold, so the box is sized for the widest weight rather than the
            // weight actually set.
            var typeface = new Typeface(
                new FontFamily(family),
                FontStyles.Normal,
                FontWeights.Bold,
                FontStretches.Normal);

            // Without a main window, or if the DPI lookup throws, measurement uses 1.0 pixels per
            // DIP.
            var dpi = 1.0;
            try
            {
                if (System.Windows.Application.Current?.MainWindow is { } mw)
                    dpi = VisualTreeHelper.GetDpi(mw).PixelsPerDip;
            }
            catch { /* ignore */ }

            var formatted = new FormattedText(
                raw,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                size,
                System.Windows.Media.Brushes.White,
                dpi);

            // The outline needs more room, so the padding is 10 on each side instead of 4.
            // Example: text 200 wide with an outline gives px = 220.
            var pad = DecorTextOutline ? 10.0 : 4.0;
            var px = formatted.WidthIncludingTrailingWhitespace + pad * 2;
            var py = formatted.Height + pad * 2;

            // Pixel sizes are clamped against a 720×1280 canvas: width from 12 to 691.2 and height
            // from 12 to 640.
            px = Math.Clamp(px, 12, 720 * 0.96);
            py = Math.Clamp(py, 12, 1280 * 0.5);

            // Conversion to fractions of the canvas. Example: px 220 gives 220/720 ≈ 0.306; py 76
            // gives 76/1280 ≈ 0.059. Height is capped at 0.45 even though py may reach 0.5 of the
            // canvas.
            var newW = Math.Clamp(px / 720, 0.02, 0.96);
            var newH = Math.Clamp(py / 1280, 0.015, 0.45);

            var newX = DecorTextNormX;
            var newY = DecorTextNormY;
            // Moves the box left so its right edge stays at or below 0.99, but never left of 0.01.
            // Example: X 0.8 and W 0.3 give X 0.69.
            if (newX + newW > 0.99)
                newX = Math.Max(0.01, 0.99 - newW);
            if (newY + newH > 0.99)
                newY = Math.Max(0.01, 0.99 - newH);

            // The flag covers all four assignments and is reset in finally, so a setter that
            // throws cannot leave it set.
            _suppressTextNormRefresh = true;
            try
            {
                DecorTextNormW = newW;
                DecorTextNormH = newH;
                DecorTextNormX = newX;
                DecorTextNormY = newY;
            }
            finally
            {
                _suppressTextNormRefresh = false;
            }

            // Mirrors the new geometry onto the active text layer so the layer and the bound
            // properties agree.
            var tl = ActiveTextLayer;
            if (tl is not null)
            {
                tl.NormX = DecorTextNormX;
                tl.NormY = DecorTextNormY;
                tl.NormW = DecorTextNormW;
                tl.NormH = DecorTextNormH;
            }
        }
        catch
        {
            // Layout-Info fehlt — bestehende Norms beibehalten
        }
    }

    /// <summary>
    /// Only the first frame layer is updated. A negative X or Y means no position yet, and the
    /// frame is then placed bottom-right with a 0.03 margin. Example: W 0.3 gives X 0.67.
    /// </summary>
    private void SyncFrameLayerNorms()
    {
        var frame = SceneLayers.FirstOrDefault(l => l.IsFrame);
        if (frame is null) return;
        frame.NormW = DecorFrameNormW;
        frame.NormH = DecorFrameNormH;
        if (DecorFrameNormX < 0 || DecorFrameNormY < 0)
        {
            DecorFrameNormX = Math.Max(0, 1.0 - DecorFrameNormW - 0.03);
            DecorFrameNormY = Math.Max(0, 1.0 - DecorFrameNormH - 0.03);
        }
        frame.NormX = DecorFrameNormX;
        frame.NormY = DecorFrameNormY;
    }

    // ── Live-Skript (Session) ─────────────────────────────────────────

    /// <summary>Template catalog for the Live-Skript panel.</summary>
    public IReadOnlyList<LiveScriptTemplateVm> LiveScriptTemplates { get; } = LiveScriptTemplateVm.Catalog;

    /// <summary>
    /// Shuffle is allowed in every mode, but cycle and clip reply only outside lipsync. Anything
    /// else, including null, becomes sequential. Example: cycle in a lipsync script gives
    /// sequential.
    /// </summary>
    internal static string NormalizePlayOrder(string? order, bool lipsync) => order switch
    {
        PlayOrderShuffle => PlayOrderShuffle,
        PlayOrderCycle when !lipsync => PlayOrderCycle,
        PlayOrderClipReply when !lipsync => PlayOrderClipReply,
        _ => PlayOrderSequential,
    };

    /// <summary>
    /// A clip is in the playlist unless it is hidden, belongs to a hidden product, or is a promo or
    /// AI reply whose kind is turned off in the script's AI settings.
    /// </summary>
    internal static bool IsPlaylistClip(RemoteLiveScript script, RemoteLiveScriptClip clip) =>
        !clip.Hidden
        && !IsHiddenProductClip(script, clip)
        && !(script.Ai?.DisablePromoReply == true && clip.Kind == "reply_promo")
        && !(script.Ai?.DisableAiReply == true && clip.Kind == "reply_ai");

    /// <summary>
    /// A clip without a ProductId is never hidden here, and a null hidden list counts as empty.
    /// </summary>
    internal static bool IsHiddenProductClip(RemoteLiveScript script, RemoteLiveScriptClip clip) =>
        clip.ProductId is { } productId
        && (script.HiddenProductIds ?? Array.Empty<Guid>()).Contains(productId);

    internal static IReadOnlyList<RemoteLiveScriptClip> PlaylistClips(RemoteLiveScript script)
    {
        // If filtering removes every clip, the full unfiltered list is returned, so the playlist
        // is empty only when the script has no clips at all.
        var all = script.Clips.Where(c => IsPlaylistClip(script, c)).ToList();
        return all.Count > 0 ? all : script.Clips;
    }

    // ── Session-Tab (haengt vom Live-Skript ab) ────────────────────────

    /// <summary>Geladene Videos des Skripts, in der Reihenfolge der ComboBox.</summary>
    public ObservableCollection<SessionClipRowVm> SessionClipRows { get; } = new();

    /// <summary>Geladene Standard-Clips für Live Run (idle + sequence).</summary>
    public ObservableCollection<SessionClipRowVm> SessionRealtimeClipRows { get; } = new();

    public bool SessionRealtimeClipRowsEmpty => SessionRealtimeClipRows.Count == 0;

    /// <summary>
    /// Silent clips, idle clips and sequence-only kinds count as realtime; RebuildSessionClipRows
    /// puts them in SessionRealtimeClipRows instead of the script rows.
    /// </summary>
    internal static bool IsRealtimeClip(SessionClipInfo clip) =>
        clip.IsSilent
        || clip.Kind == "idle"
        || ReplyClipPlanner.IsSequenceOnly(clip.Kind);

    /// <summary>Geladene TTS-Zeilen des Skripts mit WAV.</summary>
    public ObservableCollection<VoiceLineRowVm> VoiceLineRows { get; } = new();

    /// <summary>
    /// With a loaded script the label follows the script's mode; without one it follows the current
    /// host mode.
    /// </summary>
    public string SessionPlayModeLabel => _localizer[
        _sessionLiveScript is not null
            ? _sessionLiveScript.Mode == AvatarModeLipsync ? "Live_PlayModeLipsync" : "Live_PlayModeProductVideo"
            : HostModeIsVoice ? "Live_PlayModeVoice" : "Live_PlayModeClip"];

    public string SessionReplyModeLabel => _localizer[ReplyModeIsAuto ? "Live_ReplyAuto" : "Live_ReplyManual"];

    public bool SessionPlayOrderIsShuffle => _sessionPlayOrder == PlayOrderShuffle;
    public bool SessionPlayOrderIsCycle => _sessionPlayOrder == PlayOrderCycle;
    public bool SessionPlayOrderIsClipReply => _sessionPlayOrder == PlayOrderClipReply;
    public string SessionPlayOrderLabel => _localizer[
        SessionPlayOrderIsShuffle ? "Live_OrderShuffle"
        : SessionPlayOrderIsCycle ? "Live_OrderCycle"
        : SessionPlayOrderIsClipReply ? "Live_OrderClipReply"
        : "Live_OrderSequential"];
    public string ChangeScriptTip => string.Format(_localizer["Live_ChangeScriptTip"], SessionLiveScriptName);

    /// <summary>
    /// Sequential is the fallback whenever none of the three other orders is set.
    /// </summary>
    public bool SessionPlayOrderIsSequential => !SessionPlayOrderIsShuffle && !SessionPlayOrderIsCycle && !SessionPlayOrderIsClipReply;

    /// <summary>Anzahl der Videos – aus dem Skript, hilfsweise der geladenen Liste.</summary>
    public int SessionVideoCount => _sessionLiveScript?.Clips.Count ?? _sessionClips.Count;

    public bool SessionClipRowsEmpty => SessionClipRows.Count == 0;
    public bool VoiceLineRowsEmpty => VoiceLineRows.Count == 0;

    /// <summary>"Playlist (n/m)" — aktuelle Position, sobald das Run läuft.</summary>
    public string PlaylistTitle
    {
        get
        {
            var name = _localizer["Live_Playlist"];

            if (HostModeIsClip)
            {
                var total = SessionClipRows.Count;
                // TakeWhile counts the rows before the first current one, so the result is that
                // row's 1-based position. With no current row it equals total + 1, and the next
                // check turns that into 0. Example: 5 rows with the third current gives (3/5);
                // none current gives (5).
                var cur = SessionClipRows.TakeWhile(r => !r.IsCurrent).Count() + 1;
                if (cur > total)
                    cur = 0; // kein Clip markiert

                return total == 0 ? name : cur > 0 ? $"{name} ({cur}/{total})" : $"{name} ({total})";
            }

            // Voice mode uses the same position logic on the voice line rows.
            var lineTotal = VoiceLineRows.Count;
            var lineCur = VoiceLineRows.TakeWhile(r => !r.IsCurrent).Count() + 1;
            if (lineCur > lineTotal)
                lineCur = 0;

            if (lineTotal == 0)
                return name;

            return lineCur > 0
                ? $"{name} ({lineCur}/{lineTotal})"
                : $"{name} ({lineTotal})";
        }
    }

    /// <summary>Meldet eine Änderung von PlaylistTitle.</summary>
    private void NotifyPlaylistTitle() => OnPropertyChanged(nameof(PlaylistTitle));

    // ── Live-Skript-Editor: Antwort / Reihenfolge ─────────────────────

    public bool LiveScriptReplyIsManual => LiveScriptReplyMode != AutoReplyMode;
    public bool LiveScriptReplyIsAuto => LiveScriptReplyMode == AutoReplyMode;
    /// <summary>
    /// The editor only knows two orders, so cycle or clip reply stored in the editor would read as
    /// sequential here.
    /// </summary>
    public bool LiveScriptOrderIsSequential => LiveScriptPlayOrder != PlayOrderShuffle;
    public bool LiveScriptOrderIsShuffle => LiveScriptPlayOrder == PlayOrderShuffle;

    /// <summary>
    /// Every value other than the auto mode is stored as "manual".
    /// </summary>
    [RelayCommand]
    private void SetLiveScriptReplyMode(string? mode) =>
        LiveScriptReplyMode = mode == AutoReplyMode ? AutoReplyMode : "manual";

    /// <summary>
    /// The editor command only offers shuffle or sequential, unlike the session command, which also
    /// accepts cycle and clip reply.
    /// </summary>
    [RelayCommand]
    private void SetLiveScriptPlayOrder(string? order) =>
        LiveScriptPlayOrder = order == PlayOrderShuffle ? PlayOrderShuffle : PlayOrderSequential;

    /// <summary>
    /// With a null script, the editor shows manual reply and sequential order.
    /// </summary>
    private void LoadLiveScriptEditorSettings(RemoteLiveScript? script)
    {
        LiveScriptReplyMode = script?.ReplyMode == AutoReplyMode ? AutoReplyMode : "manual";
        LiveScriptPlayOrder = NormalizePlayOrder(script?.PlayOrder, script?.Mode == AvatarModeLipsync);
    }

    /// <summary>
    /// Applies a script's defaults to the running session. Lipsync scripts switch to voice host
    /// mode, turn off KeepVideoAudio and take on the script's voice if one is given.
    /// </summary>
    private void ApplyLiveScriptSessionSettings(RemoteLiveScript script)
    {
        SetHostMode(script.Mode == AvatarModeLipsync ? "voice" : "clip");
        SetReplyMode(script.ReplyMode == AutoReplyMode ? AutoReplyMode : "manual");
        _sessionPlayOrder = NormalizePlayOrder(script.PlayOrder, script.Mode == AvatarModeLipsync);
        _sessionVoiceReply = script.VoiceReply;
        // These default AI settings are used when the script has none.
        _sessionAi = script.Ai ?? new RemoteLiveScriptAiSettings(60, "manual", 20, true, false, false, 0, 8, false, false);
        if (script.Mode == AvatarModeLipsync && KeepVideoAudio)
            KeepVideoAudio = false;
        if (script.Mode == AvatarModeLipsync && !string.IsNullOrWhiteSpace(script.Voice))
            UseScriptVoice(script.Voice!);
        RefreshAiChips();

        // A playlist that is already running picks up the new shuffle flag straight away.
        if (_playlistSession is not null)
            _playlistSession.Shuffle = SessionPlayOrderIsShuffle;

        NotifyScriptPlaybackUi();
        // The rebuild does nothing while the voice host is running, so the rows shown during a run
        // are not replaced.
        RebuildVoiceLineRowsFromScript();
        CycleReset();
    }

    /// <summary>Notifies UI bindings after session defaults or play order change.</summary>
    private void NotifyScriptPlaybackUi()
    {
        NotifyAiLiveModeRows();
        OnPropertyChanged(nameof(SessionPlayModeLabel));
        OnPropertyChanged(nameof(SessionReplyModeLabel));
        OnPropertyChanged(nameof(SessionPlayOrderIsShuffle));
        OnPropertyChanged(nameof(SessionPlayOrderLabel));
        OnPropertyChanged(nameof(SessionPlayOrderIsSequential));
        OnPropertyChanged(nameof(SessionPlayOrderIsCycle));
        OnPropertyChanged(nameof(SessionPlayOrderIsClipReply));
        OnPropertyChanged(nameof(SessionVideoCount));
        OnPropertyChanged(nameof(ChangeScriptTip));
    }

    [RelayCommand]
    private async Task SetSessionPlayOrderAsync(string? order)
    {
        // The order is normalized against the loaded script's mode; with no script it is treated
        // as not lipsync.
        var normalized = NormalizePlayOrder(order, _sessionLiveScript?.Mode == AvatarModeLipsync);
        // If the order is unchanged, bindings are refreshed but nothing is saved.
        if (normalized == _sessionPlayOrder)
        {
            NotifyScriptPlaybackUi();
            return;
        }

        _sessionPlayOrder = normalized;

        if (_playlistSession is not null)
            _playlistSession.Shuffle = SessionPlayOrderIsShuffle;

        NotifyScriptPlaybackUi();
        RefreshNextProductLabel();

        // The order is saved to the remote library only when a script is loaded and the library is
        // configured.
        if (_sessionLiveScriptId is { } scriptId && _remoteLibrary.IsConfigured)
        {
            try
            {
                var saved = await _remoteLibrary.SaveLiveScriptAsync(scriptId,
                    new RemoteSaveLiveScript(PlayOrder: _sessionPlayOrder)).ConfigureAwait(true);
                // The saved script is taken only if the same script is still loaded after the
                // await, so a script switch during the save is not overwritten.
                if (_sessionLiveScriptId == scriptId)
                    _sessionLiveScript = saved;
            }
            catch { /* Anzeige bleibt; nächstes Save übernimmt */ }
        }
    }

    /// <summary>Each session clip's code and role letter (e.g. ("AO01_G2", "G")) by file path, rebuilt with the clip rows.</summary>
    private Dictionary<string, (string Code, string Role)> _sessionClipCodes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first pass gives each clip a code of product prefix, role letter and a running count per
    /// role. The second pass builds the rows. Both passes go through _sessionClips in the same
    /// order.
    /// </summary>
    private void RebuildSessionClipRows()
    {
        SessionClipRows.Clear();
        SessionRealtimeClipRows.Clear();
        _lastScriptClipRow = null;
        int position = 0;
        int realtimePosition = 0;

        // Pro Clip ein stabiler Code „KÜRZEL_RolleNr" (Rolle live aus der Session,
        // dieselbe wie die Row-Codes). Die Live-Anzeige und das Diagramm schauen
        // über den Lauf-Pfad darauf nach.
        var clipCode = new Dictionary<SessionClipInfo, string>();
        var roleCounts = new Dictionary<string, int>();
        foreach (var c in _sessionClips)
        {
            // Clips without a product get no prefix, so their role is just the letter.
            var prefix = c.ProductId is { } pid
                ? ProductShortCode.Of(
                    _workspaceProductsCache?.FirstOrDefault(p => p.Id == pid)?.ShortCode,
                    c.ProductName)
                : "";
            var role = (prefix.Length > 0 ? prefix + "_" : "") + AvatarProductGroupVm.RoleLetterOf(c.Kind, c.IsSilent);
            // Counts go up per full role string. Example: two clips with role "AO01_G" become
            // "AO01_G1" and "AO01_G2".
            roleCounts[role] = roleCounts.GetValueOrDefault(role) + 1;
            clipCode[c] = role + roleCounts[role];
        }
        // The lookup is replaced rather than cleared. Clips without a local path are left out, and
        // for a duplicate path only the first clip's code is kept.
        _sessionClipCodes = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (c, code) in clipCode)
            if (c.LocalPath is { } p)
                _sessionClipCodes.TryAdd(p,
                    (code, AvatarProductGroupVm.RoleLetterOf(c.Kind, c.IsSilent)));

        foreach (var clip in _sessionClips)
        {
            // Idle is its own session type, not a sales reply.
            var kindCode = clip.IsSilent ? "idle" : ClipKindOptionList.Any(k => k.Code == clip.Kind) ? clip.Kind : "other";

            // The label key uses "ClipKind_" plus the kind; kinds not in the option list map to
            // "other".
            var kind = _localizer["ClipKind_" + kindCode];

            // Realtime and script rows are numbered separately, each starting at 1.
            if (IsRealtimeClip(clip))
                SessionRealtimeClipRows.Add(new SessionClipRowVm(++realtimePosition, clip, kind, clipCode[clip]));
            else
                SessionClipRows.Add(new SessionClipRowVm(++position, clip, kind, clipCode[clip]));
        }
        OnPropertyChanged(nameof(SessionClipRowsEmpty));
        OnPropertyChanged(nameof(SessionRealtimeClipRowsEmpty));
        OnPropertyChanged(nameof(SessionVideoCount));
        RebuildAvatarHostClips();
        NotifyAiLiveModeRows();
        // After a rebuild the current mark is restored from the running playlist's path, or
        // cleared when nothing is running.
        MarkCurrentClipRow(_playlist.IsRunning ? _playlist.CurrentPath : null);
        NotifyPlaylistTitle();
        CycleReset();
        // The diagram is rebuilt only while its window is open.
        if (_sessionDiagramWindow is not null) RebuildSessionDiagram();
    }

    /// <summary>
    /// Markiert den ab jetzt laufenden Clip in der Playlist.
    /// </summary>
    private void MarkCurrentClipRow(string? path)
    {
        // Das letzte Skriptvideo bleibt vor Clipreply-Reaktionen und Realtime-Overrides sichtbar.
        var reference = SessionClipRows.FirstOrDefault(r => r.IsCurrent) ?? _lastScriptClipRow;
        // Search starts right after the reference row and wraps around, so a repeated path moves
        // to its next copy. Example: rows A, B, A with the first A current; B is checked, then the
        // second A matches.
        SessionClipRowVm? match = null;

        if (!string.IsNullOrWhiteSpace(path))
        {
            // Innerhalb der Playlist im Uhrzeigersinn ab dem zuletzt verwendeten
            // Eintrag bis zum ersten Pfad suchen. Dieselbe Datei kann mehrfach
            // vorkommen; Mehrfachklick startet daher ab dem nächsten Eintrag.
            int startIndex = reference is null ? 0 : SessionClipRows.IndexOf(reference) + 1;
            for (int offset = 0; offset < SessionClipRows.Count && match is null; offset++)
            {
                var candidate = SessionClipRows[(startIndex + offset) % SessionClipRows.Count];
                if (string.Equals(candidate.LocalPath, path, StringComparison.OrdinalIgnoreCase))
                    match = candidate;
            }
        }

        // At most one script row is current at a time.
        foreach (var row in SessionClipRows)
            row.IsCurrent = ReferenceEquals(row, match);

        // A path that matches only a realtime clip leaves _lastScriptClipRow as it was, so the
        // next script clip search continues from the last script row.
        if (match is not null || string.IsNullOrWhiteSpace(path))
            _lastScriptClipRow = match;

        // Realtime rows are checked only when no script row matched, taking the first row with
        // that path.
        var realtimeMatch = match is null && !string.IsNullOrWhiteSpace(path)
            ? SessionRealtimeClipRows.FirstOrDefault(r =>
                string.Equals(r.LocalPath, path, StringComparison.OrdinalIgnoreCase))
            : null;

        foreach (var row in SessionRealtimeClipRows)
            row.IsCurrent = ReferenceEquals(row, realtimeMatch);

        // The realtime match also feeds the now-playing labels below.
        match ??= realtimeMatch;

        // Every host card with this path is flagged, not just one.
        foreach (var card in AvatarHostAllClips)
            card.IsCurrent = !string.IsNullOrWhiteSpace(path)
                && string.Equals(card.LocalPath, path, StringComparison.OrdinalIgnoreCase);

        NotifyPlaylistTitle();
        RefreshNextProductLabel();

        // Live-Karte mit dem gerade laufenden Clip mitziehen.
        NowPlayingKindLabel  = match?.KindLabel ?? "";
        NowPlayingProductName = match?.ProductName ?? "";

        // Thumbnail of the card that is playing right now (fresh on every switch).
        NowPlayingClipThumb = string.IsNullOrWhiteSpace(path)
            ? null
            : AvatarLibrary.FirstOrDefault(c => !c.IsAddSlot && string.Equals(c.LocalPath, path, StringComparison.OrdinalIgnoreCase))?.Thumbnail;

        MarkSessionDiagram(path);
    }

    /// <summary>
    /// Only lines with text, audio and a product that is not hidden become rows, numbered from 1 in
    /// the order they are added.
    /// </summary>
    private void RebuildVoiceLineRowsFromScript()
    {
        if (IsVoiceHostRunning)
            return;

        VoiceLineRows.Clear();
        var hidden = _sessionLiveScript?.HiddenProductIds ?? Array.Empty<Guid>();
        var hiddenSet = hidden.ToHashSet();

        foreach (var line in _sessionLiveScript?.Lines ?? Array.Empty<RemoteAvatarScriptLine>())
        {
            if (string.IsNullOrWhiteSpace(line.Text))
                continue;
            if (line.ProductId is { } pid && hiddenSet.Contains(pid))
                continue;
            if (!line.HasAudio)
                continue;

            VoiceLineRows.Add(new VoiceLineRowVm(line.Id, line.Text, line.ProductName, VoiceLineRows.Count + 1));
        }

        OnPropertyChanged(nameof(VoiceLineRowsEmpty));
        NotifyPlaylistTitle();
    }

    /// <summary>
    /// Only lines from the "script" source are kept, both for the rows and for the next-product
    /// lookup in MarkCurrentVoiceLine.
    /// </summary>
    private void SetVoiceLineRows(IReadOnlyList<VoiceLine> lines)
    {
        _voiceScriptLines = lines.Where(l => l.Source == "script").ToList();
        VoiceLineRows.Clear();
        foreach (var line in lines.Where(l => l.Source == "script"))
            VoiceLineRows.Add(new VoiceLineRowVm(line.Id, line.Text, line.ProductName, VoiceLineRows.Count + 1));

        OnPropertyChanged(nameof(VoiceLineRowsEmpty));
        NotifyPlaylistTitle();
    }

    private void MarkCurrentVoiceLine(VoiceLine line)
    {
        // Lines from any other source leave the playlist marks unchanged.
        if (line.Source != "script")
            return;

        foreach (var row in VoiceLineRows)
            row.IsCurrent = row.Id == line.Id;

        // Walks forward from the current line, wrapping around, to the first line whose product
        // differs from the current one. Example: P1, P1, P2 with index 0 gives P2. An unknown line
        // (index -1) or a single product gives null.
        var currentIndex = _voiceScriptLines.FindIndex(l => l.Id == line.Id);
        Guid? nextProductId = null;
        for (var step = 1; currentIndex >= 0 && step <= _voiceScriptLines.Count && nextProductId is null; step++)
        {
            var nextProduct = _voiceScriptLines[(currentIndex + step) % _voiceScriptLines.Count].ProductId;
            if (nextProduct.HasValue && nextProduct != line.ProductId)
                nextProductId = nextProduct;
        }
        UpdatePlaylistProductStates(line.ProductId, nextProductId);
        // The on-air product changes only when the line has a product.
        if (line.ProductId is {} onAirProductId)
            SetDynamicOnAirProduct(onAirProductId);
        NotifyPlaylistTitle();
    }

    // ── Session-Skript-Diagramm ───────────────────────────────────────

    /// <summary>Schritte des Skript-Diagramms (Regeln + Clips je Modus).</summary>
    public ObservableCollection<SessionDiagramSectionVm> SessionDiagramSections { get; } = new();

    /// <summary>
    /// The template depends on both the script mode and the session play order, so changing the
    /// play order changes the title.
    /// </summary>
    public string SessionDiagramTitle =>
        $"{SessionScriptNameLabel} · {ScriptDiagram.TemplateFor(_sessionLiveScript?.Mode, _sessionPlayOrder).Title}";

    public string SessionDiagramDescription =>
        ScriptDiagram.TemplateFor(_sessionLiveScript?.Mode, _sessionPlayOrder).Description;

    public bool SessionDiagramIsLipsync => _sessionLiveScript?.Mode == AvatarModeLipsync;

    public bool SessionDiagramEmpty => SessionDiagramSections.Count == 0;

    /// <summary>The open session diagram window, if any.</summary>
    private SessionDiagramWindow? _sessionDiagramWindow;

    /// <summary>
    /// The diagram is rebuilt before the window is activated or created, so either one shows
    /// current data. Clearing the field on Closed stops RebuildSessionClipRows from rebuilding the
    /// diagram for a closed window.
    /// </summary>
    [RelayCommand]
    private void OpenSessionDiagram()
    {
        RebuildSessionDiagram();
        if (_sessionDiagramWindow is { } existing && existing.IsLoaded)
        {
            existing.Activate();
            return;
        }
        var window = new SessionDiagramWindow(this) { Owner = System.Windows.Application.Current?.MainWindow };
        window.Closed += (_, _) => _sessionDiagramWindow = null;
        _sessionDiagramWindow = window;
        window.Show();
    }
}
