/*
 * Turns a progress fraction into a bar width for one-way bindings.
 */
using System.Globalization;
using System.Windows.Data;

namespace WelroVex.Studio;

/// <summary>Progress fraction (0–1) -> pixel width; optional ConverterParameter = max width.</summary>
public sealed class ProgressToWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double d = value is double x ? x : 0.0;
        double max = 120;
        if (parameter is string ps &&
            double.TryParse(ps, NumberStyles.Float, CultureInfo.InvariantCulture, out double m))
            max = m;
        // The fraction is clamped to 0–1 and scaled by the max width, which defaults to 120. For
        // example, 0.5 with parameter "200" gives 100. Input of 0, a negative value or a
        // non-double still gives 8, so an empty bar keeps a stub.
        return Math.Max(8, Math.Clamp(d, 0, 1) * max);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
