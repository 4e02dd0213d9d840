/*
 * Immutable records for a detail view, where sections carry label-value facts and free text lines,
 * and the Has flags let the view hide empty parts.
 */
namespace WelroVex.Studio.ViewModels;

public sealed record DetailFact(string Label, string Value);

public sealed record DetailSection(
    string Title,
    IReadOnlyList<DetailFact> Facts,
    IReadOnlyList<string> Lines)
{
    public bool HasFacts => Facts.Count > 0;
    public bool HasLines => Lines.Count > 0;
}

public sealed record DetailViewVm(
    string Kind,
    string Title,
    string Subtitle,
    string Badge,
    IReadOnlyList<string> Images,
    IReadOnlyList<DetailSection> Sections)
{
    public bool HasImages => Images.Count > 0;
    /// <summary>
    /// An empty badge string counts as no badge.
    /// </summary>
    public bool HasBadge => Badge.Length > 0;
}
