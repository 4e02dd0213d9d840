namespace WelroVex.Studio.Services;

/// <summary>
/// Wire shape of <c>GET /api/v1/studio/facebook/pages</c>.
/// Mirrors <c>StudioFacebookPageDto</c> / <c>StudioFacebookPagesResponseDto</c>
/// in the backend (PascalCase, default System.Text.Json).
/// </summary>
public sealed record ApiFacebookPage(
    Guid Id,
    string PageId,
    string PageName,
    string? PictureUrl,
    string Status,
    bool CanLive);

/// <summary>
/// Parameter names are the JSON keys, so renaming one stops it binding to the backend's PascalCase
/// payload.
/// </summary>
public sealed record ApiFacebookPages(
    bool Configured,
    IReadOnlyList<ApiFacebookPage> Pages);
