using System.Collections.Generic;

namespace WelroVex.Studio.Domain.Library;

/// <summary>Avatar metadata fetched from the API, with its clip rows.</summary>
public sealed record RemoteAiAvatarDetail(
    string Id,
    string Name,
    string GenderTag,
    string AgeTag,
    string Industry,
    string AspectDefault,
    string PosterContentPath,
    string SuggestedVoiceId,
    int UsageCount,
    IReadOnlyList<RemoteAiAvatarClipDto> Clips,
    bool IsPrivate = false,
    string Mode = "video");
