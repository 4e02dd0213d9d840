using System.Collections.Generic;
using WelroVex.Studio.Domain.Settings;

namespace WelroVex.Studio.Domain.Broadcast;

/// <summary>
/// Chính sách phát sóng của một nền tảng: được dùng loại host/AI/kịch bản quay sẵn không, cần quay
/// camera thật không, còn ghi chú + nguồn chính sách để hiển thị.
/// </summary>
public sealed record PlatformPolicyRules
{
    /// <summary>Các chế độ được phép: host = người thật; ai = nhân vật ảo; hybrid = người thật + lớp AI.</summary>
    public string[] AllowedModes { get; init; } = ["host"];

    /// <summary>
    /// Whether an AI-generated voice may be used. It defaults to false, so a platform allows it
    /// only if its entry sets it explicitly. In the defaults, only Facebook, YouTube and custom do.
    /// </summary>
    public bool AiVoice { get; init; }
    /// <summary>
    /// Whether pre-recorded clips may be played during the stream. It defaults to false, like
    /// AiVoice, so TikTok and Shopee forbid them by leaving it unset.
    /// </summary>
    public bool PrerecordedClips { get; init; }

    /// <summary>Trần phần màn hình mà nhân vật động được chiếm (%).</summary>
    public int MaxAnimatedCoveragePercent { get; init; }

    /// <summary>
    /// Defaults to false. Only the TikTok and Shopee defaults set it, and Shopee still lists "ai"
    /// in AllowedModes. So this flag does not by itself rule out AI mode; AiModeRequiresApproval is
    /// what covers that case.
    /// </summary>
    public bool RequiresHumanOnCamera { get; init; }

    /// <summary>Bắt buộc gắn nhãn nội dung do AI tạo.</summary>
    public bool RequiresAiLabel { get; init; } = true;

    /// <summary>Chế độ AI chỉ được dùng khi nền tảng đã duyệt tài khoản.</summary>
    public bool AiModeRequiresApproval { get; init; }

    /// <summary>Được dùng cùng một host ảo trên nhiều tài khoản/trang.</summary>
    public bool SameHostAcrossAccounts { get; init; }

    /// <summary>Được phát đi phát lại cùng một clip/loop.</summary>
    public bool LoopedIdenticalClip { get; init; }

    /// <summary>
    /// Free text explaining the rules, meant for display. It defaults to empty rather than null,
    /// and every built-in default sets it.
    /// </summary>
    public string Notes { get; init; } = "";

    /// <summary>Nguồn chính thức của các giới hạn trên.</summary>
    public string[] SourceUrls { get; init; } = [];
}

/// <summary>
/// Một bản chính sách của một nền tảng theo vùng và phiên bản.
/// </summary>
public sealed record PlatformPolicy(string Platform, string Region, int Version, PlatformPolicyRules Rules)
{
    /// <summary>Mã chữ của nền tảng.</summary>
    public static string PlatformCode(StreamPlatform platform) => platform switch
    {
        StreamPlatform.TikTok => "tiktok",
        StreamPlatform.Shopee => "shopee",
        StreamPlatform.Facebook => "facebook",
        StreamPlatform.Youtube => "youtube",
        _ => "custom",
    };

    /// <summary>Bộ chính sách mặc định (phiên bản 1).</summary>
    public static IReadOnlyList<PlatformPolicy> Defaults { get; } =
    [
        new("tiktok", "VN", 1, new PlatformPolicyRules
        {
            AllowedModes = ["host"],
            MaxAnimatedCoveragePercent = 50,
            RequiresHumanOnCamera = true,
            Notes = "TikTok Shop cấm giọng AI, clip quay sẵn và phát lặp clip trong LIVE bán hàng; nhân vật "
                + "động ≤ 50% màn hình. Vi phạm trừ điểm sức khoẻ tài khoản.",
            SourceUrls = ["https://seller-us.tiktok.com/university/essay?knowledge_id=4984474064766737&lang=en"],
        }),
        new("shopee", "VN", 1, new PlatformPolicyRules
        {
            AllowedModes = ["host", "ai"],
            RequiresHumanOnCamera = true,
            AiModeRequiresApproval = true,
            Notes = "Shopee phạt phát nội dung ghi sẵn (3 điểm) và live không có người thật. Live bằng AI "
                + "host chỉ khi Shopee đã duyệt tài khoản; nội dung AI phải có nhãn.",
            SourceUrls = ["https://help.shopee.vn/portal/10/article/151629",
                          "https://seller.shopee.sg/edu/article/24882"],
        }),
        new("facebook", "VN", 1, new PlatformPolicyRules
        {
            AllowedModes = ["host", "hybrid", "ai"],
            AiVoice = true,
            PrerecordedClips = true,
            SameHostAcrossAccounts = true,
            Notes = "Gắn nhãn nội dung AI; không trình bày video quay sẵn như đang live, không phát lặp một video.",
            SourceUrls = ["https://about.fb.com/news/2024/04/metas-approach-to-labeling-ai-generated-content-and-manipulated-media/"],
        }),
        new("youtube", "VN", 1, new PlatformPolicyRules
        {
            AllowedModes = ["host", "hybrid", "ai"],
            AiVoice = true,
            PrerecordedClips = true,
            SameHostAcrossAccounts = true,
            Notes = "Khai báo nội dung tổng hợp trông như thật (avatar, giọng AI) trong mô tả và trên màn hình.",
            SourceUrls = ["https://blog.youtube/news-and-events/disclosing-ai-generated-content"],
        }),
        new("custom", "VN", 1, new PlatformPolicyRules
        {
            AllowedModes = ["host", "hybrid", "ai"],
            AiVoice = true,
            PrerecordedClips = true,
            RequiresAiLabel = false,
            SameHostAcrossAccounts = true,
            LoopedIdenticalClip = true,
            Notes = "Máy chủ RTMP riêng — tự kiểm tra quy định nơi phát.",
        }),
    ];
}
