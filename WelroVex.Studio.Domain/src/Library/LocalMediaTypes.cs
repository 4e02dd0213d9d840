namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Per-file kind: a still <see cref="Image"/> or a <see cref="Video"/>.
/// </summary>
public enum MediaFileKind
{
    /// <summary>
    /// No explicit values are assigned, so reordering members changes their underlying integers.
    /// </summary>
    Image,
    Video,
}

/// <summary>Which slot in the studio + editor a library item lands in. UI chooses it explicitly when importing.</summary>
public enum MediaRole
{
    Avatar,
    Decor,
}
