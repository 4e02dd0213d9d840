/*
 * Loads and saves the UI settings as one UiSettings value.
 */
namespace WelroVex.Studio.Domain.Settings;

public interface IUiSettingsStore
{
    UiSettings Load();
    void Save(UiSettings settings);
}
