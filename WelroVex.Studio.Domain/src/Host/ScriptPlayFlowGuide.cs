/*
 * Supplies fixed, read-only play flow descriptions for a preview dialog, with one guide for each
 * script template code. Each guide has a product column of lanes, an optional shared column,
 * relation rows and notes. ScriptPlayFlowGuides builds its four guides once, in static readonly
 * fields, and hands back the same instance on every call. For picks a guide from a template code,
 * and ForTemplate reads the code from a template and passes it to For.
 */
using System.Collections.Generic;

namespace WelroVex.Studio.Domain.Host;

/// <summary>
/// Sequence diagrams for the play flow preview dialog — **rules only**.
/// </summary>
public sealed record PlayFlowLaneInfo(string Code, string Title, string Hint);

/// <summary>
/// One table row of a guide. When is the condition, such as a comment arriving or running out of
/// products. Sequence is the order of clips or lines played in that case. Resume is where playback
/// continues afterwards.
/// </summary>
public sealed record PlayFlowRelation(string When, string Sequence, string Resume);

/// <summary>
/// Product lanes belong to each product, while shared lanes are not tied to one. Relations and
/// Notes are shown as given, in list order. Because this is a record, two guides compare equal only
/// when their list references are equal, not their contents.
/// </summary>
public sealed record PlayFlowGuide(
    string Title,
    string Subtitle,
    string ProductColumnTitle,
    IReadOnlyList<PlayFlowLaneInfo> ProductLanes,
    string SharedColumnTitle,
    IReadOnlyList<PlayFlowLaneInfo> SharedLanes,
    IReadOnlyList<PlayFlowRelation> Relations,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Both conditions must hold. Cycle passes an empty SharedLanes and a null SharedColumnTitle,
    /// so it yields false and the dialog should skip the shared column. Sequential has one lane "V"
    /// and a title, so it yields true. IsNullOrWhiteSpace also covers the null title.
    /// </summary>
    public bool HasShared => SharedLanes.Count > 0 && !string.IsNullOrWhiteSpace(SharedColumnTitle);
}

/// <summary>
/// The guide fields are assigned during type initialization, before For can read them. Callers
/// share these instances and must treat them as constants. Collection expressions back the lists,
/// so their contents are not meant to be changed through IReadOnlyList.
/// </summary>
public static class ScriptPlayFlowGuides
{
    /// <summary>
    /// The match is exact and case-sensitive on constant strings. For example, "cycle" returns
    /// Cycle, which has six product lanes and no shared column. "Cycle", an empty string, null and
    /// any unknown code all fall to the discard arm and return Sequential. So an unrecognised
    /// template still gets a guide and never an exception.
    /// </summary>
    public static PlayFlowGuide For(string templateCode) => templateCode switch
    {
        "clips" => Clips,
        "cycle" => Cycle,
        "lipsync" => Lipsync,
        _ => Sequential,
    };

    /// <summary>
    /// The mapping is the same as For, using the template's Code property. A null template throws
    /// when Code is read, before For runs.
    /// </summary>
    public static PlayFlowGuide ForTemplate(ScriptTemplate template) => For(template.Code);

    // ── Tuần tự / Ngẫu nhiên ─────────────────────────────────────────────────────
    private static readonly PlayFlowGuide Sequential = new(
        Title: "Tuần tự / Ngẫu nhiên",
        Subtitle: "Phát lần lượt (hoặc xáo) video giới thiệu theo sản phẩm. AI trả lời comment bằng giọng chèn — không đổi loại clip.",
        ProductColumnTitle: "Sản phẩm",
        ProductLanes:
        [
            new("G", "Video giới thiệu", "Vòng chính mỗi sản phẩm — lần lượt hoặc ngẫu nhiên"),
        ],
        SharedColumnTitle: "Video chung",
        SharedLanes:
        [
            new("V", "Video chung", "Không gắn sản phẩm — chào, follow… (tuỳ chọn)"),
        ],
        Relations:
        [
            new("Bắt đầu / hết vòng", "G₁ → G₂ → … → Gₙ của SP₁", "CT không có — sang G của SP kế (hoặc xáo lại)"),
            new("Hết mọi sản phẩm", "Lặp lại từ SP đầu (hoặc xáo thứ tự SP)", "Giữ vòng G"),
            new("Comment cần trả lời", "Giọng AI chèn vào video đang / kế tiếp", "Không nhảy sang loại clip khác"),
        ],
        Notes:
        [
            "Ô Lần lượt / Ngẫu nhiên ở đầu khối ④ chỉ đổi thứ tự G trong vòng.",
            "Video chung (V) không bắt buộc; thiếu thì chỉ phát G theo sản phẩm.",
        ]);

    // ── Cầm hàng đủ bộ ──────────────────────────────────────────────────────────
    private static readonly PlayFlowGuide Cycle = new(
        Title: "Theo vai trò",
        Subtitle: "Mỗi sản phẩm một chu trình cầm hàng: mở → giới thiệu → (trả lời) → (trợ lý) → hạ. Mọi lane nằm trong sản phẩm.",
        ProductColumnTitle: "Mỗi sản phẩm",
        ProductLanes:
        [
            new("M", "Mở đầu", "Lấy sản phẩm lên (N→A)"),
            new("G", "Giới thiệu", "Đang cầm hàng (A→A) — vòng chính"),
            new("T", "Trả lời", "Giọng AI đọc trên clip T cuối"),
            new("N", "Câu nối", "Sau trả lời — ngẫu nhiên hoặc bỏ"),
            new("C", "Trợ lý", "Clip im lặng, trợ lý nói"),
            new("H", "Hạ sản phẩm", "Cất hàng, sang SP kế"),
        ],
        SharedColumnTitle: null,
        SharedLanes: [],
        Relations:
        [
            new("Không có comment", "M → G… → H", "Sang M của sản phẩm kế"),
            new("Có câu trả lời AI chờ", "… → T… (+ giọng trên T cuối) → [N?] → …", "Quay lại G kế (hoặc H nếu đã hết G)"),
            new("Câu dài / sang trợ lý", "… → C… (im lặng + trợ lý) → [N?] → …", "Quay lại G kế"),
            new("Đang phát H", "Hết H rồi mới trả lời", "M của SP sau → rồi khối T/C"),
        ],
        Notes:
        [
            "Giữa hai khối trả lời luôn ≥ 3 clip G (kể cả sang SP sau).",
            "Thiếu T/C/N thì bỏ bước đó; G vẫn bắt buộc.",
            "Không có cột Video chung — mọi loại gắn từng sản phẩm.",
        ]);

    // ── Trả lời bằng clip (chung) ───────────────────────────────────────────────
    private static readonly PlayFlowGuide Clips = new(
        Title: "Trả lời bằng clip",
        Subtitle: "Vòng G theo sản phẩm; mọi câu trả lời / chuyển / chào là clip quay sẵn ở Video chung — không giọng AI.",
        ProductColumnTitle: "Sản phẩm",
        ProductLanes:
        [
            new("G", "Giới thiệu", "Vòng chính mỗi SP — mọi clip A→A, nối được nhau"),
        ],
        SharedColumnTitle: "Video chung",
        SharedLanes:
        [
            new("CT", "Chuyển sản phẩm", "Hết G của SP → “qua sản phẩm tiếp”"),
            new("XT", "Mở lời trả lời", "Trước clip trả lời — “xin phép trả lời…”"),
            new("KM", "Trả lời: khuyến mãi", "Voucher, freeship, giá live…"),
            new("AI", "Trả lời: hỏi AI", "“Có phải AI / người thật?”"),
            new("HC", "Trả lời: hỏi chung", "Dự phòng — bắt buộc có ít nhất 1"),
            new("CY", "Chuyển theo yêu cầu", "Khách đòi sản phẩm khác"),
            new("CK", "Chào khách", "Chào / vào live"),
        ],
        Relations:
        [
            new("Không comment", "G₁ → G₂ → … → Gₙ → CT", "G₁ của sản phẩm kế"),
            new("Câu hỏi (KM / AI / chung)", "G đang phát → [XT] → KM|AI|HC", "Quay lại G kế tiếp"),
            new("Đòi sản phẩm khác", "G đang phát → [CY]", "G₁ của sản phẩm được hỏi (không chờ 3 G)"),
            new("Chào / vào live", "G đang phát → CK", "Quay lại G kế tiếp"),
            new("Chỉ còn 1 sản phẩm", "G lặp lại trong SP đó", "Không phát CT"),
        ],
        Notes:
        [
            "≥ 3 clip G giữa hai lần trả lời / chào (lần đầu vào ngay).",
            "Thiếu XT thì phát thẳng KM/AI/HC; thiếu CY/CT thì cắt thẳng; thiếu nhóm thì dùng HC.",
            "Clip dùng chung ưu tiên Video chung; nếu SP có clip cùng loại thì dùng clip của SP trước.",
        ]);

    // ── Nhép miệng + giọng đọc ──────────────────────────────────────────────────
    private static readonly PlayFlowGuide Lipsync = new(
        Title: "Nhép miệng · Giọng đọc",
        Subtitle: "Video nhép miệng phát lặp; tiếng lấy từ câu thoại (giọng AI hoặc file). Trả lời comment cùng giọng.",
        ProductColumnTitle: "Câu thoại",
        ProductLanes:
        [
            new("câu", "Câu của sản phẩm", "Đọc lần lượt / ngẫu nhiên theo đoạn SP"),
            new("AI", "Câu trả lời AI", "Chèn khi có comment — cùng giọng đọc"),
        ],
        SharedColumnTitle: "Câu chung",
        SharedLanes:
        [
            new("chung", "Câu không gắn SP", "Chào, kêu gọi… xen trong vòng"),
        ],
        Relations:
        [
            new("Vòng chính", "câu₁ → câu₂ → … theo sản phẩm", "Hết đoạn → SP kế (hoặc xáo)"),
            new("Comment cần trả lời", "Chèn câu AI (cùng giọng)", "Tiếp câu thoại sau câu trả lời"),
            new("Tự chuyển câu thoại", "Nhảy sang đoạn sản phẩm được hỏi", "Đọc tiếp từ câu đầu đoạn đó"),
        ],
        Notes:
        [
            "Chỉ câu đã có audio mới vào danh sách phát.",
            "Video avatar tắt tiếng mặc định — chỉ nghe giọng câu thoại.",
            "Ô Lần lượt / Ngẫu nhiên ở ④ đổi thứ tự đoạn sản phẩm.",
        ]);
}
