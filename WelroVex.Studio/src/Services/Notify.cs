/*
 * Shows short notification cards inside application windows. RegisterArea records a window
 * together with the name of its host element, replacing any earlier entry for that window, and
 * drops the entry when the window closes. Show moves onto the UI dispatcher, asks FindArea for an
 * adder into the best host, builds the card with Build, and starts a timer. When the timer fires,
 * or when the card is clicked, FadeOut runs and removes the card from whichever host holds it once
 * the fade ends. The shared Areas list is locked for every read and change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace WelroVex.Studio.Services;

public enum ToastKind
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>
/// In-app toasts. A window registers the element that hosts its toasts (a Panel or an
/// ItemsControl, found by name); a toast goes to the area of the active registered window, else
/// of the last one registered. Toasts stack newest-last, fade out after a few seconds and close
/// on click. Safe to call from any thread; with no area the toast is dropped.
/// </summary>
public static class Notify
{
    /// <summary>
    /// The adders trim from index 0 once a host holds more than four toasts. The fifth toast
    /// therefore removes the oldest at once, without a fade.
    /// </summary>
    private const int MaxVisible = 4;
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan ErrorDuration = TimeSpan.FromSeconds(7);
    private static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(350);
    /// <summary>
    /// Entries later in the list count as more recently registered. FindArea uses that order to
    /// break ties.
    /// </summary>
    private static readonly List<(Window Window, string AreaName)> Areas = new();

    public static void Info(string message, string? title = null) => Show(ToastKind.Info, message, title);

    public static void Success(string message, string? title = null) => Show(ToastKind.Success, message, title);

    public static void Warning(string message, string? title = null) => Show(ToastKind.Warning, message, title);

    public static void Error(string message, string? title = null) => Show(ToastKind.Error, message, title);

    /// <summary>Makes the element named <paramref name="areaName"/> in <paramref name="window"/> that window's toast area.</summary>
    public static void RegisterArea(Window window, string areaName)
    {
        ArgumentNullException.ThrowIfNull(window);
        lock (Areas)
        {
            // Removing the old entry first means that registering the same window again moves it
            // to the end of the list, with the new area name.
            Areas.RemoveAll(a => ReferenceEquals(a.Window, window));
            Areas.Add((window, areaName));
        }
        window.Closed += (_, _) =>
        {
            lock (Areas) Areas.RemoveAll(a => ReferenceEquals(a.Window, window));
        };
    }

    public static void Show(ToastKind kind, string message, string? title = null, TimeSpan? duration = null)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // The && binds tighter than the ||. The call is dropped when there is no Application, or
        // when both the message and the title are blank.
        if (dispatcher is null || string.IsNullOrWhiteSpace(message) && string.IsNullOrWhiteSpace(title)) return;
        if (!dispatcher.CheckAccess())
        {
            // Show runs again on the UI thread with the same arguments, and on that pass
            // CheckAccess succeeds.
            dispatcher.BeginInvoke(() => Show(kind, message, title, duration));
            return;
        }
        if (FindArea() is not { } add) return;
        var toast = Build(kind, message, title);
        add(toast);
        // Errors stay for 7 seconds and other kinds for 4, unless a duration is passed. The timer
        // fires once, because its handler stops it.
        var timer = new DispatcherTimer { Interval = duration ?? (kind == ToastKind.Error ? ErrorDuration : DefaultDuration) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            FadeOut(toast);
        };
        timer.Start();
        // A click closes the toast early and stops the timer so the toast does not fade a second
        // time on schedule.
        toast.MouseLeftButtonUp += (_, _) =>
        {
            timer.Stop();
            FadeOut(toast);
        };
    }

    /// <summary>An adder into the toast area of the active (else the last) registered window.</summary>
    private static Action<FrameworkElement>? FindArea()
    {
        List<(Window Window, string AreaName)> areas;
        lock (Areas) areas = Areas.ToList();
        // The active window is tried first, then windows from the most recently registered down.
        // For example, with two windows and neither active, the one registered last is tried
        // first. A window whose named element is neither a Panel nor an unbound ItemsControl is
        // skipped.
        foreach (var (window, name) in areas.OrderByDescending(a => a.Window.IsActive).ThenByDescending(a => areas.IndexOf(a)))
        {
            switch (window.FindName(name))
            {
                case Panel panel:
                    return t =>
                    {
                        panel.Children.Add(t);
                        while (panel.Children.Count > MaxVisible) panel.Children.RemoveAt(0);
                    };
                // Items can be changed directly only while ItemsSource is null. A bound
                // ItemsControl would throw on Items.Add, so it is passed over.
                case ItemsControl items when items.ItemsSource is null:
                    return t =>
                    {
                        items.Items.Add(t);
                        while (items.Items.Count > MaxVisible) items.Items.RemoveAt(0);
                    };
            }
        }
        return null;
    }

    private static Border Build(ToastKind kind, string message, string? title)
    {
        // Each kind gets its own accent for the left border; Info and any other value share the
        // default.
        var accent = kind switch
        {
            ToastKind.Success => Color.FromRgb(0x22, 0xA0, 0x5A),
            ToastKind.Warning => Color.FromRgb(0xE0, 0x9A, 0x1A),
            ToastKind.Error => Color.FromRgb(0xD9, 0x3B, 0x3B),
            _ => Color.FromRgb(0x3B, 0x82, 0xF6),
        };
        var text = new StackPanel();
        if (!string.IsNullOrWhiteSpace(title))
            text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White });
        if (!string.IsNullOrWhiteSpace(message))
            text.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, Opacity = 0.92 });
        return new Border
        {
            Child = text,
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x1E, 0x22, 0x2A)),
            BorderBrush = new SolidColorBrush(accent),
            BorderThickness = new Thickness(4, 0, 0, 0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 6, 0, 0),
            MaxWidth = 380,
            Cursor = System.Windows.Input.Cursors.Hand,
            Tag = kind,
        };
    }

    private static void FadeOut(FrameworkElement toast)
    {
        var fade = new DoubleAnimation(0, FadeDuration);
        fade.Completed += (_, _) =>
        {
            // A panel child reports its panel as Parent. The fallback finds the ItemsControl that
            // owns the toast as an item container. A toast already trimmed by an adder has no
            // host, so nothing is removed.
            switch (toast.Parent ?? ItemsControl.ItemsControlFromItemContainer(toast))
            {
                case Panel panel: panel.Children.Remove(toast); break;
                case ItemsControl items: items.Items.Remove(toast); break;
            }
        };
        // With no From value, the animation runs from the current opacity down to 0 over 350 ms.
        toast.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}
