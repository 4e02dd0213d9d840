using System.Windows;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.Domain.Theming;

namespace WelroVex.Studio.Themes;

/// <summary>Đổi theme bằng cách thay dictionary theme trong tài nguyên của app.</summary>
public sealed class WpfThemePresenter : IThemePresenter
{
    /// <summary>
    /// Reports Dark before any Apply call, whatever dictionaries are actually loaded.
    /// </summary>
    public AppTheme Current { get; private set; } = AppTheme.Dark;
    public event System.Action? ThemeChanged;

    public void Apply(AppTheme theme)
    {
        System.Windows.Application? app = System.Windows.Application.Current;
        // Without an application nothing changes: Current keeps its value and no event fires.
        if (app is null) return;

        // Xoá dictionary theme cũ — tìm ở mọi vị trí để đổi qua lại nhiều lần thì không tích luỹ.
        System.Collections.ObjectModel.Collection<ResourceDictionary> dictionaries =
            app.Resources.MergedDictionaries;
        // Walks backwards so RemoveAt does not shift indices still to be visited.
        for (int i = dictionaries.Count - 1; i >= 0; i--)
        {
            string source = dictionaries[i].Source?.OriginalString ?? string.Empty;
            if (source.Contains("Theme.Light.xaml", StringComparison.OrdinalIgnoreCase)
                || source.Contains("Theme.Dark.xaml", StringComparison.OrdinalIgnoreCase))
                dictionaries.RemoveAt(i);
        }

        // Ngay SAU Tokens.xaml: mọi ghi đè theme phía dưới giữ được quyền thắng của mình.
        int insertAt = 0;
        // If Tokens.xaml is absent, insertAt stays 0 and the theme gets the lowest merged
        // priority.
        for (int i = 0; i < dictionaries.Count; i++)
        {
            string source = dictionaries[i].Source?.OriginalString ?? string.Empty;
            if (source.Contains("Tokens.xaml", StringComparison.OrdinalIgnoreCase))
            {
                insertAt = i + 1;
                break;
            }
        }
        var themeDictionary = new ResourceDictionary
        {
            Source = theme == AppTheme.Light
                ? new System.Uri("Themes/Theme.Light.xaml", System.UriKind.Relative)
                : new System.Uri("Themes/Theme.Dark.xaml", System.UriKind.Relative)
        };
        dictionaries.Insert(insertAt, themeDictionary);

        // Set before raising the event so handlers read the new theme through Current.
        Current = theme;
        ThemeChanged?.Invoke();
    }
}
