/*
 * Immutable records carry AI companion results to API callers: host replies and comment routes
 * with credits charged and the remaining balance, script lines with flags, product price overrides
 * and stickers.
 */
using WelroVex.Studio.Domain;

namespace WelroVex.Studio.Services;

/// <summary>
/// ProductId is nullable, so a reply may name no product.
/// </summary>
public sealed record ApiHostReply(Guid? ProductId, string ProductName, string Intent, bool ShouldReply, string Reply, bool NeedsHuman, IReadOnlyList<ApiAiComplianceFlag> Flags, int CreditsCharged, int CreditBalance, bool FromCache);

public sealed record ApiHostPriceOverride(Guid ProductId, string PriceLabel);

public sealed record ApiCommentRoute(string Route, Guid? ProductId, string ProductName, int CreditsCharged, int CreditBalance, bool FromCache);

public sealed record ApiAiScriptLine(string Text, string Category);

public sealed record ApiAiScriptLines(IReadOnlyList<ApiAiScriptLine> Lines, IReadOnlyList<ApiAiComplianceFlag> Flags, int CreditsCharged, int CreditBalance);

public sealed record ApiAiSticker(string Kind, string Text);
