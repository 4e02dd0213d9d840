/*
 * Immutable records for AI service data: a status snapshot with credit settings, an inline image
 * as MIME type plus Base64 text, a quote tied to a field, and token and latency usage.
 */
namespace WelroVex.Studio.Services;

/// <summary>
/// Only the first six values are required; the rest default to zero, null or false when omitted.
/// </summary>
public sealed record ApiAiStatus(
    bool Enabled,
    string Provider,
    string Model,
    bool Simulated,
    int ProductExtractCredits,
    int LiveRoomPlanCredits,
    int ProductExtractMinCredits = 0,
    int LiveRoomPlanMinCredits = 0,
    int InputTokensPerCredit = 0,
    int OutputTokensPerCredit = 0,
    int ImageMinCredits = 0,
    int ImageCredits = 0,
    string? FallbackProvider = null,
    bool ImagesEnabled = false);

public sealed record ApiAiImage(string MimeType, string Base64);

public sealed record ApiAiEvidence(string Field, string Quote);

public sealed record ApiAiUsage(
    string Provider,
    string Model,
    int InputTokens,
    int OutputTokens,
    long LatencyMs);
