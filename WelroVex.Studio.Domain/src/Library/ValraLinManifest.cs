/*
 * Immutable record for a manifest: format and header fields, then lists of products, avatars and
 * scripts, an optional session, and a table of files keyed by string. Every collection starts
 * empty rather than null when not initialized.
 */
namespace WelroVex.Studio.Domain.Library;

public sealed record ValraLinManifest
{
    public string Format { get; init; } = "";
    public int FormatVersion { get; init; }
    public string Level { get; init; } = "product";
    public string Title { get; init; } = "";
    public string Language { get; init; } = "vi";
    public string CreatedAt { get; init; } = "";
    public string Generator { get; init; } = "";

    public IReadOnlyList<ValraLinProduct> Products { get; init; } = Array.Empty<ValraLinProduct>();
    public IReadOnlyList<ValraLinAvatar> Avatars { get; init; } = Array.Empty<ValraLinAvatar>();
    public IReadOnlyList<ValraLinScript> Scripts { get; init; } = Array.Empty<ValraLinScript>();
    public ValraLinSession? Session { get; init; }

    /// <summary>
    /// Uses the default string comparer, so keys are case-sensitive.
    /// </summary>
    public IReadOnlyDictionary<string, ValraLinFile> Files { get; init; }
        = new Dictionary<string, ValraLinFile>();
}
