/*
 * Immutable records hold API data: an industry profile groups its attributes, FAQ topics and
 * script focus, and script segments make up a timed script. As records, they compare by value and
 * add no behavior beyond construction.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Services;

/// <summary>
/// The constructor does no checks, so Key, Label and Hint are stored exactly as given.
/// </summary>
public sealed record ApiIndustryAttribute(string Key, string Label, string Hint);

public sealed record ApiIndustryProfile(
    string Code,
    string Name,
    IReadOnlyList<ApiIndustryAttribute> Attributes,
    IReadOnlyList<string> FaqTopics,
    string ScriptFocus,
    bool PrefersDemoVideo);

/// <summary>
/// Seconds is a plain int that nothing here checks, so zero or negative values are kept; Product
/// stays null unless a caller supplies it.
/// </summary>
public sealed record ApiAiScriptSegment(
    string Kind,
    string Title,
    string Text,
    int Seconds,
    string? Product = null);

/// <summary>План эфира: скрипт + FAQ + параметры + офферы и стикер.</summary>
public sealed record ApiSavedPlan(
    string Title,
    IReadOnlyList<ApiAiScriptSegment> Script,
    IReadOnlyList<ApiAiFaq> Faq,
    IReadOnlyList<string> ForbiddenTopics,
    ApiAiOverlays Overlays,
    string? BackgroundIdea = null,
    ApiAiSticker? Sticker = null,
    IReadOnlyList<ApiAiOfferAsset>? Offers = null,
    string? Tone = null,
    int DurationMinutes = 60,
    string? Notes = null,
    DateTimeOffset? SavedAt = null);
