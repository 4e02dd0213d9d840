/*
 * Immutable positional records carrying session-template and avatar fields as upsert requests and
 * results; as records, they compare by value.
 */
using System;

namespace WelroVex.Studio.Domain.Library;

public sealed record RemoteUpsertSessionTemplateResult(
    string Id,
    string Name,
    string Industry,
    string? Description,
    string Aspect,
    string? AvatarId,
    string? PosterContentPath,
    int UsageCount);

/// <summary>
/// Mode defaults to null here but to "video" in the result record, so an omitted mode stays null on
/// the request.
/// </summary>
public sealed record RemoteUpsertAiAvatarRequest(
    string Id,
    string Name,
    string GenderTag,
    string AgeTag,
    string Industry,
    string AspectDefault,
    string SuggestedVoiceId,
    string? Mode = null);

public sealed record RemoteUpsertAiAvatarResult(
    string Id,
    string Name,
    string GenderTag,
    string AgeTag,
    string Industry,
    string AspectDefault,
    string? PosterContentPath,
    string? SuggestedVoiceId,
    int UsageCount,
    int ClipCount,
    bool IsPrivate = false,
    string? ClipId = null,
    string Mode = "video");

public sealed record RemoteAvatarScriptProduct(Guid Id, string Name);
