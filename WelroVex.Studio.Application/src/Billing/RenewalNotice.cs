using System.Globalization;

namespace WelroVex.Studio.Application.Billing;

/// <summary>
/// Thông điệp gia hạn + cảnh báo credit — pure logic, không I/O, không phụ thuộc UI.
/// Trả một chuỗi đã format sẵn (mỗi dòng là một cảnh báo); rỗng khi mọi thứ khỏe.
/// </summary>
public static class RenewalNotice
{
    /// <summary>Hiện cảnh báo gia hạn khi còn ≤ số ngày này.</summary>
    public const int ExpiryWarningDays = 7;

    /// <summary>Với gói dùng thử thì cảnh báo sát hơn (7 ngày là quá sớm để chuyển đổi).</summary>
    public const int TrialWarningDays = 2;

    /// <summary>Ngưỡng credit bắt đầu cảnh báo.</summary>
    public const int LowCreditThreshold = 50;

    /// <summary>Câu hiển thị khi dùng thử đã hết.</summary>
    public const string TrialEndedText =
        "Đã hết thời gian dùng thử. Bạn vẫn mở xem được phiên live; nâng cấp Premium để lưu thay đổi, tạo phiên mới và lên live.";

    public static bool IsTrialEnded(string? planCode, string? planStatus) =>
        (string.IsNullOrWhiteSpace(planCode) || planCode.Equals("free", StringComparison.OrdinalIgnoreCase)) &&
        string.Equals(planStatus, "expired", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Số ngày còn lại của gói DÙNG THỬ (free + active). Trả null khi không phải đang thử
    /// (gói trả phí, đã lên gói, hoặc hết hạn) hoặc còn trên <see cref="TrialWarningDays"/>.
    /// </summary>
    public static int? TrialDaysLeft(string? planCode, string? planStatus, DateTimeOffset? periodEnd, DateTimeOffset now)
    {
        var isTrial =
            (string.IsNullOrWhiteSpace(planCode) ||
             planCode.Equals("free", StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrEmpty(planStatus) ||
             planStatus.Equals("active", StringComparison.OrdinalIgnoreCase));
        // A null or empty status counts as active. An end at or before now means the trial is no
        // longer running.
        if (!isTrial || periodEnd is not { } end || end <= now)
            return null;

        // Cùng kiểu so sánh theo LỊCH ở local như nhắc gia hạn — không trễ cả ngày giữa lúc.
        var days = (int)Math.Floor((end.ToLocalTime().Date - now.ToLocalTime().Date).TotalDays);
        // Beyond two days there is no warning. An end later the same local day gives 0, shown as
        // "ends today".
        return days > TrialWarningDays ? null : Math.Max(0, days);
    }

    /// <summary>Câu cảnh báo chuyển đổi cho gói dùng thử (rõ hơn so với nhắc gia hạn thường).</summary>
    public static string TrialText(int daysLeft, DateTimeOffset periodEnd)
    {
        var when = daysLeft <= 0
            ? "kết thúc hôm nay"
            : $"còn {daysLeft} ngày";
        return $"Dùng thử {when} ({periodEnd.ToLocalTime().ToString("HH:mm dd/MM", CultureInfo.InvariantCulture)}). " +
               "Nâng cấp Premium để tiếp tục lưu phiên, tạo phiên mới và lên live.";
    }

    /// <param name="planCode">Mã gói, vd "free"/"pro". Null hoặc "free" được coi là không cần nhắc gia hạn.</param>
    /// <param name="planStatus">"active"/"expired"/...</param>
    public static string Build(
        string? planCode,
        string? planStatus,
        DateTimeOffset? periodEnd,
        int credits,
        DateTimeOffset now)
    {
        // There are at most two lines: one plan line and one credit line. Trial and paid checks
        // exclude each other through the "free" code.
        var lines = new List<string>(2);

        // Hết dùng thử — hiện rõ cho người dùng.
        if (IsTrialEnded(planCode, planStatus) && periodEnd.HasValue)
        {
            lines.Add(TrialEndedText);
        }
        else if (TrialDaysLeft(planCode, planStatus, periodEnd, now) is { } trialDays)
        {
            // Value is present because TrialDaysLeft returns non-null only when periodEnd has one.
            lines.Add(TrialText(trialDays, periodEnd.Value));
        }

        // Any non-blank code other than "free" is paid. Expired paid plans get no renewal line.
        var hasActivePaid = !string.IsNullOrWhiteSpace(planCode) &&
                            !planCode.Equals("free", StringComparison.OrdinalIgnoreCase) &&
                            (string.IsNullOrEmpty(planStatus) || planStatus.Equals("active", StringComparison.OrdinalIgnoreCase));

        if (hasActivePaid && periodEnd is { } end && end > now)
        {
            // This counts local calendar days, not elapsed time. For example, now is 23:00 on the
            // 10th and the end is 01:00 on the 12th: 26 hours remain but daysLeft is 2.
            var daysLeft = (int)Math.Floor((end.ToLocalTime().Date - now.ToLocalTime().Date).TotalDays);
            if (daysLeft <= ExpiryWarningDays)
            {
                var when = daysLeft switch
                {
                    <= 0 => "hôm nay",
                    1 => "ngày mai",
                    _ => $"sau {daysLeft} ngày",
                };
                lines.Add($"Gói {PlanName(planCode!)} hết hạn {when} ({end.ToLocalTime().ToString("dd/MM", CultureInfo.InvariantCulture)}). Gia hạn để không bị gián đoạn.");
            }
        }

        // Zero or negative credits give the out-of-credit line; 1 to 50 give the low-credit line.
        if (credits <= 0)
        {
            lines.Add("Đã hết credit — AI host, giọng đọc và tạo nội dung AI tạm dừng. Mua thêm credit để tiếp tục.");
        }
        else if (credits <= LowCreditThreshold)
        {
            lines.Add($"Credit sắp hết: còn {credits.ToString("N0", CultureInfo.GetCultureInfo("vi-VN"))}. Mua thêm trước khi lên live để AI không bị dừng.");
        }

        // With nothing to warn, the result is an empty string.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// For example, "PRO" becomes "Pro".
    /// </summary>
    private static string PlanName(string code) => code.Length == 0 ? code : char.ToUpperInvariant(code[0]) + code[1..].ToLowerInvariant();
}
