namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Compact template row for the library grid.
/// </summary>
public sealed record RemoteSessionTemplateListItem(
    string Id,
    string Name,
    string Industry,
    string Description,
    string Aspect,
    string AvatarId,
    string PosterContentPath,
    int UsageCount);
