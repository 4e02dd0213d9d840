namespace WelroVex.Studio.Services;

public sealed record ApiSystemInfo(string Name, string Version, string Environment, DateTimeOffset ServerTime);

/// License state as returned by the server. Status and Plan are kept as plain strings, and
/// licensed capabilities arrive as `EnabledFeatures` tokens.
public sealed record ApiLicenseInfo(
    string Status,
    string Plan,
    int Credits,
    DateTimeOffset CheckedAt,
    DateTimeOffset? GraceUntil,
    IReadOnlyList<string> EnabledFeatures,
    long LibraryStorageLimitBytes = 0);

/// <summary>
/// AvatarUrl is the only nullable member; Status stays a plain string, as in ApiLicenseInfo.
/// </summary>
public sealed record ApiAuthUser(
    Guid Id,
    string Email,
    bool EmailVerified,
    string DisplayName,
    string? AvatarUrl,
    string Status,
    IReadOnlyList<string> Providers);

/// <summary>
/// ExpiresAt carries its offset, so comparing it with the local clock compares instants.
/// </summary>
public sealed record ApiAuthLoginResult(
    string Token,
    DateTimeOffset ExpiresAt,
    ApiAuthUser User);
