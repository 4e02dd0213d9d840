/*
 * Drives a modal that previews the selected avatar video with play, pause and mute, and lets the
 * user reorder video tiles within and between product groups by drag and drop. On Loaded it caches
 * the ShellViewModel and listens to its PropertyChanged. Changes to the selected video, the modal
 * flag or the preview epoch queue SyncVideoPlayer and FitAvatarPreviewFrame through the
 * Dispatcher. Unloaded detaches and stops playback. Reordering runs in steps: mouse down records
 * the tile and start point, and mouse move starts a drag past the system threshold. Drag-over
 * marks a drop side, and a drop asks the view model to move the item.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Controls;

public partial class CreateAvatarModal : UserControl
{
    /// <summary>
    /// Captured on Loaded so Unloaded unsubscribes from the same instance even if DataContext
    /// changed since; the Vm property instead reads DataContext live.
    /// </summary>
    private ShellViewModel? _vm;
    /// <summary>
    /// Tracks the play/pause button state; SyncVideoPlayer resets it to false each time a clip is
    /// opened.
    /// </summary>
    private bool _previewPaused;

    public CreateAvatarModal()
    {
        InitializeComponent();
        if (RenderOptions.ProcessRenderMode == System.Windows.Interop.RenderMode.SoftwareOnly)
            ShadowCard.Visibility = Visibility.Collapsed;

        // Playback depends on IsVisible, so showing or hiding the control starts or stops the
        // video.
        IsVisibleChanged += (_, _) => SyncVideoPlayer();
    }

    private ShellViewModel? Vm => DataContext as ShellViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _vm = Vm;
        if (_vm is not null)
            _vm.PropertyChanged += OnVmPropertyChanged;
        SyncVideoPlayer();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_vm is not null)
            _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = null;
        StopVideo();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShellViewModel.SelectedAvatarVideo)
            or nameof(ShellViewModel.ShowCreateAvatarModal))
        {
            // BeginInvoke defers the work until the current change notification has finished and
            // runs it on the UI thread.
            Dispatcher.BeginInvoke(new Action(SyncVideoPlayer));
        }

        if (e.PropertyName is nameof(ShellViewModel.SelectedAvatarVideo)
            or nameof(ShellViewModel.CreateAvatarPreviewEpoch))
        {
            Dispatcher.BeginInvoke(new Action(FitAvatarPreviewFrame));
        }
    }

    private GaplessVideoPlayer ActivePlayer => AvatarVideoPlayer;

    private void SyncVideoPlayer()
    {
        var vm = _vm;
        // The path stays null unless the modal flag is set and the control is visible, which
        // routes every hidden or closed case to StopVideo.
        var path = vm is { ShowCreateAvatarModal: true } && IsVisible
            ? vm.SelectedAvatarVideo?.Path
            : null;

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            StopVideo();
            return;
        }

        var player = ActivePlayer;
        try
        {
            player.Open(new Uri(path, UriKind.Absolute));
            var nextPath = _vm?.PeekAvatarPlayAllNext()?.Path;
            // Null is passed when there is no next clip or its file is missing.
            player.Preload(!string.IsNullOrWhiteSpace(nextPath) && File.Exists(nextPath)
                ? new Uri(nextPath, UriKind.Absolute)
                : null);
            SetPreviewPaused(false);
        }
        catch
        {
            // Any failure opening the clip stops the player instead of propagating.
            StopVideo();
        }
    }

    private void SetPreviewPaused(bool paused)
    {
        _previewPaused = paused;
        PreviewPlayPauseIcon.Kind = paused ? MahApps.Metro.IconPacks.PackIconMaterialKind.Play : MahApps.Metro.IconPacks.PackIconMaterialKind.Pause;
        PreviewPlayPauseButton.ToolTip = paused ? "Phát" : "Tạm dừng";
    }

    private void OnPreviewPlayPauseClick(object sender, RoutedEventArgs e)
    {
        // With no source there is nothing to toggle, and the icon is left unchanged.
        if (AvatarVideoPlayer.Source is null)
            return;

        try
        {
            if (_previewPaused)
                AvatarVideoPlayer.Play();
            else
                AvatarVideoPlayer.Pause();

            // The state flips only after Play or Pause returns; if either throws, the icon keeps
            // its old state.
            SetPreviewPaused(!_previewPaused);
        }
        catch
        {
        }
    }

    private void OnPreviewMuteClick(object sender, RoutedEventArgs e)
    {
        var muted = !AvatarVideoPlayer.IsMuted;
        AvatarVideoPlayer.IsMuted = muted;
        PreviewMuteIcon.Kind = muted ? MahApps.Metro.IconPacks.PackIconMaterialKind.VolumeOff : MahApps.Metro.IconPacks.PackIconMaterialKind.VolumeHigh;
        PreviewMuteButton.ToolTip = muted ? "Bật tiếng" : "Tắt tiếng";
    }

    private void StopVideo()
    {
        StopPlayer(AvatarVideoPlayer);
    }

    private static void StopPlayer(GaplessVideoPlayer player)
    {
        try
        {
            player.Stop();
        }
        catch
        {
        }
    }

    private void OnVideoEnded(object sender, RoutedEventArgs e)
    {
        if (sender is not GaplessVideoPlayer player)
            return;

        // A finished clip advances the playlist; otherwise it loops.
        if (player == AvatarVideoPlayer && _vm?.AdvanceAvatarPlayAll() == true)
            return;

        try
        {
            // Restart replays the same clip when the playlist did not advance.
            player.Restart();
        }
        catch
        {
        }
    }

    private void OnAvatarPreviewAreaSizeChanged(object sender, SizeChangedEventArgs e) => FitAvatarPreviewFrame();

    /// <summary>
    /// Example: area 400x600 at 0.5625 gives frameW = min(400, 337.5) = 337.5, so the frame is 337
    /// wide and floor(600) = 600 tall. Area 300x800 gives width 300 and height floor(533.3) = 533.
    /// </summary>
    private void FitAvatarPreviewFrame()
    {
        var areaW = AvatarPreviewArea.ActualWidth;
        var areaH = AvatarPreviewArea.ActualHeight;
        if (areaW < 1 || areaH < 1)
            return;

        // Phone frame matches the clip's true aspect so the video fills it
        // edge to edge (no bars); fall back to canonical 9:16.
        double aspect = 0.5625;
        var clip = _vm?.SelectedAvatarVideo;
        // The > 0.01 test treats zero or unset ratios as missing.
        if (clip is { AspectRatio: > 0.01 })
            aspect = clip.AspectRatio;
        else if (_vm is { CreateAvatarCanonicalAspect: > 0.01 })
            aspect = _vm.CreateAvatarCanonicalAspect;

        var frameW = Math.Min(areaW, areaH * aspect);
        AvatarPreviewFrame.Width = Math.Floor(frameW);
        AvatarPreviewFrame.Height = Math.Floor(frameW / aspect);
    }

    private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marking presses inside the card handled stops them from bubbling to ancestor handlers.
        e.Handled = true;
    }

    private void OnPosterClick(object sender, MouseButtonEventArgs e)
    {
        // Poster picking is ignored while a creation is busy or in detail mode.
        if (Vm is null || Vm.CreateAvatarBusy || Vm.IsCreateAvatarDetailMode)
            return;

        Vm.PickCreateAvatarPosterCommand.Execute(null);
        e.Handled = true;
    }

    private void OnGroupClick(object sender, MouseButtonEventArgs e)
    {
        // Presses that began on a button inside the tile are left for that button.
        if (FromButton(e)) return;
        if (sender is not FrameworkElement { Tag: AvatarProductGroupVm g } || Vm is null) return;
        Vm.SelectAvatarGroupCommand.Execute(g);
        e.Handled = true;
    }

    private void OnVideoTileClick(object sender, MouseButtonEventArgs e)
    {
        if (FromButton(e)) return;
        if (sender is not FrameworkElement { Tag: CreateAvatarMediaItemVm item } || Vm is null) return;
        Vm.SelectAvatarVideoCommand.Execute(item);
        e.Handled = true;
    }

    private void OnGroupDragLeave(object sender, DragEventArgs e)
    {
        if (sender is FrameworkElement { Tag: AvatarProductGroupVm g })
            g.IsDropTarget = false;
    }

    // Inter-line reorder: drag a small video tile across a line row and
    // release onto it; the marker shows which side the tile will land on.
    private const string ReorderVideoFormat = "WelroVex.AvatarVideoReorder";
    /// <summary>
    /// Recorded in this control's coordinates, so the drag threshold is measured the same way in
    /// OnProductVideoMouseMove.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Non-null only between a qualifying mouse down and the start of the drag.
    /// </summary>
    private CreateAvatarMediaItemVm? _reorderVideo;

    private void ClearDropTargets()
    {
        if (Vm is null) return;
        foreach (var g in Vm.AvatarProductGroups)
        {
            g.IsDropTarget = false;
            foreach (var v in g.Videos)
                v.DropSide = 0;
        }
    }

    private void OnProductVideoMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared first so a press that fails the checks below cannot leave a stale pending drag.
        _reorderVideo = null;
        if (FromButton(e)) return;
        if (sender is not FrameworkElement { Tag: CreateAvatarMediaItemVm item }) return;
        if (Vm is not { CanReorderAvatarVideos: true }) return;
        _reorderVideo = item;
        _dragStart = e.GetPosition(this);
    }

    private void OnProductVideoMouseMove(object sender, MouseEventArgs e)
    {
        // Releasing the left button cancels the pending drag.
        if (e.LeftButton != MouseButtonState.Pressed)
            _reorderVideo = null;
        // ReferenceEquals ensures the move comes from the same tile that was pressed.
        if (_reorderVideo is null || sender is not FrameworkElement fe || !ReferenceEquals(fe.Tag, _reorderVideo))
            return;

        var delta = e.GetPosition(this) - _dragStart;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        var item = _reorderVideo;
        // Cleared before DoDragDrop, which blocks until the drag ends. ClearDropTargets afterwards
        // removes the markers whether the tile was dropped or cancelled.
        _reorderVideo = null;
        DragDrop.DoDragDrop(fe, new DataObject(ReorderVideoFormat, item), DragDropEffects.Move);
        ClearDropTargets();
    }

    /// <summary>
    /// Drags carrying other data formats yield null, so those handlers refuse them.
    /// </summary>
    private static CreateAvatarMediaItemVm? ReorderedVideo(DragEventArgs e) =>
        e.Data.GetDataPresent(ReorderVideoFormat)
            ? e.Data.GetData(ReorderVideoFormat) as CreateAvatarMediaItemVm
            : null;

    private void OnProductVideoDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement fe || fe.Tag is not CreateAvatarMediaItemVm target
            || ReorderedVideo(e) is not { } item || item == target)
        {
            e.Effects = DragDropEffects.None;
            return;
        }

        e.Effects = DragDropEffects.Move;
        // The left half of the tile gives -1 and the right half +1: on a 120-wide tile, X = 50
        // gives -1.
        var side = e.GetPosition(fe).X < fe.ActualWidth / 2 ? -1 : +1;
        // Unchanged sides return early, so ClearDropTargets runs only when the marker actually
        // moves.
        if (target.DropSide == side)
            return;
        ClearDropTargets();
        target.DropSide = side;
    }

    private void OnProductVideoDragLeave(object sender, DragEventArgs e)
    {
        if (sender is FrameworkElement { Tag: CreateAvatarMediaItemVm target })
            target.DropSide = 0;
    }

    private void OnProductVideoDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (Vm is null || sender is not FrameworkElement { Tag: CreateAvatarMediaItemVm target }
            || ReorderedVideo(e) is not { } item)
            return;
        // The side is read before ClearDropTargets resets it to 0.
        var side = target.DropSide;
        ClearDropTargets();

        var group = Vm.AvatarProductGroups.FirstOrDefault(g => g.Videos.Contains(target));
        if (group is null || item == target)
            return;
        // Insertion index: a target at index 2 with side +1 gives 3; side -1 or 0 gives 2. The
        // index is taken before the item leaves its current position.
        Vm.MoveAvatarVideo(item, group, group.Videos.IndexOf(target) + (side >= 0 ? 1 : 0));
    }

    private void OnProductRowDragOver(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var group = (sender as FrameworkElement)?.Tag as AvatarProductGroupVm;
        // Only drags in the reorder format highlight the row.
        var ok = group is not null && ReorderedVideo(e) is not null;
        e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
        if (ok)
            group!.IsDropTarget = true;
    }

    private void OnProductRowDrop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (Vm is null || sender is not FrameworkElement { Tag: AvatarProductGroupVm group })
            return;
        ClearDropTargets();
        if (ReorderedVideo(e) is { } item)
            Vm.MoveAvatarVideo(item, group, group.Videos.Count);
    }

    private void OnStripPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer hScroll)
            return;
        // Shift plus the wheel scrolls the strip horizontally. Otherwise the wheel is forwarded to
        // the outer vertical scroller, so the strip does not swallow it. A negative Delta moves
        // the content forward.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            hScroll.ScrollToHorizontalOffset(hScroll.HorizontalOffset - e.Delta);
        else
            AvatarProductScroll.ScrollToVerticalOffset(AvatarProductScroll.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void OnBodySizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 1240 pixels, both side columns shrink to fixed narrower widths.
        var narrow = e.NewSize.Width < 1240;
        InfoColumn.Width = new GridLength(narrow ? 268 : 300);
        PreviewColumn.Width = new GridLength(narrow ? 320 : 400);
    }

    private void OnScriptLineClick(object sender, MouseButtonEventArgs e)
    {
        if (FromButton(e)) return;
        if (sender is not FrameworkElement { Tag: AvatarScriptLineVm line } || Vm is null) return;
        Vm.SelectAvatarScriptLineCommand.Execute(line);
        e.Handled = true;
    }

    private void OnVoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox combo || Vm is null) return;
        // A selection that is null or not a HomeVoiceSampleVm passes null to the command.
        Vm.SelectCreateAvatarVoiceCommand.Execute(combo.SelectedItem as HomeVoiceSampleVm);
    }

    private static bool FromButton(MouseButtonEventArgs e)
        => e.OriginalSource is DependencyObject src && FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(src) is not null;

    /// <summary>
    /// Visual parents are followed for Visual and Visual3D nodes, and logical parents for anything
    /// else. This covers sources such as a Run inside a TextBlock.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T typed) return typed;
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }
}
