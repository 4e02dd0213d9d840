namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// Import copies the source into LibraryRoot, so the original file can be moved or deleted
/// afterwards.
/// </summary>
public interface ILocalMediaLibraryStore
{
    IReadOnlyList<MediaLibraryItem> Load();
    void Save(IEnumerable<MediaLibraryItem> items);

    /// <summary>Absolute, normalized local-library root.</summary>
    string LibraryRoot { get; }

    /// <summary>
    /// Copies the chosen file into the local library, inserts a row and returns it.
    /// <paramref name="asBackground"/> marks the item as a background.
    /// </summary>
    MediaLibraryItem Import(MediaRole role, string sourcePath, bool asBackground = false);

    void Remove(string id);
}
