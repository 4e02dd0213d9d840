/*
 * Resolves strings by key under a current culture that SetCulture changes, with a CultureChanged
 * event.
 */
namespace WelroVex.Studio.Domain.Localization;

public interface ILocalizer
{
    string this[string key] { get; }

    /// <summary>Current culture (e.g. 'en-US', 'th').</summary>
    string CurrentCulture { get; }

    void SetCulture(string culture);

    event Action CultureChanged;
}
