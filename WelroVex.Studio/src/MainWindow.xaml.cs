/*
 * Hosts the main shell window. It binds the window to the shell view model and switches between a
 * fixed-size, centred login layout and a resizable, maximised layout whenever the guest-home flag
 * changes. It also opens or closes a floating teleprompter window to follow a second flag. Closing
 * while the studio is shown or streaming is cancelled and routed through the view model's
 * back-to-home command, and Escape or a click on the modal scrim closes the topmost matching
 * overlay in a fixed priority order. A Win32 message hook fits the maximised window to the monitor
 * work area, and dropped files go either to a single-file import or to the library picker upload.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MahApps.Metro.IconPacks;
using WelroVex.Studio.ViewModels;
using WelroVex.Studio.Services;

namespace WelroVex.Studio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every handler reads this view model's flags and calls its commands, so which overlay is open
    /// is decided by the view model, not by this window.
    /// </summary>
    private readonly ShellViewModel _vm;
    /// <summary>
    /// When true, OnClosingSafeStop returns at once and the close proceeds with no checks.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Set while the awaited back-to-home command runs, so a second close attempt during that await
    /// is cancelled without starting the command again.
    /// </summary>
    private bool _closingDialogInFlight;
    /// <summary>
    /// The open teleprompter, or null; its Closed handler resets this field so the next sync builds
    /// a fresh window.
    /// </summary>
    private TeleprompterWindow? _teleprompter;

    /// <summary>ขนาดหน้าต่างหน้า Login (1120x720)</summary>
    public const double LoginWidth = 1120;
    public const double LoginHeight = 720;
    /// <summary>
    /// Null until the first ApplyWindowMode call, so that call always applies a layout; afterwards
    /// repeated notifications carrying the same value do nothing.
    /// </summary>
    private bool? _loginMode;

    /// <summary>
    /// Flag for MonitorFromWindow: a window on no monitor gets the nearest one instead of none.
    /// </summary>
    private const uint MonitorDefaultToNearest = 0x00000002;

    public MainWindow(ShellViewModel viewModel)
    {
        _vm = viewModel;
        // InitializeComponent must run before the toast registration and any MaximizeButton
        // access, since named elements exist only after it.
        InitializeComponent();
        // Main in-app toast area — window-scoped.
        Notify.RegisterArea(this, MainToastArea.Name);
        DataContext = _vm;
        // Keeps the maximise/restore icon and tooltip in step with WindowState, whether the change
        // comes from ApplyWindowMode, a button or the system.
        StateChanged += (_, _) => UpdateMaximizeGlyph();
        // The message hook needs the native handle, which exists only from SourceInitialized on.
        SourceInitialized += OnSourceInitialized;
        Closing += OnClosingSafeStop;
        Activated += (_, _) => _vm.OnWindowActivated();

        AllowDrop = true;
        // Marked handled only for a single .caldaza file. Any other drop keeps tunneling to inner
        // targets such as the library upload zone.
        PreviewDragOver += (_, e) =>
        {
            if (ValraLinFrom(e) != null)
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        };
        // Handled is set before the await, because routing to inner drop targets continues once
        // the handler yields.
        PreviewDrop += async (_, e) =>
        {
            var path = ValraLinFrom(e);
            if (path == null) { return; }
            e.Handled = true;
            await _vm.ImportValraLinFromFileAsync(path);
        };

        UpdateMaximizeGlyph();
        // Only these two property names concern the window; every other view-model change is
        // ignored here.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.ShowGuestHome))
            {
                ApplyWindowMode();
            }
            else if (e.PropertyName == nameof(ShellViewModel.ShowTeleprompter))
            {
                SyncTeleprompterWindow();
            }
        };
        // Initialize runs after the subscription, so flag changes it raises already reach the
        // window; ApplyWindowMode is then called directly so a layout is set even if none was
        // raised.
        _vm.Initialize();
        ApplyWindowMode();
    }

    /// <summary>Opens / closes the floating teleprompter window to match VM state.</summary>
    private void SyncTeleprompterWindow()
    {
        if (_vm.ShowTeleprompter)
        {
            // A loaded teleprompter is only brought to the front, so repeated true notifications
            // never stack windows.
            if (_teleprompter is { IsLoaded: true })
            {
                _teleprompter.Activate();
                return;
            }

            // Owner keeps the teleprompter above this window and ties its minimise and close to
            // it.
            _teleprompter = new TeleprompterWindow(_vm) { Owner = this };
            _teleprompter.Closed += (_, _) => _teleprompter = null;
            _teleprompter.Show();
        }
        else
        {
            // Close raises Closed, whose handler clears the field.
            _teleprompter?.Close();
        }
    }

    private void ApplyWindowMode()
    {
        var login = _vm.ShowGuestHome;
        if (_loginMode == login) { return; }
        _loginMode = login;

        // Hidden in login mode; OnMaximizeRestoreClick also refuses to act there.
        if (MaximizeButton != null)
        {
            MaximizeButton.Visibility = login ? Visibility.Collapsed : Visibility.Visible;
        }

        if (login)
        {
            // Restored first so the size and position set below apply to normal bounds rather than
            // to a maximised window.
            WindowState = WindowState.Normal;
            ResizeMode = ResizeMode.NoResize;
            // Min, max and current size share one value, so the login window can't be resized by
            // any path.
            MinWidth = MaxWidth = Width = LoginWidth;
            MinHeight = MaxHeight = Height = LoginHeight;
            var area = SystemParameters.WorkArea;
            // Example: a 1920x1040 work area at 0,0 gives Left 400 and Top 160; a work area
            // narrower than 1120 clamps the offset to 0, so the window sits at the area's left
            // edge.
            Left = area.Left + Math.Max(0, (area.Width - LoginWidth) / 2);
            Top = area.Top + Math.Max(0, (area.Height - LoginHeight) / 2);
        }
        else
        {
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
            // Limits are lifted before maximising, so the login mode's MaxWidth and MaxHeight
            // don't cap the maximised size.
            MinWidth = 1100;
            MinHeight = 640;
            ResizeMode = ResizeMode.CanResize;
            WindowState = WindowState.Maximized;
        }
    }

    private async void OnClosingSafeStop(object? sender, CancelEventArgs e)
    {
        if (_forceClose)
            return;
        if (_vm.ShowStudio || _vm.IsStreaming)
        {
            // Cancel must be set before the first await because the window reads it as soon as the
            // handler yields; in this state the close is always cancelled and the back-to-home
            // command decides what follows.
            e.Cancel = true;
            if (_closingDialogInFlight)
                return;
            _closingDialogInFlight = true;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so the flag reset in finally runs
                // on the thread that reads it.
                await _vm.BackToHomeCommand.ExecuteAsync(null).ConfigureAwait(true);
            }
            finally
            {
                _closingDialogInFlight = false;
            }
        }
    }

    /// <summary>
    /// Closes at most one overlay per key press, and does nothing while the busy overlay is up. The
    /// first true branch wins, so the order of the else-if chain is the stacking order. Example:
    /// with the product editor and its confirm overlay both open, the first Escape cancels the
    /// confirm and a second one closes the editor.
    /// </summary>
    private void OnGlobalModalPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || _vm.ShowBusyOverlay)
        {
            return;
        }

        // Live control closes only when no confirm overlay sits above it; otherwise the confirm is
        // handled by a later branch.
        if (_vm.ShowLiveControlModal && !_vm.ShowConfirmOverlay)
        {
            _vm.CloseLiveControlCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowDevicePickerModal)
        {
            _vm.DevicePickerCancelCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowAvatarPickerModal)
        {
            _vm.CloseAvatarPickerCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowAvatarModeChooser)
        {
            _vm.CloseAvatarModeChooserCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowLiveScriptPicker)
        {
            _vm.CloseLiveScriptPickerCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowQuickSession && !_vm.ShowBusyOverlay)
        {
            _vm.CloseQuickSessionCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowCreateAvatarModal && !_vm.ShowProductEditor && !_vm.ShowSessionProductLibrary)
        {
            _vm.CloseCreateAvatarModalCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowContactModal)
        {
            _vm.CloseContactModalCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowConfirmOverlay && (_vm.ShowProductEditor || _vm.ShowProductImport))
        {
            _vm.ConfirmCancelCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ProductEditor is { ShowAiSource: true } ed)
        {
            ed.CloseAiSourceCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowProductEditor)
        {
            _vm.CloseProductEditorCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowProductImport)
        {
            _vm.CloseProductImportCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowSessionProductLibrary)
        {
            _vm.CloseSessionProductLibraryCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowLibraryPicker)
        {
            _vm.CloseLibraryPickerCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowRenameSessionModal)
        {
            _vm.CancelRenameSessionCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowConfirmOverlay)
        {
            _vm.ConfirmCancelCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Uses the Escape handler's priority chain for clicks on the dimmed backdrop.
    /// </summary>
    private void OnGlobalModalScrimClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm.ShowBusyOverlay)
        {
            return;
        }

        // Clicks on content inside the scrim arrive with a different source, so only a click
        // landing on the scrim itself closes anything.
        if (e.OriginalSource != GlobalModalScrim && e.Source != GlobalModalScrim)
        {
            return;
        }

        if (_vm.ShowLiveControlModal && !_vm.ShowConfirmOverlay)
        {
            _vm.CloseLiveControlCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowDevicePickerModal)
        {
            _vm.DevicePickerCancelCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowAvatarPickerModal)
        {
            _vm.CloseAvatarPickerCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowAvatarModeChooser)
        {
            _vm.CloseAvatarModeChooserCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowLiveScriptPicker)
        {
            _vm.CloseLiveScriptPickerCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowQuickSession && !_vm.ShowBusyOverlay)
        {
            _vm.CloseQuickSessionCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowCreateAvatarModal && !_vm.ShowProductEditor && !_vm.ShowSessionProductLibrary)
        {
            _vm.CloseCreateAvatarModalCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowContactModal)
        {
            _vm.CloseContactModalCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowConfirmOverlay && (_vm.ShowProductEditor || _vm.ShowProductImport))
        {
            _vm.ConfirmCancelCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowProductEditor)
        {
            _vm.CloseProductEditorCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowProductImport)
        {
            _vm.CloseProductImportCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowSessionProductLibrary)
        {
            _vm.CloseSessionProductLibraryCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowLibraryPicker)
        {
            _vm.CloseLibraryPickerCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowRenameSessionModal)
        {
            _vm.CancelRenameSessionCommand.Execute(null);
            e.Handled = true;
        }
        else if (_vm.ShowConfirmOverlay)
        {
            _vm.ConfirmCancelCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnConfirmCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Stops the press from bubbling on, so clicking the card reaches no backdrop handler above
        // it.
        e.Handled = true;
    }

    private void OnLibraryStickerGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not ListBox lb)
        {
            return;
        }

        if (!_vm.ShowLibraryPickerStickers)
        {
            return;
        }

        // The view model derives the sticker grid layout from this width; resizes are ignored
        // while stickers aren't shown.
        _vm.UpdateLibraryPickerStickerLayout(lb.ActualWidth);
    }

    /// <summary>Upload zone — click to browse; <see cref="OnLibraryUploadDragOver"/> / <see cref="OnLibraryUploadDrop"/> handle drops.</summary>
    private void OnLibraryUploadZoneClick(object sender, MouseButtonEventArgs e)
    {
        if (_vm.LibraryPickerBusy)
        {
            return;
        }

        // A click on a button inside the zone is left to that button, so it doesn't also open the
        // file browser.
        if (e.OriginalSource is DependencyObject dep && FindAncestor<ButtonBase>(dep) != null)
        {
            return;
        }

        _vm.UploadFromLibraryPickerCommand.Execute(null);
        e.Handled = true;
    }

    private void OnLibraryUploadDragOver(object sender, DragEventArgs e)
    {
        if (_vm.LibraryPickerBusy || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.None;
        }
        else
        {
            e.Effects = DragDropEffects.Copy;
        }

        // Always handled, so outer elements can't overwrite the effect chosen here.
        e.Handled = true;
    }

    private void OnLibraryUploadDrop(object sender, DragEventArgs e)
    {
        if (_vm.LibraryPickerBusy)
        {
            return;
        }

        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        // Also rejects data that isn't a string array, and empty arrays.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }

        // The import isn't awaited, so the handler returns at once; a later drop is refused only
        // if LibraryPickerBusy is true by then.
        _ = _vm.ImportDroppedFilesToLibraryPickerAsync(paths);
        e.Handled = true;
    }

    /// <summary>
    /// Walks visual parents upward, starting with current itself, returning the first T found or
    /// null once the root is passed.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current)
        where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T t)
            {
                return t;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private void OnLibraryPickerItemClick(object sender, MouseButtonEventArgs e)
    {
        // The element's Tag carries the card view model; elements without one are ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not MediaCardVm m)
        {
            return;
        }

        _vm.PreviewLibraryPickerItemCommand.Execute(m);
        e.Handled = true;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var src = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        src?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x0024) // WM_GETMINMAXINFO
        {
            // Handled so default processing doesn't overwrite the values written into lParam.
            ApplyWorkAreaMaxSize(hwnd, lParam);
            handled = true;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Limits the maximised bounds to the work area of the window's monitor, with MaxPosition
    /// relative to that monitor's top-left corner. Example: monitor 0,0,1920,1080 with work area
    /// 0,0,1920,1040 gives MaxPosition 0,0 and MaxSize 1920x1040; a 48-pixel work-area offset on
    /// the left gives MaxPosition.X 48.
    /// </summary>
    private static void ApplyWorkAreaMaxSize(IntPtr hwnd, IntPtr lParam)
    {
        var mmi = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        // If either native call fails, the structure keeps the values the system filled in.
        if (monitor == IntPtr.Zero) { return; }

        // GetMonitorInfo requires the size field to be set before the call.
        var info = new MonitorInfo { Size = (uint)Marshal.SizeOf<MonitorInfo>() };
        if (!GetMonitorInfo(monitor, ref info)) { return; }

        var work = info.Work;
        var mi = info.Monitor;
        mmi.MaxPosition.X = Math.Abs(work.Left - mi.Left);
        mmi.MaxPosition.Y = Math.Abs(work.Top - mi.Top);
        mmi.MaxSize.X = Math.Abs(work.Right - work.Left);
        mmi.MaxSize.Y = Math.Abs(work.Bottom - work.Top);
        // Copies the edited structure back into the system's buffer; the changes would otherwise
        // stay in the local copy.
        Marshal.StructureToPtr(mmi, lParam, true);
    }

    private void UpdateMaximizeGlyph()
    {
        if (MaximizeButton == null) { return; }
        // The icon changes only when the content is a PackIconMaterial; the tooltip is updated
        // either way.
        if (MaximizeButton.Content is PackIconMaterial icon)
        {
            icon.Kind = WindowState == WindowState.Maximized
                ? PackIconMaterialKind.WindowRestore
                : PackIconMaterialKind.WindowMaximize;
        }
        MaximizeButton.ToolTip = WindowState == WindowState.Maximized ? "Restore" : "Maximize";
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
    {
        // The login layout is fixed-size, so maximise clicks are ignored there.
        if (_vm.ShowGuestHome) { return; }
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// Close goes through OnClosingSafeStop, which may cancel it.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnMediaCardClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is MediaCardVm card)
        {
            // Handled is left unset here, so the press keeps routing to outer elements.
            _vm.SelectMediaCard(card);
        }
    }

    private void OnColorPresetClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is ColorPresetVm p)
        {
            // The preset's Hex string is the command parameter.
            _vm.PickTextColorPresetCommand.Execute(p.Hex);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Accepts exactly one dropped path ending in .caldaza, in any letter case. Several files, or any
    /// other file, return null.
    /// </summary>
    private static string? ValraLinFrom(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return null;
        }

        // The pattern also rejects null or non-string-array data.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length == 1
            && paths[0].EndsWith(".caldaza", StringComparison.OrdinalIgnoreCase))
        {
            return paths[0];
        }

        return null;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo lpmi);

    /// <summary>
    /// These layouts mirror the Win32 MINMAXINFO, MONITORINFO, POINT and RECT structures field for
    /// field, so field order and types must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        public PointI Reserved;
        public PointI MaxSize;
        public PointI MaxPosition;
        public PointI MinTrackSize;
        public PointI MaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfo
    {
        public uint Size;
        public RectI Monitor;
        public RectI Work;
        public uint Flags;
    }

    private struct PointI
    {
        public int X;
        public int Y;
    }

    private struct RectI
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

public sealed class NullToCollapsedConverter : IValueConverter
{
    /// <summary>
    /// Collapses for null and for an empty string; anything else is Visible, including
    /// whitespace-only strings and zero.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null) { return Visibility.Collapsed; }
        if (value is string text && text.Length == 0) { return Visibility.Collapsed; }
        return Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
