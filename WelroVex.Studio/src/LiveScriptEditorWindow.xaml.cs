/*
 * Hosts the live script editor as a dialog over a shell view model and an editor view model. It
 * relays their events and property changes to the window's modal scrim, the preview video player
 * and the avatar picker. It turns user input into editor commands: clicks, Esc, wheel scrolling
 * and dragging library picks onto diagram lanes. Closing goes through a gate: the window cancels
 * the close until the editor asks to close or the user confirms. It then unsubscribes every
 * handler and resets any open overlays.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WelroVex.Studio.Controls;
using WelroVex.Studio.Services;
using WelroVex.Studio.ViewModels;
using MahApps.Metro.IconPacks;

namespace WelroVex.Studio;

public partial class LiveScriptEditorWindow : Window
{
    /// <summary>
    /// Set by OnAiBlockSizeChanged whenever the AI block is narrower than 720 pixels; default
    /// false.
    /// </summary>
    public static readonly DependencyProperty IsAiCompactProperty =
        DependencyProperty.Register(nameof(IsAiCompact), typeof(bool),
            typeof(LiveScriptEditorWindow), new PropertyMetadata(false));

    private readonly ShellViewModel _shell;
    private readonly ShellViewModel.LiveScriptEditorVm _editor;
    /// <summary>
    /// Gate for OnWindowClosing: while false the close is cancelled and routed through modals and
    /// confirmation; once true the next Closing runs Cleanup and proceeds.
    /// </summary>
    private bool _canClose;
    /// <summary>
    /// Mirrors the preview play state for the button icon; it changes only through SetPaused, not
    /// by reading the player.
    /// </summary>
    private bool _previewPaused;

    /// <summary>
    /// Short aliases for named XAML elements of the preview bar.
    /// </summary>
    private GaplessVideoPlayer Player => PreviewPlayer;
    private Button PlayPauseButton => PreviewPlayPauseButton;
    private PackIconMaterial PlayPauseIcon => PreviewPlayPauseIcon;
    private Button MuteButton => PreviewMuteButton;
    private PackIconMaterial MuteIcon => PreviewMuteIcon;

    public bool IsAiCompact
    {
        get => (bool)GetValue(IsAiCompactProperty);
        set => SetValue(IsAiCompactProperty, value);
    }

    /// <summary>
    /// InitializeComponent must run before the toast area, DataContext and scrim are touched, since
    /// those elements come from the markup; every subscription made here is removed again in
    /// Cleanup.
    /// </summary>
    public LiveScriptEditorWindow(ShellViewModel shell, ShellViewModel.LiveScriptEditorVm editor)
    {
        _shell = shell;
        _editor = editor;
        InitializeComponent();
        Notify.RegisterArea(this, ScriptToastArea.Name);
        DataContext = editor;
        GlobalModalScrim.DataContext = shell;
        // The preview starts muted when the editor is in lipsync mode.
        SetMuted(editor.IsLipsync);
        editor.CloseRequested += OnCloseRequested;
        editor.AvatarPickerRequested += OnAvatarPickerRequested;
        editor.PropertyChanged += OnEditorPropertyChanged;
        editor.PreviewRestartRequested += OnPreviewRestartRequested;
        shell.PropertyChanged += OnShellPropertyChanged;
        // Modal layer state is applied before the async load so the scrim matches the shell from
        // the first frame.
        Loaded += async (_, _) =>
        {
            UpdateModalLayer();
            await editor.LoadAsync();
        };
    }

    /// <summary>
    /// Raised by the editor; _canClose is set before DialogResult because assigning DialogResult
    /// closes the dialog and raises Closing, which must now let it through.
    /// </summary>
    private void OnCloseRequested(bool saved)
    {
        _canClose = true;
        DialogResult = saved;
    }

    /// <summary>
    /// e.Cancel is set before any await because the event reads it when this async void handler
    /// returns at its first await. After confirmation, DialogResult = false raises Closing again,
    /// which then passes the _canClose check.
    /// </summary>
    private async void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        if (_canClose) { Cleanup(); return; }
        e.Cancel = true;
        if (CloseTopModal()) return;
        if (!await _editor.ConfirmCloseAsync()) return;
        _canClose = true;
        DialogResult = false;
    }

    private void Cleanup()
    {
        _editor.CloseRequested -= OnCloseRequested;
        _editor.AvatarPickerRequested -= OnAvatarPickerRequested;
        _editor.PropertyChanged -= OnEditorPropertyChanged;
        _editor.PreviewRestartRequested -= OnPreviewRestartRequested;
        _shell.PropertyChanged -= OnShellPropertyChanged;
        _editor.StopAudio();
        StopPreview();
        // Overlay flags on the editor and shell are reset so none stays set after this window
        // closes.
        if (_editor.ShowPlayFlowGuide) _editor.ClosePlayFlowGuideCommand.Execute(null);
        if (_shell.ShowConfirmOverlay) _shell.ConfirmCancelCommand.Execute(null);
        if (_shell.ShowSessionProductLibrary) _shell.CloseSessionProductLibraryCommand.Execute(null);
        if (_shell.ShowCreateAvatarModal) _shell.CloseCreateAvatarModalCommand.Execute(null);
    }

    /// <summary>Esc — đóng modal tương ứng (ưu tiên modal trên cùng).</summary>
    private bool CloseTopModal()
    {
        // Checks run in priority order: play-flow guide, confirm overlay, product editor, session
        // library, create-avatar modal. Only the first open one is closed, and false means nothing
        // was open.
        if (_editor.ShowPlayFlowGuide)
        {
            _editor.ClosePlayFlowGuideCommand.Execute(null);
            return true;
        }
        if (_shell.ShowConfirmOverlay)
        {
            _shell.ConfirmCancelCommand.Execute(null);
            return true;
        }
        if (_shell.ShowProductEditor)
        {
            _shell.CloseProductEditorCommand.Execute(null);
            return true;
        }
        if (_shell.ShowSessionProductLibrary)
        {
            _shell.CloseSessionProductLibraryCommand.Execute(null);
            return true;
        }
        if (_shell.ShowCreateAvatarModal)
        {
            _shell.CloseCreateAvatarModalCommand.Execute(null);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only a click whose original source is the scrim Border itself closes the guide; clicks on
    /// its children fall through.
    /// </summary>
    private void OnPlayFlowScrimClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not Border source || !ReferenceEquals(source, sender)) return;
        _editor.ClosePlayFlowGuideCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// Marks card clicks handled so they do not bubble to the scrim handler.
    /// </summary>
    private void OnPlayFlowCardMouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    /// <summary>
    /// Esc closes the topmost modal first; only with no modal open does it trigger the editor's
    /// cancel.
    /// </summary>
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        if (CloseTopModal()) return;
        _editor.CancelCommand.Execute(null);
    }

    private void OnScrimClick(object sender, MouseButtonEventArgs e)
    {
        // Only clicks landing directly on the scrim count, and only the session product library
        // closes this way; other modals ignore scrim clicks.
        if (!ReferenceEquals(e.OriginalSource, GlobalModalScrim)) return;
        if (_shell.ShowSessionProductLibrary)
            _shell.CloseSessionProductLibraryCommand.Execute(null);
        e.Handled = true;
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Deferred through the dispatcher so the layer is recomputed after the current change has
        // finished propagating.
        if (e.PropertyName is nameof(ShellViewModel.ShowGlobalModalHost)
            or nameof(ShellViewModel.ShowConfirmOverlay)
            or nameof(ShellViewModel.ShowCreateAvatarModal)
            or nameof(ShellViewModel.ShowSessionProductLibrary)
            or nameof(ShellViewModel.ShowProductEditor))
            Dispatcher.BeginInvoke(UpdateModalLayer);
    }

    /// <summary>
    /// Visibility follows the shell's combined host flag. Opening the create-avatar modal pauses
    /// the preview. Focus moves into the scrim at Input priority while it is shown, and back to the
    /// window when it hides and nothing holds focus.
    /// </summary>
    private void UpdateModalLayer()
    {
        var visible = _shell.ShowLiveScriptWindowModalHost;
        GlobalModalScrim.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (_shell.ShowCreateAvatarModal) PausePreview();
        if (visible && !GlobalModalScrim.IsKeyboardFocusWithin)
            Dispatcher.BeginInvoke(new Func<bool>(() => GlobalModalScrim.Focus()), DispatcherPriority.Input);
        else if (!visible && Keyboard.FocusedElement == null)
            Focus();
    }

    private void OnEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of SelectedVideo reloads the preview.
        if (e.PropertyName == nameof(ShellViewModel.LiveScriptEditorVm.SelectedVideo))
            Dispatcher.BeginInvoke(SyncPreview);
    }

    /// <summary>
    /// A null, blank or missing path stops playback. Otherwise the clip opens and the following
    /// play-all clip is preloaded in video mode. Any exception from the player also ends in
    /// StopPreview.
    /// </summary>
    private void SyncPreview()
    {
        var path = _editor.SelectedVideo?.Path;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            StopPreview();
            return;
        }
        try
        {
            Player.Open(new Uri(path, UriKind.Absolute));
            var nextPath = _editor.IsVideo ? _editor.PeekPlayAllVideo()?.Path : null;
            // Preload receives null when not in video mode or when the next path is blank or
            // absent on disk.
            Player.Preload(!string.IsNullOrWhiteSpace(nextPath) && File.Exists(nextPath)
                ? new Uri(nextPath, UriKind.Absolute)
                : null);
            // A newly opened clip always counts as playing, resetting the icon.
            SetPaused(false);
        }
        catch
        {
            StopPreview();
        }
    }

    private void StopPreview()
    {
        // Failures are swallowed so Cleanup and SyncPreview can continue.
        try { Player.Stop(); } catch { /* ignore */ }
    }

    private void PausePreview()
    {
        // No-op with no source loaded or when already paused, so the flag and icon stay in step.
        if (Player.Source == null || _previewPaused) return;
        try { Player.Pause(); } catch { /* ignore */ }
        SetPaused(true);
    }

    private void OnPreviewRestartRequested()
    {
        Dispatcher.BeginInvoke(SyncPreview);
    }

    private void OnPreviewEnded(object sender, RoutedEventArgs e)
    {
        // In video mode a non-null next video means the selection moves on; otherwise the current
        // clip restarts and loops.
        if (_editor.IsVideo && _editor.NextPlayAllVideo() != null) return;
        try { Player.Restart(); } catch { /* ignore */ }
    }

    /// <summary>
    /// Updates only the flag, icon and tooltip; callers drive the player themselves.
    /// </summary>
    private void SetPaused(bool paused)
    {
        _previewPaused = paused;
        PlayPauseIcon.Kind = paused ? PackIconMaterialKind.Play : PackIconMaterialKind.Pause;
        PlayPauseButton.ToolTip = paused ? "Phát" : "Tạm dừng";
    }

    /// <summary>
    /// Unlike SetPaused, this sets the player's mute state as well as the icon and tooltip.
    /// </summary>
    private void SetMuted(bool muted)
    {
        Player.IsMuted = muted;
        MuteIcon.Kind = muted ? PackIconMaterialKind.VolumeOff : PackIconMaterialKind.VolumeHigh;
        MuteButton.ToolTip = muted ? "Bật tiếng" : "Tắt tiếng";
    }

    private void OnPreviewPlayPauseClick(object sender, RoutedEventArgs e)
    {
        if (Player.Source == null) return;
        try
        {
            // The toggle follows _previewPaused, and the flag flips only if Play or Pause did not
            // throw.
            if (_previewPaused) Player.Play();
            else Player.Pause();
            SetPaused(!_previewPaused);
        }
        catch { /* ignore */ }
    }

    private void OnPreviewMuteClick(object sender, RoutedEventArgs e) => SetMuted(!Player.IsMuted);

    private void OnVideoTileClick(object sender, MouseButtonEventArgs e)
    {
        // The tile's Tag carries the media item; other senders or tags are ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not CreateAvatarMediaItemVm m) return;
        _editor.SelectVideoCommand.Execute(m);
        e.Handled = true;
    }

    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Responsive: < 1440px → chật hơn
        var narrow = e.NewSize.Width < 1440;
        AvatarColumn.Width = new GridLength(narrow ? 208 : 232);
        VideoSide.Width = narrow ? 320 : 360;
    }

    private async void OnAvatarSelectChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also fires when bindings update the ComboBox. Only selections made
        // while the dropdown is open or the box has keyboard focus count. Picking the current key
        // again is skipped.
        if (sender is not ComboBox cb || cb.SelectedItem is not LiveScriptAvatarChoiceVm choice) return;
        if (!cb.IsDropDownOpen && !cb.IsKeyboardFocusWithin) return;
        if (choice.SelectKey == _editor.AvatarSelectKey) return;
        await _editor.PickAvatarFromSelectAsync(choice);
    }

    private void OnLivePriceLostFocus(object sender, RoutedEventArgs e)
    {
        // The price group comes from the field's Tag and is normalized when the user leaves the
        // field.
        if (sender is FrameworkElement fe && fe.Tag is AvatarProductGroupVm group)
            _editor.NormalizeLivePriceCommand.Execute(group);
    }

    private void OnAiBlockSizeChanged(object sender, SizeChangedEventArgs e) =>
        IsAiCompact = e.NewSize.Width < 720;

    private void OnVideoRowClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside a button in the row are left to that button instead of opening the detail
        // view.
        if (e.OriginalSource is DependencyObject d && FindAncestor<ButtonBase>(d) != null) return;
        if (sender is not FrameworkElement fe || fe.Tag is not CreateAvatarMediaItemVm m) return;
        _editor.ShowVideoDetailCommand.Execute(m);
        e.Handled = true;
    }

    /// <summary>
    /// Drag state: recorded on mouse down and consumed by the first move that starts a drag.
    /// </summary>
    private Point _libraryDragStart;
    private DiagramPickVm? _libraryDragPick;
    /// <summary>
    /// Data format name shared by the drag source and the lane drop handlers.
    /// </summary>
    private const string PickFormat = "WelroVex.DiagramPick";

    private void OnLibraryTileMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject d && FindAncestor<ButtonBase>(d) != null) return;
        _libraryDragStart = e.GetPosition(this);
        _libraryDragPick = (sender as FrameworkElement)?.Tag as DiagramPickVm;
    }

    private void OnLibraryTileMouseMove(object sender, MouseEventArgs e)
    {
        // A drag needs the left button held, a pending pick and an editable script. It starts once
        // movement passes either system threshold. With both thresholds at 4 pixels, (3, 2) waits
        // and (5, 0) starts.
        if (e.LeftButton != MouseButtonState.Pressed || _libraryDragPick is not { } pick || !_editor.CanEdit) return;
        var d = e.GetPosition(this) - _libraryDragStart;
        if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // The pick is cleared first because DoDragDrop blocks until the drop ends; later moves
        // then cannot start a second drag.
        _libraryDragPick = null;
        DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(PickFormat, pick), DragDropEffects.Copy);
    }

    /// <summary>
    /// Returns the target lane only when the data carries a pick, the sender's Tag is a lane and
    /// that lane accepts additions.
    /// </summary>
    private static DiagramLaneVm? DropLane(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(PickFormat)) return null;
        if (sender is not FrameworkElement fe || fe.Tag is not DiagramLaneVm lane || !lane.CanAdd) return null;
        return lane;
    }

    private void OnLaneDragEnter(object sender, DragEventArgs e)
    {
        // Highlight shown only for valid lanes; OnLaneDragLeave and OnLaneDrop reset it to
        // transparent.
        if (DropLane(sender, e) != null && sender is Border b)
            b.Background = (Brush)FindResource("Brush.AccentSoft");
    }

    private void OnLaneDragOver(object sender, DragEventArgs e)
    {
        // None makes the cursor show that the drop is refused.
        e.Effects = DropLane(sender, e) != null ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnLaneDragLeave(object sender, DragEventArgs e)
    {
        if (sender is Border b) b.Background = Brushes.Transparent;
    }

    private async void OnLaneDrop(object sender, DragEventArgs e)
    {
        if (sender is Border b) b.Background = Brushes.Transparent;
        if (DropLane(sender, e) is not { } lane
            || e.Data.GetData(PickFormat) is not DiagramPickVm pick) return;
        e.Handled = true;
        await _editor.DropOnLaneAsync(lane, pick);
    }

    private void OnAvatarPickerRequested()
    {
        // Focusing before opening also lets OnAvatarSelectChanged accept the pick, since keyboard
        // focus is then within the box.
        Dispatcher.BeginInvoke(() =>
        {
            if (AvatarSelect.IsDropDownOpen || !AvatarSelect.IsEnabled) return;
            AvatarSelect.Focus();
            AvatarSelect.IsDropDownOpen = true;
        }, DispatcherPriority.Input);
    }

    private void OnStripPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer strip) return;
        // With Shift, one wheel notch of delta 120 moves the strip 120 units left; without Shift
        // the wheel scrolls the product list vertically instead. The event is marked handled so
        // the strip itself does not scroll.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            strip.ScrollToHorizontalOffset(strip.HorizontalOffset - e.Delta);
        else
            ProductScroll.ScrollToVerticalOffset(ProductScroll.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Starts with the element itself. It climbs visual parents for Visual and Visual3D nodes and
    /// logical parents for others such as text content, and returns null when no ancestor matches.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T t) return t;
            current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }
}
