namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Compact list-page row for an AI avatar. The picker mints new avatars via
/// <c>IAiAvatarStudioRequests.CreateAsync</c>; the library row is the lighter
/// shape used to enumerate existing ones. Carries optional filter tags
/// (<see cref="GenderTag"/>, <see cref="AgeTag"/>, <see cref="Industry"/>) the
/// client filter chips operate on, plus rollup KPIs (<see cref="UsageCount"/>
/// from past streams, <see cref="ClipCount"/> from upload jobs).
///
/// Type = "avatar" relative to VideoLibraryItem's "fragment" view. The avatar
/// is a reusable talking-head fragment source — its background + motion are
/// both synthesized at create time, so downstream <c>UploadJob</c> rows
/// against it land with <c>Kind=Avatar</c>.
///
/// PosterUrl is relative — clients wanting a full URL prepend their configured
/// Core base path.
/// </summary>
public sealed record RemoteAiAvatarListItem(
    string Id,
    string Name,
    string? GenderTag,
    string? AgeTag,
    string? Industry,
    string AspectDefault,
    string? PosterContentPath,
    string? SuggestedVoiceId,
    int UsageCount,
    int ClipCount,
    bool IsPrivate = false,
    string Mode = "video");
