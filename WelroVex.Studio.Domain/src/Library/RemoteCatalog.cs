namespace WelroVex.Studio.Domain.Library;

/// <summary>Voice catalog row from API.</summary>
public sealed record RemoteCatalogVoiceListItem(
    string Id,
    string Name,
    string Language,
    string PreviewContentPath,
    int SortOrder);

/// <summary>Industry catalog row from API.</summary>
public sealed record RemoteCatalogIndustryListItem(
    string Id,
    string Name,
    int SortOrder);

/// <summary>Avatar age filter option from API.</summary>
public sealed record RemoteCatalogAvatarAgeRangeListItem(
    string Id,
    string Name,
    int SortOrder);
