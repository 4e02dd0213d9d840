namespace WelroVex.Studio.Domain.Host;

/// What the planner gets to see of a clip.
///
/// The model chooses WHICH clip plays, nothing else: it never sees how long a
/// clip is, so it cannot steer playback.
public sealed record PlannerClip(
    string Path,
    string Kind,
    Guid? ProductId,
    IReadOnlyList<string> Topics,
    bool IsSilent = false);
