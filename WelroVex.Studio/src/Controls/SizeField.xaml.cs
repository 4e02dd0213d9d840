/*
 * Code-behind for a pixel width and height editor whose values, ratio lock and reset action come
 * from dependency properties. Width, height and LockRatio bind two-way by default, so edits flow
 * back to the bound source. Two sync methods keep the lock and reset visuals in step. They run
 * once after the XAML loads and again each time their property changes.
 */
using System.Windows;
using System.Windows.Input;

namespace WelroVex.Studio.Controls;

public partial class SizeField : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty WidthPxProperty =
        DependencyProperty.Register(nameof(WidthPx), typeof(int), typeof(SizeField),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty HeightPxProperty =
        DependencyProperty.Register(nameof(HeightPx), typeof(int), typeof(SizeField),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// LockRatio defaults to true, so the lock-on icon shows until a binding sets it otherwise.
    /// </summary>
    public static readonly DependencyProperty LockRatioProperty =
        DependencyProperty.Register(nameof(LockRatio), typeof(bool), typeof(SizeField),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SizeField)d).SyncLockIcon()));

    public static readonly DependencyProperty ResetCommandProperty =
        DependencyProperty.Register(nameof(ResetCommand), typeof(System.Windows.Input.ICommand), typeof(SizeField),
            new PropertyMetadata(null, (d, _) => ((SizeField)d).SyncReset()));

    public SizeField()
    {
        InitializeComponent();
        SyncLockIcon();
        SyncReset();
    }

    public int WidthPx
    {
        get => (int)GetValue(WidthPxProperty);
        set => SetValue(WidthPxProperty, value);
    }

    public int HeightPx
    {
        get => (int)GetValue(HeightPxProperty);
        set => SetValue(HeightPxProperty, value);
    }

    public bool LockRatio
    {
        get => (bool)GetValue(LockRatioProperty);
        set => SetValue(LockRatioProperty, value);
    }

    public System.Windows.Input.ICommand? ResetCommand
    {
        get => (System.Windows.Input.ICommand?)GetValue(ResetCommandProperty);
        set => SetValue(ResetCommandProperty, value);
    }

    private void SyncLockIcon()
    {
        // Guards against calls that arrive while the named icons are still null, before
        // InitializeComponent has connected them.
        if (LockOnIcon == null) return;
        LockOnIcon.Visibility = LockRatio ? Visibility.Visible : Visibility.Collapsed;
        LockOffIcon.Visibility = LockRatio ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SyncReset()
    {
        if (ResetButton == null) return;
        // The reset button appears only when a command is bound.
        ResetButton.Visibility = ResetCommand == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // Texto por campo com validação na saída + Enter (cada campo independe do outro).
    private void OnInputKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter pushes the text box's binding to its source right away instead of waiting for
        // focus to leave, and other keys pass through untouched.
        if (e.Key != System.Windows.Input.Key.Enter || sender is not System.Windows.Controls.TextBox tb) return;
        tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
        // The key is marked handled so that Enter does not route any further.
        e.Handled = true;
    }
}
