namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Server-hosted "ambiance" VFX (hearts, sakura, confetti, …) that any layer can carry.
/// </summary>
public static class AmbientEffects
{
    /// <summary>The <c>kind</c> every row in the remote system catalog uses for these.</summary>
    public const string CatalogKind = "effect";

    /// <summary>True for the <c>.v.webm</c> half of an effect's orientation pair.</summary>
    public static bool IsPortraitFile(string fileName) =>
        fileName.EndsWith(".v.webm", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Joins every <c>(Category, Name)</c> effect's two orientations and returns the one playback
    /// can use — portrait when it is on, landscape otherwise, falling back to the first file of the
    /// group. Results sorted by category then name.
    /// </summary>
    public static IReadOnlyList<RemoteSystemCatalogMedia> PickForCanvas(
        IEnumerable<RemoteSystemCatalogMedia> catalog,
        bool portrait) =>
        catalog.Where(x => string.Equals(x.Kind, CatalogKind, StringComparison.OrdinalIgnoreCase))
               .GroupBy(x => (x.Category, x.Name))
               .Select(g => g.FirstOrDefault(x => IsPortraitFile(x.FileName) == portrait) ?? g.First())
               .OrderBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
               .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
               .ToList();
}
