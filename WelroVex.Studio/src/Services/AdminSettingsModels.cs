using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Services;

/// <summary>Per-workspace limit override as returned by the server.</summary>
public sealed record ApiWorkspaceLimitOverride(
    Guid WorkspaceId,
    int? MaxDevices,
    long? StorageLimitBytes,
    int? MonthlyCredits,
    IReadOnlyList<string> Features,
    DateTimeOffset? ContractStart,
    DateTimeOffset? ContractEnd,
    string? Note,
    DateTimeOffset UpdatedAt,
    Guid? UpdatedByUserId);

/// <summary>Request to set a workspace's limits.</summary>
public sealed record ApiSetWorkspaceLimits(
    int? MaxDevices,
    long? StorageLimitBytes,
    int? MonthlyCredits,
    IReadOnlyList<string>? Features,
    DateTimeOffset? ContractStart,
    DateTimeOffset? ContractEnd,
    string? Note,
    string? Reason);

/// <summary>Purchasable item from the server catalog.</summary>
public sealed record ApiSku(
    string Code,
    string Kind,
    string DisplayName,
    long AmountVnd,
    int CreditsDelta,
    long BytesDelta,
    string PlanCode,
    int? PeriodDays,
    bool IsActive,
    int SortOrder,
    // Optional display tag. Older rows omit it.
    string? Badge = null);
