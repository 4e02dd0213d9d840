/*
 * Holds the bindable state for the shell's library storage bar, the avatar linked to the active
 * campaign, and the analytics master-detail screens, including the run list, run detail chart,
 * rating, notes and order import. The CommunityToolkit source generator turns each
 * [ObservableProperty] field into a public property that raises PropertyChanged when its value
 * changes. Fields marked [NotifyPropertyChangedFor] also raise notifications for the named
 * dependent properties.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Controls;
using WelroVex.Studio.Domain.Analytics;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    // Library tab storage bar — only on tabs whose grid is disk-backed.
    [ObservableProperty] private bool showLibraryStorageBar;
    // Live link to the avatar bound by the active campaign (stored *.mitaprj projectAvatar id / materialized sadTalker.templateId) — drives the tick + "เชื่อมกับแคมเปญ" badge. View-only; no Library mutation.
    [ObservableProperty] private string? boundCatalogAvatarId;

    // Analytics master-detail.
    [ObservableProperty] private string navAnalyticsLabel = "Analytics";
    /// <summary>
    /// Starts as "List". Each change also re-notifies the four view flags, so bindings to them are
    /// re-read whenever the active view string changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnalyticsList))]
    [NotifyPropertyChangedFor(nameof(IsAnalyticsDetail))]
    [NotifyPropertyChangedFor(nameof(IsAnalyticsCompare))]
    [NotifyPropertyChangedFor(nameof(IsAnalyticsCampaignEditor))]
    private string analyticsView = "List";
    /// <summary>
    /// Starts on "Runs". Changing it re-notifies the three tab flags in the same way.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnalyticsRunsTab))]
    [NotifyPropertyChangedFor(nameof(IsAnalyticsCampaignsTab))]
    [NotifyPropertyChangedFor(nameof(IsAnalyticsHoursTab))]
    private string analyticsTab = "Runs";
    [ObservableProperty] private bool isAnalyticsLoading;
    /// <summary>
    /// Starts empty, and every change also re-notifies HasAnalyticsStatus.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnalyticsStatus))]
    private string analyticsStatus = "";
    /// <summary>
    /// The list filter defaults to All, while the selected run campaign below defaults to None.
    /// </summary>
    [ObservableProperty] private AnalyticsFilterOption selectedAnalyticsCampaignFilter = AnalyticsFilterOption.All;
    [ObservableProperty] private string runDetailTitle = "";
    [ObservableProperty] private string runDetailSubtitle = "";
    /// <summary>
    /// Starts empty, and every change also re-notifies HasRunDetailStatus.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRunDetailStatus))]
    private string runDetailStatus = "";
    [ObservableProperty] private bool isRunDetailLive;
    /// <summary>
    /// The chart collections start as empty collections rather than null.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ChartLine> runChartLines = [];
    [ObservableProperty] private IReadOnlyList<ChartPoint> runChartBars = [];
    [ObservableProperty] private IReadOnlyList<ChartMarker> runChartMarkers = [];
    [ObservableProperty] private double runChartDuration = 1;
    [ObservableProperty] private int runRating;
    [ObservableProperty] private string runNote = "";
    [ObservableProperty] private AnalyticsFilterOption selectedRunCampaign = AnalyticsFilterOption.None;
    [ObservableProperty] private string runRetentionText = "";
    [ObservableProperty] private bool runEventsPurged;
    [ObservableProperty] private LogFilterOption selectedRunLogFilter = LogFilterOption.Default;
    [ObservableProperty] private string runOrdersSummary = "";
    [ObservableProperty] private string runOrderSourceLabel = "Shopee linking";
    [ObservableProperty] private string runManualOrders = "";
    [ObservableProperty] private string runManualGmv = "";
    /// <summary>
    /// Stays null until a preview is set, and every change re-notifies HasRunOrderPreview.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRunOrderPreview))]
    private OrderImportPreview? runOrderPreview;
    [ObservableProperty] private string runOrderPreviewText = "";
    [ObservableProperty] private bool isRunShopee;
    [ObservableProperty] private IReadOnlyList<ChartLine> compareChartLines = [];
}
