/*
 * Defines immutable records for two AI results: a generated image, held as Base64 text with its
 * MIME type, and a live room plan. Each record also carries the credits charged, the remaining
 * credit balance and usage.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Services;

public sealed record ApiAiGeneratedImage(
    string Kind,
    string MimeType,
    string Base64,
    bool ChromaKeyGreen,
    int CreditsCharged,
    int CreditBalance,
    ApiAiUsage Usage);

/// <summary>
/// The last five parameters default to null, so a plan can be built with only the required members,
/// and any reader of these members must check for null.
/// </summary>
public sealed record ApiAiLiveRoomPlan(
    string Title,
    string Industry,
    IReadOnlyList<ApiAiScriptSegment> Script,
    IReadOnlyList<ApiAiFaq> Faq,
    IReadOnlyList<string> ForbiddenTopics,
    ApiAiOverlays Overlays,
    IReadOnlyList<ApiAiComplianceFlag> Compliance,
    int CreditsCharged,
    int CreditBalance,
    ApiAiUsage Usage,
    string? BackgroundIdea = null,
    ApiAiSticker? Sticker = null,
    string? IndustryCode = null,
    IReadOnlyList<string>? Products = null,
    IReadOnlyList<ApiAiOfferAsset>? Offers = null);
