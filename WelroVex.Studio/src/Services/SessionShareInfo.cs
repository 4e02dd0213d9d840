namespace WelroVex.Studio.Services;

/// <summary>A studio session another user shared with this account, as the share list returns it.</summary>
public sealed record SessionShareInfo(
    Guid Id,
    string Title,
    string FromName,
    long SizeBytes,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ExpiresUtc,
    string? Note);
