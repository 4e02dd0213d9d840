using System.Collections.Generic;

namespace WelroVex.Studio.Services;

/// <summary>Một gói dịch vụ WelroVex.</summary>
public sealed record ApiPlan(
    string Code,
    int MaxDevices,
    long StorageBytes,
    int WelcomeCredits,
    IReadOnlyList<string> Features,
    string? Name = null,
    string? Tagline = null,
    IReadOnlyList<string>? Highlights = null,
    string? Badge = null,
    int? MaxSessions = -1,
    int? MaxLiveHoursPerDay = -1)
{
    /// <summary>Giới hạn số phiên đồng thời. -1 = không giới hạn.</summary>
    public bool HasSessionLimit => MaxSessions != -1;

    /// <summary>Giới hạn giờ livestream mỗi ngày. -1 = không giới hạn.</summary>
    public bool HasLiveHoursLimit => MaxLiveHoursPerDay != -1;
}

/// <summary>Thông tin chuyển khoản ngân hàng.</summary>
public sealed record ApiBankTransfer(
    string BankCode,
    string AccountNumber,
    string AccountName,
    long AmountVnd,
    string TransferContent,
    string QrImageUrl);
