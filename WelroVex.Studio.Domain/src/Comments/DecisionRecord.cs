/*
 * Log entry for one comment decision; the TTS cache key and latency are optional.
 */
using WelroVex.Studio.Domain;

namespace WelroVex.Studio.Domain.Comments;

public sealed record DecisionRecord(
    DateTimeOffset Timestamp,
    string CommentId,
    string User,
    string RawText,
    string Intent,
    string ReplyText,
    string PolicyResult,
    string Mode,
    string? TtsCacheKey = null,
    long LatencyMs = 0);
