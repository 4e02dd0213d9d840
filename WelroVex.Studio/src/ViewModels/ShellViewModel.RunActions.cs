/*
 * Partial view-model commands that act on live-run analytics. They cover a selected run's detail
 * (previewing and then applying an order-file import, refreshing Shopee figures, Excel export,
 * deleting events or the whole run), building a side-by-side comparison of checked runs, and
 * creating, editing and deleting campaigns. Most commands first require `_runDetail` or a
 * `TryAnalyticsAuth` token and workspace, then call `_liveRunApi`. They then reload the detail or
 * the analytics list and report the outcome through a status string. Only API, HTTP, cancellation
 * and (where files are touched) IO exceptions are caught and shown; any other exception propagates
 * out of the command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelroVex.Studio.Controls;
using WelroVex.Studio.Domain.Analytics;
using WelroVex.Studio.Localization;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Bảng so sánh chỉ số theo cột mỗi buổi live (buổi nào bi quan trọng hơn nằm đúng cột đó).
    /// </summary>
    public ObservableCollection<CompareColumnVm> CompareColumns { get; } = new();

    /// <summary>
    /// Row labels of the comparison table; each column's values array must list the same metrics in
    /// this exact order, since rows are matched by index.
    /// </summary>
    public ObservableCollection<string> CompareMetricLabels { get; } = new();
    /// <summary>
    /// One legend entry per compared run, sharing the colour of that run's column and chart line.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ChartLegendVm> CompareLegend { get; } = new();

    /// <summary>
    /// Path chosen in the preview step, kept so that confirming re-sends the same file with apply
    /// set; cleared only by cancelling.
    /// </summary>
    private string? _runOrderFile;

    /// <summary>
    /// Null while creating a campaign; otherwise the id of the campaign being edited, which
    /// SaveCampaignAsync passes through to the API.
    /// </summary>
    private Guid? _editingCampaignId;

    /// <summary>
    /// Nạp file đơn hàng xuất từ sàn — xem trước trước khi nhập.
    /// </summary>
    [RelayCommand]
    private async Task ChooseRunOrderFileAsync()
    {
        // Requires an open run detail and valid analytics credentials; otherwise the command
        // silently does nothing.
        if (_runDetail is null || !TryAnalyticsAuth(out var token, out var workspaceId))
            return;
        var dialog = new OpenFileDialog { Title = "Chọn file đơn hàng xuất từ sàn", Filter = "File đơn hàng (*.xlsx;*.csv)|*.xlsx;*.csv", Multiselect = false };
        if (dialog.ShowDialog() != true)
            return;
        // Stored before the import call, so even if the preview fails the path remains available
        // to a later confirm.
        _runOrderFile = dialog.FileName;
        try
        {
            RunDetailStatus = "Đang đọc file đơn…";
            // Called without apply, and its result is only shown as a preview; nothing here treats
            // the orders as saved. ConfigureAwait(true) resumes on the UI thread, which the
            // property and collection updates below rely on.
            var preview = await _liveRunApi.ImportOrdersAsync(BackendUrl, token, workspaceId, _runDetail.Run.Id, dialog.FileName).ConfigureAwait(true);
            RunOrderPreview = preview;
            // Builds one summary line from the preview's counts, then appends any warnings and the
            // names that found no match, each block only when it is non-empty.
            RunOrderPreviewText = $"{AnalyticsFormat.Num(preview.Orders)} đơn · {AnalyticsFormat.Num(preview.Quantity)} sản phẩm · " +
                                  $"{AnalyticsFormat.Money(preview.Gmv)} — {preview.InWindow}/{preview.Rows} dòng trong khung giờ buổi live (+30 phút sau khi dừng)" +
                                  (preview.Warnings.Count > 0 ? "\n" + string.Join("\n", preview.Warnings) : "") +
                                  (preview.UnmatchedNames.Count > 0 ? "\nKhông khớp: " + string.Join(", ", preview.UnmatchedNames) : "");
            // Cleared before refilling so a second file choice does not stack rows from the
            // previous preview.
            RunOrderPreviewProducts.Clear();
            foreach (var p in preview.Products)
                RunOrderPreviewProducts.Add(new AnalyticsTableRowVm(p.Name, AnalyticsFormat.Num(p.Orders) + " đơn", AnalyticsFormat.Num(p.Quantity) + " sp", AnalyticsFormat.Money(p.Gmv), "", "", false));
            RunDetailStatus = "";
        }
        catch (Exception ex) when (ex is LiveRunApiException || ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
        {
            // API errors carry a message meant for display; transport, timeout and file errors get
            // a generic message instead.
            RunDetailStatus = ex is LiveRunApiException ? ex.Message : "Không đọc được file đơn.";
        }
    }

    /// <summary>
    /// Second step of the order import: applies the file picked in ChooseRunOrderFileAsync, then
    /// reloads the run so its stored totals appear.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmRunOrderImportAsync()
    {
        // Does nothing unless a file was previewed first, because `_runOrderFile` is only set by
        // the chooser and is cleared by cancel.
        if (_runDetail is null || _runOrderFile is null || !TryAnalyticsAuth(out var token, out var workspaceId))
            return;
        try
        {
            await _liveRunApi.ImportOrdersAsync(BackendUrl, token, workspaceId, _runDetail.Run.Id, _runOrderFile, apply: true).ConfigureAwait(true);
            // Reload happens before the success message so the message is not overwritten by
            // anything the detail load sets.
            await LoadRunDetailAsync(_runDetail.Run.Id).ConfigureAwait(true);
            RunDetailStatus = "Đã lưu đơn hàng từ file.";
        }
        catch (Exception ex) when (ex is LiveRunApiException || ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
        {
            RunDetailStatus = ex is LiveRunApiException ? ex.Message : "Không lưu được đơn từ file.";
        }
    }

    /// <summary>
    /// Drops the preview and the remembered path, so a later confirm is a no-op until a new file is
    /// chosen.
    /// </summary>
    [RelayCommand]
    private void CancelRunOrderImport()
    {
        RunOrderPreview = null;
        RunOrderPreviewProducts.Clear();
        _runOrderFile = null;
    }

    /// <summary>
    /// Lấy lại đơn và doanh thu buổi live từ kiểm đơn — chạy riêng cho từng buổi.
    /// </summary>
    [RelayCommand]
    private async Task RefreshRunShopeeAsync()
    {
        // Same guard as the other run commands: needs an open run and valid credentials.
        if (_runDetail is null || !TryAnalyticsAuth(out var token, out var workspaceId))
            return;
        try
        {
            RunDetailStatus = "Đang lấy số liệu từ Shopee…";
            await _liveRunApi.RefreshShopeeAsync(BackendUrl, token, workspaceId, _runDetail.Run.Id).ConfigureAwait(true);
            // The refresh call's result is ignored; updated numbers are read back by reloading the
            // whole run detail.
            await LoadRunDetailAsync(_runDetail.Run.Id).ConfigureAwait(true);
            RunDetailStatus = "Đã cập nhật đơn / doanh thu từ Shopee.";
        }
        catch (Exception ex) when (ex is LiveRunApiException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            RunDetailStatus = ex is LiveRunApiException ? ex.Message : "Không lấy được số liệu Shopee.";
        }
    }

    /// <summary>
    /// Xuất thống kê của buổi live ra file Excel.
    /// </summary>
    [RelayCommand]
    private async Task ExportRunAsync()
    {
        // The save dialog is only shown after the guard passes, so no file name is built without
        // an open run.
        if (_runDetail is null || !TryAnalyticsAuth(out var token, out var workspaceId))
            return;
        // The default name uses the start time at a fixed UTC+7 offset, e.g. a run starting at
        // 13:05 UTC is named with 2005 in its time part.
        var dialog = new SaveFileDialog
        {
            Title = "Lưu thống kê buổi live",
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"buoi-live-{_runDetail.Run.StartedUtc.ToOffset(TimeSpan.FromHours(7)):yyyyMMdd-HHmm}.xlsx"
        };
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            // The whole workbook is fetched into memory and then written in one call, so a failed
            // download leaves no partial file on disk.
            var bytes = await _liveRunApi.ExportAsync(BackendUrl, token, workspaceId, _runDetail.Run.Id).ConfigureAwait(true);
            await File.WriteAllBytesAsync(dialog.FileName, bytes).ConfigureAwait(true);
            RunDetailStatus = "Đã xuất file Excel.";
        }
        catch (Exception ex) when (ex is LiveRunApiException || ex is HttpRequestException || ex is TaskCanceledException || ex is IOException || ex is UnauthorizedAccessException)
        {
            RunDetailStatus = ex is LiveRunApiException ? ex.Message : "Không xuất được file — kiểm tra thư mục lưu.";
        }
    }

    /// <summary>
    /// Xoá toàn bộ nhật ký (comment, câu trả lời, thao tác) của buổi, giữ số liệu tổng và đơn hàng.
    /// </summary>
    [RelayCommand]
    private async Task DeleteRunEventsAsync()
    {
        if (_runDetail is null || !TryAnalyticsAuth(out var token, out var workspaceId))
            return;
        // The final true argument and the confirm-only-on-Primary check below mean closing the
        // dialog or pressing cancel skips the deletion.
        var confirm = await RequestConfirmAsync(
            "Xoá nội dung comment của buổi này?",
            "Nhật ký comment, câu trả lời và thao tác sẽ bị xoá vĩnh viễn. Số liệu tổng, biểu đồ người xem và đơn hàng vẫn giữ.",
            "Xoá nội dung", "Huỷ", true).ConfigureAwait(true);
        if (confirm != StudioConfirmResult.Primary)
            return;
        try
        {
            await _liveRunApi.DeleteEventsAsync(BackendUrl, token, workspaceId, _runDetail.Run.Id).ConfigureAwait(true);
            // Reloading keeps the detail view open, now without the removed event log.
            await LoadRunDetailAsync(_runDetail.Run.Id).ConfigureAwait(true);
            RunDetailStatus = "Đã xoá nội dung comment của buổi live.";
        }
        catch (Exception ex) when (ex is LiveRunApiException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            RunDetailStatus = ex is LiveRunApiException ? ex.Message : "Không xoá được — kiểm tra kết nối.";
        }
    }

    [RelayCommand]
    private async Task DeleteRunAsync()
    {
        if (_runDetail is null || !TryAnalyticsAuth(out var token, out var workspaceId))
            return;
        // The message names the run by title and start time so the user can tell which run is
        // about to be removed.
        var confirm = await RequestConfirmAsync(
            "Xoá buổi live khỏi thống kê?",
            $"{RunDetailTitle} — {AnalyticsFormat.When(_runDetail.Run.StartedUtc)} sẽ bị xoá vĩnh viễn khỏi thống kê và chiến dịch.",
            "Xoá buổi live", "Huỷ", true).ConfigureAwait(true);
        if (confirm != StudioConfirmResult.Primary)
            return;
        try
        {
            await _liveRunApi.DeleteRunAsync(BackendUrl, token, workspaceId, _runDetail.Run.Id).ConfigureAwait(true);
            // Cleared before leaving the detail view so every run-detail command guarded by
            // `_runDetail` stops acting on the deleted run.
            _runDetail = null;
            AnalyticsView = ShellViewModel.AnalyticsViewList;
            await LoadAnalyticsAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is LiveRunApiException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            RunDetailStatus = ex is LiveRunApiException ? ex.Message : "Không xoá được — kiểm tra kết nối.";
        }
    }

    /// <summary>
    /// Loads full details for every checked row, builds the comparison, and only then switches the
    /// view, so a failed load leaves the current view unchanged.
    /// </summary>
    [RelayCommand]
    private async Task OpenCompareAsync()
    {
        if (!CanCompare || !TryAnalyticsAuth(out var token, out var workspaceId))
            return;
        IsAnalyticsLoading = true;
        try
        {
            // Sorted by start time, so comparison columns run oldest to newest from left to right.
            var picked = LiveRunRows.Where(r => r.IsCompared).OrderBy(r => r.Run.StartedUtc).ToList();
            var details = new List<LiveRunDetail>();
            // Details are fetched one after another; any single failure abandons the whole
            // comparison.
            foreach (var row in picked)
                details.Add(await _liveRunApi.GetRunAsync(BackendUrl, token, workspaceId, row.Id).ConfigureAwait(true));
            BuildCompare(details);
            AnalyticsView = "compare";
        }
        catch (Exception ex) when (ex is LiveRunApiException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            AnalyticsStatus = ex is LiveRunApiException ? ex.Message : "Không tải được các buổi để so sánh.";
        }
        finally
        {
            // In finally so the loading flag is reset on success, on caught errors, and on errors
            // that propagate.
            IsAnalyticsLoading = false;
        }
    }

    [RelayCommand]
    private void ClearCompare()
    {
        // Unchecks every row in the run list.
        foreach (var row in LiveRunRows)
            row.IsCompared = false;
    }

    /// <summary>
    /// Đảo màn: cột là buổi live, hàng là chỉ số — buổi nào "hơn" nằm đúng cột đó thay vì phải đổi trục.
    /// </summary>
    private void BuildCompare(IReadOnlyList<LiveRunDetail> runs)
    {
        // Each label matches one entry in the per-run values array below, 16 in all, by position.
        CompareMetricLabels.Clear();
        foreach (var label in new[]
        {
            "Thời lượng", "Người xem cao nhất", "Người xem TB", "Comment", "Câu hỏi",
            "AI trả lời (giọng / chữ)", "Chờ duyệt", "Khách chờ trả lời TB", "Đơn", "Doanh thu", "Đơn / 100 người xem",
            "Đánh giá", "Kịch bản", "Avatar", "Trả lời comment", "Khung giờ"
        })
            CompareMetricLabels.Add(label);

        CompareColumns.Clear();
        CompareLegend.Clear();
        var lines = new List<ChartLine>();
        // Builds one column, one legend entry and at most one chart line per run, in the order
        // given.
        for (var i = 0; i < runs.Count; i++)
        {
            var detail = runs[i];
            var run = detail.Run;
            var summary = run.Summary;
            // Colours cycle through CompareBrushes, so with n brushes the run at index n reuses
            // the first colour.
            var brushHex = CompareBrushes[i % CompareBrushes.Length];

            // Only a JSON object config is passed on; any other JSON kind is treated as missing.
            var cfg = detail.Config is { ValueKind: System.Text.Json.JsonValueKind.Object } c ? c : (System.Text.Json.JsonElement?)null;
            // Orders per 100 average viewers, e.g. 12 orders with 400 average viewers gives 100 ×
            // 12 / 400 = 3.0. It is shown as "—" when orders or average viewers are missing, or
            // when the average is zero, to avoid dividing by zero.
            var ordersPer100 = run.Orders is long os && summary.AvgViewers is int avgO && avgO > 0
                ? AnalyticsFormat.Num(100d * os / avgO, "0.0")
                : "—";

            // Day and time for the "Khung giờ" row and the legend use the same fixed UTC+7 offset
            // as the export file name.
            var localStart = run.StartedUtc.ToOffset(TimeSpan.FromHours(7));
            // Latency is shown in seconds with at most one decimal, e.g. 2500 ms becomes 2.5, and
            // as "—" when it is zero or below. The reply-mode row maps the auto mode and "manual"
            // to display text and passes any other value through unchanged.
            CompareColumns.Add(new CompareColumnVm(
                AnalyticsFormat.When(run.StartedUtc), run.SessionTitle, brushHex,
                new[]
                {
                    AnalyticsFormat.Duration(run.DurationSeconds),
                    summary.PeakViewers is int p ? AnalyticsFormat.Num(p) : "—",
                    summary.AvgViewers is int a ? AnalyticsFormat.Num(a) : "—",
                    AnalyticsFormat.Num(summary.Comments),
                    AnalyticsFormat.Num(summary.Questions),
                    $"{summary.VoiceReplies} / {summary.TextReplies}",
                    AnalyticsFormat.Num(summary.HeldReplies),
                    summary.AvgReplyLatencyMs > 0 ? AnalyticsFormat.Num(summary.AvgReplyLatencyMs / 1000d, "0.#") + " giây" : "—",
                    run.Orders is long o ? AnalyticsFormat.Num(o) : "—",
                    AnalyticsFormat.Money(run.Gmv, run.Currency),
                    ordersPer100,
                    AnalyticsFormat.Stars(run.Rating),
                    AnalyticsFormat.Cfg(cfg, "script"),
                    AnalyticsFormat.Cfg(cfg, "avatar"),
                    AnalyticsFormat.Cfg(cfg, "replyMode") switch
                    {
                        AutoReplyMode => "Tự động",
                        "manual" => "Duyệt tay",
                        var other => other
                    },
                    $"{AnalyticsFormat.DayNames[(int)localStart.DayOfWeek]} {localStart:HH:mm}"
                }));

            // Legend text pairs the local start (day/month and time) with the session title, e.g.
            // "01/11 20:05 · title".
            var legendLabel = localStart.ToString("dd/MM HH:mm") + " · " + run.SessionTitle;
            CompareLegend.Add(new ChartLegendVm(legendLabel, brushHex));

            // Only samples that have a viewer count become points, and the x axis is seconds from
            // the start, the unit of CompareChartDuration below. A run with no samples gets no
            // chart line but still keeps its legend entry.
            var points = detail.Metrics.Where(m => m.Viewers is not null)
                .Select(m => new ChartPoint(m.T, (double)m.Viewers!.Value))
                .ToList();
            // Runs with no viewer samples add no chart line but keep their column and legend
            // entry.
            if (points.Count > 0)
                lines.Add(new ChartLine(points, brushHex, localStart.ToString("dd/MM HH:mm")));
        }
        CompareChartLines = lines;
        // The chart's x span is the longest run, so shorter runs end partway across; it is zero
        // when there are no runs.
        CompareChartDuration = runs.Count == 0 ? 0 : runs.Max(r => r.Run.DurationSeconds);
    }

    /// <summary>
    /// True when the campaign editor has a validation or save message to show.
    /// </summary>
    public bool HasCampaignEditStatus => CampaignEditStatus.Length > 0;
    /// <summary>
    /// Checkbox list of the user's non-template sessions offered for linking to the campaign being
    /// edited.
    /// </summary>
    public ObservableCollection<CampaignSessionChoiceVm> CampaignSessionChoices { get; } = new();

    [RelayCommand]
    private void NewCampaign() => OpenCampaignEditor(null);

    [RelayCommand]
    private void EditCampaign(LiveCampaignCardVm? card) => OpenCampaignEditor(card?.Campaign);

    /// <summary>
    /// Loads the editor fields from the given campaign, or clears them all when it is null (create
    /// mode), and then switches to the campaign view.
    /// </summary>
    private void OpenCampaignEditor(LiveCampaign? c)
    {
        _editingCampaignId = c?.Id;
        CampaignEditTitle = c is null ? "Tạo chiến dịch" : "Sửa chiến dịch";
        CampaignEditName = c?.Name ?? "";
        // Dates are shown as dd/MM/yyyy, the same format the save validation message asks for.
        CampaignEditStart = c?.StartDate?.ToString("dd/MM/yyyy") ?? "";
        CampaignEditEnd = c?.EndDate?.ToString("dd/MM/yyyy") ?? "";
        CampaignEditTargetOrders = c?.TargetOrders?.ToString(CultureInfo.InvariantCulture) ?? "";
        // Target GMV uses invariant culture with at most two decimals, e.g. 1500000.5 becomes
        // "1500000.5".
        CampaignEditTargetGmv = c?.TargetGmv?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        CampaignEditNote = c?.Note ?? "";
        CampaignEditStatus = "";
        CampaignSessionChoices.Clear();
        // Sessions already linked to the campaign start checked; in create mode none are.
        var selected = c?.SessionIds.ToHashSet() ?? new HashSet<string>();
        // Template sessions are left out, so they can never be picked for a campaign here.
        foreach (var s in MySessions.Where(s => !s.IsTemplate))
            CampaignSessionChoices.Add(new CampaignSessionChoiceVm(s.Id, s.Title, selected.Contains(s.Id)));
        AnalyticsView = "campaign";
    }

    [RelayCommand]
    private void CancelCampaignEdit() => AnalyticsView = ShellViewModel.AnalyticsViewList;

    [RelayCommand]
    private async Task SaveCampaignAsync()
    {
        // Validation runs in order (name, dates, target orders) and stops at the first problem,
        // writing its message to CampaignEditStatus.
        if (!TryAnalyticsAuth(out var token, out var workspaceId))
            return;
        if (string.IsNullOrWhiteSpace(CampaignEditName))
        {
            CampaignEditStatus = "Nhập tên chiến dịch.";
            return;
        }
        // ParseDay reports a bad input through its out flag; both dates are parsed before either
        // flag is checked.
        var start = ParseDay(CampaignEditStart, out var badStart);
        var end = ParseDay(CampaignEditEnd, out var badEnd);
        if (badStart || badEnd)
        {
            CampaignEditStatus = "Ngày theo dạng ngày/tháng/năm, ví dụ 01/11/2026.";
            return;
        }
        int? targetOrders = null;
        if (!string.IsNullOrWhiteSpace(CampaignEditTargetOrders))
        {
            // Dots and commas are stripped as thousand separators, so "1.000" and "1,000" both
            // become 1000. Negative values, and values that do not fit in an int, fail with the
            // same message.
            if (!int.TryParse(CampaignEditTargetOrders.Replace(".", "").Replace(",", "").Trim(), out var n) || n < 0)
            {
                CampaignEditStatus = "Mục tiêu đơn là số nguyên.";
                return;
            }
            targetOrders = n;
        }
        // A blank target GMV is sent as null rather than zero.
        var targetGmv = !string.IsNullOrWhiteSpace(CampaignEditTargetGmv) ? ParseAmount(CampaignEditTargetGmv) : null;
        try
        {
            // Only the ids of checked sessions are sent, together with `_editingCampaignId`, which
            // is null when creating.
            await _liveRunApi.SaveCampaignAsync(BackendUrl, token, workspaceId, _editingCampaignId, CampaignEditName.Trim(),
                start, end, targetOrders, targetGmv, CampaignEditNote ?? "",
                CampaignSessionChoices.Where(s => s.IsChecked).Select(s => s.Id).ToList()).ConfigureAwait(true);
            // After a save, the view returns to the list on the campaigns tab and reloads it so
            // the saved campaign is shown.
            AnalyticsView = ShellViewModel.AnalyticsViewList;
            AnalyticsTab = "campaigns";
            await LoadAnalyticsAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is LiveRunApiException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            CampaignEditStatus = ex is LiveRunApiException ? ex.Message : "Không lưu được — kiểm tra kết nối.";
        }
    }

    [RelayCommand]
    private async Task DeleteCampaignAsync(LiveCampaignCardVm? card)
    {
        // The card comes from the command parameter; a null card does nothing.
        if (card is null || !TryAnalyticsAuth(out var token, out var workspaceId))
            return;
        var confirm = await RequestConfirmAsync(
            $"Xoá chiến dịch “{card.Name}”?",
            "Các buổi live và phiên vẫn giữ nguyên, chỉ không còn thuộc chiến dịch này.",
            "Xoá chiến dịch", "Huỷ", true).ConfigureAwait(true);
        if (confirm != StudioConfirmResult.Primary)
            return;
        try
        {
            // Only the campaign is deleted; as the confirmation text says, its runs and sessions
            // stay.
            await _liveRunApi.DeleteCampaignAsync(BackendUrl, token, workspaceId, card.Campaign.Id).ConfigureAwait(true);
            await LoadAnalyticsAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is LiveRunApiException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            // Errors go to AnalyticsStatus, since this runs from the list rather than from the
            // editor.
            AnalyticsStatus = ex is LiveRunApiException ? ex.Message : "Không xoá được — kiểm tra kết nối.";
        }
    }
}
