namespace WelroVex.Studio.Domain.Library;

/// <summary>上行直播话术中的单个片段。</summary>
public sealed record RemoteSaveLiveScriptClip(
    string Id,
    string Source,
    string AvatarClipId,
    string Title,
    string Kind,
    Guid? ProductId,
    IReadOnlyList<string> Topics,
    string Note,
    string? Transcript = null,
    string? AssetId = null,
    bool? Silent = null,
    bool? Hidden = null);

/// <summary>
/// 上行保存的直播话术。
/// 上行切片：name / avatarId / voice / clips / productIds / lines / uploadAssetIds。
/// </summary>
public sealed record RemoteSaveLiveScript(
    string? Name = null,
    string? AvatarId = null,
    string? Voice = null,
    IReadOnlyList<RemoteSaveLiveScriptClip>? Clips = null,
    IReadOnlyList<Guid>? ProductIds = null,
    IReadOnlyList<RemoteSaveAvatarScriptLine>? Lines = null,
    IReadOnlyList<string>? UploadAssetIds = null,
    string? ReplyMode = null,
    string? PlayOrder = null,
    string? Language = null,
    bool? VoiceReply = null,
    RemoteLiveScriptAiSettings? Ai = null,
    IReadOnlyList<Guid>? HiddenProductIds = null,
    IReadOnlyList<RemoteLiveScriptProductPrice>? ProductPrices = null,
    string? ProductLanguage = null);
