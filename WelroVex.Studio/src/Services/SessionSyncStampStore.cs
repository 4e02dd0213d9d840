using System.IO;
using System.Text.Json;

namespace WelroVex.Studio.Services;

/// <summary>
/// What a session looked like on the server the last time it was opened on this machine: the
/// layout revision, the live script and its clips, and the avatar. Comparing it with the server on
/// the next open tells which parts changed.
/// </summary>
public sealed record SessionSyncStamp
{
    public string SessionId { get; init; } = "";
    public long SessionRevision { get; init; }
    public DateTimeOffset SessionUpdatedUtc { get; init; }
    public Guid? ScriptId { get; init; }
    public DateTimeOffset? ScriptUpdatedAt { get; init; }
    public string? AvatarId { get; init; }
    public string ClipFingerprint { get; init; } = "";
}

/// <summary>
/// One JSON file per session under <c>%LocalAppData%\WelroVex\session-sync</c>. A missing or
/// unreadable file reads as "never opened here".
/// </summary>
public static class SessionSyncStampStore
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string RootDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "session-sync");

    public static SessionSyncStamp? Load(string? sessionId)
    {
        if (PathFor(sessionId) is not { } path || !File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<SessionSyncStamp>(File.ReadAllText(path), JsonOpts);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Writes through a temp file so a crash mid-write never leaves half a stamp.</summary>
    public static void Save(SessionSyncStamp stamp)
    {
        if (PathFor(stamp.SessionId) is not { } path)
            return;
        try
        {
            Directory.CreateDirectory(RootDir);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(stamp, JsonOpts));
            File.Move(temp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A stamp that cannot be written only means the next open syncs everything again.
        }
    }

    /// <summary>Session ids come from the server; characters not allowed in a file name are replaced.</summary>
    private static string? PathFor(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return null;
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string(sessionId.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return Path.Combine(RootDir, name + ".json");
    }
}
