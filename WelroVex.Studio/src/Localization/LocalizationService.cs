using WelroVex.Studio.Domain.Localization;
using WelroVex.Studio.Domain.Settings;

namespace WelroVex.Studio.Localization;

/// <summary>
/// The program's <see cref="ILocalizer"/>: looks keys up in the string table of the current
/// culture (see <see cref="StringTables"/>), then in the base language's table; a key in neither
/// comes back as <c>[key]</c>, which callers take as "no translation".
/// </summary>
public sealed class LocalizationService : ILocalizer
{
    /// <summary>Cultures that ship a string table, by culture code.</summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Tables =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["vi"] = StringTables.Vi,
            ["en"] = StringTables.En,
        };

    /// <summary>
    /// The one instance the program uses; the composition root registers it as the
    /// <see cref="ILocalizer"/>, so views binding <see cref="Strings"/> and code asking the
    /// localizer see the same culture.
    /// </summary>
    public static LocalizationService Instance { get; } = new();

    /// <summary>Culture and table are swapped together, so a reader never sees one without the other.</summary>
    private volatile Current _current = new(UiSettings.DefaultCulture, Tables[UiSettings.DefaultCulture]);

    public LocalizationService()
    {
        Strings = new LocStrings(this);
    }

    /// <summary>Indexer for XAML bindings (<c>L[Key]</c>); follows culture changes.</summary>
    public LocStrings Strings { get; }

    public string CurrentCulture => _current.Culture;

    public string this[string key]
    {
        get
        {
            if (_current.Table.TryGetValue(key, out var text)
                || Tables[UiSettings.DefaultCulture].TryGetValue(key, out text))
                return text;
            return "[" + key + "]";
        }
    }

    public event Action? CultureChanged;

    /// <summary>
    /// Takes a culture code such as "vi", "en" or "en-US" (a region falls back to its language);
    /// a culture with no table becomes the base language. Raises <see cref="CultureChanged"/> only
    /// when the culture in effect changes.
    /// </summary>
    public void SetCulture(string culture)
    {
        var code = (culture ?? "").Trim();
        if (!Tables.ContainsKey(code))
        {
            var dash = code.IndexOfAny(['-', '_']);
            code = dash > 0 && Tables.ContainsKey(code[..dash]) ? code[..dash] : UiSettings.DefaultCulture;
        }

        code = code.ToLowerInvariant();
        if (string.Equals(code, _current.Culture, StringComparison.Ordinal))
            return;
        _current = new Current(code, Tables[code]);
        CultureChanged?.Invoke();
    }

    private sealed record Current(string Culture, IReadOnlyDictionary<string, string> Table);
}
