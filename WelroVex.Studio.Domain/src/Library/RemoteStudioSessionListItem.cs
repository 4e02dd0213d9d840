namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Compact session row for the library grid. Extends the
/// <see cref="RemoteSessionListItem"/> shape with the live-stream rollup so the
/// Sessions library can surface "presented X times" + last-live metadata
/// without a second round trip per tile.
///
/// All rollup fields are optional — a session that has never gone live has
/// <see cref="LiveCount"/> == 0 and null <see cref="LastLiveUtc"/>. Frontends
/// gate UI on the count rather than null-checking the optionals individually.
/// </summary>
public sealed record RemoteStudioSessionListItem(
    string Id,
    string Title,
    bool IsPortrait,
    string Status,
    string SourceTemplateId,
    string ThumbnailContentPath,
    DateTimeOffset UpdatedUtc,
    DateTimeOffset? LastOpenedUtc,
    // Bound LiveScript (null when not yet bound). Name is null when the script
    // has been deleted but the FK points at an orphan — clients should treat
    // that as "Not tied to a live script" in the UI.
    Guid? LiveScriptId = null,
    string? LiveScriptName = null,
    // Distinct Platform values across the running stream's destinations. Empty
    // when no stream has ever fired. Frontends render as branded chips
    // ("YouTube + Facebook").
    IReadOnlyList<string>? LivePlatforms = null,
    // Rollup of past streams (NOT active streams — those are reported by
    // StudioController.StreamStatus). Used by the Sessions library only.
    // LastLiveUtc: latest StartedUtc across this session's streams.
    // LiveCount: total number of past streams associated with this session.
    // LiveSeconds: sum of (EndedUtc - StartedUtc) across past streams.
    // CommentCount: sum of PlatformStatus.ReceivedCount across past streams.
    // AiReplyCount: sum of PlatformStatus.ReplyCount across past streams.
    DateTimeOffset? LastLiveUtc = null,
    int LiveCount = 0,
    long LiveSeconds = 0,
    long CommentCount = 0,
    long AiReplyCount = 0);
