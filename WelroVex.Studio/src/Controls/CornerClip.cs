/*
 * Clips a FrameworkElement to a rounded rectangle of its current size while the attached Enabled
 * flag is true. Turning Enabled on subscribes Loaded and SizeChanged, so the clip geometry is
 * rebuilt whenever layout gives the element a new size. Turning it off unsubscribes and clears
 * Clip. The radius is the attached Radius when that is a non-negative number, otherwise the
 * largest corner of a Border, otherwise 12.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace WelroVex.Studio.Controls;

public static class CornerClip
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(CornerClip),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// The NaN default means "unset", so ResolveRadius falls back to the Border or to 12; negative
    /// values fall back the same way.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached(
            "Radius",
            typeof(double),
            typeof(CornerClip),
            new PropertyMetadata(double.NaN, OnRadiusChanged));

    public static void SetEnabled(DependencyObject element, bool value)
        => element.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject element)
        => (bool)element.GetValue(EnabledProperty);

    public static void SetRadius(DependencyObject element, double value)
        => element.SetValue(RadiusProperty, value);

    public static double GetRadius(DependencyObject element)
        => (double)element.GetValue(RadiusProperty);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe)
            return;

        // Apply runs at once, but before first layout the size is zero and it returns, leaving
        // Loaded or SizeChanged to set the clip later.
        if ((bool)e.NewValue)
        {
            fe.Loaded += OnLayoutChanged;
            fe.SizeChanged += OnSizeChanged;
            Apply(fe);
        }
        else
        {
            fe.Loaded -= OnLayoutChanged;
            fe.SizeChanged -= OnSizeChanged;
            fe.Clip = null;
        }
    }

    private static void OnRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement fe && GetEnabled(fe))
            Apply(fe);
    }

    private static void OnLayoutChanged(object sender, RoutedEventArgs e)
        => Apply((FrameworkElement)sender);

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        => Apply((FrameworkElement)sender);

    private static void Apply(FrameworkElement fe)
    {
        var w = fe.ActualWidth;
        var h = fe.ActualHeight;
        // A zero or negative size means the element is not laid out yet, so no geometry is built.
        if (w <= 0 || h <= 0)
            return;

        var r = ResolveRadius(fe);
        fe.Clip = new RectangleGeometry(new Rect(0, 0, w, h), r, r);
    }

    private static double ResolveRadius(FrameworkElement fe)
    {
        var r = GetRadius(fe);
        if (!double.IsNaN(r) && r >= 0)
            return r;

        if (fe is System.Windows.Controls.Border border)
        {
            var cr = border.CornerRadius;
            // RectangleGeometry takes one radius pair, so mixed corners collapse to the largest:
            // CornerRadius 4,8,8,4 clips all four corners at 8.
            return Math.Max(Math.Max(cr.TopLeft, cr.TopRight), Math.Max(cr.BottomLeft, cr.BottomRight));
        }

        return 12;
    }
}
