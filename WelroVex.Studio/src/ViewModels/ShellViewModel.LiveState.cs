using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Comments;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Script;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Media;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// State of the live area (going live, comments, AI replies, voice, analytics) that its partial
/// files use and that stood in none of them.
/// </summary>
public partial class ShellViewModel
{
    // ---- Go-live policy (ShellViewModel.BroadcastMode) ----

    /// <summary>Region whose platform policies are fetched, cached and attested.</summary>
    private const string PolicyRegion = "VN";

    /// <summary>Last fetched policies, kept for the next start when the server cannot be reached.</summary>
    private static string PolicyCachePath { get; } = LocalDir("platform-policies.json");

    /// <summary>Same casing as the API, so the cache reads back what the server sent.</summary>
    private static readonly JsonSerializerOptions PolicyJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Cached or built-in policies until a fetch from the server replaces them.</summary>
    private List<PlatformPolicy> _platformPolicies = LoadCachedPolicies();
    private Application.Streaming.PolicyPreflight.Result? _goLivePolicy;
    private PlatformPolicy? _goLivePolicySource;
    private bool _suppressApprovalAttest;
    private bool _liveAiVoiceAllowed = true;
    private bool _normalizingDestination;

    // ---- Live run recording (ShellViewModel.LibraryLiveScripts) ----

    /// <summary>How often a metric snapshot is taken while a run records; every fifth tick uploads.</summary>
    private static readonly TimeSpan RunSampleInterval = TimeSpan.FromSeconds(10);
    private readonly Dictionary<string, DateTimeOffset> _runCommentTimes = new(StringComparer.Ordinal);
    private string? _runLastStreamState;
    private long _runBitrateSum;
    private int _runBitrateCount;
    private StreamHealth? _runLastHealth;
    private int _runTicks;
    private DispatcherTimer? _runTimer;
    private int _runLastCredits;
    private bool _pendingRunsFlushed;

    // ---- Comment feed (ShellViewModel.CommentPipeline, ShellViewModel.LiveChat, ShellViewModel.StressDiagnostics) ----

    private readonly ConcurrentQueue<CommentReplyPlan> _pendingCommentPlans = new();
    private int _commentFlushScheduled;
    private DateTime _lastCommentUiFlushUtc = DateTime.MinValue;
    private int _commentShownCount;
    private bool _commentFeedAtTop = true;
    private int _commentTotal;
    private int _testCommentIndex;
    private bool _fakeCommentsStarted;
    private readonly List<string> _youtubeFeedLines = [];
    private CommentFeedRowVm? _composerDraftRow;
    private CancellationTokenSource? _liveChatRetryCts;
    private int _liveChatRetryScheduled;

    private static string CommentPipelineLogPath { get; } = Path.Combine(LocalDir("logs"), "comment-pipeline.log");

    private static string LiveChatLogPath { get; } = Path.Combine(LocalDir("logs"), "live-chat.log");

    // ---- Host AI replies (ShellViewModel.HostReplies, ShellViewModel.HostV2, ShellViewModel.LiveControl, ShellViewModel.ReplyCycle) ----

    /// <summary>One author gets at most one AI reply in this span.</summary>
    private static readonly TimeSpan HostAuthorCooldown = TimeSpan.FromSeconds(30);
    private readonly Dictionary<string, DateTime> _hostAuthorCooldown = new(StringComparer.Ordinal);
    private readonly Queue<DateTime> _hostReplyTimes = new();
    private readonly Queue<DateTime> _hostAutoReplyHour = new();
    private readonly Queue<DateTime> _voiceReplyHour = new();
    private readonly Dictionary<string, DateTime> _clipReplyAuthorCooldown = new(StringComparer.Ordinal);
    private readonly Queue<DateTime> _clipReplyHour = new();
    private int _hostReplyInFlight;
    private int _videoReplyInFlight;
    private readonly Queue<VoiceLine> _nextClipVoices = new();
    private bool _assistantClipOnAir;
    private double _assistantLeadIn = 1.0;
    private bool _lastReplyAssistant;
    private bool _replyDucked;

    // ---- Role cycle (ShellViewModel.ReplyCycle) ----

    private CycleStep? _cycleOnAir;
    private CycleStep? _cycleTopic;
    private VoiceLine? _cycleAnswer;
    private VoiceLine? _cycleAssistant;
    private Guid? _cycleJumpTarget;

    // ---- Live control modal, live output, playlist tab (ShellViewModel.LiveControl) ----

    private bool _loadingLiveControl;
    private bool _applyingLiveControl;
    private CancellationTokenSource? _liveControlSaveCts;
    private LiveOutputWindow? _liveOutputWindow;
    private int _playlistProductsGen;

    /// <summary>The controls speak of a script only when the session has one to save into.</summary>
    public bool LiveControlHasScript => _sessionLiveScriptId is not null;

    /// <summary>Comment reply modes; the codes are the ones the live script stores.</summary>
    private static readonly IReadOnlyList<LiveScriptOption> ReplyModes =
    [
        new(AutoReplyMode, "Tự động"),
        new("manual", "Nhập tay"),
    ];

    /// <summary>Voice reply modes of a video (clip) host.</summary>
    private static readonly IReadOnlyList<LiveScriptOption> VideoVoiceModes =
    [
        new(AutoReplyMode, "Tự động"),
        new("manual", "Duyệt tay"),
    ];

    /// <summary>Voice reply modes of a voice (lip-sync) host, which can also turn voice replies off.</summary>
    private static readonly IReadOnlyList<LiveScriptOption> LipsyncVoiceModes =
    [
        new(AutoReplyMode, "Tự động"),
        new("manual", "Duyệt tay"),
        new("off", "Tắt"),
    ];

    /// <summary>Clip's own sound while an inserted AI line plays over it (percent).</summary>
    private static readonly IReadOnlyList<LiveScriptOption> ReplyInsertVolumeOptions =
    [
        new("0", "Tắt tiếng"),
        new("10", "10%"),
        new("20", "20%"),
        new("30", "30%"),
        new("40", "40%"),
        new("50", "50%"),
    ];

    // ---- Studio layout tiers (ShellViewModel.LibraryLiveScripts, ShellViewModel.LiveControlFields; written by StudioWorkspace) ----

    private const string LiveLayoutWide = "wide";
    private const string LiveLayoutMedium = "medium";

    // ---- Script (ShellViewModel.LiveChat, ShellViewModel.CommentPipeline) ----

    /// <summary>The Mode B script; LoadScript replaces it with the stored one at start.</summary>
    private ScriptDocument _script = ScriptDocument.CreateDefault();

    // ---- Scene (ShellViewModel.LiveChat, ShellViewModel.AvatarBinding) ----

    private int _chromaApplyScheduled;

    /// <summary>Source ids and fit modes the Mode A scene is built with.</summary>
    private static class ModeAKeys
    {
        public const string SourceAvatar = "avatar";
        public const string FitModeContain = "contain";
    }

    /// <summary>
    /// Writes a scene layer's rect and fit mode, found by its source id (the avatar also by its
    /// kind). The avatar's rect lives in the shell norms and the scene layout; a media layer's in
    /// its library item. Nothing is pushed to the engine here.
    /// </summary>
    private void SetSceneLayerNormRect(string sourceId, string fitMode, double x, double y, double w, double h,
        int scalePercent, bool persist)
    {
        var isAvatar = string.Equals(sourceId, ModeAKeys.SourceAvatar, StringComparison.OrdinalIgnoreCase);
        if (isAvatar)
        {
            AvatarNormX = x;
            AvatarNormY = y;
            AvatarNormW = w;
            AvatarNormH = h;
            _sceneLayout.AvatarFitMode = fitMode;
            _sceneLayout.AvatarFitScalePercent = scalePercent;
            SyncAvatarLayerNormsFromShell();
        }
        else if (SceneLayers.FirstOrDefault(l => string.Equals(l.SourceId, sourceId, StringComparison.OrdinalIgnoreCase)) is { } layer)
        {
            layer.NormX = x;
            layer.NormY = y;
            layer.NormW = w;
            layer.NormH = h;
            if (layer.Media is { } media)
            {
                media.Item.NormX = x;
                media.Item.NormY = y;
                media.Item.NormW = w;
                media.Item.NormH = h;
                media.Item.FitMode = fitMode;
                media.Item.FitScalePercent = scalePercent;
            }
        }

        if (persist)
            SchedulePersistSceneLayout(450);
    }

    /// <summary>
    /// Applies a fit mode to a layer whose rect is given contain-fitted at scalePercent: "cover"
    /// grows it around its centre until the media fills the canvas (at the same scale); every other
    /// mode keeps the rect and records its name.
    /// </summary>
    private void ApplyLayerFitMode(string sourceId, string mode, double x, double y, double w, double h,
        int scalePercent, bool persist)
    {
        if (string.Equals(mode, "cover", StringComparison.OrdinalIgnoreCase) && w > 0 && h > 0)
        {
            // The rect holds the media's own shape, so its aspect comes back from the canvas one.
            var mediaAspect = w / h * CurrentCanvasAspect;
            MediaAspectProbe.FitCenterCover(out var cx, out var cy, out var cw, out var ch, mediaAspect, CurrentCanvasAspect);
            var s = scalePercent / 100.0;
            w = cw * s;
            h = ch * s;
            x = cx + cw * 0.5 - w * 0.5;
            y = cy + ch * 0.5 - h * 0.5;
        }

        SetSceneLayerNormRect(sourceId, mode, x, y, w, h, scalePercent, persist);
    }

    /// <summary>Layout tiers of the studio page, as StudioWorkspace measures them.</summary>
    private static class LiveStudio
    {
        /// <summary>The full layout, with every panel at its widest.</summary>
        public const string LayoutTierFull = LiveLayoutWide;
    }

    // ---- Diagnostics (ShellViewModel.StressDiagnostics) ----

    /// <summary>WELROVEX_STRESS picks one stress run (drag, resize or order) for the session.</summary>
    private static readonly string? StressMode = Environment.GetEnvironmentVariable("WELROVEX_STRESS");
    private bool _stressStarted;

    /// <summary>
    /// Who wrote a traced value: the nearest callers outside the trace delegate, innermost first,
    /// e.g. "OnDrag<ApplyNorms<Push".
    /// </summary>
    private static string TraceCallers()
    {
        var names = new StackTrace(2, false).GetFrames()
            .Select(f => f.GetMethod())
            .Where(m => m is not null && m.DeclaringType?.Namespace?.StartsWith("WelroVex", StringComparison.Ordinal) == true)
            .Select(m => m!.Name)
            .Take(3);
        return string.Join("<", names);
    }

    // ---- Sidebar / AI Studio labels (ShellViewModel.HomeSidebarFields): start values until RefreshStrings fills them ----

    private const string PlanTagLiteral = "Gói của bạn";
    private const string UsageCreditLabel = "Mức dùng";
    private const string PlanNameDefault = "Free";
    private const string CreditLabel = "Credit";
    private const string SessionLabel = "Phiên live";
    private const string AiStudioHeaderLiteral = "AI Studio";
    private const string AiStudioHeaderSubLiteral = "Dán link sản phẩm — AI đọc thông tin và chuẩn bị cho buổi live.";
    /// <summary>Start value of both the link placeholder and the link itself, so no link is pre-filled.</summary>
    private const string AiStudioLink = "";
    private const string OrLiteral = "hoặc";
    private const string CreateLive3DLabel = "Tạo avatar";
    private const string CreateLive2DLabel = "Tạo trang trí";
    private const string CreateScriptLabel = "Tạo kịch bản";
    private const string CreateLive3DHintLiteral = "Tạo người dẫn AI từ ảnh hoặc video của bạn.";
    private const string CreateLive2DHintLiteral = "Sticker, khung và nền cho buổi live.";
    private const string CreateScriptHintLiteral = "Kịch bản bán hàng viết từ thông tin sản phẩm.";
    private const string AnalyzeVideoLabel = "Phân tích";
    private const string WatchLive3DLabel = "Mẫu live";
    private const string WatchLive2DLabel = "Avatar";

    // ---- Settings (ShellViewModel.SettingsIntegrations) ----

    /// <summary>Texts of the local TTS check in Settings.</summary>
    private static class LocalTtsStatusCatalog
    {
        /// <summary>At rest nothing is reported; a check writes its own outcome.</summary>
        public const string ReadyText = "";
    }

    /// <summary>The render mode this process started with; a saved mode that differs needs a restart.</summary>
    private static readonly string StartupRenderMode = Services.StudioPrefs.Load().RenderMode;

    /// <summary>Plays the Settings voice preview; made on first use and reused.</summary>
    private System.Windows.Media.MediaPlayer? _voicePreviewPlayer;

    // ---- Analytics (ShellViewModel.RunActions) ----

    /// <summary>Line colours of compared runs, in column order.</summary>
    private static readonly string[] CompareBrushes =
        ["#4F8CFF", "#FF7A45", "#2EC27E", "#C061CB", "#F5C211", "#33C7DE"];

    /// <summary>
    /// Reads a campaign day typed as day/month/year (as the form shows it) or yyyy-MM-dd. Blank
    /// gives null; text that is not a date gives null and sets <paramref name="bad"/>.
    /// </summary>
    private static DateOnly? ParseDay(string? text, out bool bad)
    {
        bad = false;
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return null;
        if (DateOnly.TryParseExact(t, new[] { "d/M/yyyy", "dd/MM/yyyy", "yyyy-MM-dd" },
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day))
            return day;
        bad = true;
        return null;
    }

    // ---- Go-live dialog hooks ----

    /// <summary>
    /// Shopee ended the room on its side: the poller has stopped with the backend's error code,
    /// and the stream is stopped once through the shared remote-end path.
    /// </summary>
    private void OnShopeeSessionLost(string code) =>
        RunOnUi(() => _ = HandleShopeeRemoteEndAsync("comments:" + code));

    // ---- Library (ShellViewModel.CommentPipeline) ----

    /// <summary>
    /// Runs on a pool thread after the library loads: makes the missing thumbnail files, then
    /// shows them on the cards and saves the catalog that now names them.
    /// </summary>
    private void EnsureLibraryThumbnails(IReadOnlyList<MediaCardVm> cards)
    {
        var made = new List<MediaCardVm>();
        foreach (var card in cards)
        {
            if (card.IsAddSlot)
                continue;
            var item = card.Item;
            if (File.Exists(item.ThumbnailPath ?? "") && File.Exists(item.ThumbnailMediumPath ?? ""))
                continue;
            try
            {
                MediaThumbnailGenerator.EnsureVariants(item);
                made.Add(card);
            }
            catch
            {
                // A file that cannot be read keeps its placeholder art.
            }
        }

        if (made.Count == 0)
            return;
        RunOnUi(() =>
        {
            foreach (var card in made)
                card.ReloadThumbnailFromItem();
            PersistLibraryCatalog();
        });
    }
}
