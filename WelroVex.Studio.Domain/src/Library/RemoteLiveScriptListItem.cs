/*
 * Summarises a live script for lists, with counts in place of its clip, product and line
 * collections.
 */
namespace WelroVex.Studio.Domain.Library;

public sealed record RemoteLiveScriptListItem(
    Guid Id,
    string Name,
    string Mode,
    string? AvatarId,
    string? AvatarName,
    string? AvatarPosterPath,
    int ClipCount,
    int ProductCount,
    int LineCount,
    int SessionCount,
    DateTimeOffset UpdatedAt,
    string? PlayOrder = null);
