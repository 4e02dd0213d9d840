/*
 * Positional records hold a live stream's session with its server URL and key, single comments, a
 * read-only comment list paired with an After string, and policy attestations.
 */
using System;
using System.Collections.Generic;

namespace WelroVex.Studio.Services;

public sealed record ApiFacebookLiveStream(ApiFacebookLiveSession Session, string ServerUrl, string StreamKey);

/// <summary>
/// CreatedTime is nullable, so a comment may have no timestamp.
/// </summary>
public sealed record ApiFacebookComment(
    string Id,
    string Message,
    DateTimeOffset? CreatedTime,
    string AuthorId,
    string AuthorName);

public sealed record ApiFacebookComments(IReadOnlyList<ApiFacebookComment> Items, string After);

public sealed record ApiPolicyAttestation(
    string Platform,
    string Region,
    string Kind,
    int PolicyVersion,
    string Detail,
    DateTimeOffset CreatedAt);
