/*
 * Renders a studio preview: a program frame of CanvasW×CanvasH (270×480 portrait or 480×270
 * landscape) sits 24px inside a larger pasteboard, inside a zoom stage that fits the viewport or
 * scrolls when enlarged. Each visible, unlocked SceneLayerVm gets a Border box on LayerCanvas, and
 * its geometry is kept in normalized frame units (pixel = Pad + Norm × Canvas). Property callbacks
 * call RebuildLayerBoxes, which discards and recreates every box. Drag, corner resize, turn and
 * arrow-key nudge then move the live boxes directly, write norms back and raise begin, frame,
 * throttled live and committed events for the host. While a gesture is active, the _dragging,
 * _resizing and _turning flags block rebuilds. Two static helpers decode base64 data URLs into an
 * ImageSource or a BGRA32 byte buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Khung xem trước studio: khung chương trình CanvasW×CanvasH nằm trên nền pasteboard.
/// Lớp phủ được kéo, đổi cỡ bằng 4 góc và xoay; chỉ lớp đang chọn mới có handle.
/// </summary>
public partial class CaldazaPreviewSurface : UserControl
{
    /// <summary>
    /// Pasteboard margin on each side of the program frame, in pixels. Every conversion between
    /// normalized and canvas coordinates adds PadX/PadY, so NormX 0 maps to canvas x 24.
    /// </summary>
    public const double PadX = 24;
    public const double PadY = 24;
    /// <summary>
    /// Bounds for normalized positions: a layer's top-left may lie up to four frame widths or
    /// heights away from the frame origin, in either direction.
    /// </summary>
    private const double NormPosMin = -4;
    private const double NormPosMax = 4;
    /// <summary>
    /// Upper limit on how many pixels of a non-text box must stay over the board. ClampBoxOnBoard
    /// lowers it to the box's smaller side and raises it to at least 8.
    /// </summary>
    private const double MinGrabPx = 36;
    /// <summary>
    /// Bounds for normalized sizes. In a 270-wide frame, 0.04 gives a minimum box width of 10.8px
    /// and 8 gives a maximum of 2160px.
    /// </summary>
    private const double NormSizeMin = 0.04;
    private const double NormSizeMax = 8;

    /// <summary>
    /// The board is the frame plus padding on both sides, so a portrait frame gives a 318×528
    /// board.
    /// </summary>
    public double BoardW => CanvasW + PadX * 2;
    public double BoardH => CanvasH + PadY * 2;

    /// <summary>
    /// A new frame image runs OnFrameChanged. That callback only refreshes the chrome when the
    /// frame switches between having an image and having none.
    /// </summary>
    public static readonly DependencyProperty FrameSourceProperty =
        DependencyProperty.Register(nameof(FrameSource), typeof(ImageSource), typeof(CaldazaPreviewSurface),
            new PropertyMetadata(null, OnFrameChanged));

    public static readonly DependencyProperty HoldRevealProperty =
        DependencyProperty.Register(nameof(HoldReveal), typeof(bool), typeof(CaldazaPreviewSurface),
            new PropertyMetadata(false, OnHoldChanged));

    public static readonly DependencyProperty HoldSourceProperty =
        DependencyProperty.Register(nameof(HoldSource), typeof(ImageSource), typeof(CaldazaPreviewSurface),
            new PropertyMetadata(null, OnHoldChanged));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(CaldazaPreviewSurface),
            new PropertyMetadata(""));

    public static readonly DependencyProperty LoadingTextProperty =
        DependencyProperty.Register(nameof(LoadingText), typeof(string), typeof(CaldazaPreviewSurface),
            new PropertyMetadata(""));

    /// <summary>
    /// IsLoading defaults to true. The loading overlay therefore shows, and layer boxes stay
    /// hidden, until the host clears it.
    /// </summary>
    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(CaldazaPreviewSurface),
            new PropertyMetadata(true, OnLiveChanged));

    public static readonly DependencyProperty IsLiveProperty =
        DependencyProperty.Register(nameof(IsLive), typeof(bool), typeof(CaldazaPreviewSurface),
            new PropertyMetadata(false, OnLiveChanged));

    /// <summary>
    /// Read-only mode turns off hit testing on the whole layer canvas instead of removing boxes.
    /// Outlines stay drawn, but no box receives mouse input.
    /// </summary>
    public static readonly DependencyProperty IsLayoutReadOnlyProperty =
        DependencyProperty.Register(nameof(IsLayoutReadOnly), typeof(bool), typeof(CaldazaPreviewSurface),
            new PropertyMetadata(false, (d, e) =>
            {
                if (d is CaldazaPreviewSurface s)
                    s.LayerCanvas.IsHitTestVisible = !(bool)e.NewValue;
            }));

    public bool HoldReveal
    {
        get => (bool)GetValue(HoldRevealProperty);
        set => SetValue(HoldRevealProperty, value);
    }

    public System.Windows.Media.ImageSource? HoldSource
    {
        get => (System.Windows.Media.ImageSource?)GetValue(HoldSourceProperty);
        set => SetValue(HoldSourceProperty, value);
    }

    /// <summary>
    /// Both hold properties refresh the chrome. Only HoldReveal also rebuilds the boxes, because
    /// RebuildLayerBoxes hides every layer box while HoldReveal is true; a new HoldSource changes
    /// only the shown image.
    /// </summary>
    private static void OnHoldChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var s = (CaldazaPreviewSurface)d;
        s.UpdateChrome();
        if (ReferenceEquals(e.Property, HoldRevealProperty))
            s.RebuildLayerBoxes();
    }

    /// <summary>True: khóa chỉnh bố cục — các lớp không nhận chuột.</summary>
    public bool IsLayoutReadOnly
    {
        get => (bool)GetValue(IsLayoutReadOnlyProperty);
        set => SetValue(IsLayoutReadOnlyProperty, value);
    }

    /// <summary>
    /// LayerTransformBegan carries true for a corner resize and false for a drag or nudge.
    /// LayerTransformFrame fires on every move step, LayerTransformLive at most once per 100ms, and
    /// LayerTransformCommitted when a gesture or nudge settles.
    /// </summary>
    public event Action? LayerTransformLive;
    public event Action? LayerTransformCommitted;
    public event Action<bool>? LayerTransformBegan;
    public event Action? LayerTransformFrame;
    /// <summary>
    /// Carries one of "front", "back", "up" or "down" from the order toolbar buttons.
    /// </summary>
    public event Action<string>? LayerOrderRequested;
    public event Action<WelroVex.Studio.ViewModels.SceneLayerVm, double>? LayerTurnLive;
    public event Action<WelroVex.Studio.ViewModels.SceneLayerVm>? LayerTurnCommitted;

    public event Action<SceneLayerVm>? OverlayClicked;
    public event Action? EmptyAreaClicked;

    /// <summary>Đã ép lớp quay lại trong vùng bảng.</summary>
    public event Action? LayersClampedToBoard;

    /// <summary>
    /// Frame size in canvas pixels; only ApplyProgramAspect changes it, from IsPortrait.
    /// </summary>
    public double CanvasW { get; private set; } = 270;
    public double CanvasH { get; private set; } = 480;
    /// <summary>
    /// Gesture flags. While any of them is set, RebuildLayerBoxes returns early so the box holding
    /// mouse capture is not removed.
    /// </summary>
    private bool _dragging;
    private bool _resizing;
    private bool _turning;
    /// <summary>
    /// Turn gesture state: the pivot in canvas pixels, the pointer angle and the layer rotation
    /// when the drag began, and the last angle applied.
    /// </summary>
    private System.Windows.Point _turnCenter;
    private double _turnStartPointerDeg;
    private double _turnStartDeg;
    private double _turnDeg;
    private System.Windows.Controls.TextBlock? _turnLabel;
    /// <summary>
    /// UTC ticks of the last LayerTransformLive event, used by the 100ms throttle.
    /// </summary>
    private long _lastLayerTransformLiveTicks;
    /// <summary>
    /// Pointer position and box left, top, width and height at the start of a drag; a corner resize
    /// reuses the four start values.
    /// </summary>
    private System.Windows.Point _dragStart;
    private double _startX, _startY, _startW, _startH;
    /// <summary>
    /// The box and layer being edited. Drag, resize, turn and nudge set them; WriteNormsFromBox and
    /// the nudge commit timer read them.
    /// </summary>
    private Border? _activeBox;
    private SceneLayerVm? _activeLayer;
    /// <summary>
    /// Resize state: the pointer at drag start, the width/height ratio to keep (0 means free) and
    /// the corner tag of the dragged thumb.
    /// </summary>
    private System.Windows.Point _resizePointerOrigin;
    private double _resizeAspect = 1;
    private string _resizeTag = "SE";
    /// <summary>
    /// The collection currently subscribed for CollectionChanged, kept so the handler can be
    /// detached when OverlayLayers is replaced.
    /// </summary>
    private INotifyCollectionChanged? _layersNotify;
    /// <summary>
    /// Draw index per box, where 0 is the first layer yielded by VisibleLayersTopFirst.
    /// TopmostBoxAt picks by this order, not by Z index, so the selected box's raised Z of 1000
    /// does not win hit tests.
    /// </summary>
    private readonly Dictionary<Border, int> _boxSceneOrder = new();
    /// <summary>
    /// Start positions of same-group sibling boxes for the current gesture, and the active box's
    /// start position that their offset is measured from. The list is null when there are no
    /// siblings.
    /// </summary>
    private List<(Border Box, SceneLayerVm Layer, double Left, double Top)>? _groupSiblingStarts;
    private double _groupActiveStartLeft;
    private double _groupActiveStartTop;
    /// <summary>
    /// Exists only while a selected, unlocked layer has a box drawn.
    /// </summary>
    private Border? _orderToolbar;
    private const double OrderToolbarGap = 8;

    public static readonly DependencyProperty ShowLayerEditorProperty =
        DependencyProperty.Register(nameof(ShowLayerEditor), typeof(bool), typeof(CaldazaPreviewSurface),
            new PropertyMetadata(false, OnLayersChanged));

    /// <summary>
    /// Any IEnumerable is accepted, but only SceneLayerVm items are drawn. An
    /// INotifyCollectionChanged source also triggers a rebuild on each change.
    /// </summary>
    public static readonly DependencyProperty OverlayLayersProperty =
        DependencyProperty.Register(nameof(OverlayLayers), typeof(System.Collections.IEnumerable),
            typeof(CaldazaPreviewSurface),
            new PropertyMetadata(null, OnOverlayLayersChanged));

    /// <summary>
    /// Binds two-way by default so the host and this control share one selection. A change rebuilds
    /// all boxes, which moves the handles to the newly selected box.
    /// </summary>
    public static readonly DependencyProperty SelectedOverlayProperty =
        DependencyProperty.Register(nameof(SelectedOverlay), typeof(SceneLayerVm), typeof(CaldazaPreviewSurface),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnLayersChanged));

    public static readonly DependencyProperty ZoomScaleProperty =
        DependencyProperty.Register(nameof(ZoomScale), typeof(double), typeof(CaldazaPreviewSurface),
            new PropertyMetadata(1.0, OnZoomScaleChanged));

    public System.Windows.Media.ImageSource? FrameSource
    {
        get => (System.Windows.Media.ImageSource?)GetValue(FrameSourceProperty);
        set => SetValue(FrameSourceProperty, value);
    }

    public string Placeholder
    {
        get => (string)(GetValue(PlaceholderProperty) ?? "");
        set => SetValue(PlaceholderProperty, value);
    }

    public string LoadingText
    {
        get => (string)(GetValue(LoadingTextProperty) ?? "");
        set => SetValue(LoadingTextProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public bool IsLive
    {
        get => (bool)GetValue(IsLiveProperty);
        set => SetValue(IsLiveProperty, value);
    }

    /// <summary>Hiện/ẩn khung chỉnh lớp trên preview.</summary>
    public bool ShowLayerEditor
    {
        get => (bool)GetValue(ShowLayerEditorProperty);
        set => SetValue(ShowLayerEditorProperty, value);
    }

    public System.Collections.IEnumerable? OverlayLayers
    {
        get => (System.Collections.IEnumerable?)GetValue(OverlayLayersProperty);
        set => SetValue(OverlayLayersProperty, value);
    }

    public SceneLayerVm? SelectedOverlay
    {
        get => (SceneLayerVm?)GetValue(SelectedOverlayProperty);
        set => SetValue(SelectedOverlayProperty, value);
    }

    /// <summary>1 = vừa khung; 2 = phóng 200%… Khi phóng lớn thì cuộn và canh giữa.</summary>
    public double ZoomScale
    {
        get => (double)GetValue(ZoomScaleProperty);
        set => SetValue(ZoomScaleProperty, value);
    }

    public static readonly DependencyProperty IsPortraitProperty =
        DependencyProperty.Register(nameof(IsPortrait), typeof(bool), typeof(CaldazaPreviewSurface),
            new PropertyMetadata(true, OnIsPortraitChanged));

    /// <summary>Dọc 9:16 (270×480) hoặc ngang 16:9 (480×270).</summary>
    public bool IsPortrait
    {
        get => (bool)GetValue(IsPortraitProperty);
        set => SetValue(IsPortraitProperty, value);
    }

    /// <summary>
    /// Only the aspect logic reacts; the default of true keeps the portrait 270×480 that CanvasW
    /// and CanvasH start with.
    /// </summary>
    private static void OnIsPortraitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var s = (CaldazaPreviewSurface)d;
        s.ApplyProgramAspect((bool)e.NewValue);
    }

    /// <summary>
    /// Sets frame and board sizes for the orientation, for example a 480×270 frame on a 528×318
    /// board in landscape. It then rebuilds the boxes, because their pixel placement depends on
    /// CanvasW/H, and recenters the zoom stage.
    /// </summary>
    private void ApplyProgramAspect(bool portrait)
    {
        CanvasW = portrait ? 270 : 480;
        CanvasH = portrait ? 480 : 270;
        // Named template parts can be null when this runs before InitializeComponent has built
        // them.
        if (ProgramFrame != null)
        {
            ProgramFrame.Width = CanvasW;
            ProgramFrame.Height = CanvasH;
        }

        if (Pasteboard != null)
        {
            Pasteboard.Width = BoardW;
            Pasteboard.Height = BoardH;
        }

        RebuildLayerBoxes();
        UpdateZoomStage(true);
    }

    public CaldazaPreviewSurface()
    {
        InitializeComponent();
        // A preview (tunnelling) handler on the root sees presses on empty space before child
        // controls can handle them.
        PreviewMouseLeftButtonDown += OnRootPreviewMouseDown;
        // Aspect and zoom are re-applied on Loaded because ActualWidth and ActualHeight are 0
        // before layout, and UpdateZoomStage returns early in that case.
        Loaded += (_, _) =>
        {
            ApplyProgramAspect(IsPortrait);
            UpdateZoomStage(true);
        };
        UpdateChrome();
    }

    private static void OnZoomScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((CaldazaPreviewSurface)d).UpdateZoomStage(centerScroll: true);

    private void OnZoomHostSizeChanged(object sender, SizeChangedEventArgs e)
        => UpdateZoomStage(centerScroll: false);

    /// <summary>
    /// Sizes ZoomStage to the viewport times the zoom, and ZoomPad to at least the viewport, so an
    /// enlarged stage overflows and scrolls. Example: a 600×400 viewport at ZoomScale 2 gives a
    /// 1200×800 stage on a 1200×800 pad. It then scrolls to (300, 200), which centers it.
    /// </summary>
    private void UpdateZoomStage(bool centerScroll)
    {
        if (ZoomHost == null || ZoomStage == null || ZoomPad == null)
            return;

        // A zoom at or below 0.01 is treated as 1. Anything up to 1.001 counts as fit mode, with
        // the scrollbars disabled.
        var z = ZoomScale <= 0.01 ? 1.0 : ZoomScale;
        var fit = z <= 1.001;
        ZoomHost.HorizontalScrollBarVisibility = fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        ZoomHost.VerticalScrollBarVisibility = fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;

        var vw = ZoomHost.ActualWidth;
        var vh = ZoomHost.ActualHeight;
        // Falls back to the control's own size when the scroll host has not been laid out yet. If
        // both are still under 2px there is nothing to size.
        if (vw <= 1 || vh <= 1)
        {
            vw = ActualWidth;
            vh = ActualHeight;
        }

        if (vw <= 1 || vh <= 1)
            return;

        double fw;
        double fh;
        if (fit)
        {
            // Không tràn viewport: không cần thanh cuộn.
            fw = Math.Max(1, vw * z);
            fh = Math.Max(1, vh * z);
            ZoomPad.Width = vw;
            ZoomPad.Height = vh;
        }
        else
        {
            // Uses the ScrollViewer's viewport, which excludes the scrollbars, once it is known.
            var vp = ZoomHost.ViewportWidth > 1 ? ZoomHost.ViewportWidth : vw;
            var vph = ZoomHost.ViewportHeight > 1 ? ZoomHost.ViewportHeight : vh;
            fw = Math.Max(1, vp * z);
            fh = Math.Max(1, vph * z);
            // Pad không nhỏ hơn viewport: khung phóng được canh giữa và cuộn được.
            ZoomPad.Width = Math.Max(vp, fw);
            ZoomPad.Height = Math.Max(vph, fh);
        }

        ZoomStage.Width = fw;
        ZoomStage.Height = fh;

        if (FrameImage != null)
        {
            var isBitmapSource = FrameSource is BitmapSource;
            var isD3D = FrameSource is D3DImage;
            // BitmapSource and D3DImage frames always get Linear scaling. Other sources get
            // HighQuality unless the view is zoomed in or the stage area exceeds 900,000 px²; for
            // example, 1200×800 = 960,000 selects Linear.
            var preferLinear = z > 1.001 || fw * fh > 900_000;
            RenderOptions.SetBitmapScalingMode(
                FrameImage,
                isBitmapSource || isD3D ? BitmapScalingMode.Linear
                    : (preferLinear ? BitmapScalingMode.Linear : BitmapScalingMode.HighQuality));
        }

        // Without centering, the scroll offsets are left alone. In fit mode they are reset to 0.
        if (!centerScroll || fit)
        {
            if (fit)
            {
                ZoomHost.ScrollToHorizontalOffset(0);
                ZoomHost.ScrollToVerticalOffset(0);
            }

            return;
        }

        // Deferred to Loaded priority so the ScrollViewer has measured the new pad and viewport
        // before the centering offset is computed.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (ZoomHost == null || ZoomPad == null)
                return;
            var ovw = ZoomHost.ViewportWidth;
            var ovh = ZoomHost.ViewportHeight;
            if (ovw <= 1 || ovh <= 1)
                return;
            var padW = ZoomPad.Width;
            var padH = ZoomPad.Height;
            var offX = Math.Max(0, (padW - ovw) / 2);
            var offY = Math.Max(0, (padH - ovh) / 2);
            ZoomHost.ScrollToHorizontalOffset(offX);
            ZoomHost.ScrollToVerticalOffset(offY);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// When one image replaces another, only the scaling mode is refreshed. The chrome update is
    /// skipped because placeholder visibility depends only on whether FrameSource is null.
    /// </summary>
    private static void OnFrameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var s = (CaldazaPreviewSurface)d;
        if (e.OldValue is ImageSource && e.NewValue is ImageSource)
        {
            if (s.FrameImage != null && (e.NewValue is BitmapSource || e.NewValue is D3DImage))
                RenderOptions.SetBitmapScalingMode(s.FrameImage, BitmapScalingMode.Linear);
            return;
        }

        s.UpdateChrome();
        if (s.FrameImage != null && e.NewValue is ImageSource img && (img is BitmapSource || img is D3DImage))
            RenderOptions.SetBitmapScalingMode(s.FrameImage, BitmapScalingMode.Linear);
    }

    /// <summary>
    /// Loading and live state affect both the chrome and whether boxes are drawn at all.
    /// </summary>
    private static void OnLiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var s = (CaldazaPreviewSurface)d;
        s.UpdateChrome();
        s.RebuildLayerBoxes();
    }

    private static void OnLayersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((CaldazaPreviewSurface)d).RebuildLayerBoxes();

    /// <summary>
    /// Detaches from the old collection before attaching to the new one, so a replaced collection
    /// no longer triggers rebuilds here.
    /// </summary>
    private static void OnOverlayLayersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var s = (CaldazaPreviewSurface)d;
        if (s._layersNotify != null)
            s._layersNotify.CollectionChanged -= s.OnOverlayCollectionChanged;
        s._layersNotify = e.NewValue as INotifyCollectionChanged;
        if (s._layersNotify != null)
            s._layersNotify.CollectionChanged += s.OnOverlayCollectionChanged;
        s.RebuildLayerBoxes();
    }

    private void OnOverlayCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => RebuildLayerBoxes();

    /// <summary>Vẽ lại khung các lớp.</summary>
    public void RefreshOverlayChrome() => RebuildLayerBoxes();

    /// <summary>
    /// The hold image is shown, and its source set, only while HoldReveal is true; otherwise the
    /// source is cleared. The placeholder shows only when nothing is loading and FrameSource is
    /// null.
    /// </summary>
    private void UpdateChrome()
    {
        var loading = IsLoading;
        if (HoldLayer != null)
        {
            HoldLayer.Visibility = HoldReveal ? Visibility.Visible : Visibility.Collapsed;
            if (HoldImage != null)
                HoldImage.Source = HoldReveal ? HoldSource : null;
        }

        if (LoadingOverlay != null)
        {
            LoadingOverlay.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        }

        if (PlaceholderText != null)
            PlaceholderText.Visibility =
                !loading && FrameSource == null ? Visibility.Visible : Visibility.Collapsed;

        if (LiveBadge != null)
            LiveBadge.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Snapshots the collection to a list and walks it from last to first, so the last item is
    /// yielded first. Hidden and locked layers are skipped, so they never get a box and cannot be
    /// hit or dragged.
    /// </summary>
    private IEnumerable<SceneLayerVm> VisibleLayersTopFirst()
    {
        if (OverlayLayers == null)
            yield break;
        var list = OverlayLayers.Cast<object>().ToList();
        for (var i = list.Count - 1; i >= 0; i--)
        {
            if (list[i] is not SceneLayerVm l)
                continue;
            if (l.Visible && !l.Locked)
                yield return l;
        }
    }

    /// <summary>
    /// Discards every box and recreates them from the current layers. Boxes are drawn only when the
    /// editor is shown, the preview is live, nothing is loading, no hold is revealed and at least
    /// one layer qualifies.
    /// </summary>
    private void RebuildLayerBoxes()
    {
        if (LayerCanvas == null)
            return;
        // Vẽ lại giữa lúc kéo làm mất box đang Capture → OnActiveMouseMove không nhận chuột nữa.
        if (_dragging || _resizing || _turning)
            return;
        LayerCanvas.Children.Clear();
        _boxSceneOrder.Clear();
        _activeBox = null;
        var layers = VisibleLayersTopFirst().ToList();
        var drawLayers = ShowLayerEditor && IsLive && !IsLoading && !HoldReveal && layers.Count > 0;
        LayerCanvas.Visibility = drawLayers ? Visibility.Visible : Visibility.Collapsed;
        if (!drawLayers)
            return;

        var needsClamp = false;
        // The first layer yielded, which is the last item of OverlayLayers, gets index 0 and the
        // lowest Z; each later one stacks above it. The selected box is lifted to Z 1000 so its
        // handles stay on top.
        for (var drawIdx = 0; drawIdx < layers.Count; drawIdx++)
        {
            var layer = layers[drawIdx];
            var selected = ReferenceEquals(layer, SelectedOverlay);
            // PlaceBox may write clamped norms back to the layer. Comparing the values before and
            // after detects that, so the host can be told once after the rebuild.
            var beforeX = layer.NormX;
            var beforeY = layer.NormY;
            var box = CreateLayerBox(layer, selected);
            PlaceBox(box, layer);
            if (Math.Abs(layer.NormX - beforeX) > 0.0005 || Math.Abs(layer.NormY - beforeY) > 0.0005)
                needsClamp = true;
            Panel.SetZIndex(box, selected ? 1000 : drawIdx);
            _boxSceneOrder[box] = drawIdx;
            LayerCanvas.Children.Add(box);
            if (selected)
                _activeBox = box;
        }

        // The toolbar gets Z 1001, above the selected box, and is positioned only after that box
        // has been placed.
        if (_activeBox != null
            && SelectedOverlay is { Locked: false })
        {
            _orderToolbar = CreateOrderToolbar();
            Panel.SetZIndex(_orderToolbar, 1001);
            LayerCanvas.Children.Add(_orderToolbar);
            PositionOrderToolbar();
        }
        else
            _orderToolbar = null;

        // Raised at Background priority, after this rebuild and pending layout, so a handler that
        // rebinds or rebuilds does not run inside this method.
        if (needsClamp)
        {
            Dispatcher.BeginInvoke(new Action(() => LayersClampedToBoard?.Invoke()),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Tạo box cho một lớp; lớp đang chọn có 4 handle góc, núm xoay (nếu xoay được)
    /// và lớp tô phần nằm ngoài khung chương trình.
    /// </summary>
    private Border CreateLayerBox(SceneLayerVm layer, bool selected)
    {
        // The selected overlay gets a 2px accent border, other layers whose IsSelected flag is set
        // get 1px, and the rest get none. A transparent background, not null, makes the whole box
        // area receive mouse hits.
        var box = new Border
        {
            Tag = layer,
            BorderBrush = selected || layer.IsSelected
                ? (System.Windows.Media.Brush)FindResource("Brush.Accent")
                : System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(selected ? 2 : (layer.IsSelected ? 1 : 0)),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = selected ? Cursors.SizeAll : Cursors.Hand,
            SnapsToDevicePixels = true,
            ToolTip = layer.DisplayName
        };
        box.MouseLeftButtonDown += OnBoxMouseDown;
        if (selected)
        {
            // The grid does not clip, so the handles with -6 margins can extend 6px past the box
            // edges.
            var g = new Grid { ClipToBounds = false };
            // Handle có thể thò ra ngoài viền box.
            var tint = new Canvas
            {
                Tag = "OutsideTint",
                IsHitTestVisible = false,
                ClipToBounds = true
            };
            g.Children.Add(tint);
            // Each thumb's Tag names its corner. OnCornerDrag keeps the opposite corner fixed
            // based on it, and treats any tag other than SE, SW or NE as NW.
            g.Children.Add(CreateHandle("NW", HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(-6, -6, 0, 0), Cursors.SizeNWSE));
            g.Children.Add(CreateHandle("NE", HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0, -6, -6, 0), Cursors.SizeNESW));
            g.Children.Add(CreateHandle("SW", HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(-6, 0, 0, -6), Cursors.SizeNESW));
            g.Children.Add(CreateHandle("SE", HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, -6, -6), Cursors.SizeNWSE));
            if (layer.CanTurn)
                AddTurnHandle(g);
            box.Child = g;
        }

        return box;
    }

    private Thumb CreateHandle(string tag, HorizontalAlignment h, VerticalAlignment v, Thickness margin, Cursor cursor)
    {
        var t = new Thumb
        {
            Width = 12,
            Height = 12,
            HorizontalAlignment = h,
            VerticalAlignment = v,
            Margin = margin,
            Cursor = cursor,
            Tag = tag,
            Template = CreateHandleTemplate()
        };
        t.DragStarted += OnCornerDragStarted;
        t.DragDelta += OnCornerDrag;
        t.DragCompleted += OnCornerDragCompleted;
        return t;
    }

    /// <summary>
    /// Replaces the default Thumb look with a 12px white square that has a thin border and rounded
    /// corners.
    /// </summary>
    private static ControlTemplate CreateHandleTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.White);
        border.SetValue(Border.BorderBrushProperty, Brushes.DeepSkyBlue);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        border.SetValue(WidthProperty, 12.0);
        border.SetValue(HeightProperty, 12.0);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = border };
    }

    /// <summary>
    /// Turns a layer's normalized geometry into canvas pixels. Sizes of 0.01 or less fall back to
    /// 0.28, or to a height of 0.10 for text. Example in portrait: NormX 0.5 and NormW 0.28 give a
    /// width of 75.6 and a left of 24 + 135 = 159.
    /// </summary>
    private void PlaceBox(Border box, SceneLayerVm layer)
    {
        var normW = Clamp(layer.NormW > 0.01 ? layer.NormW : 0.28, NormSizeMin, NormSizeMax);
        var normH = Clamp(layer.NormH > 0.01 ? layer.NormH : layer.IsText ? 0.10 : 0.28, NormSizeMin, NormSizeMax);
        var w = normW * CanvasW;
        var h = normH * CanvasH;
        var pasteX = Math.Clamp(layer.NormX, NormPosMin, NormPosMax);
        var pasteY = Math.Clamp(layer.NormY, NormPosMin, NormPosMax);
        var x = PadX + pasteX * CanvasW;
        var y = PadY + pasteY * CanvasH;
        var clamped = false;
        // Grouped text is the only case left unclamped.
        if (!layer.IsText || !layer.HasGroup)
        {
            // Text lẻ được giữ trọn trong khung chương trình; lớp khác giữ một phần trên board.
            // Text thuộc nhóm sticker không bị ép ở đây.
            if (layer.IsText)
            {
                clamped = ClampTextInProgram(ref x, ref y, w, h);
            }
            else
            {
                clamped = ClampBoxOnBoard(ref x, ref y, w, h);
            }
        }

        // Norms, size included, are written back only when the clamp moved the box. A layer that
        // was using a fallback size gets that size stored at this point.
        if (clamped)
        {
            layer.NormX = Math.Clamp((x - PadX) / CanvasW, NormPosMin, NormPosMax);
            layer.NormY = Math.Clamp((y - PadY) / CanvasH, NormPosMin, NormPosMax);
            layer.NormW = normW;
            layer.NormH = normH;
        }

        Canvas.SetLeft(box, x);
        Canvas.SetTop(box, y);
        box.Width = w;
        box.Height = h;
        // The turn is applied after Canvas.Left/Top are set, because ApplyBoxTurn reads them to
        // convert a stored pivot into box-local coordinates.
        ApplyBoxTurn(box, layer, layer.Rotation);
        RefreshOutsideProgramTint(box, x, y, w, h);
    }

    /// <summary>
    /// Xoay box ngay lập tức bằng RotateTransform; tâm = tâm quay đã lưu (TurnPivot), mặc định là tâm khung.
    /// </summary>
    private void ApplyBoxTurn(Border box, SceneLayerVm layer, double degrees)
    {
        // Near-zero angles reset to the identity, so PointInsideBox and OnCornerDrag skip their
        // rotation math for this box.
        if (Math.Abs(degrees) < 0.01)
        {
            box.RenderTransform = Transform.Identity;
            return;
        }

        var bx = Canvas.GetLeft(box);
        var by = Canvas.GetTop(box);
        // A box that has not been placed has no position to measure the pivot from.
        if (double.IsNaN(bx) || double.IsNaN(by))
            return;
        double pivotX;
        double pivotY;
        // A stored pivot is in normalized frame units. Converting it to canvas pixels and
        // subtracting the box's top-left gives the transform center. Example in portrait: pivot
        // (0.5, 0.5) is canvas (159, 264), so a box at (100, 200) gets center (59, 64).
        if (!double.IsNaN(layer.TurnPivotX) && !double.IsNaN(layer.TurnPivotY))
        {
            var pivotAbsX = PadX + layer.TurnPivotX * CanvasW;
            var pivotAbsY = PadY + layer.TurnPivotY * CanvasH;
            pivotX = pivotAbsX - bx;
            pivotY = pivotAbsY - by;
        }
        else
        {
            pivotX = box.Width / 2;
            pivotY = box.Height / 2;
        }

        // An existing, unfrozen RotateTransform is updated in place, so continuous turning does
        // not allocate a transform on every step.
        if (box.RenderTransform is RotateTransform existing
            && !existing.IsFrozen)
        {
            existing.Angle = degrees;
            existing.CenterX = pivotX;
            existing.CenterY = pivotY;
            return;
        }

        box.RenderTransform = new RotateTransform(degrees, pivotX, pivotY);
    }

    private static double BoxTurnDegrees(Border box)
    {
        if (box.RenderTransform is RotateTransform rt)
            return rt.Angle;
        return 0;
    }

    /// <summary>Giữ text trọn trong khung chương trình.</summary>
    private bool ClampTextInProgram(ref double x, ref double y, double w, double h)
    {
        var minX = PadX;
        var maxX = PadX + Math.Max(0, CanvasW - w);
        var minY = PadY;
        var maxY = PadY + Math.Max(0, CanvasH - h);
        var nextX = Math.Clamp(x, minX, maxX);
        var nextY = Math.Clamp(y, minY, maxY);
        var clamped = Math.Abs(nextX - x) > 0.25 || Math.Abs(nextY - y) > 0.25;
        x = nextX;
        y = nextY;
        return clamped;
    }

    /// <summary>Kéo overlay: giữ ~36px của lớp nằm trên board, không cho thả hẳn ra ngoài.</summary>
    private bool ClampBoxOnBoard(ref double x, ref double y, double w, double h)
    {
        var grab = Math.Min(MinGrabPx, Math.Min(w, h));
        if (grab < 8)
            grab = 8;

        var minX = grab - w;
        var maxX = BoardW - grab;
        var minY = grab - h;
        var maxY = BoardH - grab;
        if (maxX < minX)
        {
            minX = 0;
            maxX = 0;
        }

        if (maxY < minY)
        {
            minY = 0;
            maxY = 0;
        }

        var nextX = Math.Clamp(x, minX, maxX);
        var nextY = Math.Clamp(y, minY, maxY);
        var clamped = Math.Abs(nextX - x) > 0.25 || Math.Abs(nextY - y) > 0.25;
        x = nextX;
        y = nextY;
        return clamped;
    }

    /// <summary>Tô phần box nằm ngoài khung chương trình — thuần trực quan.</summary>
    private void RefreshOutsideProgramTint(Border box, double boxX, double boxY, double boxW, double boxH)
    {
        if (!TryGetOutsideTint(box, out var tint) || tint == null)
            return;
        tint.Children.Clear();
        tint.Width = boxW;
        tint.Height = boxH;
        var programLeft = PadX;
        var programTop = PadY;
        var programRight = PadX + CanvasW;
        var programBottom = PadY + CanvasH;
        var innerLeft = Math.Max(0, programLeft - boxX);
        var innerTop = Math.Max(0, programTop - boxY);
        var innerRight = Math.Min(boxW, programRight - boxX);
        var innerBottom = Math.Min(boxH, programBottom - boxY);
        var surface = new SolidColorBrush(Color.FromArgb(85, 56, 189, 248));

        void AddStrip(double x, double y, double w, double h)
        {
            // Strips thinner than 0.75px in either direction are not drawn.
            if (w < 0.75 || h < 0.75)
                return;
            var strip = new System.Windows.Shapes.Rectangle { Width = w, Height = h, Fill = surface, IsHitTestVisible = false };
            Canvas.SetLeft(strip, x);
            Canvas.SetTop(strip, y);
            tint.Children.Add(strip);
        }

        // With no overlap at all, the whole box is tinted.
        if (innerRight <= innerLeft || innerBottom <= innerTop)
        {
            AddStrip(0, 0, boxW, boxH);
            return;
        }

        AddStrip(0, 0, boxW, innerTop);
        AddStrip(0, innerBottom, boxW, boxH - innerBottom);
        AddStrip(0, innerTop, innerLeft, innerBottom - innerTop);
        AddStrip(innerRight, innerTop, boxW - innerRight, innerBottom - innerTop);
    }

    /// <summary>
    /// The strips are cleared when a drag, resize or turn starts because they would go stale while
    /// the box moves. They are redrawn when the gesture ends.
    /// </summary>
    private static void ClearOutsideProgramTint(Border box)
    {
        if (!TryGetOutsideTint(box, out var tint) || tint == null)
            return;
        tint.Children.Clear();
    }

    /// <summary>
    /// Finds the tint canvas by its Tag. Only selected boxes have a Grid child, so any other box
    /// returns false.
    /// </summary>
    private static bool TryGetOutsideTint(Border box, out Canvas? tint)
    {
        tint = null;
        if (box.Child is not Grid g)
            return false;
        foreach (var child in g.Children)
        {
            if (child is Canvas c && c.Tag is string tag && tag == "OutsideTint")
            {
                tint = c;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether a press on the control hit empty space, and only while a layer is selected
    /// and boxes are visible. Presses inside a layer box or the toolbar are left to those elements.
    /// Otherwise a geometric test runs, which handles rotated boxes. Only when it finds nothing
    /// does the method raise EmptyAreaClicked and mark the event handled.
    /// </summary>
    private void OnRootPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_dragging || _resizing)
            return;
        if (!ShowLayerEditor || !IsLive || IsLoading)
            return;
        if (SelectedOverlay == null)
            return;
        if (LayerCanvas == null || LayerCanvas.Visibility != Visibility.Visible)
            return;

        if (e.OriginalSource is DependencyObject src && FindLayerBoxAncestor(src) != null)
            return;

        if (_orderToolbar != null
            && e.OriginalSource is DependencyObject srcTb
            && IsInside(srcTb, _orderToolbar))
            return;

        var p = e.GetPosition(LayerCanvas);
        // Lớp đang chọn: nới vùng bắt chuột 10px quanh viền.
        const double beyondEdge = 10;
        // The geometric test also catches points the visual tree missed, such as the 10px margin
        // around the selected box where its handles stick out.
        foreach (var child in LayerCanvas.Children)
        {
            if (child is not Border box || ReferenceEquals(box, _orderToolbar))
                continue;
            var inflate = ReferenceEquals(box.Tag, SelectedOverlay) ? beyondEdge : 0;
            if (PointInsideBox(box, p, inflate))
                return;
        }

        EmptyAreaClicked?.Invoke();
        e.Handled = true;
    }

    /// <summary>
    /// Walks up visual parents for visuals and logical parents for anything else, so a press on a
    /// non-visual element inside the toolbar still counts as inside it.
    /// </summary>
    private static bool IsInside(DependencyObject node, DependencyObject root)
    {
        while (node != null)
        {
            if (ReferenceEquals(node, root))
                return true;
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }

        return false;
    }

    /// <summary>
    /// Returns the nearest Border tagged with a layer. Both box clicks and the turn thumb use it to
    /// find their box.
    /// </summary>
    private static Border? FindLayerBoxAncestor(DependencyObject? node)
    {
        while (node != null)
        {
            if (node is Border b && b.Tag is SceneLayerVm)
                return b;
            node = VisualTreeHelper.GetParent(node);
        }

        return null;
    }

    /// <summary>
    /// A press on a locked layer is swallowed. Otherwise the hit is redirected to the topmost box
    /// at the pointer by scene order. A press on an unselected layer, or any press with Ctrl held,
    /// only reports OverlayClicked. Only a plain press on the already selected layer starts a drag.
    /// </summary>
    private void OnBoxMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border box || box.Tag is not SceneLayerVm layer)
            return;
        if (layer.Locked)
        {
            e.Handled = true;
            return;
        }

        var p = e.GetPosition(LayerCanvas);
        var hit = TopmostBoxAt(p);
        if (hit != null && hit.Tag is SceneLayerVm hitLayer)
        {
            box = hit;
            layer = hitLayer;
        }

        if (!ReferenceEquals(layer, SelectedOverlay) || (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            OverlayClicked?.Invoke(layer);
            e.Handled = true;
            return;
        }

        // The flag is set before LayerTransformBegan fires, so a rebuild triggered by its handler
        // returns early. LostMouseCapture is hooked so that losing capture also ends the drag.
        _dragging = true;
        _activeBox = box;
        _activeLayer = layer;
        SetOrderToolbarVisible(false);
        _dragStart = p;
        _startX = Canvas.GetLeft(box);
        _startY = Canvas.GetTop(box);
        _startW = box.Width;
        _startH = box.Height;
        LayerTransformBegan?.Invoke(false);
        CaptureGroupSiblingStarts();
        // Stale strips are cleared here; EndDrag redraws them at the final position.
        ClearOutsideProgramTint(box);
        box.CaptureMouse();
        box.MouseMove += OnActiveMouseMove;
        box.MouseLeftButtonUp += OnActiveMouseUp;
        box.LostMouseCapture += OnActiveLostCapture;
        e.Handled = true;
    }

    /// <summary>Ghi vị trí đầu của các lớp cùng nhóm để kéo theo lớp đang chọn.</summary>
    private void CaptureGroupSiblingStarts()
    {
        _groupSiblingStarts = null;
        if (_activeBox == null || _activeLayer is not { HasGroup: true } active || LayerCanvas == null)
            return;
        var group = active.GroupName;
        if (string.IsNullOrWhiteSpace(group))
            return;
        _groupActiveStartLeft = Canvas.GetLeft(_activeBox);
        _groupActiveStartTop = Canvas.GetTop(_activeBox);
        if (double.IsNaN(_groupActiveStartLeft) || double.IsNaN(_groupActiveStartTop))
            return;
        var starts = new List<(Border Box, SceneLayerVm Layer, double Left, double Top)>();
        foreach (var child in LayerCanvas.Children)
        {
            if (child is not Border box || box.Tag is not SceneLayerVm l)
                continue;
            if (ReferenceEquals(l, active) || l.Locked || !l.HasGroup
                || !string.Equals(l.GroupName, group, StringComparison.OrdinalIgnoreCase))
                continue;
            var left = Canvas.GetLeft(box);
            var top = Canvas.GetTop(box);
            if (!double.IsNaN(left) && !double.IsNaN(top))
                starts.Add((box, l, left, top));
        }

        if (starts.Count > 0)
            _groupSiblingStarts = starts;
    }

    /// <summary>Dịch các lớp cùng nhóm theo độ lệch của lớp đang kéo.</summary>
    private void ApplyGroupSiblingPixelDelta()
    {
        if (_groupSiblingStarts == null || _activeBox == null)
            return;
        var left = Canvas.GetLeft(_activeBox);
        var top = Canvas.GetTop(_activeBox);
        if (double.IsNaN(left) || double.IsNaN(top))
            return;
        var dx = left - _groupActiveStartLeft;
        var dy = top - _groupActiveStartTop;
        foreach (var (box, layer, startLeft, startTop) in _groupSiblingStarts)
        {
            var x = startLeft + dx;
            var y = startTop + dy;
            Canvas.SetLeft(box, x);
            Canvas.SetTop(box, y);
            ClearOutsideProgramTint(box);
            layer.NormX = Math.Clamp((x - PadX) / CanvasW, NormPosMin, NormPosMax);
            layer.NormY = Math.Clamp((y - PadY) / CanvasH, NormPosMin, NormPosMax);
            // When present, the media item gets the same norms; its size values are copied
            // unchanged.
            if (layer.Media != null)
            {
                layer.Media.Item.NormX = layer.NormX;
                layer.Media.Item.NormY = layer.NormY;
                layer.Media.Item.NormW = layer.NormW;
                layer.Media.Item.NormH = layer.NormH;
            }
        }
    }

    /// <summary>Box trên cùng (thứ tự cảnh lớn nhất) chứa điểm.</summary>
    private Border? TopmostBoxAt(System.Windows.Point p)
    {
        Border? best = null;
        var bestOrder = -1;
        foreach (var (box, order) in _boxSceneOrder)
        {
            if (!PointInsideBox(box, p))
                continue;
            if (order > bestOrder)
            {
                best = box;
                bestOrder = order;
            }
        }

        return best;
    }

    private Border? FindBoxFor(SceneLayerVm layer)
    {
        if (LayerCanvas == null)
            return null;
        foreach (var child in LayerCanvas.Children)
        {
            if (child is not Border box || box.Tag is not SceneLayerVm l)
                continue;
            if (ReferenceEquals(l, layer))
                return box;
        }

        return null;
    }

    /// <summary>
    /// The inverse rotation maps the point into the box's unrotated space, and inflate grows every
    /// side. Example: a 100×50 box with inflate 10 accepts local x from −10 to 110.
    /// </summary>
    private static bool PointInsideBox(Border box, System.Windows.Point p, double inflate = 0)
    {
        var left = Canvas.GetLeft(box);
        var top = Canvas.GetTop(box);
        if (double.IsNaN(left) || double.IsNaN(top) || box.Width < 1 || box.Height < 1)
            return false;
        // Đưa điểm về toạ độ riêng của box (bỏ xoay) rồi so với khung nới thêm inflate.
        var local = new System.Windows.Point(p.X - left, p.Y - top);
        if (box.RenderTransform is RotateTransform rt && rt.Angle != 0)
        {
            var inverse = rt.Inverse;
            if (inverse != null)
                local = inverse.Transform(local);
        }

        return local.X >= -inflate && local.X <= box.Width + inflate
            && local.Y >= -inflate && local.Y <= box.Height + inflate;
    }

    /// <summary>
    /// Adds the pointer's offset from the drag start to the box's start position and then clamps as
    /// PlaceBox does, leaving grouped text unclamped. Each step writes norms, moves siblings,
    /// raises the frame event and a throttled live event.
    /// </summary>
    private void OnActiveMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || _activeBox == null || e.LeftButton != MouseButtonState.Pressed)
            return;
        var p = e.GetPosition(LayerCanvas);
        var x = _startX + (p.X - _dragStart.X);
        var y = _startY + (p.Y - _dragStart.Y);
        if (_activeLayer is not { IsText: true, HasGroup: true })
        {
            if (_activeLayer?.IsText == true)
                ClampTextInProgram(ref x, ref y, _activeBox.Width, _activeBox.Height);
            else
                ClampBoxOnBoard(ref x, ref y, _activeBox.Width, _activeBox.Height);
        }

        Canvas.SetLeft(_activeBox, x);
        Canvas.SetTop(_activeBox, y);
        WriteNormsFromBox(commitHost: false);
        ApplyGroupSiblingPixelDelta();
        LayerTransformFrame?.Invoke();
        NotifyLayerTransformLiveThrottled();
    }

    /// <summary>Giới hạn LayerTransformLive ở ~10 Hz khi kéo.</summary>
    private void NotifyLayerTransformLiveThrottled()
    {
        var now = DateTime.UtcNow.Ticks;
        if (now - _lastLayerTransformLiveTicks < TimeSpan.FromMilliseconds(100).Ticks)
            return;
        _lastLayerTransformLiveTicks = now;
        LayerTransformLive?.Invoke();
    }

    /// <summary>
    /// Phím mũi tên: dịch lớp đang chọn một chút → đồng bộ NormX/Y; commit sau khi ngừng bấm.
    /// </summary>
    public bool NudgeSelected(double dx, double dy)
    {
        if (_dragging || _resizing)
            return false;
        var layer = SelectedOverlay;
        if (layer == null || layer.Locked)
            return false;
        var box = FindBoxFor(layer);
        if (box == null)
            return false;
        var left = Canvas.GetLeft(box);
        var top = Canvas.GetTop(box);
        if (double.IsNaN(left) || double.IsNaN(top))
            return false;
        var nx = left + dx;
        var ny = top + dy;
        if (layer is not { IsText: true, HasGroup: true })
        {
            if (layer.IsText)
                ClampTextInProgram(ref nx, ref ny, box.Width, box.Height);
            else
                ClampBoxOnBoard(ref nx, ref ny, box.Width, box.Height);
        }
        _activeBox = box;
        _activeLayer = layer;
        // A nudge fully absorbed by the clamp still returns true, but raises no events.
        if (Math.Abs(nx - left) < 0.01 && Math.Abs(ny - top) < 0.01)
            return true;
        LayerTransformBegan?.Invoke(false);
        _activeBox = box;
        _activeLayer = layer;
        // Sibling starts are recorded before the move on every call, so siblings follow just this
        // nudge's offset.
        CaptureGroupSiblingStarts();
        ClearOutsideProgramTint(box);
        Canvas.SetLeft(box, nx);
        Canvas.SetTop(box, ny);
        WriteNormsFromBox(commitHost: false);
        ApplyGroupSiblingPixelDelta();
        LayerTransformFrame?.Invoke();
        NotifyLayerTransformLiveThrottled();
        // The timer is created on first use and restarted on each nudge.
        _nudgeCommitTimer ??= CreateNudgeCommitTimer();
        _nudgeCommitTimer.Stop();
        _nudgeCommitTimer.Start();
        return true;
    }

    /// <summary>
    /// Each tick stops the timer, so it fires once per burst. It does nothing while a drag or
    /// resize runs. Otherwise it redraws the tint, runs a final sibling pass, clears the sibling
    /// starts and commits through WriteNormsFromBox. Sibling positions come from the recorded
    /// starts, so repeating the pass leaves them where the last nudge put them.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer CreateNudgeCommitTimer()
    {
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_dragging || _resizing || _activeBox == null)
                return;
            RefreshOutsideProgramTint(_activeBox,
                Canvas.GetLeft(_activeBox), Canvas.GetTop(_activeBox),
                _activeBox.Width, _activeBox.Height);
            ApplyGroupSiblingPixelDelta();
            _groupSiblingStarts = null;
            WriteNormsFromBox(commitHost: true);
        };
        return timer;
    }

    private System.Windows.Threading.DispatcherTimer? _nudgeCommitTimer;

    private void OnActiveMouseUp(object sender, MouseButtonEventArgs e)
    {
        EndDrag(commit: true);
    }

    /// <summary>
    /// Losing capture during a gesture commits it, so an interrupted drag keeps its last position.
    /// </summary>
    private void OnActiveLostCapture(object sender, MouseEventArgs e)
    {
        if (_dragging || _resizing)
            EndDrag(commit: true);
    }

    /// <summary>
    /// Ends a drag or resize in progress and commits the position reached. Returns false when
    /// neither is active; a turn is not affected.
    /// </summary>
    public bool CancelActiveTransform()
    {
        if (!_dragging && !_resizing)
            return false;
        EndDrag(commit: true);
        return true;
    }

    /// <summary>
    /// The flags are cleared first, so a handler of LayerTransformCommitted can rebuild. The
    /// handlers are detached before capture is released, so the LostMouseCapture raised by the
    /// release does not re-enter this method. Exceptions from the release are swallowed.
    /// </summary>
    private void EndDrag(bool commit)
    {
        if (!_dragging && !_resizing)
            return;
        _dragging = false;
        _resizing = false;
        if (_activeBox != null)
        {
            _activeBox.MouseMove -= OnActiveMouseMove;
            _activeBox.MouseLeftButtonUp -= OnActiveMouseUp;
            _activeBox.LostMouseCapture -= OnActiveLostCapture;
            try { _activeBox.ReleaseMouseCapture(); } catch { }

            var left = Canvas.GetLeft(_activeBox);
            var top = Canvas.GetTop(_activeBox);
            RefreshOutsideProgramTint(_activeBox, left, top, _activeBox.Width, _activeBox.Height);
        }

        // Final norms and sibling positions are written before the commit event, so the host reads
        // the final values.
        WriteNormsFromBox(commitHost: false);
        ApplyGroupSiblingPixelDelta();
        _groupSiblingStarts = null;
        if (commit)
            LayerTransformCommitted?.Invoke();
        SetOrderToolbarVisible(true);
    }

    /// <summary>
    /// Converts the active box's pixels back into norms, the inverse of PlaceBox. Example in
    /// portrait: left 159 and width 75.6 give NormX 0.5 and NormW 0.28. Boxes that are unplaced or
    /// under 1px are skipped. Grouped text is then kept inside its sticker, and the commit event
    /// fires only when commitHost is true.
    /// </summary>
    private void WriteNormsFromBox(bool commitHost)
    {
        if (_activeBox == null || _activeLayer == null)
            return;
        var x = Canvas.GetLeft(_activeBox);
        var y = Canvas.GetTop(_activeBox);
        var w = _activeBox.Width;
        var h = _activeBox.Height;
        if (double.IsNaN(x) || double.IsNaN(y) || w < 1 || h < 1)
            return;
        _activeLayer.NormX = Math.Clamp((x - PadX) / CanvasW, NormPosMin, NormPosMax);
        _activeLayer.NormY = Math.Clamp((y - PadY) / CanvasH, NormPosMin, NormPosMax);
        _activeLayer.NormW = Math.Clamp(w / CanvasW, NormSizeMin, NormSizeMax);
        _activeLayer.NormH = Math.Clamp(h / CanvasH, NormSizeMin, NormSizeMax);
        ClampActiveTextInsideStickerBox();
        if (commitHost)
            LayerTransformCommitted?.Invoke();
    }

    /// <summary>
    /// Re-runs PlaceBox from each layer's stored norms for boxes that share the active layer's
    /// group name, ignoring case, plus any layer in followers. Does nothing without an active
    /// layer, or when there is neither a group nor a follower.
    /// </summary>
    public void RefreshSiblingLayerBoxes(IReadOnlyCollection<SceneLayerVm>? followers = null)
    {
        if (LayerCanvas == null || _activeLayer == null)
            return;
        var hasFollowers = followers is { Count: > 0 };
        if (!_activeLayer.HasGroup && !hasFollowers)
            return;
        var tag = _activeLayer.GroupName;
        foreach (var child in LayerCanvas.Children)
        {
            if (child is not Border box || box.Tag is not SceneLayerVm l)
                continue;
            if (ReferenceEquals(l, _activeLayer))
                continue;
            var sameGroup = _activeLayer.HasGroup && l.HasGroup
                && string.Equals(l.GroupName, tag, StringComparison.OrdinalIgnoreCase);
            if (sameGroup || (hasFollowers && followers!.Contains(l)))
                PlaceBox(box, l);
        }
    }

    /// <summary>
    /// Keeps grouped text inside the first visible media layer of its group that is neither video
    /// nor background, searching topmost first. It is skipped during a plain drag, so it applies on
    /// resize, nudge and commit. Each axis shrinks to the sticker size when larger. Example: a
    /// sticker at x 100, 120 wide, and text 150 wide at x 80 give width 120 and x 100.
    /// </summary>
    private void ClampActiveTextInsideStickerBox()
    {
        if (_activeLayer is not { IsText: true, HasGroup: true } text || _activeBox == null)
            return;
        if (_dragging && !_resizing)
        {
            return;
        }

        var tag = text.GroupName;
        var sticker = VisibleLayersTopFirst().FirstOrDefault(l =>
            !ReferenceEquals(l, text)
            && l.HasGroup
            && string.Equals(l.GroupName, tag, StringComparison.OrdinalIgnoreCase)
            && l.Media is { IsVideo: false, IsBackground: false });
        if (sticker == null)
        {
            return;
        }

        var stickerX = PadX + sticker.NormX * CanvasW;
        var stickerY = PadY + sticker.NormY * CanvasH;
        var stickerW = Math.Max(1, sticker.NormW * CanvasW);
        var stickerH = Math.Max(1, sticker.NormH * CanvasH);
        var textX = Canvas.GetLeft(_activeBox);
        var textY = Canvas.GetTop(_activeBox);
        var textW = Math.Max(1, _activeBox.Width);
        var textH = Math.Max(1, _activeBox.Height);
        if (textW > stickerW)
            textW = stickerW;
        if (textH > stickerH)
            textH = stickerH;
        var nextX = Math.Clamp(textX, stickerX, stickerX + stickerW - textW);
        var nextY = Math.Clamp(textY, stickerY, stickerY + stickerH - textH);
        // Changes under 0.25px on every value write nothing.
        if (Math.Abs(nextX - textX) < 0.25 && Math.Abs(nextY - textY) < 0.25
            && Math.Abs(textW - _activeBox.Width) < 0.25 && Math.Abs(textH - _activeBox.Height) < 0.25)
        {
            return;
        }

        Canvas.SetLeft(_activeBox, nextX);
        Canvas.SetTop(_activeBox, nextY);
        _activeBox.Width = textW;
        _activeBox.Height = textH;
        text.NormX = Math.Clamp((nextX - PadX) / CanvasW, NormPosMin, NormPosMax);
        text.NormY = Math.Clamp((nextY - PadY) / CanvasH, NormPosMin, NormPosMax);
        text.NormW = Math.Clamp(textW / CanvasW, NormSizeMin, NormSizeMax);
        text.NormH = Math.Clamp(textH / CanvasH, NormSizeMin, NormSizeMax);
    }

    /// <summary>
    /// Expects the chain thumb → Grid → layer Border, which only the corner thumbs match. Start
    /// sizes are kept at 1px or more so the aspect division works. With LockAspect, the ratio comes
    /// from DecorLayoutMath when MediaPixelAspect exceeds 0.01, or else from the start width over
    /// height; 0 means free resizing.
    /// </summary>
    private void OnCornerDragStarted(object sender, DragStartedEventArgs e)
    {
        if (sender is not FrameworkElement thumb || thumb.Tag is not string tag || thumb.Parent is not FrameworkElement g
            || g.Parent is not Border box || box.Tag is not SceneLayerVm layer)
            return;
        if (LayerCanvas == null)
            return;
        _resizing = true;
        _activeBox = box;
        _activeLayer = layer;
        _resizeTag = tag;
        SetOrderToolbarVisible(false);
        _startX = Canvas.GetLeft(box);
        _startY = Canvas.GetTop(box);
        _startW = Math.Max(1, box.Width);
        _startH = Math.Max(1, box.Height);
        LayerTransformBegan?.Invoke(true);
        // The pointer is read in LayerCanvas coordinates, so later deltas share a frame that does
        // not rotate with the box.
        _resizePointerOrigin = Mouse.GetPosition(LayerCanvas);
        _resizeAspect = layer.LockAspect
            ? (layer.MediaPixelAspect > 0.01
                ? WelroVex.Studio.Domain.Library.DecorLayoutMath.BoxAspectFromMedia(layer.MediaPixelAspect)
                : (_startH > 0.01 ? _startW / _startH : 0))
            : 0;
        // Pixel snapping is off during the resize and restored in OnCornerDragCompleted.
        box.SnapsToDevicePixels = false;
        ClearOutsideProgramTint(box);
    }

    // Resize: delta theo chuột, neo góc đối diện, clamp min/max.
    private void OnCornerDrag(object sender, DragDeltaEventArgs e)
    {
        if (_activeBox == null || LayerCanvas == null)
            return;
        var p = Mouse.GetPosition(LayerCanvas);
        var dx = p.X - _resizePointerOrigin.X;
        var dy = p.Y - _resizePointerOrigin.Y;
        var boxTurn = BoxTurnDegrees(_activeBox);
        if (Math.Abs(boxTurn) > 0.01)
        {
            var rad = -boxTurn * Math.PI / 180;
            var rx = dx * Math.Cos(rad) - dy * Math.Sin(rad);
            var ry = dx * Math.Sin(rad) + dy * Math.Cos(rad);
            dx = rx;
            dy = ry;
        }

        // Pixel size limits from the norm bounds: in portrait, 10.8 to 2160 wide and 19.2 to 3840
        // tall.
        var minW = CanvasW * NormSizeMin;
        var maxW = CanvasW * NormSizeMax;
        var minH = CanvasH * NormSizeMin;
        var maxH = CanvasH * NormSizeMax;
        var aspect = _resizeAspect > 0.01 ? _resizeAspect : 1.0;
        var hasAspect = _resizeAspect > 0.01;
        var tag = _resizeTag;
        var px0 = PadX;
        var py0 = PadY;
        var px1 = PadX + CanvasW;
        var py1 = PadY + CanvasH;

        var x0 = _startX;
        var y0 = _startY;
        var x1 = _startX + _startW;
        var y1 = _startY + _startH;
        // Only the dragged corner's edges move; the opposite corner stays at its start position.
        // Example: SW with dx −20 on a 100-wide box at x 50 gives x1 150 and x0 150 − 120 = 30.
        switch (tag)
        {
            case "SE":
                x1 = _startX + Clamp(_startW + dx, minW, maxW);
                y1 = _startY + Clamp(_startH + dy, minH, maxH);
                break;
            case "SW":
                x0 = x1 - Clamp(_startW - dx, minW, maxW);
                y1 = _startY + Clamp(_startH + dy, minH, maxH);
                break;
            case "NE":
                x1 = _startX + Clamp(_startW + dx, minW, maxW);
                y0 = y1 - Clamp(_startH - dy, minH, maxH);
                break;
            default:
                x0 = x1 - Clamp(_startW - dx, minW, maxW);
                y0 = y1 - Clamp(_startH - dy, minH, maxH);
                break;
        }

        var baseW = Math.Max(minW, x1 - x0);
        var baseH = Math.Max(minH, y1 - y0);
        // The two axis scale factors are averaged and the height is derived from the width.
        // Example: a 100×50 start with aspect 2 dragged to 130×50 gives ratio (1.3 + 1) / 2 =
        // 1.15, which is 115×57.5. The height limits are applied first, then the width limits.
        if (hasAspect)
        {
            // Giữ tỉ lệ: lấy trung bình hệ số co giãn của hai chiều.
            var ratioFromDrag = (baseW / _startW + baseH / _startH) * 0.5;
            if (ratioFromDrag < 0.01)
                ratioFromDrag = 0.01;
            baseW = Clamp(_startW * ratioFromDrag, minW, maxW);
            baseH = baseW / aspect;
            if (baseH > maxH)
            {
                baseH = maxH;
                baseW = baseH * aspect;
            }
            else if (baseH < minH)
            {
                baseH = minH;
                baseW = baseH * aspect;
            }
            if (baseW > maxW)
            {
                baseW = maxW;
                baseH = baseW / aspect;
            }
            else if (baseW < minW)
            {
                baseW = minW;
                baseH = baseW / aspect;
            }

            // Re-anchors from the start geometry so the corner opposite the dragged one stays
            // fixed after the aspect adjustment.
            switch (tag)
            {
                case "SE":
                    x0 = _startX;
                    y0 = _startY;
                    break;
                case "SW":
                    x0 = _startX + _startW - baseW;
                    y0 = _startY;
                    break;
                case "NE":
                    x0 = _startX;
                    y0 = _startY + _startH - baseH;
                    break;
                default:
                    x0 = _startX + _startW - baseW;
                    y0 = _startY + _startH - baseH;
                    break;
            }
        }

        // Text is scaled down uniformly so that, growing from the anchored corner, it fits inside
        // the frame. Example in portrait: an anchor at x 200 growing right has 294 − 200 = 94px
        // available, so a 120-wide box scales by about 0.78 on both axes. Text outside a group is
        // then also clamped into the frame.
        if (_activeLayer is { IsText: true })
        {
            var neodLeft = tag is "SW" or "NW";
            var neodTop = tag is "NE" or "NW";
            var neoX = neodLeft ? (_startX + _startW) : _startX;
            var neoY = neodTop ? (_startY + _startH) : _startY;
            var availableW = neodLeft ? neoX - px0 : px1 - neoX;
            var availableH = neodTop ? neoY - py0 : py1 - neoY;
            // The scale is 0 or less when the anchor lies outside the frame, and no scaling
            // happens then.
            var maxFitScale = Math.Min(1, Math.Min(availableW / Math.Max(1, baseW), availableH / Math.Max(1, baseH)));
            if (maxFitScale > 0 && maxFitScale < 1)
            {
                baseW *= maxFitScale;
                baseH *= maxFitScale;
            }

            x0 = neodLeft ? neoX - baseW : neoX;
            y0 = neodTop ? neoY - baseH : neoY;
            if (_activeLayer is not { HasGroup: true })
                ClampTextInProgram(ref x0, ref y0, baseW, baseH);
        }

        var boxTurnAfterClamp = BoxTurnDegrees(_activeBox);
        if (Math.Abs(boxTurnAfterClamp) > 0.01)
        {
            // Without a stored pivot, the rotation center is the box center, and resizing moves
            // it. Shifting the box by (I − R)(startCenter − newCenter) keeps the anchored corner
            // at the same on-screen position.
            if (_activeLayer is { } layerPivot
                && (double.IsNaN(layerPivot.TurnPivotX) || double.IsNaN(layerPivot.TurnPivotY)))
            {
                var rot = boxTurnAfterClamp * Math.PI / 180;
                var cos = Math.Cos(rot);
                var sin = Math.Sin(rot);
                var cx = _startX + _startW / 2;
                var cy = _startY + _startH / 2;
                var pcx = x0 + baseW / 2;
                var pcy = y0 + baseH / 2;
                var dcx = cx - pcx;
                var dcy = cy - pcy;
                var rdx = dcx * cos - dcy * sin;
                var rdy = dcx * sin + dcy * cos;
                x0 += dcx - rdx;
                y0 += dcy - rdy;
            }
        }

        Canvas.SetLeft(_activeBox, x0);
        Canvas.SetTop(_activeBox, y0);
        _activeBox.Width = baseW;
        _activeBox.Height = baseH;
        // ApplyBoxTurn recomputes the rotation center from the new size and position.
        if (_activeLayer != null)
            ApplyBoxTurn(_activeBox, _activeLayer, boxTurnAfterClamp);
        WriteNormsFromBox(commitHost: false);
        LayerTransformFrame?.Invoke();
        NotifyLayerTransformLiveThrottled();
    }

    /// <summary>
    /// Restores snapping and redraws the tint. The resize flag is cleared before the commit so the
    /// host's handler can rebuild.
    /// </summary>
    private void OnCornerDragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (_activeBox != null)
        {
            _activeBox.SnapsToDevicePixels = true;
            var x = Canvas.GetLeft(_activeBox);
            var y = Canvas.GetTop(_activeBox);
            RefreshOutsideProgramTint(_activeBox, x, y, _activeBox.Width, _activeBox.Height);
        }

        _resizing = false;
        WriteNormsFromBox(commitHost: true);
        SetOrderToolbarVisible(true);
    }

    /// <summary>Núm xoay dưới mép dưới box chọn — kéo để đổi độ xoay lớp đang chọn.</summary>
    private void AddTurnHandle(Grid grid)
    {
        var stem = new System.Windows.Shapes.Rectangle
        {
            Width = 1,
            Height = 14,
            Fill = System.Windows.Media.Brushes.DeepSkyBlue,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, -14),
            IsHitTestVisible = false
        };
        grid.Children.Add(stem);
        var t = new Thumb
        {
            Width = 14,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, -28),
            Cursor = Cursors.Hand,
            ToolTip = "Kéo để xoay · giữ Shift: bước 15°",
            Template = CreateTurnHandleTemplate()
        };
        t.DragStarted += OnTurnDragStarted;
        t.DragDelta += OnTurnDrag;
        t.DragCompleted += OnTurnDragCompleted;
        grid.Children.Add(t);
    }

    private static ControlTemplate CreateTurnHandleTemplate()
    {
        var ring = new FrameworkElementFactory(typeof(Border));
        ring.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.White);
        ring.SetValue(Border.BorderBrushProperty, System.Windows.Media.Brushes.DeepSkyBlue);
        ring.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        ring.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        var glyph = new FrameworkElementFactory(typeof(MahApps.Metro.IconPacks.PackIconMaterial));
        glyph.SetValue(MahApps.Metro.IconPacks.PackIconMaterial.KindProperty,
            MahApps.Metro.IconPacks.PackIconMaterialKind.RotateRight);
        glyph.SetValue(WidthProperty, 8.0);
        glyph.SetValue(HeightProperty, 8.0);
        glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        glyph.SetValue(ForegroundProperty, System.Windows.Media.Brushes.DeepSkyBlue);
        ring.AppendChild(glyph);
        return new ControlTemplate(typeof(Thumb)) { VisualTree = ring };
    }

    /// <summary>
    /// The pivot is the stored turn pivot in canvas pixels, or else the box center. Atan2 gives the
    /// pointer's starting angle in degrees, from −180 to 180. A label at Z 1002 shows the angle. No
    /// LayerTransformBegan is raised for a turn.
    /// </summary>
    private void OnTurnDragStarted(object sender, DragStartedEventArgs e)
    {
        if (LayerCanvas == null)
            return;
        if (FindLayerBoxAncestor(sender as DependencyObject) is not { } box
            || box.Tag is not SceneLayerVm layer)
            return;
        _turning = true;
        _activeBox = box;
        _activeLayer = layer;
        SetOrderToolbarVisible(false);
        ClearOutsideProgramTint(box);
        var boxLeft = Canvas.GetLeft(box);
        var boxTop = Canvas.GetTop(box);
        _turnCenter = double.IsNaN(layer.TurnPivotX) || double.IsNaN(layer.TurnPivotY)
            ? new System.Windows.Point(boxLeft + box.Width / 2, boxTop + box.Height / 2)
            : new System.Windows.Point(PadX + layer.TurnPivotX * CanvasW, PadY + layer.TurnPivotY * CanvasH);
        var pointer = Mouse.GetPosition(LayerCanvas);
        _turnStartPointerDeg = Math.Atan2(pointer.Y - _turnCenter.Y, pointer.X - _turnCenter.X) * 180 / Math.PI;
        _turnStartDeg = layer.Rotation;
        _turnDeg = _turnStartDeg;
        _turnLabel = new System.Windows.Controls.TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(204, 17, 24, 39)),
            Padding = new Thickness(4, 1, 4, 1),
            FontSize = 9,
            IsHitTestVisible = false
        };
        Panel.SetZIndex(_turnLabel, 1002);
        LayerCanvas.Children.Add(_turnLabel);
        UpdateTurnLabel(pointer);
    }

    /// <summary>
    /// The new angle is the start rotation plus the change in pointer angle, passed to
    /// LayerTurn.Snap with a flag set while Shift is held. Example: a start of 10° with the pointer
    /// moving from 0° to 30° gives 40° before snapping. Changes under 0.05° are ignored.
    /// </summary>
    private void OnTurnDrag(object sender, DragDeltaEventArgs e)
    {
        if (!_turning || _activeBox == null || _activeLayer == null || LayerCanvas == null)
            return;
        var pointer = Mouse.GetPosition(LayerCanvas);
        var pointerDeg = Math.Atan2(pointer.Y - _turnCenter.Y, pointer.X - _turnCenter.X) * 180 / Math.PI;
        var snap = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        var next = WelroVex.Studio.Domain.Library.LayerTurn.Snap(_turnStartDeg + (pointerDeg - _turnStartPointerDeg), snap);
        if (Math.Abs(next - _turnDeg) < 0.05)
            return;
        _turnDeg = next;
        var targetKey = _activeLayer.TurnTargetKey;
        // Every box whose TurnTargetKey matches, ignoring case and including the active box, turns
        // together.
        foreach (var child in LayerCanvas.Children)
        {
            if (child is not Border box || box.Tag is not SceneLayerVm l)
                continue;
            if (!string.Equals(l.TurnTargetKey, targetKey, StringComparison.OrdinalIgnoreCase))
                continue;
            ApplyBoxTurn(box, l, next);
        }

        UpdateTurnLabel(pointer);
        LayerTurnLive?.Invoke(_activeLayer, next);
    }

    /// <summary>
    /// Shows the angle with at most one decimal, 12px right of and below the pointer.
    /// </summary>
    private void UpdateTurnLabel(System.Windows.Point p)
    {
        if (_turnLabel == null)
            return;
        _turnLabel.Text = $"{_turnDeg:0.#}°";
        Canvas.SetLeft(_turnLabel, p.X + 12);
        Canvas.SetTop(_turnLabel, p.Y + 12);
    }

    /// <summary>
    /// Removes the label and shows the toolbar again. This control never writes layer.Rotation; the
    /// angle reaches the host only through LayerTurnLive and is then confirmed by
    /// LayerTurnCommitted.
    /// </summary>
    private void OnTurnDragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (!_turning)
            return;
        _turning = false;
        if (_turnLabel != null && LayerCanvas != null)
            LayerCanvas.Children.Remove(_turnLabel);
        _turnLabel = null;
        SetOrderToolbarVisible(true);
        var layer = _activeLayer;
        if (layer != null)
            LayerTurnCommitted?.Invoke(layer);
    }

    /// <summary>
    /// Missing brush resources fall back to fixed colors. BitmapCache at scale 2 renders the
    /// toolbar as a cached bitmap.
    /// </summary>
    private Border CreateOrderToolbar()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(CreateOrderButton("front",
            MahApps.Metro.IconPacks.PackIconMaterialKind.ArrangeBringToFront, "Đưa lên trên cùng"));
        panel.Children.Add(CreateOrderButton("back",
            MahApps.Metro.IconPacks.PackIconMaterialKind.ArrangeSendToBack, "Đưa xuống dưới cùng"));
        panel.Children.Add(CreateOrderButton("up",
            MahApps.Metro.IconPacks.PackIconMaterialKind.ArrangeBringForward, "Lên 1 lớp"));
        panel.Children.Add(CreateOrderButton("down",
            MahApps.Metro.IconPacks.PackIconMaterialKind.ArrangeSendBackward, "Xuống 1 lớp"));
        var host = new Border
        {
            Child = panel,
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            Background = TryFindResource("Brush.Surface") as Brush
                ?? new SolidColorBrush(Color.FromArgb(238, 31, 35, 43)),
            BorderBrush = TryFindResource("Brush.Border") as Brush ?? Brushes.Transparent,
            BorderThickness = new Thickness(1),
            CacheMode = new BitmapCache { RenderAtScale = 2, SnapsToDevicePixels = true }
        };
        return host;
    }

    /// <summary>
    /// Focusable false leaves keyboard focus where it was. The click is marked handled, so it does
    /// not bubble past the button.
    /// </summary>
    private Button CreateOrderButton(string action,
        MahApps.Metro.IconPacks.PackIconMaterialKind kind, string tip)
    {
        var b = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Focusable = false,
            Content = new MahApps.Metro.IconPacks.PackIconMaterial
            {
                Kind = kind,
                Width = 12,
                Height = 12,
                Foreground = TryFindResource("Brush.Text") as Brush ?? Brushes.White
            }
        };
        b.Click += (_, e) =>
        {
            e.Handled = true;
            LayerOrderRequested?.Invoke(action);
        };
        return b;
    }

    /// <summary>
    /// Measures the toolbar first, since it may not have been laid out yet. It is centered over the
    /// box, kept within the board width and placed 8px above the box. Example: a box at top 20 with
    /// a 28px toolbar gives y −16, so the toolbar moves 8px below the box instead.
    /// </summary>
    private void PositionOrderToolbar()
    {
        if (_orderToolbar == null || _activeBox == null)
            return;
        _orderToolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var tbW = _orderToolbar.DesiredSize.Width;
        var tbH = _orderToolbar.DesiredSize.Height;
        var left = Canvas.GetLeft(_activeBox);
        var top = Canvas.GetTop(_activeBox);
        if (double.IsNaN(left) || double.IsNaN(top))
            return;
        var x = Clamp(left + _activeBox.Width / 2 - tbW / 2, 0, Math.Max(0, BoardW - tbW));
        var y = top - tbH - OrderToolbarGap;
        if (y < 0)
            y = Math.Min(top + _activeBox.Height + OrderToolbarGap, Math.Max(0, BoardH - tbH));
        Canvas.SetLeft(_orderToolbar, x);
        Canvas.SetTop(_orderToolbar, y);
    }

    private void SetOrderToolbarVisible(bool visible)
    {
        if (_orderToolbar == null)
            return;
        _orderToolbar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible)
            PositionOrderToolbar();
    }

    /// <summary>
    /// Unlike Math.Clamp, this does not throw when min exceeds max; the lower bound is tested
    /// first.
    /// </summary>
    private static double Clamp(double v, double min, double max)
    {
        if (v < min)
            return min;
        if (v > max)
            return max;
        return v;
    }

    /// <summary>
    /// Decodes the text after the first comma, or the whole string, as base64. OnLoad caching reads
    /// the stream fully, so disposing the MemoryStream is fine, and freezing allows use from other
    /// threads. A positive decodePixelWidth decodes at that width with the height kept in
    /// proportion. Any failure returns null.
    /// </summary>
    public static System.Windows.Media.ImageSource? FromDataUrl(string? dataUrl, int decodePixelWidth = 0)
    {
        if (string.IsNullOrWhiteSpace(dataUrl))
            return null;
        try
        {
            var comma = dataUrl.IndexOf(',');
            var raw = comma >= 0 ? dataUrl[(comma + 1)..] : dataUrl;
            var bytes = Convert.FromBase64String(raw);
            using var ms = new MemoryStream(bytes);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            if (decodePixelWidth > 0)
                bi.DecodePixelWidth = decodePixelWidth;
            bi.StreamSource = ms;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Giải mã ảnh trong data URL thành điểm ảnh BGRA32 (dùng cho texture D3D).</summary>
    public static bool TryDecodeJpegBgra(
        string? dataUrl, int decodePixelWidth, out byte[] bgra, out int width, out int height)
    {
        bgra = [];
        width = height = 0;
        if (string.IsNullOrWhiteSpace(dataUrl))
            return false;
        try
        {
            var comma = dataUrl.IndexOf(',');
            var raw = comma >= 0 ? dataUrl[(comma + 1)..] : dataUrl;
            var bytes = Convert.FromBase64String(raw);
            using var ms = new MemoryStream(bytes);
            var decoder = BitmapDecoder.Create(
                ms,
                BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
                return false;
            BitmapSource src = decoder.Frames[0];
            // Thu nhỏ giữ tỷ lệ khi ảnh rộng hơn decodePixelWidth.
            if (decodePixelWidth > 0 && src.PixelWidth > decodePixelWidth)
            {
                var scale = (double)decodePixelWidth / src.PixelWidth;
                var te = new TransformedBitmap(src, new ScaleTransform(scale, scale));
                te.Freeze();
                src = te;
            }
            var conv = new FormatConvertedBitmap(
                src,
                PixelFormats.Bgra32,
                null,
                0.0);
            conv.Freeze();
            width = conv.PixelWidth;
            height = conv.PixelHeight;
            if (width < 1 || height < 1)
                return false;
            var stride = width * 4;
            bgra = new byte[stride * height];
            conv.CopyPixels(bgra, stride, 0);
            return true;
        }
        catch
        {
            bgra = [];
            width = height = 0;
            return false;
        }
    }
}
