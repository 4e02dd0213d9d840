/*
 * Drives the analytics page of the shell: it reads the stored login, calls the live-run API for
 * campaigns, runs and hour-of-week stats, and turns the results into bindable collections and
 * summary tiles. Opening the page switches to the list view and starts LoadAnalyticsAsync. That
 * load first uploads any ended recorder run that is not yet done, then loads campaigns, filters,
 * runs, campaign cards and hour rows, in that order. The computed flags depend on
 * IsAnalyticsLoading and the row collections, so every load path raises their change notifications
 * when it finishes. Run rows are watched so that no more than 5 can be ticked for comparison.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Domain.Broadcast;
using WelroVex.Studio.Domain.Analytics;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// AnalyticsView value for the list screen; the other views are matched against the literals
    /// "detail", "compare" and "campaign".
    /// </summary>
    public const string AnalyticsViewList = "list";
    private readonly WelroVex.Studio.Services.IAuthSessionStore _authStore;
    private List<LiveCampaign> _campaigns = new();
    /// <summary>
    /// True only while RebuildCampaignFilters repopulates the filter list and restores the
    /// selection.
    /// </summary>
    private bool _analyticsFilterSilent;
    private LiveRunDetail? _runDetail;
    private readonly LiveRunApiClient _liveRunApi = new();
    /// <summary>
    /// Recorder of the current live run. LoadAnalyticsAsync uploads it once ended and not done, and
    /// LoadRunDetailAsync uploads it when its RunId is the run being opened.
    /// </summary>
    private LiveRunRecorder? _runRecorder;
    private bool _runUploading;
    public bool ShowAnalyticsPage => HomeHubSection == HomeHubSection.Analytics;
    public bool IsAnalyticsList => AnalyticsView == AnalyticsViewList;
    public bool IsAnalyticsDetail => AnalyticsView == "detail";
    public bool IsAnalyticsCompare => AnalyticsView == "compare";
    public bool IsAnalyticsCampaignEditor => AnalyticsView == "campaign";
    public bool IsAnalyticsRunsTab => AnalyticsTab == "runs";
    public bool IsAnalyticsCampaignsTab => AnalyticsTab == "campaigns";
    public bool IsAnalyticsHoursTab => AnalyticsTab == "hours";
    public bool HasAnalyticsStatus => AnalyticsStatus.Length > 0;
    public ObservableCollection<AnalyticsFilterOption> AnalyticsCampaignFilters { get; } = new();
    public ObservableCollection<LiveRunRowVm> LiveRunRows { get; } = new();
    public ObservableCollection<StatTileVm> AnalyticsTotals { get; } = new();
    public ObservableCollection<LiveCampaignCardVm> LiveCampaignCards { get; } = new();
    public ObservableCollection<HourStatRowVm> HourStatRows { get; } = new();
    /// <summary>
    /// These three flags stay false while loading, so an empty state is not shown mid-load. They
    /// are computed, so NotifyAnalyticsLists must raise them after the collections change.
    /// </summary>
    public bool LiveRunsEmpty => !IsAnalyticsLoading && LiveRunRows.Count == 0;
    public bool CampaignsEmpty => !IsAnalyticsLoading && LiveCampaignCards.Count == 0;
    public bool HoursEmpty => !IsAnalyticsLoading && HourStatRows.Count == 0;
    /// <summary>
    /// Recounted on every read, so NotifyCompare must run whenever a row's IsCompared or the row
    /// set changes.
    /// </summary>
    public int CompareCount => LiveRunRows.Count(r => r.IsCompared);
    public bool CanCompare => CompareCount is >= 2 and <= 5;
    public bool HasCompareSelection => CompareCount > 0;
    public string CompareButtonLabel => CompareCount == 0
        ? "Tick 2–5 buổi để so sánh"
        : $"So sánh {CompareCount} buổi";

    /// <summary>
    /// Fails when the token is empty, BackendUrl is blank or the workspace id does not parse as a
    /// Guid; it then sets AnalyticsStatus and leaves ws as Guid.Empty.
    /// </summary>
    private bool TryAnalyticsAuth(out string token, out Guid ws)
    {
        var auth = _authStore.Load();
        token = auth.AccessToken ?? "";
        ws = Guid.Empty;
        if (token.Length == 0 || string.IsNullOrWhiteSpace(BackendUrl)
            || !Guid.TryParse(auth.WorkspaceId, out ws))
        {
            AnalyticsStatus = "Chưa đăng nhập máy chủ.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the cached thumbnail path only if the file exists; a blank id or any exception while
    /// building or checking the path yields "".
    /// </summary>
    private static string FindExistingThumb(string mediaId)
    {
        if (string.IsNullOrWhiteSpace(mediaId)) return "";
        try
        {
            var path = Path.Combine(MediaThumbnailGenerator.ThumbsRoot, mediaId + ".jpg");
            return File.Exists(path) ? path : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Snaps near-full-frame items to a true full-frame background. Both sizes must be at least
    /// 0.92, and the card must already be a background or have its center beyond ±0.85. Example: W
    /// 0.95, H 0.93, X 0.9 becomes background at 0,0 with size 1×1 and cover fit; W 0.95, H 0.95, X
    /// 0 on a non-background card is left unchanged.
    /// </summary>
    private static void SanitizeFullBleedDecor(MediaCardVm card)
    {
        if (card.IsAddSlot || card.IsAvatar) return;
        var w = card.Item.NormW;
        var h = card.Item.NormH;
        if (w < 0.92 || h < 0.92) return;
        var offCenter = card.Item.NormX is > 0.85 or < -0.85 || card.Item.NormY is > 0.85 or < -0.85;
        if (!card.IsBackground && !offCenter) return;
        card.IsBackground = true;
        card.Item.IsBackground = true;
        card.Item.NormX = 0;
        card.Item.NormY = 0;
        card.Item.NormW = 1;
        card.Item.NormH = 1;
        card.Item.FitMode = "cover";
    }

    private async Task PushStudioSessionCloudAsync(bool force = false, bool throwOnError = false)
    {
        if (!_remoteLibrary.IsConfigured || IsTrialEnded) return;
        if (!CanEditLayout) return;
        // While the studio is shown and the broadcast is connected, pushes are skipped unless
        // force is set.
        if (!force && ShowStudio && _broadcast.IsConnected) return;
        try
        {
            var doc = BuildRemoteSessionDocument();
            await _remoteLibrary.PutStudioSessionAsync(doc, ActiveCloudSessionId).ConfigureAwait(true);
        }
        catch (Exception) when (!throwOnError)
        {
            // Cloud không gây lỗi offline; studio vẫn hoạt động local.
        }
    }

    /// <summary>
    /// Fire-and-forget: load errors are handled inside LoadAnalyticsAsync and reported through
    /// AnalyticsStatus.
    /// </summary>
    private void OnAnalyticsPageShown()
    {
        AnalyticsView = AnalyticsViewList;
        _ = LoadAnalyticsAsync();
    }

    private void RefreshLiveRunsIfShown()
    {
        // The page and view are checked only when the refresh is scheduled, not after the 4-second
        // delay.
        if (!ShowAnalyticsPage || !IsAnalyticsList) return;
        _ = Task.Delay(4000).ContinueWith(
            _ => RunOnUi(() => _ = LoadAnalyticsAsync()),
            TaskScheduler.Default);
    }

    [RelayCommand]
    private async Task LoadAnalyticsAsync()
    {
        if (!TryAnalyticsAuth(out var token, out var ws)) return;
        IsAnalyticsLoading = true;
        AnalyticsStatus = "";
        try
        {
            // The ended, unfinished recorder run is uploaded first so the run list includes its
            // data; this is skipped while an upload is already in progress.
            if (!_runUploading)
                if (_runRecorder is { IsEnded: true, IsDone: false } pending)
                    await UploadRunAsync(pending).ConfigureAwait(true);
            // Campaigns must load before the runs, because RebuildCampaignFilters decides the
            // selected filter that LoadRunsAsync queries by.
            _campaigns = await _liveRunApi.ListCampaignsAsync(BackendUrl, token, ws).ConfigureAwait(true);
            RebuildCampaignFilters();
            await LoadRunsAsync(token, ws).ConfigureAwait(true);
            LiveCampaignCards.Clear();
            foreach (var c in _campaigns) LiveCampaignCards.Add(new LiveCampaignCardVm(c));
            await LoadHoursAsync(token, ws).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is LiveRunApiException or System.Net.Http.HttpRequestException
                                   or TaskCanceledException or InvalidOperationException)
        {
            AnalyticsStatus = ex is LiveRunApiException ? ex.Message
                : "Không tải được thống kê — kiểm tra kết nối máy chủ.";
        }
        finally
        {
            // Runs even after a failure, so the loading flag is cleared and the empty and compare
            // flags are refreshed.
            IsAnalyticsLoading = false;
            NotifyAnalyticsLists();
        }
    }

    /// <summary>
    /// Keeps the selected Id, rebuilds the list with the "all" option (null Id) first, then
    /// restores that Id. If the campaign no longer exists, the selection falls back to index 0.
    /// </summary>
    private void RebuildCampaignFilters()
    {
        var keep = SelectedAnalyticsCampaignFilter?.Id;
        _analyticsFilterSilent = true;
        AnalyticsCampaignFilters.Clear();
        AnalyticsCampaignFilters.Add(new AnalyticsFilterOption(null, "Tất cả buổi live"));
        foreach (var c in _campaigns)
            AnalyticsCampaignFilters.Add(new AnalyticsFilterOption(c.Id, c.Name));
        SelectedAnalyticsCampaignFilter = AnalyticsCampaignFilters
            .FirstOrDefault(f => f.Id == keep) ?? AnalyticsCampaignFilters[0];
        _analyticsFilterSilent = false;
    }

    /// <summary>
    /// Reloads only the run list and tiles; unlike LoadAnalyticsAsync it does not catch
    /// InvalidOperationException.
    /// </summary>
    private async Task ReloadRunsAsync(string token, Guid ws)
    {
        IsAnalyticsLoading = true;
        try
        {
            await LoadRunsAsync(token, ws).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is LiveRunApiException or System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            AnalyticsStatus = ex is LiveRunApiException ? ex.Message : "Không tải được danh sách buổi live.";
        }
        finally
        {
            IsAnalyticsLoading = false;
            NotifyAnalyticsLists();
        }
    }

    private async Task LoadRunsAsync(string token, Guid ws)
    {
        // At most 200 runs are requested for the selected campaign, or for
        // all campaigns when the Id is null.
        var runs = await _liveRunApi.ListRunsAsync(BackendUrl, token, ws,
            SelectedAnalyticsCampaignFilter?.Id, null, 200).ConfigureAwait(true);
        // Old rows are unsubscribed before clearing so they no longer call OnRunRowChanged.
        foreach (var r in LiveRunRows) r.PropertyChanged -= OnRunRowChanged;
        LiveRunRows.Clear();
        foreach (var run in runs)
        {
            var row = new LiveRunRowVm(run);
            row.PropertyChanged += OnRunRowChanged;
            LiveRunRows.Add(row);
        }
        AnalyticsTotals.Clear();
        // First tile: the run count and the summed duration of all runs.
        AnalyticsTotals.Add(new StatTileVm("Buổi live", AnalyticsFormat.Num(runs.Count),
            AnalyticsFormat.Duration(runs.Sum(r => r.DurationSeconds))));
        // Peak-viewer stats use only ended runs that report a peak. Example: peaks 100 and 250
        // give 250, with "TB mỗi buổi 175".
        var withViewers = runs.Where(r => r.EndedUtc != null && r.Summary?.PeakViewers != null).ToList();
        AnalyticsTotals.Add(new StatTileVm("Người xem cao nhất",
            withViewers.Count > 0 ? AnalyticsFormat.Num(withViewers.Max(r => r.Summary!.PeakViewers!.Value)) : "—",
            withViewers.Count > 0
                ? $"TB mỗi buổi {AnalyticsFormat.Num(withViewers.Average(r => r.Summary!.PeakViewers!.Value), "0.#")}"
                : "Chưa có số người xem"));
        // Comment and AI-reply totals include unfinished runs, and missing summaries count as 0.
        AnalyticsTotals.Add(new StatTileVm("Comment",
            AnalyticsFormat.Num(runs.Sum(r => r.Summary?.Comments ?? 0)),
            AnalyticsFormat.Num(runs.Sum(r => (r.Summary?.VoiceReplies ?? 0) + (r.Summary?.TextReplies ?? 0))) + " câu AI trả lời"));
        // Orders count only ended runs with an order figure, and a null Gmv adds 0. Example
        // subtitle: "3/5 buổi có số đơn" when 3 of 5 runs qualify.
        var withOrders = runs.Where(r => r.EndedUtc != null && r.Orders != null).ToList();
        AnalyticsTotals.Add(new StatTileVm("Đơn hàng",
            withOrders.Count > 0 ? AnalyticsFormat.Num(withOrders.Sum(r => r.Orders!.Value)) : "—",
            withOrders.Count > 0
                ? AnalyticsFormat.Money(withOrders.Sum(r => r.Gmv ?? 0)) + $" · {withOrders.Count}/{runs.Count} buổi có số đơn"
                : "Nhập đơn trong từng buổi"));
        // The rows were replaced, so any compare ticks are gone and the compare flags must be
        // refreshed.
        NotifyCompare();
    }

    private async Task LoadHoursAsync(string token, Guid ws)
    {
        var stats = await _liveRunApi.HoursAsync(BackendUrl, token, ws, 90).ConfigureAwait(true);
        HourStatRows.Clear();
        if (stats.Count == 0) return;
        // Ranks by average viewers if any slot has viewer data, otherwise by average comments; in
        // viewer mode, slots without viewers rank as 0.
        var useViewers = stats.Any(s => s.AvgViewers != null);
        double Metric(LiveRunHourStat s) => useViewers ? (s.AvgViewers ?? 0) : s.AvgComments;
        // The maximum is floored at 1, so the bar ratio never divides by zero. Example: metrics 40
        // and 20 give bars 1.0 and 0.5; all zeros give 0 bars.
        var max = Math.Max(1, stats.Max(Metric));
        // The best slot is the first in descending order; it is flagged by reference, so only one
        // row is highlighted even with ties.
        var best = stats.OrderByDescending(Metric).First();
        foreach (var s in stats.OrderByDescending(Metric).Take(24))
        {
            var details = new List<string> { $"{s.Runs} buổi" };
            if (s.AvgViewers != null) details.Add($"TB {AnalyticsFormat.Num(s.AvgViewers.Value, "0")} người xem");
            details.Add($"{AnalyticsFormat.Num(s.AvgComments, "0")} comment/buổi");
            if (s.AvgOrders != null) details.Add($"{AnalyticsFormat.Num(s.AvgOrders.Value, "0.#")} đơn/buổi");
            // The end hour wraps with % 24, so hour 23 reads "23:00–00:00"; DayNames is indexed by
            // DayOfWeek.
            HourStatRows.Add(new HourStatRowVm(
                $"{AnalyticsFormat.DayNames[s.DayOfWeek]}, {s.Hour:00}:00–{(s.Hour + 1) % 24:00}:00",
                string.Join(" · ", details), ReferenceEquals(s, best), Metric(s) / max));
        }
    }

    private void NotifyAnalyticsLists()
    {
        OnPropertyChanged(nameof(LiveRunsEmpty));
        OnPropertyChanged(nameof(CampaignsEmpty));
        OnPropertyChanged(nameof(HoursEmpty));
        NotifyCompare();
    }

    /// <summary>
    /// Unticking a sixth row raises PropertyChanged again and re-enters this handler. That second
    /// pass only notifies, because the row is no longer compared.
    /// </summary>
    private void OnRunRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LiveRunRowVm.IsCompared)) return;
        if (sender is LiveRunRowVm row && row.IsCompared && CompareCount > 5)
        {
            row.IsCompared = false;
            AnalyticsStatus = "So sánh tối đa 5 buổi.";
        }
        NotifyCompare();
    }

    private void NotifyCompare()
    {
        OnPropertyChanged(nameof(CompareCount));
        OnPropertyChanged(nameof(CanCompare));
        OnPropertyChanged(nameof(HasCompareSelection));
        OnPropertyChanged(nameof(CompareButtonLabel));
    }

    [RelayCommand]
    private void SelectAnalyticsTab(string tab)
    {
        // Any other value, including null, falls back to "runs".
        AnalyticsTab = tab is "campaigns" or "hours" ? tab : "runs";
    }

    [RelayCommand]
    private void BackToAnalyticsList()
    {
        AnalyticsView = AnalyticsViewList;
        RunDetailStatus = "";
    }

    public bool HasRunDetailStatus => RunDetailStatus.Length > 0;
    public bool HasRunOrderPreview => RunOrderPreview is not null;
    public ObservableCollection<StatTileVm> RunKpis { get; } = new();
    public ObservableCollection<string> RunInsights { get; } = new();
    public ObservableCollection<AnalyticsTableRowVm> RunProducts { get; } = new();
    public ObservableCollection<AnalyticsTableRowVm> RunClips { get; } = new();
    public ObservableCollection<QuestionGroupVm> RunQuestions { get; } = new();
    public ObservableCollection<LiveRunLogRowVm> RunLogRows { get; } = new();
    public ObservableCollection<RunStarVm> RunStars { get; } = new();
    public ObservableCollection<string> RunConfigLines { get; } = new();
    public ObservableCollection<AnalyticsFilterOption> RunCampaignOptions { get; } = new();
    public ObservableCollection<AnalyticsTableRowVm> RunOrderPreviewProducts { get; } = new();
    public ObservableCollection<ChartLegendVm> RunChartLegend { get; } = new();
    /// <summary>
    /// Fixed log filter keys; "all" is listed first.
    /// </summary>
    public IReadOnlyList<LogFilterOption> RunLogFilters { get; } = new[]
    {
        new LogFilterOption("all", "Tất cả"),
        new LogFilterOption("comment", "Comment"),
        new LogFilterOption("product_click", "Click SP"),
        new LogFilterOption("video_switch", "Đổi video"),
        new LogFilterOption("stt_hit", "STT"),
        new LogFilterOption("mood_cue", "Cảm xúc"),
        new LogFilterOption("system", "Hệ thống"),
    };
    public bool HasRunInsights => RunInsights.Count > 0;
    public bool HasRunQuestions => RunQuestions.Count > 0;
    public bool HasRunProducts => RunProducts.Count > 0;
    public bool HasRunClips => RunClips.Count > 0;
    public bool RunLogEmpty => RunLogRows.Count == 0;
    public bool HasRunConfig => RunConfigLines.Count > 0;

    [RelayCommand]
    private async Task OpenLiveRunAsync(LiveRunRowVm row)
    {
        if (row == null) return;
        await LoadRunDetailAsync(row.Id).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RefreshRunDetailAsync()
    {
        // Reloads only when a detail with a run is already loaded.
        if (_runDetail is { Run: { Id: var id } })
            await LoadRunDetailAsync(id).ConfigureAwait(true);
    }

    // ── Một buổi live (màn chi tiết) ─────────────────────

    private async Task LoadRunDetailAsync(Guid runId)
    {
        if (!TryAnalyticsAuth(out var token, out var ws)) return;
        IsAnalyticsLoading = true;
        RunDetailStatus = "";
        try
        {
            // Buổi đang live: đẩy log còn nợ lên trước để ô nhớ có dữ liệu.
            if (_runRecorder is { RunId: var rid } r && rid == runId)
                await UploadRunAsync(r).ConfigureAwait(true);
            var detail = await _liveRunApi.GetRunAsync(BackendUrl, token, ws, runId).ConfigureAwait(true);
            ShowRunDetail(detail);
            // The view switches only after the detail is fetched and shown; on failure the current
            // view stays and the error goes to AnalyticsStatus.
            AnalyticsView = "detail";
        }
        catch (Exception ex) when (ex is LiveRunApiException or System.Net.Http.HttpRequestException
                                   or TaskCanceledException)
        {
            AnalyticsStatus = ex is LiveRunApiException ? ex.Message
                : "Không tải được buổi live.";
        }
        finally
        {
            // Unlike the list loads, this does not call NotifyAnalyticsLists.
            IsAnalyticsLoading = false;
        }
    }
}
