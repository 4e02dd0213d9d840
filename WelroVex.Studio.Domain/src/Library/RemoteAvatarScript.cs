/*
 * Immutable records model an avatar script in two shapes: as read, with audio state and product
 * names on each line, and as a save request that carries only product ids and the editable line
 * fields.
 */
namespace WelroVex.Studio.Domain.Library;

public sealed record RemoteAvatarScriptLine(
    string Id,
    string Text,
    Guid? ProductId,
    string? ProductName,
    string VoiceSource,
    string? VoiceCode,
    bool HasAudio,
    string? AudioFileName,
    long? DurationMs,
    DateTimeOffset? AudioUpdatedAt,
    string? Category = null);

public sealed record RemoteAvatarScript(
    string AvatarId,
    string? Voice,
    IReadOnlyList<RemoteAvatarScriptProduct> Products,
    IReadOnlyList<RemoteAvatarScriptLine> Lines,
    DateTimeOffset? UpdatedAt);

/// <summary>
/// KeepAudio defaults to true and Category to null, so callers may leave both out.
/// </summary>
public sealed record RemoteSaveAvatarScriptLine(
    string Id,
    string Text,
    Guid? ProductId,
    string VoiceSource,
    string? VoiceCode,
    bool KeepAudio = true,
    string? Category = null);

public sealed record RemoteSaveAvatarScript(
    string? Voice,
    IReadOnlyList<Guid> ProductIds,
    IReadOnlyList<RemoteSaveAvatarScriptLine> Lines);
