namespace WelroVex.Studio.Domain.Host;

/// <summary>
/// One lane of a script diagram: a slot that clips of the listed kinds are wired to. A silent
/// lane takes muted clips.
/// </summary>
public sealed record DiagramLane(
    string Key,
    string Code,
    string Title,
    string Hint,
    DiagramScope Scope,
    string Kind,
    IReadOnlyList<string> Kinds,
    bool Required = false,
    bool Silent = false)
{
    /// <summary>Whether the lane takes clips of the given kind.</summary>
    public bool Holds(string kind) => Kinds.Contains(kind ?? "");
}

/// <summary>One card of the script-kind picker — the author picks a script kind and wires
/// clips to each lane.</summary>
public sealed record ScriptTemplate(
    string Code,
    string Mode,
    string PlayOrder,
    string Title,
    string Subtitle,
    string Description,
    string BestFor,
    string Icon,
    IReadOnlyList<string> Flow);

/// <summary>
/// The clip-to-lane diagrams, one per script kind. Lanes bind one or more clip kinds via
/// <see cref="DiagramLane.Holds"/>.
/// </summary>
public static class ScriptDiagram
{
    public const string ModeVideo = "video";
    public const string ModeLipsync = "lipsync";

    /// <summary>
    /// The "" entry lets clips with no kind, or a null kind, fall into the intro lanes.
    /// </summary>
    private static readonly string[] IntroKinds = ["product", "cta", "other", ""];

    /// <summary>Sequential mode: the product intros are an ordered pool — played first to last
    /// or shuffled — not independently wired lanes.</summary>
    private static readonly IReadOnlyList<DiagramLane> SequentialLanes =
    [
        new("videos", "G", "Video giới thiệu", "Phát lần lượt (hoặc ngẫu nhiên) theo thứ tự",
            DiagramScope.Product, "product",
            [.. IntroKinds, "intro", "faq", "filler", "idle", "outro"], Required: true),
        new("shared", "V", "Video chung", "Không gắn sản phẩm — chào, kêu gọi follow…",
            DiagramScope.Shared, "other",
            [.. IntroKinds, "intro", "faq", "filler", "idle", "outro"]),
    ];

    /// <summary>Cycle mode: named, ordered product lanes.</summary>
    private static readonly IReadOnlyList<DiagramLane> CycleLanes =
    [
        new("opening", "M", "Mở đầu", "Lấy sản phẩm lên",
            DiagramScope.Product, "intro", ["intro"]),
        new("intro", "G", "Giới thiệu", "Kết thúc khi đang cầm sản phẩm",
            DiagramScope.Product, "product", IntroKinds, Required: true),
        new("answer", "T", "Trả lời câu hỏi", "Giọng AI đọc trên clip cuối",
            DiagramScope.Product, "faq", ["faq"]),
        new("bridge", "N", "Câu nối", "Sau khi trả lời (ngẫu nhiên)",
            DiagramScope.Product, "filler", ["filler"]),
        new("assistant", "C", "Trợ lý", "Clip im lặng, trợ lý nói",
            DiagramScope.Product, "idle", ["idle"], Silent: true),
        new("putdown", "H", "Hạ sản phẩm", "Cất sản phẩm, qua sản phẩm kế",
            DiagramScope.Product, "outro", ["outro"]),
    ];

    /// <summary>Clip-reply mode — the author wires each reply group (free promo, AI test, general…)
    /// to its own clip.</summary>
    private static readonly IReadOnlyList<DiagramLane> ClipReplyLanes =
    [
        new("intro", "G", "Giới thiệu", "Phát lần lượt, mọi clip A→A",
            DiagramScope.Product, "product", [.. IntroKinds, "intro"], Required: true),
        new("transition", "CT", "Chuyển sản phẩm", "“Mình qua sản phẩm tiếp theo nha”",
            DiagramScope.Shared, "transition", ["transition"]),
        new("reply_open", "XT", "Mở lời trả lời", "“Em xin phép trả lời câu hỏi”",
            DiagramScope.Shared, "reply_open", ["reply_open"]),
        new("reply_promo", "KM", "Trả lời: khuyến mãi", "Voucher, freeship, giảm giá",
            DiagramScope.Shared, "reply_promo", ["reply_promo"]),
        new("reply_ai", "AI", "Trả lời: hỏi AI", "“Có phải AI không?”",
            DiagramScope.Shared, "reply_ai", ["reply_ai"]),
        new("reply_general", "HC", "Trả lời: hỏi chung", "Dự phòng cho mọi câu hỏi",
            DiagramScope.Shared, "reply_general", ["reply_general"], Required: true),
        new("switch_open", "CY", "Chuyển theo yêu cầu", "Khách hỏi sản phẩm khác",
            DiagramScope.Shared, "switch_open", ["switch_open"]),
        new("welcome", "CK", "Chào khách", "Khách chào / vào live",
            DiagramScope.Shared, "welcome", ["welcome"]),
    ];

    public static readonly IReadOnlyList<ScriptTemplate> Templates =
    [
        new(Code: "sequential", Mode: ModeVideo, PlayOrder: "sequential",
            Title: "Tuần tự / Ngẫu nhiên",
            Subtitle: "Phát lần lượt video có sẵn tiếng",
            Description:
                "Mỗi sản phẩm vài video giới thiệu, phát lần lượt hoặc xáo trộn. AI trả lời " +
                "comment bằng giọng chèn vào video kế tiếp.",
            BestFor: "Hợp với: bắt đầu nhanh, ít video, chưa quay theo vai trò.",
            Icon: "PlaylistPlay",
            Flow: ["G", "G", "G"]),
        new(Code: "cycle", Mode: ModeVideo, PlayOrder: "cycle",
            Title: "Theo vai trò",
            Subtitle: "Cầm lên · giới thiệu · trả lời · cất xuống",
            Description:
                "Mỗi sản phẩm: Mở đầu → Giới thiệu → (Trả lời bằng giọng AI) → (Trợ lý) → Hạ sản phẩm. " +
                "Clip nối đúng tư thế, không giật.",
            BestFor: "Hợp với: host cầm sản phẩm, có clip nhép miệng để AI trả lời.",
            Icon: "SyncCircle",
            Flow: ["M", "G", "T", "H"]),
        new(Code: "clips", Mode: ModeVideo, PlayOrder: "clips",
            Title: "Trả lời bằng clip",
            Subtitle: "Mọi câu trả lời là clip quay sẵn",
            Description:
                "Giới thiệu theo sản phẩm; comment được trả lời bằng clip quay sẵn theo nhóm (khuyến " +
                "mãi, hỏi AI, hỏi chung), chuyển sản phẩm khi khách hỏi. Không dùng giọng AI.",
            BestFor: "Hợp với: live nước ngoài, cần giọng thật 100%, không muốn AI tự nói.",
            Icon: "MessageVideo",
            Flow: ["G", "XT", "KM", "CT"]),
        new(Code: ModeLipsync, Mode: ModeLipsync, PlayOrder: "sequential",
            Title: "Nhép miệng · Giọng đọc",
            Subtitle: "Video nhép miệng + câu thoại",
            Description:
                "Video nhép miệng phát lặp, tiếng lấy từ câu thoại (giọng AI hoặc file ghi âm). " +
                "AI chèn câu trả lời comment cùng giọng.",
            BestFor: "Hợp với: kịch bản dài, đổi nội dung không cần quay lại video.",
            Icon: "AccountVoice",
            Flow: ["câu", "câu", "AI"]),
    ];

    /// <summary>
    /// Returns null for an unknown code. The lipsync card's code is the mode constant itself.
    /// </summary>
    public static ScriptTemplate? TemplateOf(string code) =>
        Templates.FirstOrDefault(t => t.Code == code);

    /// <summary>The script kind card for a given mode + play order.</summary>
    public static ScriptTemplate TemplateFor(string mode, string playOrder)
    {
        // Templates is matched by index: 0 sequential, 1 cycle, 2 clips, 3 lipsync. Reordering the
        // list changes which card every mode gets. Lipsync is checked first because its card's
        // PlayOrder is "sequential" too, so the mode has to win.
        if (mode == ModeLipsync) return Templates[3];
        // An unknown or null play order falls back to the sequential card, the same fallback
        // LanesFor uses.
        return playOrder switch
        {
            "cycle"   => Templates[1],
            "clips"   => Templates[2],
            _         => Templates[0],
        };
    }

    /// <summary>The lane structure of each play order — cycle: the six named product lanes;
    /// clips: the intro lane plus the shared reply lanes; anything else: the sequential pool.</summary>
    public static IReadOnlyList<DiagramLane> LanesFor(string playOrder) => playOrder switch
    {
        "cycle"  => CycleLanes,
        "clips"  => ClipReplyLanes,
        _        => SequentialLanes,
    };

    /// <summary>The lane a clip belongs to, among the lanes of its scope. A muted clip goes to the
    /// first silent lane if there is one; otherwise the first lane holding the kind is picked,
    /// or null when none does.</summary>
    public static DiagramLane? LaneOf(string playOrder, string kind, bool silent, bool shared)
    {
        var scope = shared ? DiagramScope.Shared : DiagramScope.Product;
        // The sequential lanes hold identical kinds, so scope alone tells the product pool from
        // the shared one.
        var lanes = LanesFor(playOrder).Where(l => l.Scope == scope).ToList();
        if (silent)
        {
            // A muted clip takes a silent lane whatever its kind. Only the cycle "assistant" lane
            // is silent, and it is product-scoped, so elsewhere the silent flag changes nothing
            // and the kind decides.
            var quiet = lanes.FirstOrDefault(l => l.Silent);
            if (quiet is not null) return quiet;
        }
        // First match in list order wins. A null or empty kind matches the IntroKinds lanes
        // through the "" entry, so an untagged clip lands in the intro lane.
        return lanes.FirstOrDefault(l => l.Holds(kind));
    }

    /// <summary>Required lanes with no clip bound yet — a diagram-mode clip set must
    /// cover them all. Product lanes are checked per product.</summary>
    public static IReadOnlyList<(DiagramLane Lane, int Product)> Missing(
        string playOrder,
        IReadOnlyList<IReadOnlyList<(string Kind, bool Silent)>> productClips,
        IReadOnlyList<(string Kind, bool Silent)> sharedClips)
    {
        var missing = new List<(DiagramLane, int)>();
        // Results are grouped by lane in diagram order, then by product index. In clips mode, for
        // example, that is the product intro lane and the shared general-reply lane.
        foreach (var lane in LanesFor(playOrder).Where(l => l.Required))
        {
            if (lane.Scope == DiagramScope.Shared)
            {
                // Each clip is placed through LaneOf, so a clip counts only for the lane it
                // actually resolves to. Holding the kind is not enough if an earlier lane or a
                // silent lane takes it first. Record equality compares every field, and lanes in
                // one list differ by Key.
                if (!sharedClips.Any(c => LaneOf(playOrder, c.Kind, c.Silent, true) == lane))
                    missing.Add((lane, -1));
                continue;
            }
            // Each required product lane is checked for every product. With no products, no
            // product lane is ever reported.
            for (var p = 0; p < productClips.Count; p++)
            {
                if (!productClips[p].Any(c => LaneOf(playOrder, c.Kind, c.Silent, false) == lane))
                    missing.Add((lane, p));
            }
        }
        return missing;
    }
}
