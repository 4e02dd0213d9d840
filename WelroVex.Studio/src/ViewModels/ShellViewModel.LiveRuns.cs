/*
 * Builds and edits the detail page for one live run. ShowRunDetail takes a loaded LiveRunDetail,
 * keeps it in _runDetail, and fills every bound collection and property from it: KPI tiles, the
 * chart, insights, the product, clip and question tables, rating, campaign, orders, config lines
 * and the event log. RebuildRunLog and the feedback and save commands later read that same
 * _runDetail, so ShowRunDetail must run first. The save commands call _liveRunApi and, for the
 * review and manual orders, reload the run. ParseAmount reads money typed with either dot or comma
 * separators.
 */
using System.Net.Http;
using System.Windows;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Controls;
using WelroVex.Studio.Diagnostics;
using WelroVex.Studio.Domain.Analytics;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Lịch sử buổi live + chi tiết 1 buổi: line chart người xem ⇄ comment, dòng thời
/// gian sự kiện, top câu hỏi hay lặp, sinh insight, đánh giá buổi và gán chiến dịch.
/// </summary>
public partial class ShellViewModel
{
    private void ShowRunDetail(LiveRunDetail d)
    {
        // Stored first because RebuildRunLog, called near the end, reads _runDetail rather than
        // taking the detail as an argument.
        _runDetail = d;
        var r = d.Run;
        var s = r.Summary;
        RunDetailTitle = string.IsNullOrWhiteSpace(r.SessionTitle) ? "Buổi live" : r.SessionTitle;
        RunDetailSubtitle = $"{AnalyticsFormat.When(r.StartedUtc)} · {AnalyticsFormat.Duration(r.DurationSeconds)} · {AnalyticsFormat.Platform(r.Platform)}"
                            + (!string.IsNullOrEmpty(r.CampaignName) ? " · " + r.CampaignName : "");
        // A run with no end time is treated as still live.
        IsRunDetailLive = r.EndedUtc is null;
        IsRunShopee = r.Platform == "shopee";
        RunEventsPurged = r.EventsPurged;

        RunKpis.Clear();
        RunKpis.Add(new StatTileVm("Thời lượng", AnalyticsFormat.Duration(r.DurationSeconds), $"{s.ClipPlays} lượt phát clip"));
        // When average viewers is missing, the hint depends on platform: YouTube runs ask for an
        // account link, and other platforms say the figure is not provided.
        RunKpis.Add(new StatTileVm("Người xem cao nhất",
            s.PeakViewers is { } pv ? AnalyticsFormat.Num(pv) : "—",
            s.AvgViewers is { } av ? "Trung bình " + AnalyticsFormat.Num(av)
                                   : (r.Platform == "youtube" ? "Cần liên kết YouTube" : "Nền tảng không cho số này")));
        RunKpis.Add(new StatTileVm("Comment", AnalyticsFormat.Num(s.Comments), $"{AnalyticsFormat.Num(s.Questions)} câu hỏi"));
        // The headline adds voice, text and topic-clip replies, but the hint lists only voice and
        // text plus held replies, so the parts need not sum to the headline.
        RunKpis.Add(new StatTileVm("AI trả lời",
            AnalyticsFormat.Num(s.VoiceReplies + s.TextReplies + s.TopicClipReplies),
            $"{s.VoiceReplies} giọng · {s.TextReplies} chữ · {s.HeldReplies} chờ duyệt"));
        // Latency is kept in milliseconds and shown in seconds, so 2300 ms becomes 2.3. Zero or
        // less shows a dash rather than "0 seconds".
        RunKpis.Add(new StatTileVm("Khách chờ trả lời",
            s.AvgReplyLatencyMs > 0 ? AnalyticsFormat.Num(s.AvgReplyLatencyMs / 1000.0, "0.#") + " giây" : "—",
            "Trung bình từ comment đến lúc phát"));
        // Orders stay null until a source supplies them, so the tile shows a dash and points to
        // the Orders section instead of showing zero.
        RunKpis.Add(new StatTileVm("Đơn hàng", r.Orders is { } o ? AnalyticsFormat.Num(o) : "—",
            r.Orders is null ? "Nhập ở mục Đơn hàng" : AnalyticsFormat.Money(r.Gmv, r.Currency)));
        RunKpis.Add(new StatTileVm("Credit AI", AnalyticsFormat.Num(s.Credits),
            s.Likes is { } lk ? AnalyticsFormat.Num(lk) + " lượt thích" : ""));
        // Shown as stable only with zero reconnects and under 1% dropped frames. Any reconnect, or
        // 1% or more dropped, shows the reconnect count, even when that count is 0.
        RunKpis.Add(new StatTileVm("Luồng phát",
            s.Reconnects == 0 && s.DroppedFramesPct < 1 ? "Ổn định" : $"{s.Reconnects} lần mất kết nối",
            s.AvgBitrateKbps > 0 ? AnalyticsFormat.Num(s.AvgBitrateKbps) + " kbps · rớt " + AnalyticsFormat.Num(s.DroppedFramesPct, "0.##") + "% khung" : ""));

        RunChartDuration = r.DurationSeconds;
        // Only samples with more than zero viewers become points, so gaps where viewers were
        // unknown or zero are skipped. With none at all, the chart gets no viewer line.
        RunChartLines = d.Metrics.Any(m => m.Viewers > 0)
            ? [new ChartLine(d.Metrics.Where(m => m.Viewers > 0).Select(m => new ChartPoint(m.T, m.Viewers!.Value)).ToList(),
                "Brush.Accent", "Người xem")]
            : Array.Empty<ChartLine>();
        // Comment bars likewise skip samples whose rate is null or zero.
        RunChartBars = d.Metrics.Where(m => m.CommentsPerMin > 0).Select(m => new ChartPoint(m.T, m.CommentsPerMin!.Value)).ToList();

        var markers = new List<ChartMarker>();
        string? lastProductName = null;
        foreach (var e in d.Events)
        {
            // A product marker is added only when the product changes, so replaying clips of the
            // same product adds nothing. Clips with no product leave lastProductName as it was.
            if (e.Type == "clip" && e.ProductName is { } pn && pn != lastProductName)
            {
                // The label shows the new product's name and the clip that switched to it.
                markers.Add(new ChartMarker(e.T, "product", "Chuyển sang " + pn + " (" + e.Clip + ")"));
                lastProductName = pn;
            }
            else if (e.Type == "reply" && e.Mode != "held")
            {
                // Held replies get no marker because they were not played. Reply text is cut to 60
                // characters so the tooltip stays short.
                markers.Add(new ChartMarker(e.T, "reply", "Trả lời " + (e.Author ?? "khách") + ": " + Cut(e.Reply, 60)));
            }
            else if (e.Type == "stream" && e.Reason is "reconnecting" or "failed")
            {
                // Only reconnecting and failed stream events are marked. Other stream reasons are
                // ignored.
                markers.Add(new ChartMarker(e.T, "stream", e.Reason == "failed" ? "Luồng bị ngắt" : "Mất kết nối"));
            }
            else if (e.Type == "seller")
            {
                markers.Add(new ChartMarker(e.T, "seller", e.Reason ?? "Người bán"));
            }
        }
        RunChartMarkers = markers;

        RunChartLegend.Clear();
        RunChartLegend.Add(new ChartLegendVm("Người xem", "Brush.Accent"));
        RunChartLegend.Add(new ChartLegendVm("Comment/phút (cột)", "Brush.AccentSoft"));
        RunChartLegend.Add(new ChartLegendVm("Đổi sản phẩm", "Brush.Accent"));
        RunChartLegend.Add(new ChartLegendVm("AI trả lời", "Brush.Success"));
        RunChartLegend.Add(new ChartLegendVm("Người bán", "Brush.Warning"));
        RunChartLegend.Add(new ChartLegendVm("Sự cố luồng", "Brush.Danger"));

        RunInsights.Clear();
        foreach (var i in d.Insights) RunInsights.Add(i.Text);

        RunProducts.Clear();
        foreach (var p in d.Products)
            RunProducts.Add(new AnalyticsTableRowVm(p.Name, AnalyticsFormat.Duration(p.AirSeconds),
                AnalyticsFormat.Num(p.Asks), AnalyticsFormat.Num(p.Replies),
                p.AvgViewers is { } v ? AnalyticsFormat.Num(v) : "—",
                p.Orders is { } po ? AnalyticsFormat.Num(po) + " · " + AnalyticsFormat.Money(p.Gmv, r.Currency) : "—",
                false));

        RunClips.Clear();
        foreach (var c in d.Clips)
            RunClips.Add(new AnalyticsTableRowVm(c.Clip, c.ProductName ?? "Video chung", AnalyticsFormat.Num(c.Plays),
                c.ViewerDeltaPerMin is { } l ? (l > 0 ? "+" : "") + AnalyticsFormat.Num(l, "0.#") + " người/phút" : "—",
                "", "",
                c.ViewerDeltaPerMin is { } lv && lv < -2));

        RunQuestions.Clear();
        foreach (var q in d.Questions)
            RunQuestions.Add(new QuestionGroupVm(q.Topic, q.Count + " lần", string.Join(" · ", q.Examples),
                q.Count >= 3 && !q.HasClip));

        RunStars.Clear();
        // A missing rating is shown as 0, meaning no stars lit.
        RunRating = r.Rating ?? 0;
        RebuildRunStars();
        RunNote = r.Note;
        RunCampaignOptions.Clear();
        RunCampaignOptions.Add(new AnalyticsFilterOption(null, "Không thuộc chiến dịch"));
        foreach (var c in _campaigns) RunCampaignOptions.Add(new AnalyticsFilterOption(c.Id, c.Name));
        // A run with no campaign matches the first option, whose Id is null. A campaign id not in
        // _campaigns also falls back to that option.
        SelectedRunCampaign = RunCampaignOptions.FirstOrDefault(x => x.Id == r.CampaignId) ?? RunCampaignOptions[0];

        // Đơn hàng: nguồn phía server + lựa chọn nhập.
        RunOrderSourceLabel = r.OrderSource switch
        {
            "shopee" => "Nguồn: Shopee (tự động)",
            "file" => "Nguồn: file đơn hàng",
            "manual" => "Nguồn: nhập tay",
            _ => "Chưa có số đơn",
        };
        // The summary is empty until the run has an order count, whatever its source.
        RunOrdersSummary = r.Orders is { } ro ? AnalyticsFormat.Num(ro) + " đơn · " + AnalyticsFormat.Money(r.Gmv, r.Currency) : "";
        // The edit boxes are prefilled only for manual sources, so automatic Shopee or file
        // figures are never shown as manual input.
        RunManualOrders = r.OrderSource == "manual" && r.Orders is { } mo ? mo.ToString(CultureInfo.InvariantCulture) : "";
        RunManualGmv = r.OrderSource == "manual" && r.Gmv is { } mg ? mg.ToString("0.##", CultureInfo.InvariantCulture) : "";
        RunOrderPreview = null;
        RunOrderPreviewProducts.Clear();

        // Cấu hình buổi (điểm chấm, ngưỡng, ngắt mic, duyệt…) lúc live này dùng.
        RunConfigLines.Clear();
        // Config lines are built only when the stored config is a JSON object. Any other shape
        // leaves the list empty.
        if (d.Config is { ValueKind: JsonValueKind.Object } cfgJson)
            foreach (var line in ConfigLines(cfgJson)) RunConfigLines.Add(line);

        // The wording depends on whether event text was purged. A null run retention means only
        // aggregate figures are kept with no limit.
        RunRetentionText = !r.EventsPurged
            ? $"Nội dung comment / câu trả lời được giữ {d.EventRetentionDays} ngày" + (d.RunRetentionDays is { } keepDays ? $", buổi live giữ {keepDays} ngày (theo gói hiện tại)." : ", số liệu tổng giữ vĩnh viễn (theo gói hiện tại).")
            : "Nội dung comment và câu trả lời của buổi này đã được xoá (hết hạn lưu theo gói hoặc bạn đã xoá). Số liệu tổng vẫn còn.";
        // Keeps the filter the user chose on an earlier run and defaults only when none is set.
        SelectedRunLogFilter ??= RunLogFilters[0];
        RebuildRunLog();
        // The Has… flags are raised by hand after their collections are refilled so bindings
        // re-read them.
        OnPropertyChanged(nameof(HasRunInsights));
        OnPropertyChanged(nameof(HasRunQuestions));
        OnPropertyChanged(nameof(HasRunProducts));
        OnPropertyChanged(nameof(HasRunClips));
        OnPropertyChanged(nameof(HasRunConfig));
    }

    /// <summary>
    /// Turns the run's config JSON into display lines, some always yielded and some only when their
    /// key is present. Keys are read as they stand. A missing or non-string value reads as null, so
    /// always-yielded lines then show their label with nothing after it.
    /// </summary>
    private static IEnumerable<string> ConfigLines(JsonElement c)
    {
        // Returns only string values. Numbers, booleans or missing keys give null.
        string? str(string k) => c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Rewrites "Label (detail)" as "Label · detail". For "A (B)", sep is 1, t[..1] is "A" and
        // the rest "B)" loses its ")". Text without " (" is returned unchanged.
        string split(string t)
        {
            var sep = t.IndexOf(" (");
            return sep < 0 ? t : t[..sep] + " · " + t[(sep + 2)..].TrimEnd(')');
        }
        // The score line is always present, and 0 is shown when the value is missing or not a
        // number.
        yield return "Điểm chấm: " + (c.TryGetProperty("reply", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0);
        if (str("ashc") is { } a) yield return split(a);
        if (str("cswr") is { } b) yield return split(b);
        if (str("thold") is { } th) yield return split(th);
        yield return "Ngắt mic khi hỏi · phát lại: " + str("m");
        if (str("lp") is { } lp) yield return "Cấp sản phẩm đang phát · sau hội thoại: " + lp;
        yield return "Liên tục sau nói chung: " + str("continue");
        yield return "Trả lời tiếng Việt: " + str("morebot");
        if (str("vov") is { } vo) yield return vo;
        yield return "Hoàn trả credit khi lỗi: " + str("refund");
        yield return "Phát sóng · chat · khớp hội thoại: " + str("ff");
        yield return "Duyệt từng câu trả lời: " + str("hold");
        yield return "Bớt lặp từ: " + str("aesty");
        yield return "Tự chữa câu cũ khi lỗi: " + str("heal");
    }

    /// <summary>
    /// Refills the event log from the stored detail using the selected filter. Feedback is matched
    /// to events by their N value.
    /// </summary>
    private void RebuildRunLog()
    {
        RunLogRows.Clear();
        if (_runDetail is not { } d) return;
        // Without a selected filter the log shows the conversation: comments and replies.
        var key = SelectedRunLogFilter?.Key ?? "talk";
        var fb = d.Feedback.ToDictionary(f => f.N);
        // "all" shows every event, "talk" shows comments and replies, and any other key must equal
        // the event type exactly. Only the last 1500 matching events in list order are kept.
        foreach (var e in d.Events.Where(e => key switch
                 {
                     "all" => true,
                     "talk" => e.Type is "comment" or "reply",
                     _ => e.Type == key,
                 }).TakeLast(1500))
            RunLogRows.Add(new LiveRunLogRowVm(e, fb.GetValueOrDefault(e.N)));
        OnPropertyChanged(nameof(RunLogEmpty));
    }

    private void RebuildRunStars()
    {
        RunStars.Clear();
        // Stars 1 through RunRating are lit. A rating of 3 lights stars 1–3.
        for (var i = 1; i <= 5; i++) RunStars.Add(new RunStarVm(i, i <= RunRating));
    }

    [RelayCommand]
    private void SetRunRating(int value)
    {
        // Clicking the current rating clears it to 0. Otherwise the value is clamped, so 7 becomes
        // 5 and −1 becomes 0.
        RunRating = RunRating == value ? 0 : Math.Clamp(value, 0, 5);
        RebuildRunStars();
    }

    [RelayCommand]
    private async Task SaveRunReviewAsync()
    {
        // Does nothing without a loaded run or analytics credentials.
        if (_runDetail is not { } detail || !TryAnalyticsAuth(out var token, out var storeId)) return;
        try
        {
            // A zero rating is sent as null so the run stays unrated, and a null note is sent as
            // an empty string.
            await _liveRunApi.ReviewAsync(BackendUrl, token, storeId, detail.Run.Id,
                RunRating <= 0 ? null : RunRating, RunNote ?? "", true, SelectedRunCampaign?.Id);
            RunDetailStatus = "Đã lưu đánh giá.";
            await LoadRunDetailAsync(detail.Run.Id);
            // Written again after the reload so this message is what remains, whatever the reload
            // left in the status.
            RunDetailStatus = "Đã lưu đánh giá.";
        }
        catch (Exception ex) when (ex is LiveRunApiException or HttpRequestException or TaskCanceledException)
        {
            // API errors show the server's message. Network failures and timeouts show a generic
            // connection hint.
            RunDetailStatus = ex is LiveRunApiException ? ex.Message : "Không lưu được — kiểm tra kết nối.";
        }
    }

    [RelayCommand]
    private Task MarkReplyGoodAsync(LiveRunLogRowVm? row) => SendReplyFeedbackAsync(row, good: true);

    [RelayCommand]
    private void MarkReplyBad(LiveRunLogRowVm? row)
    {
        if (row is null) return;
        row.IsEditing = true;
        // Prefills the editor with the AI's reply only when the box is empty, so an earlier
        // unsaved correction is kept.
        if (row.Correction.Length == 0) row.Correction = row.Event.Reply ?? "";
    }

    [RelayCommand]
    private void CancelReplyCorrection(LiveRunLogRowVm? row)
    {
        if (row is not null) row.IsEditing = false;
    }

    [RelayCommand]
    private Task SaveReplyCorrectionAsync(LiveRunLogRowVm? row) =>
        row is null ? Task.CompletedTask : SendReplyFeedbackAsync(row, good: false, row.Correction.Trim());

    /// <summary>
    /// Sends good or bad feedback for one reply, then updates the row's flags. The flags change
    /// only after the call succeeds, so a failure leaves the row as it was.
    /// </summary>
    private async Task SendReplyFeedbackAsync(LiveRunLogRowVm? row, bool good, string? corrected = null)
    {
        if (row is null || _runDetail is not { } detail || !TryAnalyticsAuth(out var token, out var storeId)) return;
        try
        {
            await _liveRunApi.FeedbackAsync(BackendUrl, token, storeId, detail.Run.Id, row.N, good, corrected);
            row.IsGood = good;
            row.IsBad = !good;
            row.IsEditing = false;
            if (!good) row.Correction = corrected ?? "";
            // A non-empty correction on a reply tied to a product gets the FAQ message. Other bad
            // marks get the plain one.
            RunDetailStatus = good ? "Đã ghi nhận câu trả lời đúng."
                : !string.IsNullOrWhiteSpace(corrected) && row.Event.ProductId is not null
                    ? "Đã lưu câu đúng vào FAQ của sản phẩm — lần sau AI trả lời theo câu này."
                    : "Đã ghi nhận câu trả lời chưa đúng.";
        }
        catch (Exception ex) when (ex is LiveRunApiException or HttpRequestException or TaskCanceledException)
        {
            RunDetailStatus = ex is LiveRunApiException ? ex.Message : "Không lưu được — kiểm tra kết nối.";
        }
    }

    [RelayCommand]
    private async Task SaveRunManualOrdersAsync()
    {
        // Blank fields mean null, which clears the value. Text that does not parse stops the save
        // with a message and no call.
        if (_runDetail is null || !TryAnalyticsAuth(out var token, out var storeId)) return;
        var count = string.IsNullOrWhiteSpace(RunManualOrders) ? (int?)null
            : int.TryParse(RunManualOrders.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n
            : null;
        if (!string.IsNullOrWhiteSpace(RunManualOrders) && count is null)
        {
            RunDetailStatus = "Số đơn phải là số nguyên.";
            return;
        }
        var gmv = ParseAmount(RunManualGmv);
        if (!string.IsNullOrWhiteSpace(RunManualGmv) && gmv is null)
        {
            RunDetailStatus = "Doanh thu không đọc được (vd 18500000 hoặc 18.5).";
            return;
        }
        try
        {
            await _liveRunApi.SetManualOrdersAsync(BackendUrl, token, storeId, _runDetail.Run.Id, count, gmv);
            RunDetailStatus = "Đã lưu số đơn hàng.";
            await LoadRunDetailAsync(_runDetail.Run.Id);
            // Repeated after the reload for the same reason as in the review save.
            RunDetailStatus = "Đã lưu số đơn hàng.";
        }
        catch (Exception ex) when (ex is LiveRunApiException or HttpRequestException or TaskCanceledException)
        {
            RunDetailStatus = ex is LiveRunApiException ? ex.Message : "Không lưu được — kiểm tra kết nối.";
        }
    }

    /// <summary>
    /// Reads an amount typed with dot or comma separators. Everything except digits, dots and
    /// commas is dropped, including a minus sign, so the result is never negative. Outer separators
    /// are trimmed.
    /// </summary>
    private static decimal? ParseAmount(string? text)
    {
        // "1,234,567", "18500000", "18,5", "1.234.567,89".
        var cleaned = new string((text ?? "").Where(ch => char.IsDigit(ch) || ch is '.' or ',').ToArray()).Trim('.', ',');
        if (cleaned.Length == 0) return null;
        // Counting each separator picks the rule. If both occur, the later one is the decimal
        // point: in "1.234.567,89" the last comma comes after the last dot, giving "1234567.89".
        var dots = cleaned.Count(ch => ch == '.');
        var commas = cleaned.Count(ch => ch == ',');
        string normalized;
        if (dots > 0 && commas > 0)
            normalized = cleaned.LastIndexOf('.') > cleaned.LastIndexOf(',') ? cleaned.Replace(",", "") : cleaned.Replace(".", "").Replace(',', '.');
        else if (dots + commas == 0)
            normalized = cleaned;
        else
        {
            // Một loại dấu: 1 cụm cuối ≤2 chữ số mới là thập phân, còn lại là phân nhóm.
            var parts = cleaned.Split(dots > 0 ? '.' : ',');
            // With one separator kind, two groups whose last has one or two digits means a
            // decimal: "18,5" gives 18.5. "1,234" and "1,234,567" are grouping and give 1234 and
            // 1234567.
            normalized = parts.Length == 2 && parts[1].Length is 1 or 2 ? parts[0] + "." + parts[1] : string.Concat(parts);
        }
        // Null when the normalized text still fails, such as "1.2.3" becoming "123"… which parses.
        // Only text that decimal.TryParse rejects yields null.
        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
