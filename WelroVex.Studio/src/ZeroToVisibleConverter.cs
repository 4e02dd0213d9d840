/*
 * Shows an element only when the bound value is the integer 0. Any other value, including null or
 * a non-int, collapses it; the conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelroVex.Studio;

public sealed class ZeroToVisibleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int i && i == 0)
            return Visibility.Visible;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
