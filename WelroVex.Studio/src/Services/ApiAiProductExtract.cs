/*
 * Holds one AI product extraction: an import draft with supporting evidence, readability and
 * missing-field flags, credit usage, and optional industry code, attributes, offers, browser-need
 * and cache flags.
 */
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Services;

public sealed record ApiAiProductExtract(
    ApiProductImportDraft Draft,
    IReadOnlyList<ApiAiEvidence> Evidence,
    string Source,
    bool PageReadable,
    IReadOnlyList<string> MissingFields,
    int CreditsCharged,
    int CreditBalance,
    ApiAiUsage Usage,
    string? IndustryCode = null,
    IReadOnlyDictionary<string, string>? Attributes = null,
    IReadOnlyList<ApiAiOffer>? Offers = null,
    bool NeedsBrowser = false,
    bool FromCache = false);
