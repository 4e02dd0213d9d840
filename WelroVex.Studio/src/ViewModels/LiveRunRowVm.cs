/*
 * Wraps one LiveRunInfo as a list row. Its labels are recomputed through AnalyticsFormat on every
 * read, and IsCompared is the only state that can change. AnalyticsFormat holds the shared vi-VN
 * formatting: grouped numbers, money, durations, UTC+7 timestamps, platform and reply-mode names,
 * star ratings and config lookups. Missing values show as a dash or a fixed placeholder text
 * instead of throwing.
 */
using System;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Analytics;

namespace WelroVex.Studio.ViewModels;

public sealed partial class LiveRunRowVm : ObservableObject
{
    public LiveRunRowVm(LiveRunInfo run) => Run = run;

    public LiveRunInfo Run { get; }
    public Guid Id => Run.Id;

    [ObservableProperty] private bool _isCompared;

    /// <summary>
    /// A blank or missing session title falls back to a fixed default title.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Run.SessionTitle) ? "Phiên live" : Run.SessionTitle!;

    /// <summary>"T3, 12/05/2026 · 13:40" (giờ VN).</summary>
    public string WhenLabel => AnalyticsFormat.When(Run.StartedUtc);

    /// <summary>Phiên chưa đóng ⇒ còn đang live.</summary>
    public bool IsLive => Run.EndedUtc is null;
    /// <summary>
    /// A run with no end time puts a live marker before its elapsed duration.
    /// </summary>
    public string DurationLabel => IsLive
        ? $"Đang live · {AnalyticsFormat.Duration(Run.DurationSeconds)}"
        : AnalyticsFormat.Duration(Run.DurationSeconds);

    public string PlatformLabel => AnalyticsFormat.Platform(Run.Platform);

    /// <summary>
    /// Without a peak value the whole label is a dash; a missing average is shown as 0.
    /// </summary>
    public string ViewersLabel => Run.Summary.PeakViewers is null
        ? "—"
        : $"{AnalyticsFormat.Num(Run.Summary.PeakViewers.Value)} cao nhất · TB {AnalyticsFormat.Num(Run.Summary.AvgViewers ?? 0)}";

    /// <summary>
    /// The reply count is voice replies plus text replies.
    /// </summary>
    public string CommentsLabel =>
        $"{AnalyticsFormat.Num(Run.Summary.Comments)} comment · {AnalyticsFormat.Num(Run.Summary.VoiceReplies + Run.Summary.TextReplies)} trả lời";

    /// <summary>
    /// With no order count a placeholder is shown; a null GMV inside the label still becomes a dash
    /// through Money.
    /// </summary>
    public string OrdersLabel => Run.Orders is null
        ? "Chưa có số đơn"
        : $"{AnalyticsFormat.Num(Run.Orders.Value)} đơn · {AnalyticsFormat.Money(Run.Gmv, Run.Currency)}";

    public string RatingLabel => AnalyticsFormat.Stars(Run.Rating);

    public string CampaignLabel => Run.CampaignName ?? "";
    public bool HasCampaign => !string.IsNullOrWhiteSpace(Run.CampaignName);
}

/// <summary>Format chung cho số liệu analytics — vi-VN, giờ Việt.</summary>
public static class AnalyticsFormat
{
    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");
    /// <summary>
    /// Fixed UTC+7 offset, so When ignores the machine's time zone.
    /// </summary>
    private static readonly TimeSpan Local = TimeSpan.FromHours(7);
    /// <summary>
    /// Short day names indexed by (int)DayOfWeek, Sunday first.
    /// </summary>
    private static readonly string[] Days = ["CN", "T2", "T3", "T4", "T5", "T6", "T7"];
    /// <summary>Khớp DayOfWeek (Sunday=0..Saturday=6).</summary>
    public static readonly string[] DayNames =
        ["Chủ nhật", "Thứ Hai", "Thứ Ba", "Thứ Tư", "Thứ Năm", "Thứ Sáu", "Thứ Bảy"];

    /// <summary>
    /// Whole number with vi-VN grouping, so 1234567 gives "1.234.567".
    /// </summary>
    public static string Num(long n) => n.ToString("N0", Vi);

    /// <summary>
    /// A text setting from a run's recorded config (e.g. "script", "avatar", "replyMode"); a dash
    /// when the config, the key or its text is missing.
    /// </summary>
    public static string Cfg(JsonElement? config, string key) =>
        config is { ValueKind: JsonValueKind.Object } c && c.TryGetProperty(key, out var v)
        && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } text
            ? text
            : "—";
    /// <summary>
    /// The default "0.#" keeps at most one decimal with a comma separator, so 2.46 gives "2,5".
    /// </summary>
    public static string Num(double n, string format = "0.#") => n.ToString(format, Vi);

    /// <summary>3.200.000 ₫</summary>
    public static string Money(decimal? v, string? currency = null)
    {
        // A null amount gives a dash.
        if (v is not { } x) return "—";
        // Currency is trimmed and upper-cased first. VND shows whole numbers with ₫ (3200000 gives
        // "3.200.000 ₫"). No currency drops decimals only for whole values. Any other code is put
        // in front with two decimals, so "usd" with 12.5 gives "USD 12,50".
        return (currency ?? "").Trim().ToUpperInvariant() switch
        {
            "VND" => x.ToString("N0", Vi) + " ₫",
            "" => (x == decimal.Round(x) ? x.ToString("N0", Vi) : x.ToString("N2", Vi)),
            { } other => other + " " + x.ToString("N2", Vi),
        };
    }

    public static string Duration(long seconds)
    {
        // Negative seconds count as 0. For example 3900 gives "1 giờ 05 phút", 125 gives "2 phút"
        // with the leftover seconds dropped, and 45 gives "45 giây".
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} giờ {t.Minutes:00} phút";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes} phút";
        return $"{t.Seconds} giây";
    }

    /// <summary>"T3, 12/05/2026 · 13:40" theo giờ Việt.</summary>
    public static string When(DateTimeOffset utc)
    {
        // The weekday is taken after the shift to UTC+7, so 20:00 UTC on a Monday shows as Tuesday
        // 03:00.
        var local = utc.ToOffset(Local);
        return $"{Days[(int)local.DayOfWeek]}, {local:dd/MM/yyyy} · {local:HH:mm}";
    }

    /// <summary>
    /// Unknown platform codes are shown as they are.
    /// </summary>
    public static string Platform(string code) => code switch
    {
        "youtube" => "YouTube",
        "tiktok" => "TikTok",
        "shopee" => "Shopee",
        "facebook" => "Facebook",
        _ => code,
    };

    /// <summary>
    /// A null mode gives an empty string; an unknown mode is shown raw.
    /// </summary>
    public static string ReplyMode(string? mode) => mode switch
    {
        "voice" => "Giọng AI trên clip",
        "assistant" => "Trợ lý (clip im lặng)",
        "text" => "Trả lời chữ",
        "held" => "Chờ duyệt",
        "topic-clip" => "Video đúng chủ đề",
        _ => mode ?? "",
    };

    /// <summary>
    /// Only ratings 1 to 5 draw stars, so 3 gives "★★★☆☆"; null, 0 or 6 show the unrated text.
    /// </summary>
    public static string Stars(int? rating) => rating is >= 1 and <= 5
        ? new string('★', rating.Value) + new string('☆', 5 - rating.Value)
        : "Chưa đánh giá";
}
