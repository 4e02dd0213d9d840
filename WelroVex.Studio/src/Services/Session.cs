/*
 * Immutable records describe session data: the signed-in user with roles and staff limits,
 * workspace plan and usage counters, and device-login options, plus an exception for required
 * password changes.
 */
namespace WelroVex.Studio.Services;

public sealed record ApiMeResponse(
    ApiAuthUser User,
    Guid? ActiveWorkspaceId,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Permissions,
    string? StaffRole = null,
    bool MustChangePassword = false,
    IReadOnlyList<string>? StaffPermissions = null,
    int? StaffCreditDailyLimit = null,
    int? StaffCreditsUsedToday = null);

/// <summary>
/// Uses the fixed message PASSWORD_CHANGE_REQUIRED and keeps the access token with it.
/// </summary>
public sealed class ApiPasswordChangeRequiredException(string accessToken)
    : InvalidOperationException("PASSWORD_CHANGE_REQUIRED")
{
    public string AccessToken { get; } = accessToken;
}

/// <summary>
/// Members after MaxDevices default to null or zero, so construction may stop there.
/// </summary>
public sealed record ApiWorkspaceBilling(
    Guid WorkspaceId,
    string PlanCode,
    string SubscriptionStatus,
    DateTimeOffset? CurrentPeriodEnd,
    int CreditBalance,
    long StorageLimitBytes,
    long StorageUsedBytes,
    int MaxDevices,
    string? EffectivePlanCode = null,
    string? PlanStatus = null,
    DateTimeOffset? GraceUntil = null,
    int DevicesInUse = 0,
    int? MaxSessions = null,
    int SessionCount = 0,
    int? MaxLiveHoursPerDay = null,
    long LiveSecondsUsedToday = 0);

/// <summary>
/// new ApiDeviceLogin() means no name, nothing to revoke, and Force false.
/// </summary>
public sealed record ApiDeviceLogin(
    string? DeviceName = null,
    IReadOnlyList<string>? RevokeDeviceIds = null,
    bool Force = false);
