/*
 * Immutable value records holding FAQ pairs, overlay texts, compliance flags and knowledge notes.
 */
namespace WelroVex.Studio.Services;

using System;

public sealed record ApiAiFaq(string Question, string Answer);

public sealed record ApiAiOverlays(string Headline, string PriceTag, string PromoBanner, string PinnedComment);

public sealed record ApiAiComplianceFlag(string Severity, string Text, string Reason);

/// <summary>
/// A null ProductId leaves the note unattached to any product.
/// </summary>
public sealed record ApiHostKnowledgeNote(Guid? ProductId, string Text);
