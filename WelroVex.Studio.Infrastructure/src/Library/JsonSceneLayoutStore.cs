/*
 * Stores one SceneLayoutDocument as indented JSON in scene-layout.json, inside the media library
 * root taken from the library store at construction.
 */
using System.Text.Json;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.Infrastructure.Library;

public sealed class JsonSceneLayoutStore : ISceneLayoutStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;

    public JsonSceneLayoutStore(ILocalMediaLibraryStore mediaLibrary)
    {
        _path = Path.Combine(mediaLibrary.LibraryRoot, "scene-layout.json");
    }

    /// <summary>
    /// A missing, unreadable or unparseable file, or a JSON null, gives a new default document
    /// instead of an error.
    /// </summary>
    public SceneLayoutDocument Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new SceneLayoutDocument();
            }

            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<SceneLayoutDocument>(json, JsonOptions) ?? new SceneLayoutDocument();
        }
        catch
        {
            return new SceneLayoutDocument();
        }
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the whole file; I/O errors reach the caller.
    /// </summary>
    public void Save(SceneLayoutDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var folder = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var json = JsonSerializer.Serialize(doc, JsonOptions);
        File.WriteAllText(_path, json);
    }
}
