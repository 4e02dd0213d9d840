using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelroVex.Studio.Services;

/// <summary>
/// Saves the signed-in session as JSON under the roaming AppData folder, like the program's other
/// settings stores. The bearer token is protected with DPAPI (CurrentUser) and never written in
/// plain text.
/// </summary>
public sealed class DpapiAuthSessionStore : IAuthSessionStore
{
    private readonly string _filePath;
    private readonly object _gate = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public DpapiAuthSessionStore(string? filePath = null)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WelroVex",
            "studio");
        Directory.CreateDirectory(dir);
        _filePath = string.IsNullOrWhiteSpace(filePath)
            ? Path.Combine(dir, "auth-session.json")
            : filePath;
    }

    public AuthSessionState Load()
    {
        try
        {
            Dto? dto;
            lock (_gate)
            {
                if (!File.Exists(_filePath))
                    return new AuthSessionState();
                dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_filePath), JsonOptions);
            }

            if (dto is null)
                return new AuthSessionState();

            return new AuthSessionState
            {
                IsAuthenticated = dto.IsAuthenticated,
                Email = dto.Email ?? "",
                BackendUrl = dto.BackendUrl ?? "",
                ApiVersion = dto.ApiVersion ?? "",
                Environment = dto.Environment ?? "",
                Plan = dto.Plan ?? "",
                Credits = dto.Credits,
                StorageLimitBytes = dto.StorageLimitBytes,
                GraceUntil = dto.GraceUntil,
                EnabledFeatures = dto.EnabledFeatures ?? [],
                Roles = dto.Roles ?? [],
                Permissions = dto.Permissions ?? [],
                // A token that cannot be decrypted (other user, other machine) reads as none, so
                // the program asks to sign in again.
                AccessToken = Unprotect(dto.AccessTokenProtected),
                UserId = dto.UserId ?? "",
                WorkspaceId = dto.WorkspaceId ?? ""
            };
        }
        catch
        {
            return new AuthSessionState();
        }
    }

    /// <summary>Write errors reach the caller.</summary>
    public void Save(AuthSessionState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var dto = new Dto
        {
            Version = 1,
            IsAuthenticated = state.IsAuthenticated,
            Email = state.Email,
            BackendUrl = state.BackendUrl,
            ApiVersion = state.ApiVersion,
            Environment = state.Environment,
            Plan = state.Plan,
            Credits = state.Credits,
            StorageLimitBytes = state.StorageLimitBytes,
            GraceUntil = state.GraceUntil,
            EnabledFeatures = state.EnabledFeatures.ToList(),
            Roles = state.Roles.ToList(),
            Permissions = state.Permissions.ToList(),
            AccessTokenProtected = Protect(state.AccessToken),
            UserId = state.UserId,
            WorkspaceId = state.WorkspaceId
        };
        var json = JsonSerializer.Serialize(dto, JsonOptions);
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, json);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (File.Exists(_filePath))
                File.Delete(_filePath);
        }
    }

    private static string Protect(string? plain)
    {
        // An empty token is stored as "" without encryption.
        if (string.IsNullOrEmpty(plain))
            return "";

        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), optionalEntropy: null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipher);
    }

    private static string Unprotect(string? protectedB64)
    {
        if (string.IsNullOrWhiteSpace(protectedB64))
            return "";

        try
        {
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedB64), optionalEntropy: null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return "";
        }
    }

    private sealed class Dto
    {
        public int Version { get; set; }
        public bool IsAuthenticated { get; set; }
        public string? Email { get; set; }
        public string? BackendUrl { get; set; }
        public string? ApiVersion { get; set; }
        public string? Environment { get; set; }
        public string? Plan { get; set; }
        public int Credits { get; set; }
        public long StorageLimitBytes { get; set; }
        public DateTimeOffset? GraceUntil { get; set; }
        public List<string>? EnabledFeatures { get; set; }
        public List<string>? Roles { get; set; }
        public List<string>? Permissions { get; set; }
        public string? AccessTokenProtected { get; set; }
        public string? UserId { get; set; }
        public string? WorkspaceId { get; set; }
    }
}
