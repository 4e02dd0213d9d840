using WelroVex.Studio.Domain.Settings;

namespace WelroVex.Studio.Application.Settings;

/// <summary>Cài đặt giao diện (theme/ngôn ngữ) — ViewModel panel đọc/ghi qua đây.</summary>
public interface IUiSettingsService
{
    UiSettings Current { get; }

    /// <summary>
    /// The event carries no arguments, so handlers read Current to get the new values.
    /// </summary>
    event Action? Changed;

    UiSettings Load();

    void SetTheme(AppTheme theme);

    void SetCulture(string culture);

    void SavePrefs(UiSettings settings);
}
