/*
 * Code-behind for the logged-in home view: it keeps two glass panels' image brushes aligned with a
 * shared backdrop, recomputes the hub's side padding and per-section column counts from the scroll
 * viewer's width, and routes card clicks to ShellViewModel commands. Margins are recomputed on
 * layout passes, on load and on size changes. They are also recomputed on relevant shell property
 * changes, watched by moving the subscription whenever the DataContext changes. Card click
 * handlers ignore clicks that started on a button inside the card, so the button acts alone.
 */
using System.Windows.Controls;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Controls;

public partial class HomeLoggedInView : UserControl
{
    /// <summary>
    /// Column counts keep these defaults until UpdateHubContentMargins first finds a usable width
    /// and overwrites all five.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ScriptColumnsProperty =
        System.Windows.DependencyProperty.Register(nameof(ScriptColumns), typeof(int), typeof(HomeLoggedInView),
            new System.Windows.PropertyMetadata(2));

    public static readonly System.Windows.DependencyProperty ProductColumnsProperty =
        System.Windows.DependencyProperty.Register(nameof(ProductColumns), typeof(int), typeof(HomeLoggedInView),
            new System.Windows.PropertyMetadata(4));

    public static readonly System.Windows.DependencyProperty VoiceColumnsProperty =
        System.Windows.DependencyProperty.Register(nameof(VoiceColumns), typeof(int), typeof(HomeLoggedInView),
            new System.Windows.PropertyMetadata(3));

    public static readonly System.Windows.DependencyProperty SessionColumnsProperty =
        System.Windows.DependencyProperty.Register(nameof(SessionColumns), typeof(int), typeof(HomeLoggedInView),
            new System.Windows.PropertyMetadata(3));

    public static readonly System.Windows.DependencyProperty StepColumnsProperty =
        System.Windows.DependencyProperty.Register(nameof(StepColumns), typeof(int), typeof(HomeLoggedInView),
            new System.Windows.PropertyMetadata(5));

    /// <summary>
    /// Viewport width that last triggered a recompute from LayoutUpdated; zero until the first one.
    /// </summary>
    private double _lastViewport;

    public int SessionColumns
    {
        get => (int)GetValue(SessionColumnsProperty);
        set => SetValue(SessionColumnsProperty, value);
    }

    public int ScriptColumns
    {
        get => (int)GetValue(ScriptColumnsProperty);
        set => SetValue(ScriptColumnsProperty, value);
    }

    public int ProductColumns
    {
        get => (int)GetValue(ProductColumnsProperty);
        set => SetValue(ProductColumnsProperty, value);
    }

    public int VoiceColumns
    {
        get => (int)GetValue(VoiceColumnsProperty);
        set => SetValue(VoiceColumnsProperty, value);
    }

    public int StepColumns
    {
        get => (int)GetValue(StepColumnsProperty);
        set => SetValue(StepColumnsProperty, value);
    }

    public HomeLoggedInView()
    {
        InitializeComponent();
        // LayoutUpdated fires after every layout pass, so the glass is resynced each time. Margins
        // are recomputed only when the viewport is laid out (wider than 1) and its width moved by
        // more than half a pixel, so the layout pass caused by the new margin doesn't recompute
        // again unless the width really changed.
        LayoutUpdated += (_, _) =>
        {
            SyncGlass();
            var vw = HomeMainScroll?.ViewportWidth ?? 0;
            if (vw > 1.0 && Math.Abs(vw - _lastViewport) > 0.5)
            {
                _lastViewport = vw;
                UpdateHubContentMargins();
            }
        };
        Loaded += (_, _) =>
        {
            UpdateHubContentMargins();
            // The second call is queued at Loaded priority and runs after pending layout, in case
            // the first call found no width yet and returned early.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, UpdateHubContentMargins);
        };
        SizeChanged += (_, _) =>
        {
            UpdateHubContentMargins();
        };
        DataContextChanged += OnDataContextChanged;
    }

    private void SyncGlass()
    {
        // Share the BehindGlass coordinate space with each glass panel via its own ImageBrush
        // so it samples the exact same pixels.
        SyncGlass(SidebarGlassImage);
        SyncGlass(StatsGlassImage);
    }

    /// <summary>
    /// Sets the glass rectangle's ImageBrush viewport to a rect sized like the backdrop, placed at
    /// the backdrop's origin translated into the rectangle's coordinates. For example, if that
    /// origin sits at (-40, -100) relative to the glass, the viewport starts there. Skips fills
    /// that aren't an ImageBrush, hidden glass and a backdrop with no size yet.
    /// </summary>
    private void SyncGlass(System.Windows.Shapes.Rectangle glass)
    {
        if (glass.Fill is not System.Windows.Media.ImageBrush brush) return;
        if (!glass.IsVisible || HomeBehindGlass.ActualWidth <= 0 || HomeBehindGlass.ActualHeight <= 0) return;
        var topLeft = HomeBehindGlass.TranslatePoint(new System.Windows.Point(0, 0), glass);
        var viewport = new System.Windows.Rect(topLeft,
            new System.Windows.Size(HomeBehindGlass.ActualWidth, HomeBehindGlass.ActualHeight));
        // Assigns only on change, since this runs on every layout pass.
        if (brush.Viewport != viewport) brush.Viewport = viewport;
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old DataContext to the new one, so only the
    /// current one drives margin updates; a context that doesn't raise PropertyChanged gets no
    /// subscription.
    /// </summary>
    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldNotify)
            oldNotify.PropertyChanged -= OnShellPropertyChanged;
        if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newNotify)
            newNotify.PropertyChanged += OnShellPropertyChanged;
        UpdateHubContentMargins();
    }

    private void OnShellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Queued at Background priority so the recompute reads the viewport width after the layout
        // these changes cause has run.
        if (e.PropertyName is nameof(ShellViewModel.HomeMainAreaMargin)
            or nameof(ShellViewModel.HomeSidebarWidth)
            or nameof(ShellViewModel.IsHomeSidebarCollapsed)
            or nameof(ShellViewModel.HomeHubSection))
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, UpdateHubContentMargins);
    }

    private void OnHomeMainScrollSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        UpdateHubContentMargins();
    }

    /// <summary>
    /// Falls back to ActualWidth when the viewport has no width yet, and does nothing if both are
    /// at most 1. Example: w = 1300 gives pad 48 and content width 1204, so scripts and sessions
    /// get 2 columns (1204/452), products 5 (1204/222), voices 3 (1204/330) and steps 5.
    /// </summary>
    private void UpdateHubContentMargins()
    {
        if (HubContentHost is null || HomeMainScroll is null) return;
        var w = HomeMainScroll.ViewportWidth;
        if (w <= 1) w = HomeMainScroll.ActualWidth;
        if (w <= 1) return;

        // Symmetric padding that grows with available width, so content stays centered
        // as the region expands or contracts around it.
        double pad = w > 1800 ? 96 : w > 1200 ? 48 : 20;
        HubContentHost.Margin = new System.Windows.Thickness(pad, 16, pad, 0);

        // Column count is derived from the actual content width (viewport minus the
        // symmetric side padding), so each cell holds its preferred width once enough
        // side space opens up — rather than the region's viewport width.
        var contentWidth = Math.Max(0, w - 2 * pad);
        // Truncating division of the width by the minimum cell width, clamped to 1..max, so even a
        // zero width yields one column.
        static int Cols(double width, double min, int max) =>
            Math.Clamp((int)(width / min), 1, max);

        ScriptColumns = Cols(contentWidth, 452, 4);
        SessionColumns = Cols(contentWidth, 452, 4);
        ProductColumns = Cols(contentWidth, 222, 8);
        VoiceColumns = Cols(contentWidth, 330, 5);
        // Steps use fixed thresholds instead: 5 from 950, 3 from 570, otherwise 2.
        StepColumns = contentWidth >= 950 ? 5 : (contentWidth >= 570 ? 3 : 2);
    }

    /// <summary>
    /// Opens the clicked product card unless the click came through a button inside it, then marks
    /// the event handled.
    /// </summary>
    private void OnLibraryProductCardClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement { DataContext: LibraryProductRowVm row })
            return;
        if (DataContext is not ShellViewModel shell)
            return;
        if (IsFromButton(sender, e))
            return;
        shell.OpenLibraryProductCommand.Execute(row);
        e.Handled = true;
    }

    /// <summary>
    /// Same guard order as the product card, applied to script rows.
    /// </summary>
    private void OnLibraryScriptCardClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement { DataContext: LibraryLiveScriptRowVm row })
            return;
        if (DataContext is not ShellViewModel shell)
            return;
        if (IsFromButton(sender, e))
            return;
        shell.OpenLibraryScriptCommand.Execute(row);
        e.Handled = true;
    }

    /// <summary>
    /// Walks up from the element actually hit until it reaches the card, returning true on any
    /// ButtonBase, so toggle and repeat buttons count too. Visual parents are used for visuals and
    /// logical parents otherwise, since content elements such as text runs have no visual parent.
    /// </summary>
    private static bool IsFromButton(object card, System.Windows.Input.MouseButtonEventArgs e)
    {
        var dep = e.OriginalSource as System.Windows.DependencyObject;
        while (dep is not null && dep != card)
        {
            if (dep is System.Windows.Controls.Primitives.ButtonBase)
                return true;
            dep = dep is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(dep)
                : System.Windows.LogicalTreeHelper.GetParent(dep);
        }

        return false;
    }

    /// <summary>
    /// Unlike IsFromButton, this walk checks only Button and follows visual parents all the way up
    /// rather than stopping at the card.
    /// </summary>
    private void OnHomeAvatarCardClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement { DataContext: HomeAvatarSampleVm avatar })
            return;
        if (DataContext is not ShellViewModel shell)
            return;
        if (e.OriginalSource is System.Windows.DependencyObject d)
        {
            for (System.Windows.DependencyObject? cur = d;
                 cur is not null;
                 cur = System.Windows.Media.VisualTreeHelper.GetParent(cur))
            {
                if (cur is System.Windows.Controls.Button)
                    return;
            }
        }

        shell.OpenCreateAvatarModalCommand.Execute(avatar);
        e.Handled = true;
    }

    private void OnCardActionMenuClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Closes the menu's Popup after an action, but only when the clicked element is the
        // popup's direct child.
        if (sender is System.Windows.FrameworkElement { Parent: System.Windows.Controls.Primitives.Popup popup })
            popup.IsOpen = false;
    }

    /// <summary>
    /// Ignores clicks already handled elsewhere or made while the busy overlay shows. Only an
    /// add-template slot acts; other session cards leave the event unhandled. The event is marked
    /// handled even when UseTemplateCommand cannot execute.
    /// </summary>
    private void OnHomeSessionCardClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.Handled)
            return;
        if (sender is not System.Windows.FrameworkElement { DataContext: HomeSessionCardVm session })
            return;
        if (DataContext is not ShellViewModel shell)
            return;
        if (shell.ShowBusyOverlay)
            return;
        if (e.OriginalSource is System.Windows.DependencyObject d)
        {
            for (System.Windows.DependencyObject? cur = d;
                 cur is not null;
                 cur = System.Windows.Media.VisualTreeHelper.GetParent(cur))
            {
                if (cur is System.Windows.Controls.Button)
                    return;
            }
        }

        if (session.IsAddTemplateSlot)
        {
            if (shell.UseTemplateCommand.CanExecute(session))
                shell.UseTemplateCommand.Execute(session);
            e.Handled = true;
        }
    }
}
