/*
 * Defines immutable records for an incoming live comment, a product's sales details and the result
 * of a policy check.
 */
using System;
using System.Collections.Generic;

namespace WelroVex.Studio.Domain.Comments;

/// <summary>
/// Only the id, author and message are required; every other field has a default, so a manually
/// entered comment needs just those three.
/// </summary>
public sealed record LiveComment(
    string CommentId,
    string Author,
    string Message,
    string Source = "manual",
    DateTimeOffset? ReceivedAt = null,
    string? AuthorId = null,
    string? AuthorAvatarUrl = null,
    DateTimeOffset? PublishedAt = null,
    string MessageType = "textMessageEvent",
    bool IsOwner = false,
    bool IsModerator = false,
    bool IsMember = false,
    decimal? Amount = null,
    string? Currency = null,
    string? SourceMetadata = null);

public sealed record ProductKnowledge(
    string ProductId,
    string Name,
    string PriceLabel,
    string Promotion,
    string ShippingInfo,
    string AfterSalesPolicy,
    string Variants,
    string Category,
    IReadOnlyList<string> SellingPoints);

public sealed record PolicyCheckResult(
    string Status,
    string Message,
    IReadOnlyList<string> Flags)
{
    /// <summary>
    /// Both flags compare Status by exact, case-sensitive match, so "Blocked" or any other value
    /// sets neither.
    /// </summary>
    public bool IsBlocked => Status == "blocked";
    public bool IsWarning => Status == "warning";
}
