/*
 * Persists one script document as indented JSON in a single file, either the path given to the
 * constructor or script.json under the user's application-data folder. Load never throws: a
 * missing file is seeded with the default document and written, and any read, parse or write
 * failure yields the default instead. Save overwrites the whole file.
 */
using System.Text.Json;
using WelroVex.Studio.Domain.Script;

namespace WelroVex.Studio.Infrastructure.Script;

public sealed class JsonScriptStore : IScriptStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;

    public JsonScriptStore(string? path = null)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WelroVex",
            "studio");
        Directory.CreateDirectory(root);
        _path = string.IsNullOrWhiteSpace(path) ? Path.Combine(root, "script.json") : path!;
    }

    public ScriptDocument Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                var created = ScriptDocument.CreateDefault();
                Save(created);
                return created;
            }

            var json = File.ReadAllText(_path);
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // the default document.
            return JsonSerializer.Deserialize<ScriptDocument>(json, JsonOptions) ?? ScriptDocument.CreateDefault();
        }
        catch
        {
            return ScriptDocument.CreateDefault();
        }
    }

    public void Save(ScriptDocument doc)
    {
        var json = JsonSerializer.Serialize(doc, JsonOptions);
        File.WriteAllText(_path, json);
    }
}
