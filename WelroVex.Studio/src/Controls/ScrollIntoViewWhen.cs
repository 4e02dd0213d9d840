using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Centraliza o elemento na viewport do 1º ScrollViewer ancestral ao ativar.
/// Attached property segura para ItemsControl: re-dispara a cada
/// ativação (IsVisibleChanged), sem flag que trava.
/// </summary>
public static class ScrollIntoViewWhen
{
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached("IsActive", typeof(bool), typeof(ScrollIntoViewWhen),
            new PropertyMetadata(false, OnIsActiveChanged));

    public static bool GetIsActive(DependencyObject d) => (bool)d.GetValue(IsActiveProperty);
    public static void SetIsActive(DependencyObject d, bool value) => d.SetValue(IsActiveProperty, value);

    private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el) return;

        // Unhooking first means toggling IsActive never stacks handlers.
        el.IsVisibleChanged -= OnIsVisibleChanged;

        if ((bool)e.NewValue)
        {
            el.IsVisibleChanged += OnIsVisibleChanged;
            Schedule(el);
        }
    }

    private static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // This re-centers each time the element becomes visible again while still active.
        if (sender is FrameworkElement el && el.IsVisible && GetIsActive(el))
            Schedule(el);
    }

    private static void Schedule(FrameworkElement el)
    {
        // Layout já foi feito (dispatcher Loaded passou); Loaded cobre telas novas.
        el.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => Center(el)));
    }

    private static void Center(FrameworkElement el)
    {
        // State is rechecked here because visibility or IsActive may change before the dispatcher
        // runs this.
        if (!el.IsVisible || !GetIsActive(el)) return;

        DependencyObject? node = el;
        // The walk goes up to the nearest ScrollViewer and ends at null when there is none.
        while (node != null && node is not ScrollViewer)
            node = VisualTreeHelper.GetParent(node);

        if (node is not ScrollViewer sv || sv.ViewportHeight <= 0) return;

        try
        {
            var pos = el.TransformToAncestor(sv).Transform(new System.Windows.Point(0, 0));
            // This offset puts the element's center at the viewport's center. With offset 100,
            // element y 300, height 50 and viewport 400, the result is 100 + 300 - 175 = 225.
            double target = sv.VerticalOffset + pos.Y - (sv.ViewportHeight - el.ActualHeight) / 2.0;
            // Elements near the top give negative targets, which clamp to 0.
            sv.ScrollToVerticalOffset(Math.Max(0, target));
        }
        catch (InvalidOperationException)
        {
            // Fora da árvore visual — nada a fazer.
        }
    }
}
