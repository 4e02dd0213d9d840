/*
 * Immutable records whose constructor defaults supply every AI reply setting a caller leaves out,
 * so a partial settings object is still complete.
 */
namespace WelroVex.Studio.Domain.Library;

public sealed record RemoteLiveScriptAiSettings(
    int ReplyRatePerHour = 60,
    string VoiceReplyMode = "manual",
    int VoiceReplyRatePerHour = 20,
    bool AutoSwitchClip = true,
    bool InsertVoiceNextClip = false,
    bool AssistantReply = false,
    int InsertVoiceClipVolume = 0,
    int AnswerClipSeconds = 8,
    bool DisablePromoReply = false,
    bool DisableAiReply = false);

/// <summary>
/// Pairs a product ID with a price label held as text rather than a number.
/// </summary>
public sealed record RemoteLiveScriptProductPrice(Guid ProductId, string PriceLabel);
