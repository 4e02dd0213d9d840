/*
 * Declares the data shapes of the backend API client: an order record, a session record, and three
 * InvalidOperationException subclasses whose fixed messages tell failures apart while their
 * properties carry the details.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace WelroVex.Studio.Services;

/// <summary>
/// AmountVnd is a long, so amounts have no fractional part; the Sepay ids and PaidAt are nullable,
/// so an order can exist without them.
/// </summary>
public sealed record ApiOrder(Guid Id, Guid WorkspaceId, string SkuCode, long AmountVnd, string Status,
    string? SepayOrderInvoiceNumber, string? SepayTransactionId, DateTimeOffset CreatedAt, DateTimeOffset? PaidAt);

/// <summary>Workspace của user đã đủ số thiết bị được phép.</summary>
public sealed class ApiSessionLimitException(int maxDevices, IReadOnlyList<ApiActiveDevice> devices)
    : InvalidOperationException("SESSION_LIMIT")
{
    /// <summary>
    /// Set once from the constructor, so the device cap and the devices filling it are read
    /// together.
    /// </summary>
    public int MaxDevices { get; } = maxDevices;
    public IReadOnlyList<ApiActiveDevice> Devices { get; } = devices;
}

/// <summary>Thiết bị đang phát live.</summary>
public sealed class ApiDeviceLiveException(IReadOnlyList<string> liveDeviceIds)
    : InvalidOperationException("Thiết bị đang phát live.")
{
    public IReadOnlyList<string> LiveDeviceIds { get; } = liveDeviceIds;
}

/// <summary>SESSION_REVOKED — session này đã bị revoke.</summary>
public sealed class ApiSessionRevokedException(string reason) : InvalidOperationException("SESSION_REVOKED")
{
    public string Reason { get; } = reason;
}

/// <summary>
/// Only the first eight values are required; a session built from them alone has an empty token and
/// ids, null roles and permissions, one allowed device, none in use and status "active".
/// </summary>
public sealed record ApiBackendSession(
    string Email,
    Uri BaseUri,
    string ApiVersion,
    string Environment,
    string Plan,
    int Credits,
    DateTimeOffset? GraceUntil,
    IReadOnlyList<string> EnabledFeatures,
    string AccessToken = "",
    string UserId = "",
    string WorkspaceId = "",
    IReadOnlyList<string>? Roles = null,
    IReadOnlyList<string>? Permissions = null,
    long StorageLimitBytes = 0,
    int MaxDevices = 1,
    int DevicesInUse = 0,
    string PlanStatus = "active",
    string? StaffRole = null,
    IReadOnlyList<string>? StaffPermissions = null,
    int? StaffCreditDailyLimit = null,
    int? StaffCreditsUsedToday = null);
