using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.ModeA;
using WelroVex.Studio.Domain.Voice;
using WelroVex.Studio.Infrastructure.Tts;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    private async Task ApplyQuickSessionLayoutAsync(string sessionId, IReadOnlyList<ApiWorkspaceProduct> products)
    {
        // Chỉ dựng layout nhanh khi phiên còn trống (chưa có lớp chữ nào).
        var session = await _remoteLibrary.GetStudioSessionAsync(sessionId);
        // A missing session or one that already has text layers is left untouched.
        if (session is null || session.TextLayers.Count > 0) return;

        var first = products.FirstOrDefault();
        // Giá tham chiếu VNĐ → bỏ hậu tố đơn vị để hiển thị "đ"; nguồn đơn vị khác giữ label gốc.
        bool vndRef = products.All(p =>
            string.IsNullOrWhiteSpace(p.Currency) || p.Currency.Equals("VND", StringComparison.OrdinalIgnoreCase));

        // Tên + giá mặc định đặt trong khung banner ở đáy khung hình.
        var name = new TextLayerDocument
        {
            Id = "quick-name", Text = first?.Name ?? "",
            X = 0.06, Y = 0.815, W = 0.88, H = 0.05,
            Font = "Segoe UI Black", FontSize = 56, Color = "#FFFFFFFF",
            Outline = true, OutlineColor = "#CC111827", OutlineSize = 3, FitMode = FitModeBox,
            Template = "{ten}", Source = "current",
        };
        var price = new TextLayerDocument
        {
            Id = "quick-price", Text = first?.PriceLabel ?? "",
            X = 0.06, Y = 0.875, W = 0.6, H = 0.065,
            Font = "Segoe UI Black", FontSize = 84, Color = "#FFFFD54F",
            Outline = true, OutlineColor = "#CC111827", OutlineSize = 3, FitMode = FitModeBox,
            Template = "{gia_live}", Source = "current",
            PriceFormat = vndRef ? "vnd" : "label",
        };
        session.TextLayers = new List<TextLayerDocument> { name, price };
        session.DecorFrameEnabled = true;
        session.DecorFrameVisible = true;
        session.DecorFrameX = 0.03; session.DecorFrameY = 0.80;
        session.DecorFrameW = 0.94; session.DecorFrameH = 0.16;
        session.DecorFrameColor = "#C2111827";
        session.DecorFrameBorderColor = "#40FFFFFF";
        session.DecorFrameBorderSize = 2;
        session.DecorFrameCornerRadius = 28;
        // Thứ tự lớp: giá, tên, khung, rồi các lớp cũ còn lại; thiếu avatar thì thêm vào cuối.
        var zOrder = new List<string> { price.Key, name.Key, "frame" };
        // Any existing "frame" key is dropped so it appears only once, right after the two new
        // layers.
        zOrder.AddRange(session.ZOrderKeys.Where(k => k != "frame"));
        session.ZOrderKeys = zOrder;
        if (!session.ZOrderKeys.Contains("avatar")) session.ZOrderKeys.Add("avatar");
        await _remoteLibrary.PutStudioSessionAsync(session, sessionId);
    }

    // Ngân hàng câu trả lời phát sẵn: cache theo (sản phẩm, ý hỏi) ngay trên máy,
    // phiên bản băm từ dữ liệu sản phẩm đang hiển thị — khác phiên bản thì “chưa có”, dữ liệu không đổi thì
    // khỏi sinh lại. Đường phát diễn giải ý → thử theo đúng mã câu cho sẵn → rơi về làm mới như cũ.
    private Dictionary<string, BankEntry> ReplyBank
    {
        get
        {
            var workspace = _authStore.Load().WorkspaceId ?? "";
            // The bank is cached per workspace, and switching workspace reloads it. The workspace
            // is recorded before loading, so a failed load leaves an empty bank cached rather than
            // retrying on every access.
            if (_replyBank != null && _replyBankWorkspace == workspace) return _replyBank;
            _replyBankWorkspace = workspace;
            try
            {
                _replyBank = File.Exists(ReplyBankPath(workspace))
                    ? JsonSerializer.Deserialize<Dictionary<string, BankEntry>>(File.ReadAllText(ReplyBankPath(workspace)), BankJson) ?? new()
                    : new Dictionary<string, BankEntry>();
            }
            catch { _replyBank = new Dictionary<string, BankEntry>(); }
            return _replyBank;
        }
    }

    /// <summary>
    /// An empty workspace id maps to local.json.
    /// </summary>
    private static string ReplyBankPath(string workspace) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "reply-bank", (workspace.Length > 0 ? workspace : "local") + ".json");

    private void SaveReplyBank()
    {
        if (_replyBank == null || _replyBankWorkspace == null) return;
        try
        {
            var path = ReplyBankPath(_replyBankWorkspace);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(_replyBank, BankJson));
            // Writing to a temp file and then moving it over the target means a failed write never
            // leaves a truncated bank file behind.
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch { /* ngân hàng là đường tối ưu — lỗi đĩa thì phiên sau tự sinh lại */ }
    }

    private static string BankKey(Guid product, string intent) => $"{product:N}:{intent}";

    /// <summary>
    /// Phiên bản của ngân hàng cho một sản phẩm: băm mọi trường mà prompt câu trả lời đọc + ghim giọng/ngôn ngữ.
    /// Khác tên/giá/khuyến mãi/ship/chính sách/biến thể/ưu đãi/giọng/ngôn ngữ đều làm phiên bản đổi → câu cũ bị bỏ qua và sinh lại.
    /// </summary>
    private string BankVersion(Guid productId)
    {
        var data = SessionProductData(productId);
        var price = _sessionLiveScript?.ProductPrices?.FirstOrDefault(x => x.ProductId == productId)?.PriceLabel ?? "";
        // Null fields become empty segments in the signature. Offers count only by title, so
        // changes to other offer fields do not alter the version.
        var sig = string.Join("|", data?.Name, data?.PriceLabel, price, data?.Promotion, data?.ShippingInfo, data?.AfterSalesPolicy, data?.Variants,
            string.Join(",", (data?.Offers ?? Array.Empty<ApiAiOffer>()).Select(o => o.Title)),
            HostVoiceCode, SessionLanguage, SessionProductLanguage);
        // The version is the first 16 hex characters, which is 8 bytes of the SHA-256 digest. Any
        // change to a hashed field yields a new version, so older bodies stop matching.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sig))).Substring(0, 16);
    }

    /// <summary>Câu phát sẵn khớp ý + vừa đường phát hiện tại (ngược lại null → rơi về làm mới, không hỏng gì). Mỗi ý nhớ nhiều mẫu câu và phát luân phiên.</summary>
    private string? BankedReply(string message, Guid? productId, int budget)
    {
        if (productId is not { } id) return null;
        if (ReplyIntent.Detect(message) is not { } intent) return null;
        var key = BankKey(id, intent);
        if (!ReplyBank.TryGetValue(key, out var entry) || entry.Bodies.Count == 0) return null;
        // A stale entry is removed and saved at once, so the bank does not keep growing with
        // outdated versions.
        if (entry.Version != BankVersion(id))
        {
            ReplyBank.Remove(key);
            SaveReplyBank(); // dữ liệu đã đổi → bỏ phiên bản cũ, chống phình ngân hàng
            return null;
        }
        // Only bodies between 60% and 100% of the budget are used, so the spoken reply roughly
        // fills the answer clip. With integer math, a budget of 100 accepts 60 to 100 characters
        // and a budget of 58 accepts 34 to 58. Without a fit the caller falls back to a fresh
        // reply.
        var fits = entry.Bodies.Where(b => b.Length <= budget && b.Length >= budget * 3 / 5).ToList();
        if (fits.Count == 0) return null; // dán vào clip không lệch timeline — không khớp thì rơi về câu làm mới
        var turn = _replyBankTurn.GetValueOrDefault(key);
        _replyBankTurn[key] = turn + 1;
        // The rotation counter is kept per key and never reset. The modulo keeps the index in
        // range when the set of fitting bodies shrinks or grows between calls.
        return fits[turn % fits.Count];
    }

    private void RememberReply(string message, Guid? productId, int budget, string body)
    {
        if (productId is not { } id || ReplyIntent.Detect(message) is not { } intent || string.IsNullOrWhiteSpace(body)) return;
        AddToBank(id, intent, budget, body);
    }

    private bool AddToBank(Guid productId, string intent, int budget, string body)
    {
        var key = BankKey(productId, intent);
        var version = BankVersion(productId);
        // A version mismatch replaces the entry, so stale bodies are dropped instead of mixed with
        // new ones.
        if (!ReplyBank.TryGetValue(key, out var entry) || entry.Version != version)
            ReplyBank[key] = entry = new BankEntry { Version = version };
        body = body.Trim();
        // At most 3 bodies per key. Duplicates are compared after trimming and ignoring case.
        if (entry.Bodies.Count >= 3
            || entry.Bodies.Contains(body, StringComparer.OrdinalIgnoreCase)) return false;
        entry.Bodies.Add(body);
        SaveReplyBank();
        return true;
    }

    /// <summary>
    /// Chuẩn bị sẵn ngân hàng: sau 3 giây, với mỗi sản phẩm có avatar và mỗi ý hỏi cần làm sẵn, hỏi tối đa
    /// 2 câu mẫu, lưu thân câu trả lời và tổng hợp sẵn giọng đọc. Lần gọi mới bỏ lượt đang chạy.
    /// </summary>
    private async Task PrewarmReplyBankAsync()
    {
        // The generation is bumped before the early-return checks. This way even a call that bails
        // out still stops a run already in flight at its next check.
        var gen = ++_replyBankPrewarmGen;
        if (!ReplyModeIsAuto && !VoiceReplyIsAuto
            || !IsBroadcastModeAi || _sessionHostMode != "clip" || SessionPlayOrderIsClipReply) return;
        await Task.Delay(TimeSpan.FromSeconds(3));
        var budget = AnswerReplyBudget;
        var made = 0;
        foreach (var product in SessionProducts.Where(p => p.FromAvatar).ToList())
        {
            var data = SessionProductData(product.Id);
            foreach (var intent in ReplyIntent.Prewarm)
            {
                // Promo is skipped when the product has neither a promotion text nor any offers,
                // since there is nothing to answer with.
                if (intent == "promo" && string.IsNullOrWhiteSpace(data?.Promotion)
                    && (data?.Offers ?? Array.Empty<ApiAiOffer>()).Count == 0) continue;
                foreach (var question in ReplyIntent.SampleQuestions(intent, product.Name).Take(2))
                {
                    // This is checked before each request, so a superseded run stops only after
                    // its current await finishes.
                    if (gen != _replyBankPrewarmGen) return;
                    // Stop once this intent already has two bodies of the current version. This
                    // avoids paying for requests the bank would not need.
                    if (ReplyBank.TryGetValue(BankKey(product.Id, intent), out var entry)
                        && entry.Version == BankVersion(product.Id) && entry.Bodies.Count >= 2) break;
                    try
                    {
                        HostActivity = $"Chuẩn bị sẵn câu trả lời: {product.Name} · {IntentLabel(intent)}…";
                        var reply = await RequestHostReplyAsync("khách", question, product, budget, null);
                        // Replies that carry a warning are never banked.
                        if (reply is null || reply.Warning.Length > 0) continue;
                        // Voice is synthesized only for bodies actually added. Duplicates, or an
                        // entry already holding 3 bodies, cost nothing more.
                        if (!AddToBank(product.Id, intent, budget, reply.Text)) continue;
                        await SynthesizeVoiceLineAsync(VoiceLine.Create(ReplyGreeting.BodyForm(reply.Text), product.Name, "reply"), CancellationToken.None);
                        made++;
                    }
                    catch (Exception ex)
                    {
                        // Any failure ends the whole run, not just this product or intent.
                        HostActivity = "Chưa chuẩn bị sẵn được câu trả lời: " + ex.Message;
                        return;
                    }
                }
            }
        }
        // A superseded run must not overwrite the status of the run that replaced it.
        if (made > 0 && gen == _replyBankPrewarmGen)
            HostActivity = $"Đã chuẩn bị sẵn {made} câu trả lời (giá, ship, còn hàng…) — trả lời ngay khi khách hỏi.";
    }

    private static string IntentLabel(string intent) => intent switch
    {
        "price" => "giá",
        "shipping" => "ship / COD",
        "stock" => "còn hàng",
        "promo" => "khuyến mãi",
        _ => intent,
    };

    /// <summary>
    /// Độ dài trần câu trả lời:
    ///   · ngoài chu trình: theo clip trả lời dự kiến cho sản phẩm đang phát (thiếu thì theo thời lượng cài đặt, kẹp 6-10s);
    ///   · trong chu trình: theo clip trả lời kế tiếp của chu trình.
    /// </summary>
    private int AnswerClipMaxChars
    {
        get
        {
            if (!_cycleActive)
            {
                var intro = ReplyClipPlanner.Answer(PlannerClips(), OnAirProductId, _answerTurn);
                // With no planned answer clip, the configured duration is used, clamped to 6
                // through 10 seconds.
                return ReplyTiming.MaxChars(ReplyTiming.ClipSeconds(intro?.Path,
                    Math.Clamp(_sessionAi.AnswerClipSeconds, 6, 10)));
            }
            return CycleAnswerMaxChars(CycleNextAnswerClipPath());
        }
    }

    /// <summary>
    /// This leaves 15 characters of headroom under the clip limit. For example, a 120-character
    /// clip allows 105-character bodies.
    /// </summary>
    private int AnswerReplyBudget => AnswerClipMaxChars - 15;

    private List<PlannerClip> PlannerClips() => _sessionClips
        .Where(c => c.LocalPath != null)
        .Select(c => new PlannerClip(c.LocalPath!, c.Kind, c.ProductId, c.Topics, c.IsSilent))
        .ToList();

    private Guid? OnAirProductId => ProductIdOfClip(_playlist.IsRunning ? _playlist.CurrentPath : null);

    private (Guid? ProductId, bool Breather) HeldAfterQueue()
    {
        // The position counted is the end of the queue, or the playing clip when the queue is
        // empty. An outro there counts as a breather, so no lowering clips are needed before
        // switching.
        var last = _clipQueue.Snapshot().LastOrDefault()?.Path ?? (_playlist.IsRunning ? _playlist.CurrentPath : null);
        var clip = last == null ? null : _sessionClips.FirstOrDefault(c => c.LocalPath != null && string.Equals(c.LocalPath, last, StringComparison.OrdinalIgnoreCase));
        if (clip != null) return (clip.ProductId, clip.Kind == "outro");
        return (OnAirProductId, false);
    }

    private Guid? NextSessionProduct(Guid? productId)
    {
        if (SessionProducts.Count == 0) return null;
        var i = SessionProducts.ToList().FindIndex(p => p.Id == productId);
        // FindIndex returns -1 for an unknown or null id, so (-1 + 1) % n picks the first product.
        // The last product wraps to the first.
        return SessionProducts[(i + 1) % SessionProducts.Count].Id;
    }

    /// <summary>
    /// Dựng lại tập đường dẫn clip chỉ phát theo chuỗi, từ <c>_sessionClips</c>.
    /// </summary>
    private void RefreshSequenceOnlyPaths() => _sequenceOnlyPaths = new HashSet<string>(
        _sessionClips.Where(c => c.LocalPath != null && ReplyClipPlanner.IsSequenceOnly(c.Kind))
            .Select(c => c.LocalPath!), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lọc phát tự động: clip thường → null (không can thiệp); clip chỉ phát theo chuỗi
    /// chỉ được phát khi đã được cho phép.
    /// </summary>
    private bool? SequenceClipFilter(string path)
    {
        // Null means the clip is not sequence-only, so auto-play is left alone.
        if (!_sequenceOnlyPaths.Contains(path)) return null;
        return _sequenceAllowedPaths.Contains(path);
    }

    /// <summary>
    /// Sẵn sàng chèn câu trả lời: trong chu trình thì hỏi chu trình; ngoài chu trình cần bật chèn giọng vào clip kế,
    /// playlist đang chạy, chưa có clip trả lời chờ và có clip trả lời phù hợp cho sản phẩm đang phát.
    /// </summary>
    private bool AnswerClipReady() => _cycleActive
        ? CycleAnswerReady()
        : (_sessionAi.InsertVoiceNextClip && _playlist.IsRunning && _answerClipPath == null
           && ReplyClipPlanner.Answer(PlannerClips(), OnAirProductId, 0) != null);

    private bool QueueProductSection(Guid productId, string reason)
    {
        var (held, breather) = HeldAfterQueue();
        var move = ReplyClipPlanner.Switch(PlannerClips(), breather ? null : held, productId);
        if (move == null || move.Count <= 0) return false;
        _clipQueue.EnqueueSequence(SwitchSequence(move, productId, reason));
        ClipQueueStatus = ProductNameOf(productId) + ": chuyển sang sau video hiện tại.";
        return true;
    }

    /// <summary>
    /// Only the final clip continues playback and is labelled with the target product. Earlier
    /// clips lower their own products.
    /// </summary>
    private List<SequenceClip> SwitchSequence(IReadOnlyList<PlannerClip> move, Guid target, string reason) => move
        .Select((c, i) => i == move.Count - 1
            ? new SequenceClip(c.Path, "Chuyển sản phẩm", ProductNameOf(target), reason, true)
            : new SequenceClip(c.Path, "Hạ sản phẩm", ProductNameOf(c.ProductId), reason, false))
        .ToList();

    private void FlushPendingSectionSwitch(string reason)
    {
        if (_pendingSectionSwitch is not { } target) return;
        _pendingSectionSwitch = null;
        var (held, breather) = HeldAfterQueue();
        // No switch is queued when the queue already ends on the target outside a breather.
        if (!breather && held == target) return;
        QueueProductSection(target, reason);
    }

    private bool TryQueueTopicClip(string author, string message, SessionProductVm? product)
    {
        if (!_sessionAi.AutoSwitchClip || !_playlist.IsRunning) return false;
        var (held, breather) = HeldAfterQueue();
        var clip = ReplyClipPlanner.TopicClip(PlannerClips(), product != null ? product.Id : held, message);
        if (clip == null) return false;
        if (clip.ProductId is { } clipProduct && IsProductPaused(clipProduct)) return false;
        // The clip already on air is not queued again.
        if (string.Equals(clip.Path, _playlist.CurrentPath, StringComparison.OrdinalIgnoreCase)) return false;
        var name = ProductNameOf(clip.ProductId);
        var reason = AuthorMention.At(author) + ": " + message;
        if (_cycleActive)
        {
            if (!CycleQueueTopic(clip.Path)) return false;
            HostActivity = $"{name}: phát video đúng câu hỏi của @{author} “{Short(message, 40)}”.";
            return true;
        }
        // The switch clips are queued with ContinueAfter off. The topic clip is removed from them
        // if present, then appended last as the clip that continues.
        if (clip.ProductId is { } target && (held != target || breather))
        {
            var sequence = SwitchSequence(ReplyClipPlanner.Switch(PlannerClips(), breather ? null : held, target), target, reason)
                .Select(s => s with { ContinueAfter = false })
                .Where(s => !string.Equals(s.Path, clip.Path, StringComparison.OrdinalIgnoreCase))
                .ToList();
            sequence.Add(new SequenceClip(clip.Path, "Đúng chủ đề", name, reason, true));
            _clipQueue.EnqueueSequence(sequence);
        }
        else
        {
            _clipQueue.Enqueue(clip.Path, "Đúng chủ đề", name, reason);
        }
        HostActivity = $"{name}: phát video đúng câu hỏi của @{author} “{Short(message, 40)}”.";
        return true;
    }

    private void AllowSequenceClips(IEnumerable<string> paths)
    {
        // A new set is built and assigned instead of mutating the current one. Only sequence-only
        // paths are ever added.
        var allowed = new HashSet<string>(_sequenceAllowedPaths, StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (_sequenceOnlyPaths.Contains(path)) allowed.Add(path);
        }
        _sequenceAllowedPaths = allowed;
    }

    private void OnSequenceClipChanged(string path)
    {
        // Allowed paths are pruned to those still queued or just starting, and the field is
        // reassigned only when something was dropped.
        var queued = _clipQueue.Snapshot().Select(q => q.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var allowed = _sequenceAllowedPaths
            .Where(p => queued.Contains(p) || string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (allowed.Count != _sequenceAllowedPaths.Count) _sequenceAllowedPaths = allowed;

        // A pending answer clip that is neither on air, queued, nor starting now was skipped, so
        // its voice is discarded with it.
        if (_answerClipPath is { } pending && !_answerClipOnAir && !queued.Contains(pending)
            && !string.Equals(path, pending, StringComparison.OrdinalIgnoreCase))
        {
            _answerClipPath = null;
            _answerVoice = null;
        }

        if (_answerClipPath is { } answerPath && string.Equals(path, answerPath, StringComparison.OrdinalIgnoreCase))
        {
            _answerClipOnAir = true;
            DuckForAnswerClip(true);
            if (_answerVoice is { } voice)
            {
                // The voice is consumed once, and later lead-ins return to 1 second.
                _answerVoice = null;
                _ = StartReplyVoiceAfterLeadInAsync(voice, answerPath, () => _answerClipOnAir, "Đang trả lời: " + voice.Text, _answerLeadIn);
                _answerLeadIn = 1;
            }
            return;
        }

        // Any other clip starting after the answer clip ends its on-air state and lifts the
        // ducking.
        if (_answerClipOnAir)
        {
            _answerClipOnAir = false;
            _answerClipPath = null;
            DuckForAnswerClip(false);
        }
    }

    private async Task StartReplyVoiceAfterLeadInAsync(VoiceLine voice, string clipPath, Func<bool> stillOnAir, string activity, double leadInSeconds = 1)
    {
        await Task.Delay(TimeSpan.FromSeconds(leadInSeconds));
        // The state is re-checked after the delay. If the answer clip ended or another clip is
        // playing, the voice is dropped instead of spoken over the wrong video.
        if (!stillOnAir() || !string.Equals(_playlist.CurrentPath, clipPath, StringComparison.OrdinalIgnoreCase)) return;
        VoiceHost.Inserts.EnqueuePriority(voice);
        HostActivity = activity;
    }
}
