namespace WelroVex.Studio.Domain.Library;

/// <summary>Tên animation cho từng layer.</summary>
public static class LayerAnimations
{
    // Vào
    public const string None = "none";
    public const string EnterFade = "fade";
    public const string EnterSlide = "slide";
    public const string EnterPop = "pop";
    public const string EnterZoom = "zoom";
    // Lặp có giới hạn
    public const string LoopPulse = "pulse";
    public const string LoopFloat = "float";
    public const string LoopWiggle = "wiggle";
    public const string LoopBlink = "blink";
    public const string LoopKenBurns = "kenburns";
    public const string LoopShine = "shine";
    // Tốc độ
    public const string SpeedSlow = "slow";
    public const string SpeedMid = "mid";
    public const string SpeedFast = "fast";
    // Giới hạn mềm
    public const int MaxLooping = 6;
    public const int MaxShine = 3;
    // Text motion/color
    public const string TextMarquee = "marquee";
    public const string TextReveal = "reveal";
    public const string TextHue = "hue";
    public const string TextGlow = "glow";
    public const string TextGradient = "gradient";

    /// <summary>Text motion và Text color tách khỏi Sticker Loop; không trộn vocab.</summary>
    public static string NormalizeTextMotion(string? v)
        => (v == TextMarquee || v == TextReveal) ? v : None;
    public static string NormalizeTextColor(string? v)
        => (v == TextHue || v == TextGlow || v == TextGradient) ? v : None;

    /// <summary>Thời lượng theo Speed, chia 3 bước (chậm / vừa / nhanh).</summary>
    public static (double motionSeconds, double glowSeconds) TextMotionSpeeds(string? motion, string? color, string? speed)
    {
        var s = NormalizeSpeed(speed);
        // NormalizeSpeed sends null and unknown names to mid, so the tier is 0 only for slow, 2
        // only for fast, and 1 otherwise.
        var tier = s == SpeedSlow ? 0 : (s == SpeedFast ? 2 : 1);
        // The two tables run in opposite directions: marquee values grow with speed (slow 0.08,
        // fast 0.24), while reveal values shrink (slow 1.40, fast 0.55). Edit each row on its own
        // terms.
        double motionDuration = motion switch
        {
            TextMarquee => new[] { 0.08, 0.14, 0.24 }[tier],
            TextReveal => new[] { 1.40, 0.90, 0.55 }[tier],
            _ => 0,
        };
        // Matching here is exact and case-sensitive. Any other color, including null or None,
        // yields 0.
        double glow = color switch
        {
            TextHue => new[] { 0.08, 0.15, 0.30 }[tier],
            TextGlow => new[] { 0.50, 0.80, 1.30 }[tier],
            TextGradient => new[] { 0.05, 0.10, 0.20 }[tier],
            _ => 0,
        };
        return (motionDuration, glow);
    }


    /// <summary>
    /// The patterns match exact constants, so v is never null when returned.
    /// </summary>
    public static string NormalizeEnter(string? v) => v is EnterFade or EnterSlide or EnterPop or EnterZoom ? v! : None;
    public static string NormalizeLoop(string? v) => v is LoopPulse or LoopFloat or LoopWiggle or LoopBlink or LoopKenBurns or LoopShine ? v! : None;
    public static string NormalizeSpeed(string? v) => v is SpeedSlow or SpeedFast ? v! : SpeedMid;

    /// <summary>Exit fade chỉ áp dụng khi có Enter thực — Enter None thì không cần hiệu ứng rời đi.</summary>
    public static bool ShouldHideViaExit(bool exitFade, string? enter)
        => exitFade && !string.Equals(NormalizeEnter(enter), None, StringComparison.OrdinalIgnoreCase);

    /// <summary>Khoá slot hoạt ảnh. Mặc định = chính key đó; <paramref name="leadKeyOf"/> gộp nhiều key về chung một slot.</summary>
    public static string LoopSlotKey(string key, Func<string, string>? leadKeyOf)
        => leadKeyOf is null ? key : leadKeyOf(key);

    /// <summary>Số slot đang dùng loop.</summary>
    public static int CountLooping(IEnumerable<LayerAnimationDocument> docs, Func<string, string>? leadKeyOf = null)
    {
        // Keys that map to the same slot, or differ only in case, count once.
        var slots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in docs)
            if (!string.Equals(NormalizeLoop(d.Loop), None, StringComparison.OrdinalIgnoreCase))
                slots.Add(LoopSlotKey(d.Key, leadKeyOf));
        return slots.Count;
    }

    public static bool WouldExceedLoopCap(IEnumerable<LayerAnimationDocument> docs, string key, string? newLoop, Func<string, string>? leadKeyOf = null)
    {
        if (NormalizeLoop(newLoop) == None) return false;
        var list = docs.ToList();
        var slot = LoopSlotKey(key, leadKeyOf);
        // Slot này đã đếm sẵn (loop khác, hoặc giống cái đang sửa) thì đổi sang loop khác vẫn chỉ là thay trong slot đang có, không vượt hạn mức.
        if (list.Any(d => string.Equals(LoopSlotKey(d.Key, leadKeyOf), slot, StringComparison.OrdinalIgnoreCase)
                          && !string.Equals(NormalizeLoop(d.Loop), None, StringComparison.OrdinalIgnoreCase)))
            return false;
        // This uses >= because a new slot adds one. With 6 slots in use, a seventh is refused.
        return CountLooping(list, leadKeyOf) >= MaxLooping;
    }

    public static int CountShine(IEnumerable<LayerAnimationDocument> docs, Func<string, string>? leadKeyOf = null)
    {
        var slots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in docs)
            if (string.Equals(NormalizeLoop(d.Loop), LoopShine, StringComparison.OrdinalIgnoreCase))
                slots.Add(LoopSlotKey(d.Key, leadKeyOf));
        return slots.Count;
    }

    public static bool WouldExceedShineCap(IEnumerable<LayerAnimationDocument> docs, string key, string? newLoop, Func<string, string>? leadKeyOf = null)
    {
        if (NormalizeLoop(newLoop) != LoopShine) return false;
        var list = docs.ToList();
        var slot = LoopSlotKey(key, leadKeyOf);
        // Slot này đang là shine rồi (đang sửa chính nó) thì đổi tham số vẫn chỉ là thay trong slot đang có, không vượt hạn mức.
        if (list.Any(d => string.Equals(LoopSlotKey(d.Key, leadKeyOf), slot, StringComparison.OrdinalIgnoreCase)
                          && string.Equals(NormalizeLoop(d.Loop), LoopShine, StringComparison.OrdinalIgnoreCase)))
            return false;
        // With 3 shine slots in use, a fourth is refused. Non-shine loops never count here.
        return CountShine(list, leadKeyOf) >= MaxShine;
    }

    /// <summary>Mỗi slot (lead key của nhóm) chỉ chạy 1 "pop" duy nhất theo cờ BounceOnChange. Trả theo thứ tự HashSet, không theo thứ tự layer.</summary>
    public static IReadOnlyList<string> CollectBounceLeadKeys(IEnumerable<LayerAnimationDocument> docs, Func<string, string>? leadKeyOf = null)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in docs)
            if (d.BounceOnChange) set.Add(LoopSlotKey(d.Key, leadKeyOf));
        // Order is unspecified.
        return set.ToList();
    }

    /// <summary>Preset mặc định cho nhóm sticker — trả về false nếu loop phải bỏ vì vượt hạn mức (caller tự trả cảnh báo).</summary>
    public static bool ApplyStickerGroupDefault(IList<LayerAnimationDocument> docs, IEnumerable<string> memberKeys, string leadKey, StickerAnimPreset? preset = null, Func<string, string>? leadKeyOf = null)
    {
        // Duplicates are removed ignoring case. An empty list returns true and leaves the docs
        // untouched.
        var keys = memberKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (keys.Count == 0) return true;

        // A null preset or null field falls back to pop, pulse and bounce on. Unknown names become
        // None.
        var enter = NormalizeEnter(preset?.Enter ?? EnterPop);
        var loop = NormalizeLoop(preset?.Loop ?? LoopPulse);
        var bounce = preset?.Bounce ?? true;

        // The cap is checked once, against the lead key's slot and before any member is written,
        // so every member gets the same loop.
        var keepLoop = loop == None || !WouldExceedLoopCap(docs, leadKey, loop, leadKeyOf);
        var loopToApply = keepLoop ? loop : None;

        foreach (var key in keys)
        {
            // Members are found by their own key, not by slot, so missing ones are appended.
            var doc = docs.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (doc is null)
            {
                doc = new LayerAnimationDocument { Key = key };
                docs.Add(doc);
            }
            doc.Enter = enter;
            doc.Loop = loopToApply;
            doc.Speed = SpeedMid;
            doc.BounceOnChange = bounce;
            // Exit fade is on only with a real enter, matching ShouldHideViaExit.
            doc.ExitFade = enter != None;
        }

        // This returns false only when a real loop was requested and dropped. The docs are still
        // updated, with the loop set to None.
        return keepLoop || loop == None;
    }
}
