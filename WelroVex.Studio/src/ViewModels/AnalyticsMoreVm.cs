using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

/// <summary>
/// Một ô giờ trong khung giờ livestream: nhãn, chi tiết, cờ khung tốt nhất và độ dài thanh.
/// </summary>
public sealed record HourStatRowVm(string Label, string Detail, bool IsBest, double Bar);

/// <summary>
/// Một dòng bảng phân tích tổng thể: tên + các cột số đã định dạng + cờ cảnh báo.
/// </summary>
public sealed record AnalyticsTableRowVm(
    string Name,
    string C1,
    string C2 = "",
    string C3 = "",
    string C4 = "",
    string C5 = "",
    bool Warn = false);

/// <summary>
/// Một chủ đề khách dồn hỏi: tên chủ đề, số câu, vài câu ví dụ, và cờ cần clip.
/// </summary>
public sealed record QuestionGroupVm(string Topic, string CountLabel, string Examples, bool NeedsClip);

/// <summary>
/// Một dòng của bảng hậu kiểm — một sự kiện có timestamp hệ thống. Người bán đánh giá câu trả lời
/// ngay trên bảng: 👍 / sửa.
/// </summary>
public sealed partial class LiveRunLogRowVm : ObservableObject
{
    public LiveRunLogRowVm(Domain.Analytics.LiveRunEvent e, Domain.Analytics.LiveRunReplyFeedback? feedback)
    {
        Event = e;
        // Without stored feedback both flags stay false and the label is empty; writing backing
        // fields here raises no notifications during construction.
        if (feedback is not null)
        {
            _isGood = feedback.Good;
            _isBad = !feedback.Good;
            // Kept non-null because FeedbackLabel reads Correction.Length.
            _correction = feedback.CorrectedText ?? "";
        }
    }

    public Domain.Analytics.LiveRunEvent Event { get; }

    /// <summary>Số thứ tự dòng trong bảng hậu kiểm.</summary>
    public int N => Event.N;

    public string? TimeLabel => Controls.LiveRunChart.Clock(Event.T);

    /// <summary>Replies with mode="topic-clip" are not regular replies; this flag
    /// splits them out of the rail in the run log.</summary>
    public bool IsReply => Event.Type == "reply" && Event.Mode != "topic-clip";

    public string Icon => Event.Type switch
    {
        "comment" => "CommentTextOutline",
        "reply" => Event.Mode == "held" ? "ClockOutline" : "RobotOutline",
        "clip" => "MovieOpenPlayOutline",
        "seller" => "AccountOutline",
        "stream" => "AccessPointNetwork",
        _ => "AlertCircleOutline",
    };

    public string Title => Event.Type switch
    {
        "comment" => (Event.Author ?? "Khách") + (Event.Question == true ? " · hỏi" : ""),
        "reply" => "AI → " + (Event.Author ?? "khách") + " · " + AnalyticsFormat.ReplyMode(Event.Mode),
        "clip" => "Clip " + Event.Clip + (string.IsNullOrWhiteSpace(Event.ProductName) ? "" : " · " + Event.ProductName),
        "seller" => "Người bán",
        "stream" => "Luồng phát",
        _ => "Lỗi",
    };

    public string Body => Event.Type switch
    {
        "comment" => Event.Text ?? "",
        "reply" => Event.Reply ?? "",
        "clip" => Event.Reason ?? "",
        "stream" => Event.Reason switch
        {
            "reconnecting" => "Mất kết nối — đang kết nối lại",
            "reconnected" => "Đã kết nối lại",
            "failed" => "Luồng bị ngắt",
            "stop" => "Dừng live",
            _ => Event.Reason ?? "",
        },
        _ => Event.Reason ?? Event.Text ?? "",
    };

    public string Meta
    {
        get
        {
            // Only replies carry meta; for every other type HasMeta is false.
            if (Event.Type != "reply")
            {
                return "";
            }

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Event.Text))
            {
                parts.Add("“" + Event.Text + "”");
            }

            if (Event.LatencyMs is { } ms)
            {
                // Milliseconds become seconds: 1500 ms is passed as 1.5 with format "0.#".
                parts.Add("sau " + AnalyticsFormat.Num(ms / 1000d, "0.#") + " giây");
            }

            if (!string.IsNullOrWhiteSpace(Event.Warning))
            {
                parts.Add(Event.Warning!);
            }

            return string.Join(" · ", parts);
        }
    }

    public bool HasMeta => Meta.Length > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FeedbackLabel))]
    private bool _isGood;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FeedbackLabel))]
    private bool _isBad;

    /// <summary>
    /// Correction also feeds FeedbackLabel, so editing it refreshes the label text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FeedbackLabel))]
    private string _correction = "";

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// IsGood is checked first, so it wins if both flags are ever set.
    /// </summary>
    public string FeedbackLabel => IsGood ? "👍 Đúng"
        : IsBad ? (Correction.Length > 0 ? "👎 Đã sửa: " + Correction : "👎 Chưa đúng")
        : "";

    public bool HasFeedback => FeedbackLabel.Length > 0;

    /// <summary>
    /// HasFeedback is true exactly when IsGood or IsBad is set, so Correction changes never need to
    /// raise it.
    /// </summary>
    partial void OnIsGoodChanged(bool value) => OnPropertyChanged(nameof(HasFeedback));

    partial void OnIsBadChanged(bool value) => OnPropertyChanged(nameof(HasFeedback));
}
