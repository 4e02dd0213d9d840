/*
 * Tests RenewalNotice.Build and TrialDaysLeft, which turn a plan, status, end time, credit balance
 * and current time into notice text. Days left are counted on the local calendar, so the local
 * time zone is pinned to Asia/Ho_Chi_Minh through PinnedEnvironment for each test and restored in
 * Dispose. Build can join a plan or trial line with a credit warning, and returns an empty string
 * when neither applies.
 */
using WelroVex.Studio.Application.Billing;
using Xunit;

namespace WelroVex.Studio.Tests.Application;

/// <summary>
/// Sharing the Environment collection keeps these tests from running in parallel with others that
/// change the process-wide TZ variable.
/// </summary>
[Collection(PinnedEnvironment.Name)]
public sealed class RenewalNoticeTests : IDisposable
{
    // 23:00 on 10 March in Vietnam (UTC+7, no daylight saving).
    private static readonly DateTimeOffset Now = new(2025, 3, 10, 16, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit creates a new instance for each test, so the zone is pinned before every test and
    /// restored by Dispose after it.
    /// </summary>
    private readonly IDisposable _zone = PinnedEnvironment.TimeZone("Asia/Ho_Chi_Minh");

    public void Dispose() => _zone.Dispose();

    [Fact]
    public void A_paid_plan_near_its_end_counts_local_calendar_days()
    {
        // 01:00 on the 12th local: 26 hours away, two calendar days.
        var text = RenewalNotice.Build("PRO", "active", new DateTimeOffset(2025, 3, 11, 18, 0, 0, TimeSpan.Zero), 500, Now);

        // The plan code "PRO" is shown as "Pro", and 500 credits add no credit line.
        Assert.Equal("Gói Pro hết hạn sau 2 ngày (12/03). Gia hạn để không bị gián đoạn.", text);
    }

    [Fact]
    public void A_running_trial_warns_with_its_local_end_time_and_low_credit()
    {
        var end = new DateTimeOffset(2025, 3, 11, 1, 0, 0, TimeSpan.Zero); // 08:00 on the 11th local

        // An end nine hours away still counts as one day left. With 50 credits a low-credit line
        // is added, while the 51 used in the rows below adds none.
        Assert.Equal(1, RenewalNotice.TrialDaysLeft("free", null, end, Now));
        Assert.Equal(
            "Dùng thử còn 1 ngày (08:00 11/03). Nâng cấp Premium để tiếp tục lưu phiên, tạo phiên mới và lên live.\n" +
            "Credit sắp hết: còn 50. Mua thêm trước khi lên live để AI không bị dừng.",
            RenewalNotice.Build("free", "active", end, 50, Now));
    }

    [Theory]
    [InlineData(null, "expired", -1, 0, RenewalNotice.TrialEndedText + "\nĐã hết credit — AI host, giọng đọc và tạo nội dung AI tạm dừng. Mua thêm credit để tiếp tục.")]
    [InlineData("pro", "expired", -1, 51, "")]
    [InlineData("pro", "active", 30, 51, "")]
    [InlineData("free", "active", 3, 51, "")]
    public void Ended_trials_expired_paid_plans_and_healthy_accounts(string? plan, string status, int endInDays, int credits, string expected)
    {
        // An expired plan with no name and 0 credits gets the trial-ended text plus an
        // out-of-credit line. An expired or distant paid plan, and a trial three days from its
        // end, give an empty notice.
        Assert.Equal(expected, RenewalNotice.Build(plan, status, Now.AddDays(endInDays), credits, Now));
    }
}
