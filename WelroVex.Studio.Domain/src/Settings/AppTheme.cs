/*
 * Light or dark appearance, the value IThemePresenter.Apply takes.
 */
namespace WelroVex.Studio.Domain.Settings;

public enum AppTheme
{
    Light,
    Dark,
}
