/*
 * Tests UiSettingsService, which holds the current UiSettings, loads them from IUiSettingsStore,
 * applies culture to ILocalizer and theme to IThemePresenter, saves changes and raises Changed.
 * The fakes record every culture set, theme applied and settings saved, so the tests can check
 * what the service did and in what order, including when saving fails.
 */
using WelroVex.Studio.Application.Settings;
using WelroVex.Studio.Domain.Localization;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Domain.Theming;
using Xunit;

namespace WelroVex.Studio.Tests.Application;

public sealed class UiSettingsServiceTests
{
    /// <summary>
    /// Load always returns the constructor value. With Fail set, Save throws as a full disk would,
    /// before recording anything.
    /// </summary>
    private sealed class Store(UiSettings stored) : IUiSettingsStore
    {
        public List<UiSettings> Saved { get; } = [];
        public bool Fail { get; set; }
        public UiSettings Load() => stored;
        public void Save(UiSettings settings)
        {
            if (Fail) throw new IOException("disk full");
            Saved.Add(settings);
        }
    }

    /// <summary>
    /// Returns keys unchanged and records each culture set. Its CultureChanged event ignores
    /// subscribers.
    /// </summary>
    private sealed class Localizer : ILocalizer
    {
        public List<string> Set { get; } = [];
        public string this[string key] => key;
        public string CurrentCulture => Set.LastOrDefault() ?? "vi";
        public void SetCulture(string culture) => Set.Add(culture);
        public event Action? CultureChanged { add { } remove { } }
    }

    private sealed class Theme : IThemePresenter
    {
        public List<AppTheme> Applied { get; } = [];
        public AppTheme Current => Applied.LastOrDefault();
        public void Apply(AppTheme theme) => Applied.Add(theme);
        public event Action? ThemeChanged { add { } remove { } }
    }

    [Fact]
    public void Loading_and_changing_preferences_applies_saves_and_notifies()
    {
        // Stored settings: "en", Light theme and a preview zoom of 113.
        var store = new Store(new UiSettings("en", AppTheme.Light, defaultPreviewZoomPercent: 113));
        var localizer = new Localizer();
        var theme = new Theme();
        var service = new UiSettingsService(store, localizer, theme);
        var seen = new List<(string, AppTheme)>();
        service.Changed += () => seen.Add((service.Current.Culture, service.Current.Theme));

        // Before Load, Current holds the default culture.
        Assert.Equal(UiSettings.DefaultCulture, service.Current.Culture);
        service.Load();
        service.SetTheme(AppTheme.Dark);
        // The padded "FR" ends up as "vi" in the settings and the localizer.
        service.SetCulture(" FR ");

        // Load raises Changed and applies "en" and Light without saving, so only the theme and
        // culture changes are saved. SetTheme does not set the culture again.
        Assert.Equal([("en", AppTheme.Light), ("en", AppTheme.Dark), ("vi", AppTheme.Dark)], seen);
        Assert.Equal(["en", "vi"], localizer.Set);
        Assert.Equal([AppTheme.Light, AppTheme.Dark], theme.Applied);
        Assert.Equal(2, store.Saved.Count);
        // The stored zoom of 113 is saved back as 125.
        Assert.Equal(125, store.Saved[^1].DefaultPreviewZoomPercent); // the loaded prefs travel along

        // SavePrefs saves the new prefs and raises a fourth Changed.
        service.SavePrefs(service.Current.WithPrefs(defaultCanvasOrientation: "16:9"));
        Assert.Equal("16:9", store.Saved[^1].DefaultCanvasOrientation);
        Assert.Equal(4, seen.Count);
    }

    [Fact]
    public void A_failed_save_keeps_the_applied_theme_but_raises_no_change()
    {
        var store = new Store(UiSettings.Default) { Fail = true };
        var theme = new Theme();
        var service = new UiSettingsService(store, new Localizer(), theme);
        var changed = 0;
        service.Changed += () => changed++;

        // The theme is applied and Current updated before the save throws, and Changed is not
        // raised.
        Assert.Throws<IOException>(() => service.SetTheme(AppTheme.Light));
        // Null prefs are refused with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => service.SavePrefs(null!));

        Assert.Equal(AppTheme.Light, service.Current.Theme);
        Assert.Equal([AppTheme.Light], theme.Applied);
        Assert.Equal(0, changed);
    }
}
