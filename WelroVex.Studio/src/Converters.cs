/*
 * WPF binding converters that invert booleans; any null or non-bool input counts as false, so it
 * converts to Visible or true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelroVex.Studio;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Only Collapsed maps back to true; Hidden and Visible both give false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Collapsed;
}

public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is true);

    /// <summary>
    /// The same negation works in both directions.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is true);
}
