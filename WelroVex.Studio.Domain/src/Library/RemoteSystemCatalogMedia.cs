/*
 * Immutable entry returned when listing system catalog media, with its name, category and URL.
 */
namespace WelroVex.Studio.Domain.Library;

public sealed record RemoteSystemCatalogMedia(
    string Id,
    string Kind,
    string Name,
    string Category,
    string FileName,
    bool IsUserUpload,
    string Url);
