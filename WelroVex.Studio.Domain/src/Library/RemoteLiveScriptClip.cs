/*
 * Immutable value record describing a single clip of a remote live script.
 */
namespace WelroVex.Studio.Domain.Library;

public sealed record RemoteLiveScriptClip(
    string Id,
    string Source,
    string? AvatarClipId,
    string? AssetId,
    string? ContentPath,
    string Title,
    string Kind,
    Guid? ProductId,
    string? ProductName,
    IReadOnlyList<string> Topics,
    string? Note,
    string? Transcript,
    long? DurationMs,
    bool Silent = false,
    bool Hidden = false);
