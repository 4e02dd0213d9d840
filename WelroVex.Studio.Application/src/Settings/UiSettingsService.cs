/*
 * Keeps the current UI settings, pushes them to the localizer and the theme presenter, persists
 * them through the store, and raises Changed after every update. Load reads from the store and
 * applies the result but does not save it back. SetTheme and SetCulture apply only the part they
 * change before saving. SavePrefs replaces the whole settings object and applies both parts. In
 * each path Changed fires last, so handlers already see the new Current.
 */
using WelroVex.Studio.Domain.Localization;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Domain.Theming;

namespace WelroVex.Studio.Application.Settings;

public sealed class UiSettingsService : IUiSettingsService
{
    private readonly IUiSettingsStore _store;
    private readonly ILocalizer _localizer;
    private readonly IThemePresenter _themePresenter;

    /// <summary>
    /// This holds the defaults until Load or a setter replaces it.
    /// </summary>
    public UiSettings Current { get; private set; } = UiSettings.Default;

    public UiSettingsService(IUiSettingsStore store, ILocalizer localizer, IThemePresenter themePresenter)
    {
        _store = store;
        _localizer = localizer;
        _themePresenter = themePresenter;
    }

    public event Action? Changed;

    public UiSettings Load()
    {
        Current = _store.Load();
        ApplyToAdapters(Current);
        Changed?.Invoke();
        return Current;
    }

    public void SetTheme(AppTheme theme)
    {
        Current = Current.WithTheme(theme);
        _themePresenter.Apply(theme);
        _store.Save(Current);
        Changed?.Invoke();
    }

    public void SetCulture(string culture)
    {
        Current = Current.WithCulture(culture);
        // The localizer receives Current.Culture after WithCulture rather than the raw argument,
        // so whatever WithCulture stores is what gets applied.
        _localizer.SetCulture(Current.Culture);
        _store.Save(Current);
        Changed?.Invoke();
    }

    public void SavePrefs(UiSettings settings)
    {
        // A null argument throws before Current or any adapter is touched.
        ArgumentNullException.ThrowIfNull(settings);
        Current = settings;
        ApplyToAdapters(Current);
        _store.Save(Current);
        Changed?.Invoke();
    }

    private void ApplyToAdapters(UiSettings settings)
    {
        _localizer.SetCulture(settings.Culture);
        _themePresenter.Apply(settings.Theme);
    }
}
