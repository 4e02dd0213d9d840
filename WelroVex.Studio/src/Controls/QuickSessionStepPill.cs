/*
 * Draws one wizard step as a numbered dot followed by a text label, built in code as a Border
 * holding a horizontal StackPanel. Each of the three dependency properties calls Refresh when it
 * changes, so the look is always recomputed from Number against Current: lower numbers show a
 * check mark, the equal one is highlighted, and higher ones are muted.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Pill de passo do wizard (estúdio minimalista): círculo numerado +
/// label — muted · accent (atual) · ✓ accent (concluído).
/// </summary>
public sealed class QuickSessionStepPill : Border
{
    public static readonly DependencyProperty NumberProperty =
        DependencyProperty.Register(nameof(Number), typeof(int), typeof(QuickSessionStepPill),
            new PropertyMetadata(1, (d, _) => ((QuickSessionStepPill)d).Refresh()));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(QuickSessionStepPill),
            new PropertyMetadata(string.Empty, (d, _) => ((QuickSessionStepPill)d).Refresh()));

    public static readonly DependencyProperty CurrentProperty =
        DependencyProperty.Register(nameof(Current), typeof(int), typeof(QuickSessionStepPill),
            new PropertyMetadata(1, (d, _) => ((QuickSessionStepPill)d).Refresh()));

    /// <summary>
    /// The corner radius of 11 is half of the 22 px size, so the border renders as a circle.
    /// </summary>
    private readonly Border _dot = new()
    {
        Width = 22,
        Height = 22,
        CornerRadius = new CornerRadius(11)
    };

    private readonly TextBlock _dotText = new()
    {
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    private readonly TextBlock _label = new()
    {
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    public QuickSessionStepPill()
    {
        _dot.Child = _dotText;
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(_dot);
        panel.Children.Add(_label);
        Child = panel;
        // Runs once with the default values (Number 1, Current 1), so the pill already shows as
        // the active step before any binding arrives.
        Refresh();
    }

    public int Number
    {
        get => (int)GetValue(NumberProperty);
        set => SetValue(NumberProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public int Current
    {
        get => (int)GetValue(CurrentProperty);
        set => SetValue(CurrentProperty, value);
    }

    private void Refresh()
    {
        // Example: with Current 3, pill 2 is done and shows a check mark, pill 3 is active, and
        // pill 4 shows its number muted.
        bool done = Number < Current;
        bool active = Number == Current;

        _dotText.Text = done ? "✓" : Number.ToString();
        _label.Text = Label;
        _label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;

        // The brushes are attached by resource key instead of as fixed brushes, so the colors
        // follow the theme if the resource dictionary is swapped at runtime.
        _dot.SetResourceReference(Border.BackgroundProperty,
            (active || done) ? "Brush.Accent" : "Brush.Surface2");
        _dotText.SetResourceReference(TextBlock.ForegroundProperty,
            (active || done) ? "Brush.OnAccent" : "Brush.TextMuted");
        _label.SetResourceReference(TextBlock.ForegroundProperty,
            active ? "Brush.Text" : "Brush.TextMuted");
    }
}
