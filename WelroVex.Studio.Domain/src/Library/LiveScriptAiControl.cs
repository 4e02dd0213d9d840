/*
 * Normalizes the live-script AI control settings and turns an old/new pair of settings into a list
 * of readable change lines. Normalize clamps both hourly rates to 1..600, keeps the voice mode
 * only as "auto" or "manual", and rounds the clip volume down to a step of 10 within 0..50.
 * DescribeChanges normalizes the reply modes itself before comparing them, so callers can pass raw
 * values. It reports each setting only when its visible value would differ.
 */
namespace WelroVex.Studio.Domain.Library;

/// <summary>Domain thuần của phần "điều khiển" AI kịch bản live: chuẩn hoá cài đặt và mô tả thay đổi.</summary>
public static class LiveScriptAiControl
{
    public const int MaxRatePerHour = 600;

    public static string NormalizeMode(string? mode) => mode == "auto" ? "auto" : "manual";

    /// <summary>
    /// Zero and negative rates become 1, and anything above 600 becomes 600.
    /// </summary>
    public static int ClampRate(int rate) => Math.Clamp(rate, 1, MaxRatePerHour);

    /// <summary>
    /// Integer division rounds down before the clamp: 37 gives 30, 75 gives 70 and then clamps to
    /// 50, and negative input ends at 0.
    /// </summary>
    public static int NormalizeClipVolume(int volume) => Math.Clamp(volume / 10 * 10, 0, 50);

    /// <summary>Chuẩn hoá các trường điều khiển một lượt (clamp/whitelist).</summary>
    public static RemoteLiveScriptAiSettings Normalize(RemoteLiveScriptAiSettings s) => s with
    {
        ReplyRatePerHour = ClampRate(s.ReplyRatePerHour),
        VoiceReplyMode = NormalizeMode(s.VoiceReplyMode),
        VoiceReplyRatePerHour = ClampRate(s.VoiceReplyRatePerHour),
        InsertVoiceClipVolume = NormalizeClipVolume(s.InsertVoiceClipVolume),
    };

    public static readonly IReadOnlyList<int> ClipVolumeSteps = [0, 10, 20, 30, 40, 50];

    public static string ClipVolumeLabel(int volume) => volume <= 0 ? "Tắt tiếng" : $"{volume}%";

    public static string AutoSwitchTitle(bool lipsync) => lipsync ? "Tự chuyển câu thoại phù hợp" : "Tự chuyển clip phù hợp";

    public static string InsertTitle(bool lipsync) => lipsync ? "Chờ hết đoạn sản phẩm rồi trả lời" : "Chèn câu thoại vào video tiếp theo";

    /// <summary>Mô tả thay đổi (old → new) dưới dạng tên setting/giá trị mới.</summary>
    public static IReadOnlyList<string> DescribeChanges(string? oldReplyMode, RemoteLiveScriptAiSettings old, string? newReplyMode, RemoteLiveScriptAiSettings next, bool lipsync = false, bool oldVoiceOn = true, bool newVoiceOn = true)
    {
        var changes = new List<string>();

        oldReplyMode = NormalizeMode(oldReplyMode);
        newReplyMode = NormalizeMode(newReplyMode);
        // A rate change only counts while the new mode is auto. Changing the rate under manual
        // adds no line.
        if (oldReplyMode != newReplyMode || (newReplyMode == "auto" && old.ReplyRatePerHour != next.ReplyRatePerHour))
            changes.Add("Trả lời comment: " + (newReplyMode == "auto" ? $"Tự động · {next.ReplyRatePerHour} câu/giờ" : "Nhập tay"));

        // Với lipsync, voice tắt được hiển thị là trạng thái thứ ba "off".
        var oldVoiceMode = lipsync && !oldVoiceOn ? "off" : NormalizeMode(old.VoiceReplyMode);
        // With lipsync, turning voice off becomes its own "off" state whatever the stored mode is.
        // Without lipsync, the voice-on flags are ignored.
        var newVoiceMode = lipsync && !newVoiceOn ? "off" : NormalizeMode(next.VoiceReplyMode);
        if (oldVoiceMode != newVoiceMode || (newVoiceMode == "auto" && old.VoiceReplyRatePerHour != next.VoiceReplyRatePerHour))
            changes.Add("Trả lời bằng voice: " + (newVoiceMode switch { "auto" => $"Tự động · {next.VoiceReplyRatePerHour} câu/giờ", "off" => "Tắt", _ => "Duyệt tay" }));

        // Tiêu đề thay đổi theo lipsync.
        if (old.AutoSwitchClip != next.AutoSwitchClip)
            changes.Add($"{AutoSwitchTitle(lipsync)}: {OnOff(next.AutoSwitchClip)}");

        // Under lipsync the insert line ignores clip volume. Otherwise a volume change is reported
        // only while inserting is on, and volume 0 is shown as a muted clip.
        if (lipsync)
        {
            if (old.InsertVoiceNextClip != next.InsertVoiceNextClip)
                changes.Add($"{InsertTitle(lipsync: true)}: {OnOff(next.InsertVoiceNextClip)}");
        }
        else if (old.InsertVoiceNextClip != next.InsertVoiceNextClip || (next.InsertVoiceNextClip && old.InsertVoiceClipVolume != next.InsertVoiceClipVolume))
            changes.Add($"{InsertTitle(lipsync: false)}: " + (next.InsertVoiceNextClip ? (next.InsertVoiceClipVolume > 0 ? $"Bật · tiếng clip {next.InsertVoiceClipVolume}%" : "Bật · tắt tiếng clip") : "Tắt"));

        if (old.AssistantReply != next.AssistantReply)
            changes.Add("Trợ lý trả lời: " + OnOff(next.AssistantReply));

        // Lines come in the order of the checks above. An empty list means no tracked field
        // differs.
        return changes;
    }

    private static string OnOff(bool on) => on ? "Bật" : "Tắt";
}
