using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Services;

/// <summary>
/// One row of the origin `/v1/sync/devices` list.
/// </summary>
/// <param name="DeviceId">Device identifier.</param>
/// <param name="DeviceName">Operator-facing device label.</param>
/// <param name="LastSeenAt">Heartbeat timestamp, not necessarily "online".</param>
/// <param name="IsLive"><c>true</c> when the device counts as live.</param>
/// <param name="UserId">Owner of the device row.</param>
/// <param name="UserEmail">Display email of the owner.</param>
/// <param name="IsCurrent"><c>true</c> on the row matching the calling device.</param>
public sealed record ApiActiveDevice(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("lastSeenAt")] DateTimeOffset LastSeenAt,
    [property: JsonPropertyName("isLive")] bool IsLive,
    [property: JsonPropertyName("userId")] Guid UserId,
    [property: JsonPropertyName("userEmail")] string UserEmail,
    [property: JsonPropertyName("isCurrent")] bool IsCurrent);

/// <summary>
/// Wire envelope of `/v1/sync/devices`. Carries the workspace's device limit
/// and plan status along with the device list.
/// </summary>
public sealed record ApiDeviceList(
    [property: JsonPropertyName("workspaceId")] Guid WorkspaceId,
    [property: JsonPropertyName("maxDevices")] int MaxDevices,
    [property: JsonPropertyName("planStatus")] string PlanStatus,
    [property: JsonPropertyName("devices")] IReadOnlyList<ApiActiveDevice> Devices);

/// <summary>
/// Session status as returned by the origin server, including the revoke
/// reason and the workspace's device usage.
/// </summary>
public sealed record ApiSessionHeartbeat(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("revokeAt")] DateTimeOffset? RevokeAt,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("maxDevices")] int MaxDevices,
    [property: JsonPropertyName("devicesInUse")] int DevicesInUse,
    [property: JsonPropertyName("planStatus")] string PlanStatus,
    [property: JsonPropertyName("graceUntil")] DateTimeOffset? GraceUntil,
    [property: JsonPropertyName("planCode")] string? PlanCode = null,
    [property: JsonPropertyName("entitlementVersion")] string? EntitlementVersion = null);

/// <summary>
/// One workspace as the admin overview sees it.
///
/// `EffectivePlanCode` is the plan the server actually honours; it can differ
/// from `PlanCode`.
/// </summary>
public sealed record ApiAdminWorkspace(
    [property: JsonPropertyName("workspaceId")] Guid WorkspaceId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("ownerEmail")] string OwnerEmail,
    [property: JsonPropertyName("planCode")] string PlanCode,
    [property: JsonPropertyName("effectivePlanCode")] string EffectivePlanCode,
    [property: JsonPropertyName("planStatus")] string PlanStatus,
    [property: JsonPropertyName("periodEnd")] DateTimeOffset? PeriodEnd,
    [property: JsonPropertyName("maxDevices")] int MaxDevices,
    [property: JsonPropertyName("devicesInUse")] int DevicesInUse);
