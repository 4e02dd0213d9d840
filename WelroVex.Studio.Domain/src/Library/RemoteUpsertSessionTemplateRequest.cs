namespace WelroVex.Studio.Domain.Library;

/// <summary>Create or update a session template on the API catalog.</summary>
public sealed record RemoteUpsertSessionTemplateRequest(
    string Id,
    string Name,
    string Industry,
    string? Description,
    string? Aspect,
    string? AvatarId,
    string LayoutJson);
