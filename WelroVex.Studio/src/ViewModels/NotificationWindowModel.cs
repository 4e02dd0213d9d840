using WelroVex.Studio.Localization;

namespace WelroVex.Studio.ViewModels;

/// <summary>Text lookup with a fallback, for labels set once when the view model is built.</summary>
public static class NotificationWindowModel
{
    /// <summary>
    /// The current culture's text for <paramref name="key"/>; <paramref name="fallback"/> when no
    /// table has the key.
    /// </summary>
    public static string GetLocalized(string key, string fallback)
    {
        var text = LocalizationService.Instance[key];
        return text == "[" + key + "]" ? fallback : text;
    }
}
