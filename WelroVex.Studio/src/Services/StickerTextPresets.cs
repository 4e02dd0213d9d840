using System.IO;
using System.Text.Json;
using WelroVex.Studio.Domain.Library;

namespace WelroVex.Studio.Services;

/// <summary>
/// Text slots designed into the sample stickers (price tag, button …): when such a sticker is
/// added with text, each slot gets its own text layer placed inside the sticker, the group gets
/// the sticker's default animation, and the library shows the sticker's thumbnail with its text.
/// <para/>
/// The table ships with the program as <c>Assets/StickerText/presets.json</c>, keyed by the
/// sticker's catalog id (case-insensitive); thumbnail paths in it are relative to that folder.
/// Stickers without an entry (or a missing table) get no slots, no preset animation and no text
/// thumbnail, and the callers fall back to their defaults.
/// </summary>
public static class StickerTextPresets
{
    private static string RootDir => Path.Combine(AppContext.BaseDirectory, "Assets", "StickerText");

    private static readonly Lazy<Dictionary<string, Preset>> Table = new(LoadTable);

    /// <summary>
    /// One text slot. Position and size are fractions of the sticker's box: X 0.15, W 0.7 on a
    /// sticker spanning 0.1–0.5 of the canvas puts the text at 0.16 with width 0.28.
    /// </summary>
    public sealed class Entry
    {
        /// <summary>Text of the slot; may hold dynamic tokens such as the product price.</summary>
        public string Text { get; set; } = "";

        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; } = 1;
        public double H { get; set; } = 1;
        public string Color { get; set; } = "#FFF5F7FB";
        public bool Outline { get; set; }
        public string OutlineColor { get; set; } = "#FF000000";
    }

    /// <summary>The sticker's text slots, in layer order; empty when it has none.</summary>
    public static IReadOnlyList<Entry> For(string? stickerId) =>
        Find(stickerId)?.Texts ?? (IReadOnlyList<Entry>)Array.Empty<Entry>();

    /// <summary>The sticker group's default enter/loop animation; null for the general default.</summary>
    public static StickerAnimPreset? AnimFor(string? stickerId) => Find(stickerId)?.Anim;

    /// <summary>Full path of the sticker's thumbnail with its text, or null when none is shipped.</summary>
    public static string? ThumbPath(string? stickerId)
    {
        var thumb = Find(stickerId)?.Thumb;
        if (string.IsNullOrWhiteSpace(thumb))
            return null;
        var path = Path.GetFullPath(Path.Combine(RootDir, thumb));
        return File.Exists(path) ? path : null;
    }

    private static Preset? Find(string? stickerId) =>
        !string.IsNullOrWhiteSpace(stickerId) && Table.Value.TryGetValue(stickerId.Trim(), out var preset) ? preset : null;

    /// <summary>Read once; a missing or malformed table counts as empty.</summary>
    private static Dictionary<string, Preset> LoadTable()
    {
        var table = new Dictionary<string, Preset>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var file = Path.Combine(RootDir, "presets.json");
            if (!File.Exists(file))
                return table;
            var read = JsonSerializer.Deserialize<Dictionary<string, Preset>>(File.ReadAllText(file),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            foreach (var (id, preset) in read ?? [])
            {
                if (preset is not null)
                    table[id] = preset;
            }
        }
        catch
        {
            table.Clear();
        }

        return table;
    }

    private sealed class Preset
    {
        public List<Entry> Texts { get; set; } = [];
        public StickerAnimPreset? Anim { get; set; }
        public string? Thumb { get; set; }
    }
}
