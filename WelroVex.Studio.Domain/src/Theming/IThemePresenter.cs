/*
 * Holds the current AppTheme, applies another, and exposes a ThemeChanged event.
 */
namespace WelroVex.Studio.Domain.Theming;

public interface IThemePresenter
{
    Settings.AppTheme Current { get; }
    void Apply(Settings.AppTheme theme);
    event Action ThemeChanged;
}
