using System.Globalization;

namespace WelroVex.Studio.Localization;

/// <summary>
/// UI strings the view models read by key, in the current UI language (Vietnamese by default,
/// English for "en"). An unknown key comes back as itself.
/// </summary>
public static class AppStrings
{
    private static readonly Dictionary<string, (string Vi, string En)> Strings = new(StringComparer.Ordinal)
    {
        ["Shell.Product.InScript"] = ("Có trong kịch bản", "In script"),
    };

    public static string S(string key)
    {
        if (!Strings.TryGetValue(key, out var s)) return key;
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? s.En : s.Vi;
    }
}
