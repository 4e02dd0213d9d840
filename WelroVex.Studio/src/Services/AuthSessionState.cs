namespace WelroVex.Studio.Services;

/// <summary>
/// The signed-in session as saved between starts: who is signed in, against which backend, the
/// plan and claims last seen, and the API bearer token.
/// </summary>
public sealed class AuthSessionState
{
    public bool IsAuthenticated { get; init; }
    public string Email { get; init; } = "";

    /// <summary>Backend base URL without a trailing slash.</summary>
    public string BackendUrl { get; init; } = "";

    public string ApiVersion { get; init; } = "";
    public string Environment { get; init; } = "";
    public string Plan { get; init; } = "";
    public int Credits { get; init; }
    public long StorageLimitBytes { get; init; }
    public DateTimeOffset? GraceUntil { get; init; }
    public IReadOnlyList<string> EnabledFeatures { get; init; } = [];
    public IReadOnlyList<string> Roles { get; init; } = [];
    public IReadOnlyList<string> Permissions { get; init; } = [];

    /// <summary>Bearer token for the backend API; empty when signed out.</summary>
    public string AccessToken { get; init; } = "";

    public string UserId { get; init; } = "";

    /// <summary>Active workspace id (a Guid in "D" form), empty when unknown.</summary>
    public string WorkspaceId { get; init; } = "";
}
