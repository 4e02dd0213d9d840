using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Avatars, the avatar picker, the live-script editor and clip replies: the state and helpers their
/// partial files use.
/// </summary>
public partial class ShellViewModel
{
    // ── Play orders and avatar modes of a live script ──────────────────────
    public const string PlayOrderShuffle = "shuffle";
    public const string PlayOrderCycle = "cycle";
    public const string PlayOrderClipReply = "clips";

    /// <summary>The product-video avatar: every mode other than lip-sync plays as video.</summary>
    public const string AvatarModeVideo = "video";

    /// <summary>Clip kinds of a lip-sync avatar's videos: talking (stored as "other") or idle.</summary>
    public static IReadOnlyList<ClipKindOption> LipsyncKindOptionList { get; } =
    [
        new("other", "Nhép miệng"),
        new("idle", "Chờ"),
    ];

    // ── Reply bank (ShellViewModel.ReplyBank) ─────────────────────────────────────
    private static readonly JsonSerializerOptions BankJson = new(JsonSerializerDefaults.Web);
    private Dictionary<string, BankEntry>? _replyBank;
    private string? _replyBankWorkspace;
    private readonly Dictionary<string, int> _replyBankTurn = new();
    private int _replyBankPrewarmGen;

    // ── Session clip routing (ShellViewModel.ReplyBank / ShellViewModel.VoiceHost / ShellViewModel.SessionPlaylist / ShellViewModel.CommentClipRouting) ──────────
    private HashSet<string> _sequenceOnlyPaths = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _idleClipPaths = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _silentClipPaths = new(StringComparer.OrdinalIgnoreCase);
    private bool? _keepVideoAudioBeforeVoice;
    private SessionClipRowVm? _lastScriptClipRow;
    private List<Domain.Voice.VoiceLine> _voiceScriptLines = new();
    private int _clipRouteInFlight;

    /// <summary>Viewers are welcomed by clip at most once in this span, whoever they are.</summary>
    private static readonly TimeSpan ClipWelcomeCooldown = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Queues a pre-recorded reply clip of the given group after the video on air. Without such a
    /// clip for the product on air (or a shared one) the comment is skipped.
    /// </summary>
    private void QueueClipReply(string author, string message, ClipReplyGroup group, bool isTest, CommentFeedRowVm? row)
    {
        var productId = _clipOnAir?.ProductId ?? OnAirProductId;
        if (!ClipReplyCycle.HasReply(PlannerClips(), group, productId))
        {
            if (row != null) row.AiState = "Bỏ qua · chưa có clip trả lời";
            if (isTest)
                HostActivity = $"Kịch bản chưa có clip trả lời ({ClipReplyCycle.KindOf(group)}) cho “{Short(message, 40)}”.";
            return;
        }
        // Only one reply is held; a newer comment replaces one that has not played yet.
        _clipPending = _clipPending with { Reply = group };
        if (row != null) row.AiState = "✓ Clip trả lời";
        HostActivity = $"Trả lời @{author} bằng clip sau video hiện tại — “{Short(message, 40)}”.";
        if (!isTest)
            RunLogReply(author, message, "Clip " + ClipReplyCycle.KindOf(group), "reply-clip", productId, null, null);
        ClipReplyReplan();
    }

    /// <summary>Rebuilds the session script diagram: one section per session product, then the shared clips.</summary>
    private void RebuildSessionDiagram()
    {
        SessionDiagramSections.Clear();
        var builder = new DiagramSectionBuilder
        {
            lanes = ScriptDiagram.LanesFor(_sessionPlayOrder),
            order = _sessionPlayOrder,
            owner = this,
        };
        foreach (var product in SessionProducts)
            builder.AddSection(product.Name, _sessionClips.Where(c => c.ProductId == product.Id).ToList(), false);
        builder.AddSection("Dùng chung", _sessionClips.Where(c => c.ProductId is null).ToList(), true);
        // New tiles start unmarked, so the on-air and next marks (and their labels) are set again.
        MarkSessionDiagram(_playlist.IsRunning ? _playlist.CurrentPath : null);
        OnPropertyChanged(nameof(SessionDiagramEmpty));
        OnPropertyChanged(nameof(SessionDiagramTitle));
        OnPropertyChanged(nameof(SessionDiagramDescription));
        OnPropertyChanged(nameof(SessionDiagramIsLipsync));
    }

    // ── Avatar script lines (create-avatar modal) ──────────────────────────

    /// <summary>The product choices of a script line: the shared choice, then the avatar's product groups.</summary>
    private void RebuildScriptLineProductOptions()
    {
        AvatarScriptLineProductOptions.Clear();
        AvatarScriptLineProductOptions.Add(new ClipProductOption(null, "Câu chung"));
        foreach (var group in AvatarProductGroups.Where(g => !g.IsUnassigned))
            AvatarScriptLineProductOptions.Add(new ClipProductOption(group.ProductId, group.Name));
    }

    /// <summary>Ends any script-line listening in the avatar modal.</summary>
    private void StopScriptAudio()
    {
        foreach (var line in AvatarScriptLines)
            line.IsPlaying = false;
        IsScriptAudioPlaying = false;
    }

    public string ScriptPlayLabel => IsScriptAudioPlaying ? "Dừng" : "Nghe thử";

    /// <summary>Length of a WAV recording; null for other formats or unreadable files.</summary>
    private static long? WavDurationMs(string path) =>
        ReplyTiming.WavSeconds(path) is { } seconds ? (long)Math.Round(seconds * 1000) : null;

    /// <summary>Cache key (folder) of a live script's line audio; an avatar script uses the avatar id.</summary>
    private static string LiveScriptAudioKey(Guid scriptId) => "live-" + scriptId.ToString("N");

    /// <summary>
    /// Local copy of a line's server audio. The update time is part of the name, so new audio on
    /// the server is downloaded again instead of the stale copy being played.
    /// </summary>
    private static string ScriptLineCachePath(string key, string lineId, string? audioFileName, DateTimeOffset? updatedAt)
    {
        var ext = Path.GetExtension(audioFileName ?? "");
        return Path.Combine(ScriptAudioDir(key),
            $"{lineId}_{updatedAt?.UtcTicks ?? 0}{(string.IsNullOrWhiteSpace(ext) ? ".wav" : ext)}");
    }

    // ── Create avatar ──────────────────────────────────────────────────────

    /// <summary>Binds an avatar just created from the studio to the open session.</summary>
    private async Task BindMigratedAvatarAsync(string avatarId, string name)
    {
        await RefreshHomeFromApiAsync().ConfigureAwait(true);
        try
        {
            await BindCatalogAvatarModelAsync(avatarId, name).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LastError = "Không gắn được avatar vào phiên: " + ex.Message;
        }
    }

    // ── Studio bound avatar chip ───────────────────────────────────────────
    public bool ShowStudioBoundAvatarAge => !string.IsNullOrWhiteSpace(StudioBoundAvatarAge);
    public bool ShowStudioBoundAvatarGender => !string.IsNullOrWhiteSpace(StudioBoundAvatarGender);
    public bool ShowStudioBoundAvatarIndustry => !string.IsNullOrWhiteSpace(StudioBoundAvatarIndustry);
    public bool HasStudioBoundAvatarThumb => StudioBoundAvatarThumb is not null;

    // ── Avatar picker ──────────────────────────────────────────────────────

    /// <summary>Every avatar the picker offers: personal videos of the session, then the catalog.</summary>
    public ObservableCollection<AvatarPickerItemVm> AvatarPickerItems { get; } = new();

    /// <summary>The items of the current filter (0 all, 1 catalog, 2 personal).</summary>
    public ObservableCollection<AvatarPickerItemVm> AvatarPickerVisible { get; } = new();

    public bool ShowAvatarPickerAll => AvatarPickerFilterIndex == 0;
    public bool ShowAvatarPickerCatalog => AvatarPickerFilterIndex == 1;
    public bool ShowAvatarPickerPersonal => AvatarPickerFilterIndex == 2;

    public bool HasAvatarPickerPreview => !string.IsNullOrWhiteSpace(AvatarPickerPreviewPath);

    /// <summary>An item can be bound once its preview video is on disk and nothing is loading.</summary>
    public bool CanConfirmAvatarPicker => !AvatarPickerBusy && SelectedAvatarPickerItem is not null && HasAvatarPickerPreview;

    /// <summary>A personal video can be turned into an avatar of its own.</summary>
    public bool CanMigratePersonalAvatar => !AvatarPickerBusy && SelectedAvatarPickerItem is { IsPersonal: true };

    private void RefreshAvatarPickerVisible()
    {
        AvatarPickerVisible.Clear();
        foreach (var item in AvatarPickerItems.Where(i => AvatarPickerFilterIndex switch
                 {
                     1 => i.IsCatalog,
                     2 => i.IsPersonal,
                     _ => true,
                 }))
            AvatarPickerVisible.Add(item);
    }

    /// <summary>Opens the picker: the session's personal videos at once, the catalog once listed.</summary>
    private async Task OpenAvatarPickerAsync()
    {
        AvatarPickerItems.Clear();
        SelectedAvatarPickerItem = null;
        AvatarPickerPreviewPath = null;
        AvatarPickerPreviewTitle = "Chọn avatar để xem trước";
        AvatarPickerPreviewMeta = "";
        foreach (var card in AvatarLibrary.Where(c => !c.IsAddSlot && !c.Item.IsLibraryOnly
                                                     && string.IsNullOrWhiteSpace(c.Item.CloudAssetId)
                                                     && !IsSharedIdleAvatarClip(c.Item)))
        {
            AvatarPickerItems.Add(new AvatarPickerItemVm(card.Item.Id, card.Item.DisplayName,
                _localizer["Live_PersonalVideo"], false, card.Thumbnail, card.LocalPath, card));
        }
        RefreshAvatarPickerVisible();
        ShowAvatarPickerModal = true;

        if (!_remoteLibrary.IsConfigured)
        {
            AvatarPickerStatus = "Chưa kết nối API.";
            return;
        }

        AvatarPickerBusy = true;
        AvatarPickerStatus = "Đang tải danh sách avatar…";
        try
        {
            var avatars = await _remoteLibrary.ListAiAvatarsAsync().ConfigureAwait(true);
            foreach (var a in avatars)
            {
                var subtitle = string.Join(" · ", new[] { a.GenderTag, a.AgeTag, a.Industry }
                    .Select(s => (s ?? "").Trim()).Where(s => s.Length > 0));
                var poster = HomeAvatarSamples.FirstOrDefault(s => s.Id == a.Id)?.Thumbnail;
                AvatarPickerItems.Add(new AvatarPickerItemVm(a.Id, a.Name, subtitle, true, poster,
                    gender: a.GenderTag ?? "", ageTag: a.AgeTag ?? "", industry: a.Industry ?? "", isOwnModel: a.IsPrivate));
            }
            AvatarPickerStatus = AvatarPickerItems.Count == 0 ? "Chưa có avatar nào." : "";
        }
        catch (Exception ex)
        {
            AvatarPickerStatus = "Không tải được danh sách avatar: " + ex.Message;
        }
        finally
        {
            AvatarPickerBusy = false;
        }
        RefreshAvatarPickerVisible();
    }

    /// <summary>Selecting a card previews it (catalog clips are downloaded through the catalog cache).</summary>
    [RelayCommand]
    private Task SelectAvatarPickerItemAsync(AvatarPickerItemVm? item) => PreviewAvatarPickerItemAsync(item);

    /// <summary>Binds the previewed avatar to the session: a catalog avatar's clips, or the personal video.</summary>
    [RelayCommand]
    private async Task ConfirmAvatarPickerAsync()
    {
        if (!CanConfirmAvatarPicker || SelectedAvatarPickerItem is not { } item) return;
        AvatarPickerBusy = true;
        try
        {
            if (item.IsCatalog)
                await BindCatalogAvatarModelAsync(item.Id, item.Name).ConfigureAwait(true);
            else if (item.PersonalCard is { } card)
                SelectMediaCard(card);
            CloseAvatarPicker();
        }
        catch (Exception ex)
        {
            AvatarPickerStatus = ex.Message;
        }
        finally
        {
            AvatarPickerBusy = false;
        }
    }

    public sealed partial class LiveScriptEditorVm
    {
        /// <summary>
        /// The id of the script on the server, creating it (for the chosen avatar) on the first
        /// save of a new script.
        /// </summary>
        private async Task<Guid> EnsureRemoteScriptAsync()
        {
            if (ScriptId is { } id) return id;
            var created = await _shell._remoteLibrary.CreateLiveScriptAsync((Name ?? "").Trim(), Mode, Avatar?.Id)
                              .ConfigureAwait(true)
                          ?? throw new InvalidOperationException("Không tạo được kịch bản live.");
            ScriptId = created.Id;
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(SaveLabel));
            return created.Id;
        }
    }
}
