/*
 * Keeps the native title bar and border of each WPF window matched to the current app theme
 * through the desktop window manager. Register hooks window loading and the presenter's
 * ThemeChanged event, and both paths call Apply. Apply sets the dark-mode flag, then sends the
 * theme's Color.Surface and Color.Text resources as the caption, text and border colours.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using WelroVex.Studio.Domain.Settings;

namespace WelroVex.Studio.Themes;

/// <summary>Đồng bộ thanh tiêu đề hệ thống với theme.</summary>
public static class WindowTitleBarTheme
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaBorderColor = 34;
    private const int DwmwaCaptionColor = 35;
    private const int DwmwaTextColor = 36;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>Chốt mọi cửa sổ có sẵn và cửa sổ tạo sau.</summary>
    public static void Register(WpfThemePresenter presenter)
    {
        // A class handler on Window catches each window as it loads, including windows created
        // after Register runs.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) =>
            {
                if (s is Window w) Apply(w, presenter.Current);
            }));
        presenter.ThemeChanged += () =>
        {
            foreach (Window w in System.Windows.Application.Current.Windows) Apply(w, presenter.Current);
        };
    }

    public static void Apply(Window window, AppTheme theme)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Without a native handle there is nothing to style yet.
        if (hwnd == IntPtr.Zero) return;
        try
        {
            // darkMode chỉ nhận cờ 1/0.
            int dark = theme == AppTheme.Dark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
            Set(hwnd, DwmwaCaptionColor, ColorOf("Color.Surface"));
            Set(hwnd, DwmwaTextColor, ColorOf("Color.Text"));
            Set(hwnd, DwmwaBorderColor, ColorOf("Color.Surface")); // bỏ viền đổ bóng
        }
        catch (DllNotFoundException) { /* chạy ngoài Windows */ }
    }

    private static void Set(IntPtr hwnd, int attribute, Color? color)
    {
        // A missing or non-Color resource leaves that attribute as it is.
        if (color is not Color c) return;
        // COLORREF: byte thấp là R.
        int cref = c.R | c.G << 8 | c.B << 16;
        DwmSetWindowAttribute(hwnd, attribute, ref cref, sizeof(int));
    }

    private static Color? ColorOf(string key) =>
        System.Windows.Application.Current?.TryFindResource(key) is Color c ? c : null;
}
