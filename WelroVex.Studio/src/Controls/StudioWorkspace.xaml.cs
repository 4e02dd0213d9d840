/*
 * Code-behind for the live-streaming workspace. It sizes the grid columns and rows from the root's
 * size, switches the right column between its layer and comment cards, and forwards the preview
 * surface's events to the ShellViewModel, which becomes `_vm` the first time the DataContext is
 * one. Window-level key handling moves or deletes the selected scene layer. The layer list is
 * reordered by drag and drop, using start and source fields shared between mouse-down, mouse-move
 * and click. Clicks outside text boxes clear keyboard focus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Controls;

/// <summary>
/// 直播简化主工作区：无 Tab，状态栏直达各功能。
/// 区域：左列（直播预览 / 音频 / 场景 / 关联）· 中列（场景 Tab + 产品列表或设置）· 右列（商品外观摘要 / 直播工具 / 场景图层 / 实时动态）· 底部（播放列表 + 最近动态）。
/// 初始化期望：<see cref="DataContext"/> 即为 <see cref="ShellViewModel"/>（由 MainWindow 保证）。
/// </summary>
public partial class StudioWorkspace : UserControl
{
    // 鼠标按下后的拖动判定阈值（像素）。
    private const double SceneLayerDragThresholdPx = 6.0;

    /// <summary>
    /// Cached view model; stays null until TryWirePreview sees a ShellViewModel DataContext, and is
    /// never replaced afterwards.
    /// </summary>
    private ShellViewModel? _vm;
    /// <summary>
    /// Set only at the end of TryWirePreview, so the preview events are subscribed at most once.
    /// </summary>
    private bool _previewWired;
    /// <summary>
    /// Window-relative point of a pending layer-row press; null when no drag is pending.
    /// </summary>
    private Point? _sceneLayerDragStart;
    /// <summary>
    /// Layer under the pending press; cleared together with the start point.
    /// </summary>
    private SceneLayerVm? _sceneLayerDragSource;
    /// <summary>
    /// Window whose PreviewKeyDown is subscribed, kept so a move to another window can unsubscribe
    /// the old one.
    /// </summary>
    private Window? _keyWindow;

    /// <summary>右列图层 / 评论卡片被收起时的收拢高度（px）。</summary>
    private const double CollapsedCardHeight = 54.0;
    /// <summary>
    /// Ensures the RightPanelExpanded listener is attached only once across repeated Loaded events.
    /// </summary>
    private bool _expandWired;
    private ScrollViewer? _commentFeedScroll;
    private TextBox? _commentComposer;

    public StudioWorkspace()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Registered with handledEventsToo set to true, so the focus-clearing check runs even when
        // a child control has already handled the press.
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseDownOutsideTextBox), true);
        // Wiring can happen on Loaded or later, whichever comes first with a ShellViewModel
        // DataContext.
        DataContextChanged += (_, _) => TryWirePreview();
    }

    /// <summary>
    /// Before wiring, this falls back to reading the DataContext on every access.
    /// </summary>
    private ShellViewModel? Vm => _vm ?? DataContext as ShellViewModel;

    private void OnPreviewMouseDownOutsideTextBox(object sender, MouseButtonEventArgs e)
    {
        // Nothing to do unless a text box currently holds keyboard focus.
        if (Keyboard.FocusedElement is not System.Windows.Controls.Primitives.TextBoxBase focusedBox)
        {
            return;
        }

        var source = e.OriginalSource as DependencyObject;
        // Walks from the hit element up to the root. A press inside any text box or ComboBox keeps
        // the current focus.
        while (source is not null)
        {
            if (source is System.Windows.Controls.Primitives.TextBoxBase or ComboBox)
            {
                return;
            }

            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so content elements use
            // their logical parent instead.
            source = source is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }

        // Clears the logical focus in the box's focus scope as well as keyboard focus, so the box
        // does not regain focus when its scope is reactivated.
        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(focusedBox), null);
        Keyboard.ClearFocus();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        TryWirePreview();
        // The listener captures the view model present at this load.
        if (Vm is { } vmRef && !_expandWired)
        {
            _expandWired = true;
            vmRef.PropertyChanged += (_, a) =>
            {
                if (a.PropertyName == nameof(ShellViewModel.RightPanelExpanded)) ApplyRightPanelExpand(vmRef.RightPanelExpanded);
            };
            // Applies the current value immediately, because the listener only fires on later
            // changes.
            ApplyRightPanelExpand(vmRef.RightPanelExpanded);
        }

        // 仅当所在窗口变更时重订阅，避免重复注册。
        var window = Window.GetWindow(this);
        // Also true when both are null, so Loaded firing again in the same window changes nothing.
        if (window == _keyWindow) return;
        if (_keyWindow is not null) _keyWindow.PreviewKeyDown -= OnWindowPreviewKeyDown;
        _keyWindow = window;
        if (_keyWindow is not null) _keyWindow.PreviewKeyDown += OnWindowPreviewKeyDown;
    }

    // ---- 直播工作台布局（逛一逛风格）：窗宽足够时用常驻列，否则 UI 跟随窗口 ----

    private void OnLiveRootSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Example: a width of 1600 gives 1616 > 1536, so the sides are 360 and 380. Then bc =
        // 1600−360−380−12 = 848, which is the "medium" tier. The chip row is 848−240−8−8−220 =
        // 372, below 620, so the full chips are hidden.
        double w = LiveRoot.ActualWidth;
        // Skips the zero width reported before layout has run.
        if (w <= 0) return;
        bool narrowSides = w + 16 <= 1536;
        int leftW = narrowSides ? 300 : 360;
        int rightW = narrowSides ? 340 : 380;
        ColLeft.Width = new GridLength(leftW);
        ColRight.Width = new GridLength(rightW);
        // The bottom row is 260 when ActualHeight+16 reaches 860, otherwise 220.
        RowBottom.Height = new GridLength(LiveRoot.ActualHeight + 16 >= 860 ? 260 : 220);

        // Width left for the bottom centre band after both side columns and a 12 px allowance.
        double bc = w - leftW - rightW - 12;
        string tier = bc >= 1020 ? "wide" : bc >= 800 ? "medium" : "narrow";
        var (pl, gap, ac) = tier switch
        {
            "wide" => (320.0, 8.0, 320.0),
            "medium" => (240.0, 8.0, 220.0),
            _ => (260.0, 0.0, 0.0),
        };
        BcPlaylist.Width = new GridLength(pl);
        BcGap.Width = new GridLength(gap);
        BcActivity.Width = new GridLength(ac);
        if (Vm is { } vm)
        {
            // Writes only on change, so repeated resizes within one tier do not reassign the
            // property.
            if (vm.LiveLayoutTier != tier) vm.LiveLayoutTier = tier;
            double chipRow = bc - pl - 8 - gap - ac;
            vm.ShowHubFullChips = chipRow >= 620;
        }
    }

    /// <summary>右侧“图层 / 评论”卡片手风琴展开：""=两张卡片各按内容（收起一方让另一方自然占满），
    /// "layer" = 图层列表占满可用高度，"comment" = 实时评论占满。被展开一方由 ScrollViewer 承载滚动。</summary>
    private void ApplyRightPanelExpand(string panel)
    {
        // Any value other than "layer" or "comment" behaves like "": both rows are star-sized with
        // minimums of 200 and 160, and neither card is capped.
        RowLayerPanel.Height = panel == "comment" ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        RowLayerPanel.MinHeight = panel == "comment" ? 0 : 200;
        RowCommentPanel.Height = panel == "layer" ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        RowCommentPanel.MinHeight = panel == "layer" ? 0 : 160;
        LayerCard.MaxHeight = panel == "comment" ? CollapsedCardHeight : double.PositiveInfinity;
        CommentCard.MaxHeight = panel == "layer" ? CollapsedCardHeight : double.PositiveInfinity;
        // 被收起的卡片贴顶，避免在占满的行里被拉伸；展开的那张撑满自己的行
        LayerCard.VerticalAlignment = panel == "comment" ? VerticalAlignment.Top : VerticalAlignment.Stretch;
        CommentCard.VerticalAlignment = panel == "layer" ? VerticalAlignment.Top : VerticalAlignment.Stretch;
    }

    /// <summary>键盘快捷键一律仅作用于「画面」标签正在预览/下发的直播场景里的图层（入口即校验 <see cref="ShellViewModel.SelectedSceneLayer"/>
    /// 来自正在预览的场景）。素材库、场景库等其它标签上的画面本来就不属于「直播场景」，绝不响应。</summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The handler lives on the window, so it must ignore keys while this workspace is hidden.
        if (!IsVisible || Vm is null) return;
        // Esc：取消进行中的拖拽/缩放/旋转（预览内部订阅实时状态）；未处理则继续冒泡给其他 Esc 绑定
        if (e.Key == Key.Escape && PreviewSurface.CancelActiveTransform())
        {
            e.Handled = true;
            return;
        }
        var vm = Vm;
        if (vm.SelectedSceneLayer is null) return; // 未选中正在预览场景里的图层，键盘不起作用
        // 模态/弹窗/编辑器打开时不响应
        if (vm.ShowBusyOverlay || vm.ShowConfirmOverlay || vm.ShowLibraryPicker || vm.ShowAvatarPickerModal ||
            vm.ShowCreateAvatarModal || vm.ShowContactModal || vm.ShowDevicePickerModal || vm.ShowProductEditor ||
            vm.ShowProductImport || vm.ShowLiveScriptPicker || vm.ShowSessionProductLibrary || vm.ShowQuickSession) return;
        // 文本输入 / 选项 / 滑块获得焦点时（含可编辑下拉内部 TextBox）让出按键，避免干扰正在输入
        var focused = Keyboard.FocusedElement;
        // A non-editable ComboBox is not treated as input, so arrow keys still move the layer
        // while one has focus.
        bool isInputFocus = focused is System.Windows.Controls.Primitives.TextBoxBase ||
                            focused is System.Windows.Controls.PasswordBox ||
                            focused is System.Windows.Controls.ComboBoxItem ||
                            focused is System.Windows.Controls.Slider ||
                            (focused is ComboBox fcb && fcb.IsEditable);
        if (isInputFocus) return;

        // 有 Ctrl/Alt 则为软件全局组合键，让出处理
        var mods = Keyboard.Modifiers;
        if (mods.HasFlag(ModifierKeys.Control) || mods.HasFlag(ModifierKeys.Alt)) return;
        // 方向键 1%；Shift 为 10% 粗调。
        int p = mods.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        switch (e.Key)
        {
            case Key.Left:
                // Handled follows NudgeSelected's result, so an arrow key it does not use keeps
                // routing to other handlers.
                e.Handled = PreviewSurface.NudgeSelected(-p, 0);
                break;
            case Key.Right:
                e.Handled = PreviewSurface.NudgeSelected(p, 0);
                break;
            case Key.Up:
                e.Handled = PreviewSurface.NudgeSelected(0, -p);
                break;
            case Key.Down:
                e.Handled = PreviewSurface.NudgeSelected(0, p);
                break;
            // Delete is marked handled even when the command cannot run, so it goes no further
            // while a layer is selected.
            case Key.Delete:
                if (vm.RemoveSelectedLayerCommand.CanExecute(null))
                    vm.RemoveSelectedLayerCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Stored so the focus request wired in TryWirePreview can reach the composer.
    /// </summary>
    private void OnCommentComposerLoaded(object sender, RoutedEventArgs e) => _commentComposer = sender as TextBox;

    private void OnCommentFeedScrollLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        _commentFeedScroll = sv;
        // Assigned here as well as in TryWirePreview, in case wiring ran before this scroll viewer
        // loaded.
        if (Vm is { } vm) vm.RequestScrollCommentFeedToTop = ScrollCommentFeedToTop;
    }

    private void OnCommentFeedScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        // Anything within 8 px of the top counts as "at top".
        Vm?.NotifyCommentFeedScrollPosition(sv.VerticalOffset <= 8);
    }

    private void ScrollCommentFeedToTop()
    {
        // Reports the top position directly, because ScrollChanged does not fire if the offset is
        // already 0.
        _commentFeedScroll?.ScrollToVerticalOffset(0);
        Vm?.NotifyCommentFeedScrollPosition(true);
    }

    private void OnHorizontalListMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Without horizontal overflow the event is left unhandled, so normal vertical wheel
        // scrolling continues.
        if (sender is not ScrollViewer sv || sv.ScrollableWidth <= 0) return;
        // Wheel up gives a positive Delta, which scrolls left. For example, an offset of 300 with
        // Delta 120 becomes 180.
        sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    private void OnStudioBoundAvatarThumbClick(object sender, MouseButtonEventArgs e)
    {
        Vm?.SelectAvatarSceneLayer();
        e.Handled = true;
    }

    private void TryWirePreview()
    {
        if (_previewWired) return;
        if (DataContext is not ShellViewModel vm) return;
        _vm = vm;
        // Passes whether Ctrl is held at click time, the same flag the layer-list click passes.
        PreviewSurface.OverlayClicked += layer => vm.ClickSceneLayer(layer, Keyboard.Modifiers.HasFlag(ModifierKeys.Control), fromPreview: true);
        PreviewSurface.EmptyAreaClicked += () => vm.SelectSceneLayer(null);
        PreviewSurface.LayersClampedToBoard += () => vm.SyncEditorNormsAfterBoardClamp();
        PreviewSurface.LayerTransformBegan += isResize => vm.BeginGroupDragCapture(null, isResize);
        // Each transform frame redraws sibling boxes from LayerFollowers; the commit handler
        // passes null to clear them.
        PreviewSurface.LayerTransformFrame += () =>
        {
            vm.NotifyGroupDragFrame();
            PreviewSurface.RefreshSiblingLayerBoxes(vm.LayerFollowers);
        };
        PreviewSurface.LayerTransformLive += () => vm.NotifyLayerTransformLive();
        PreviewSurface.LayerTransformCommitted += () =>
        {
            vm.CommitLayerTransform();
            PreviewSurface.RefreshSiblingLayerBoxes(null);
        };
        PreviewSurface.LayerOrderRequested += action => vm.ReorderSelectedLayerAsync(action);
        PreviewSurface.LayerTurnLive += (layer, degrees) => vm.NotifyLayerTurnLive(layer, degrees);
        PreviewSurface.LayerTurnCommitted += layer => vm.CommitLayerTurn(layer);
        vm.RequestPreviewLayerChromeRefresh = () => PreviewSurface.RefreshOverlayChrome();
        vm.RequestScrollCommentFeedToTop = ScrollCommentFeedToTop;
        // Deferred through the dispatcher so focus is set after already queued work has run. The
        // caret is then placed at the end of the existing text.
        vm.RequestFocusCommentComposer += () => Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (_commentComposer is not { } tb) return;
            tb.Focus();
            tb.CaretIndex = tb.Text.Length;
        }));
        _previewWired = true;
    }

    private void OnSceneLayerClick(object sender, MouseButtonEventArgs e)
    {
        // A completed click ends any pending drag that never crossed the threshold.
        ClearSceneLayerDragState();
        if (sender is FrameworkElement { Tag: SceneLayerVm layer })
            Vm?.ClickSceneLayer(layer, Keyboard.Modifiers.HasFlag(ModifierKeys.Control), fromPreview: false);
    }

    private void OnSceneLayerActionPreviewDown(object sender, MouseButtonEventArgs e)
    {
        // 行内按钮（锁定 / 显示 / 删除）会吸走鼠标捕获，吃掉正文拖动的 MouseUp；按下时清掉拖拽状态。
        ClearSceneLayerDragState();
        // Marking the preview event handled also stops ordinary handlers of the matching bubbling
        // mouse-down from running.
        e.Handled = true;
    }

    private void OnSceneLayerLockClick(object sender, MouseButtonEventArgs e)
    {
        // `!= true` also rejects a missing view model.
        if (Vm?.CanEditLayout != true) return;
        if (sender is FrameworkElement { Tag: SceneLayerVm layer })
        {
            Vm?.ToggleLayerLockedState(layer);
            e.Handled = true;
        }
    }

    private void OnSceneLayerVisibleClick(object sender, MouseButtonEventArgs e)
    {
        if (Vm?.CanEditLayout != true) return;
        if (sender is FrameworkElement { Tag: SceneLayerVm layer })
        {
            Vm?.ToggleLayerVisibleState(layer);
            e.Handled = true;
        }
    }

    private void OnSceneLayerDeleteClick(object sender, MouseButtonEventArgs e)
    {
        if (Vm?.CanEditLayout != true) return;
        if (sender is FrameworkElement { Tag: SceneLayerVm layer })
        {
            // The returned task is not awaited; the handler finishes at once.
            Vm?.RemoveSceneLayerAsync(layer);
            e.Handled = true;
        }
    }

    private void OnSceneLayerMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Records a drag candidate only for left presses while the layout is editable.
        if (e.ChangedButton != MouseButton.Left || Vm?.CanEditLayout != true || sender is not FrameworkElement { Tag: SceneLayerVm layer })
            return;

        _sceneLayerDragStart = e.GetPosition(null);
        _sceneLayerDragSource = layer;
    }

    private void OnSceneLayerMouseMove(object sender, MouseEventArgs e)
    {
        if (_sceneLayerDragStart is not { } start || _sceneLayerDragSource is null)
            return;

        // A release seen by move (for example, one that happened outside the row) drops the
        // pending drag.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            ClearSceneLayerDragState();
            return;
        }

        var pos = e.GetPosition(null);
        var delta = pos - start;
        // The drag starts once either axis moves 6 px or more: a move of (4, 5) waits, a move of
        // (7, 0) starts it.
        if (Math.Abs(delta.X) < SceneLayerDragThresholdPx && Math.Abs(delta.Y) < SceneLayerDragThresholdPx)
            return;

        if (sender is not DependencyObject dragSourceElement)
            return;

        // State is cleared before DoDragDrop, which blocks until the drop ends. The finally block
        // removes drop hints even if the drag is cancelled or a drop handler throws.
        var dragData = new DataObject(typeof(SceneLayerVm), _sceneLayerDragSource);
        ClearSceneLayerDragState();
        try
        {
            DragDrop.DoDragDrop(dragSourceElement, dragData, DragDropEffects.Move);
        }
        finally
        {
            Vm?.ClearSceneLayerDropHints();
        }
    }

    private void OnSceneLayerDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(SceneLayerVm)) ||
            sender is not FrameworkElement { Tag: SceneLayerVm targetLayer } targetElement)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // -1 means the pointer is in the target's upper half, 1 the lower half. With a height of
        // 40, y = 15 gives -1.
        int side = e.GetPosition(targetElement).Y < targetElement.ActualHeight * 0.5 ? -1 : 1;
        Vm?.SetSceneLayerDropHint(targetLayer, side);
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void OnSceneLayerItemDragLeave(object sender, DragEventArgs e)
    {
        if (sender is FrameworkElement { Tag: SceneLayerVm targetLayer })
            targetLayer.DropSide = 0;
    }

    private void OnSceneLayersDragLeave(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement fe)
            return;

        var p = e.GetPosition(fe);
        // DragLeave also fires when moving between child rows, so hints are cleared only when the
        // pointer is truly outside the list's bounds.
        if (p.X < 0 || p.Y < 0 || p.X > fe.ActualWidth || p.Y > fe.ActualHeight)
            Vm?.ClearSceneLayerDropHints();
    }

    private void OnSceneLayerDrop(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: SceneLayerVm targetLayer } targetElement)
            return;

        if (!e.Data.GetDataPresent(typeof(SceneLayerVm)))
            return;

        if (e.Data.GetData(typeof(SceneLayerVm)) is not SceneLayerVm draggedLayer)
            return;

        // Uses the hovered hint when one exists; with none set, the drop position decides.
        bool before = targetLayer.DropSide < 0 ||
            (targetLayer.DropSide == 0 && e.GetPosition(targetElement).Y < targetElement.ActualHeight * 0.5);

        Vm?.ClearSceneLayerDropHints();
        // Dropping a layer on itself clears the hints but does not reorder and leaves the event
        // unhandled.
        if (draggedLayer == targetLayer)
            return;

        Vm?.ReorderSceneLayerAsync(draggedLayer, targetLayer, before);
        e.Handled = true;
    }

    private void ClearSceneLayerDragState()
    {
        _sceneLayerDragStart = null;
        _sceneLayerDragSource = null;
        Vm?.ClearSceneLayerDropHints();
    }

    private void OnAudioMuteClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: AudioChannelVm channel })
        {
            Vm?.ToggleAudioMute(channel);
            e.Handled = true;
        }
    }

    private void OnOverlayListItemClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: OverlayListItemVm item })
        {
            Vm?.SelectOverlayListItem(item);
            e.Handled = true;
        }
    }

    private void OnFrameSetupColorClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ColorPresetVm { } color })
        {
            // The preset's Hex string is passed as the command parameter.
            Vm?.PickFrameColorPresetCommand.Execute(color.Hex);
            e.Handled = true;
        }
    }

    /// <summary>点击音量 Slider 的轨道时直接把滑块移到该处（默认只响应拖拽 Thumb，点轨道不会跳转）。</summary>
    private void OnVolumeSliderPreviewDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Slider slider || e.ChangedButton != MouseButton.Left) return;
        // Without a PART_Track in the template, the press is left to the slider's default
        // handling.
        if (slider.Template?.FindName("PART_Track", slider) is not System.Windows.Controls.Primitives.Track track) return;
        // ValueFromPoint maps the press point on the track to a slider value.
        slider.Value = track.ValueFromPoint(e.GetPosition(track));
        var thumb = track.Thumb;
        if (thumb is not null)
        {
            // 向 Thumb 派发一个新的左键按下事件，让拖拽紧接着成立。
            thumb.RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left)
            {
                RoutedEvent = UIElement.MouseLeftButtonDownEvent,
                Source = thumb,
            });
        }
        // Handled so the slider's own mouse-down handling does not act on the press after the
        // jump.
        e.Handled = true;
    }

    /// <summary>右侧信息列空白处单击：取消图层选中。按压点是交互控件（或其外露的装饰件）时让出事件，避免误伤功能元素。</summary>
    private void OnRightColumnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        // Walks upward from the hit element and stops at the column itself.
        for (var current = source; current is not null; current = GetVisualOrLogicalParent(current))
        {
            // 图层卡片（列表/滚动条）自身的操作区不视为「空白」，否则会连自己的样式副本一起复位。
            if (current == LayerCard) return;
            if (current is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Primitives.Thumb
                || current is System.Windows.Controls.TextBox or System.Windows.Controls.ComboBox or System.Windows.Controls.Slider
                || current is System.Windows.Controls.Primitives.Popup or System.Windows.Controls.ListBoxItem
                || current is System.Windows.Controls.Primitives.ScrollBar) return;
            if (current == sender) break; // 已走出右列命中点
        }
        // Reached only when the walk hit the column, or ran out, without meeting an interactive
        // element or the layer card.
        Vm?.SelectSceneLayer(null);
    }

    private static DependencyObject? GetVisualOrLogicalParent(DependencyObject current)
    {
        // Unlike the walk in the focus-clearing handler, a visual with no visual parent falls back
        // to its logical parent, so the climb continues where the visual chain ends.
        var parent = current is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(current)
            : null;
        return parent ?? LogicalTreeHelper.GetParent(current);
    }
}
