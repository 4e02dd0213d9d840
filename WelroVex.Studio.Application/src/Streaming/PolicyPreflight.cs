using WelroVex.Studio.Domain.Broadcast;

namespace WelroVex.Studio.Application.Streaming;

/// <summary>
/// Checks a go-live against the platform's broadcast policy. Each finding has a level: Adjust (the
/// studio changes something itself, e.g. caps the avatar size or turns AI voice off), Warn (the
/// user must acknowledge it before going live) or Block (going live is not allowed).
/// </summary>
public static class PolicyPreflight
{
    public enum Level { Adjust, Warn, Block }

    public sealed record Item(string Code, Level Level, string Text);

    /// <summary>
    /// Mode is the broadcast mode ("host", "hybrid", "ai"); AvatarCoveragePercent the share of the
    /// frame the animated avatar covers.
    /// </summary>
    public sealed record Input(
        string Mode,
        PlatformPolicyRules Rules,
        string PlatformLabel,
        bool AiApproved,
        bool CameraOnAir,
        int AvatarCoveragePercent,
        bool AiVoiceRequested,
        bool HasLoop,
        bool LoopLooksLikeOneReply,
        bool IsSharedAvatar);

    public sealed record Result(IReadOnlyList<Item> Items, bool AllowAiVoice, int CoverageCapPercent)
    {
        public bool HasWarnings => Items.Any(i => i.Level == Level.Warn);
        public bool HasBlocks => Items.Any(i => i.Level == Level.Block);
        public IReadOnlyList<string> WarningCodes => Items.Where(i => i.Level == Level.Warn).Select(i => i.Code).ToList();
    }

    public static Result Evaluate(Input input)
    {
        var rules = input.Rules;
        var p = input.PlatformLabel;
        var items = new List<Item>();
        var isHost = string.Equals(input.Mode, "host", StringComparison.OrdinalIgnoreCase);

        if (!rules.AllowedModes.Contains(input.Mode, StringComparer.OrdinalIgnoreCase))
            items.Add(new("mode_not_allowed", Level.Block,
                $"{p} không cho phép chế độ này — chỉ được: {string.Join(", ", rules.AllowedModes)}."));

        if (string.Equals(input.Mode, "ai", StringComparison.OrdinalIgnoreCase)
            && rules.AiModeRequiresApproval && !input.AiApproved)
            items.Add(new("ai_not_approved", Level.Block,
                $"{p} chỉ cho live bằng AI khi tài khoản đã được duyệt — hãy xác nhận đã được duyệt."));

        if (rules.RequiresHumanOnCamera && !input.CameraOnAir)
            items.Add(new("no_human_on_camera", Level.Warn, $"{p} yêu cầu người thật trên camera — camera chưa lên sóng."));

        if (input.AiVoiceRequested && !rules.AiVoice)
            items.Add(new("ai_voice_off", Level.Adjust, $"{p} không cho giọng AI — giọng AI sẽ tắt khi lên sóng."));

        var cap = isHost ? 0 : rules.MaxAnimatedCoveragePercent;
        if (cap > 0 && input.AvatarCoveragePercent > cap)
            items.Add(new("coverage_capped", Level.Adjust,
                $"Nhân vật chiếm {input.AvatarCoveragePercent}% khung hình — sẽ thu về {cap}% theo quy định {p}."));

        if (input.HasLoop && !rules.PrerecordedClips)
            items.Add(new("prerecorded_clips", Level.Warn, $"{p} không cho phát clip quay sẵn trong live."));

        if (input.LoopLooksLikeOneReply && !rules.LoopedIdenticalClip)
            items.Add(new("looped_clip", Level.Warn, $"{p} không cho phát lặp một clip duy nhất."));

        if (input.IsSharedAvatar && !rules.SameHostAcrossAccounts)
            items.Add(new("shared_avatar", Level.Warn, $"{p} không cho dùng cùng một host ảo trên nhiều tài khoản."));

        if (!isHost && rules.RequiresAiLabel)
            items.Add(new("ai_label", Level.Adjust, $"{p} yêu cầu gắn nhãn nội dung do AI tạo."));

        return new Result(items, rules.AiVoice, cap);
    }
}
