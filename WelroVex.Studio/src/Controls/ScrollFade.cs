/*
 * Attached property that fades the top and bottom edges of a ScrollViewer's content through an
 * opacity mask. Enabling it subscribes to scroll and size changes, and each of these rebuilds the
 * mask in Update. Disabling it unsubscribes and removes the mask. The mask goes on the template's
 * content presenter when one is found, otherwise on the viewer itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Fade vertical suave do conteúdo na borda rolável de um ScrollViewer.
/// Usa OpacityMask no ScrollContentPresenter (não cobre barra de rolagem):
/// borda no topo somente quando há conteúdo acima, idem embaixo.
/// </summary>
public static class ScrollFade
{
    private const double FadeSize = 20.0; // px em cada borda rolável

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ScrollFade),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;
        // The handlers are removed first so that enabling twice does not attach them twice.
        sv.ScrollChanged -= OnScrollChanged;
        sv.SizeChanged -= OnSizeChanged;
        if ((bool)e.NewValue)
        {
            sv.ScrollChanged += OnScrollChanged;
            sv.SizeChanged += OnSizeChanged;
            Update(sv);
        }
        else
        {
            MaskTarget(sv).OpacityMask = null;
        }
    }

    private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles up from nested scroll viewers, so only the viewer's own events
        // update its mask.
        if (ReferenceEquals(e.OriginalSource, sender))
            Update((ScrollViewer)sender);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        => Update((ScrollViewer)sender);

    private static UIElement MaskTarget(ScrollViewer sv)
        => sv.Template?.FindName("PART_ScrollContentPresenter", sv) as UIElement ?? sv;

    private static void Update(ScrollViewer sv)
    {
        var target = MaskTarget(sv);
        double h = target.RenderSize.Height;
        // The 0.5 px tolerance treats an offset within half a pixel of either end as being at that
        // end.
        bool fadeTop = sv.VerticalOffset > 0.5;
        bool fadeBottom = sv.VerticalOffset < sv.ScrollableHeight - 0.5;

        if (h <= 0 || (!fadeTop && !fadeBottom))
        {
            target.OpacityMask = null;
            return;
        }

        // Example: with a 200 px tall target, f is 20/200 = 0.1, so the fade covers the top and
        // bottom 10%. At 50 px the 0.4 cap applies, which keeps the two fades from meeting.
        double f = Math.Min(0.4, FadeSize / h); // fração da altura, cap 20px
        var mask = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(0, 1)
        };
        mask.GradientStops.Add(new GradientStop(fadeTop ? Colors.Transparent : Colors.Black, 0));
        mask.GradientStops.Add(new GradientStop(Colors.Black, f));
        mask.GradientStops.Add(new GradientStop(Colors.Black, 1 - f));
        mask.GradientStops.Add(new GradientStop(fadeBottom ? Colors.Transparent : Colors.Black, 1));
        // The brush is frozen because it is never changed after it is built.
        mask.Freeze();
        target.OpacityMask = mask;
    }
}
