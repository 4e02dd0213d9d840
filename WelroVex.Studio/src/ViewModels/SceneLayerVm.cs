/*
 * Bindable view model for one scene layer. Its identity is fixed at construction: Key, Kind and an
 * optional media card. Its editable state is observable and covers selection, drag-drop position,
 * grouping, visibility, lock, rotation and normalized position and size. Computed flags derive
 * from Kind and Media, and attributes on the fields raise change notifications for the properties
 * that depend on them. Every NormW or NormH change is also reported to a static NormTrace hook
 * shared by all instances.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public partial class SceneLayerVm : ObservableObject
{
    public SceneLayerVm(
        string key,
        string sourceId,
        SceneLayerKind kind,
        string displayName,
        MediaCardVm? media = null)
    {
        Key = key;
        SourceId = sourceId;
        Kind = kind;
        _displayName = displayName;
        Media = media;
    }

    public string Key { get; }

    /// <summary>
    /// SourceId can be reassigned after construction, while Key, Kind and Media stay fixed for the
    /// life of the instance.
    /// </summary>
    public string SourceId { get; set; }

    public SceneLayerKind Kind { get; }

    public MediaCardVm? Media { get; }

    /// <summary>
    /// The media card's own background flag takes precedence, and Kind is consulted only when there
    /// is no media.
    /// </summary>
    public bool IsBackground =>
        Media?.IsBackground ?? Kind == SceneLayerKind.Background;

    public bool IsAvatar => Kind == SceneLayerKind.Avatar;

    public bool IsDecor => Kind == SceneLayerKind.Decor;

    public bool IsText => Kind == SceneLayerKind.Text;

    public bool IsFrame => Kind == SceneLayerKind.Frame;

    public bool IsCamera => Kind == SceneLayerKind.Camera;

    /// <summary>Khóa tỉ lệ. Decor/khung dùng cờ FrameLockAspect (mặc định BẬT).</summary>
    public bool LockAspect
    {
        get
        {
            // Background, avatar and text layers always keep their aspect ratio, whatever
            // FrameLockAspect says.
            if (Kind is SceneLayerKind.Background or SceneLayerKind.Avatar or SceneLayerKind.Text)
                return true;
            // Decor and frame layers follow FrameLockAspect, and every other kind, such as Camera,
            // gets false.
            return (Kind == SceneLayerKind.Decor || Kind == SceneLayerKind.Frame) && FrameLockAspect;
        }
    }

    /// <summary>Tỉ lệ pixel gốc của media (w/h), 0 nếu không có.</summary>
    public double MediaPixelAspect =>
        Media is { Item.AspectRatio: > 0.01 } ? Media.Item.AspectRatio : 0.0;

    public bool FrameLockAspect { get; set; } = true;

    public MahApps.Metro.IconPacks.PackIconMaterialKind TypeIconKind
    {
        get
        {
            // Background and decor layers pick the video icon when their media is video; decor
            // then checks for a sticker before falling back to the image icon.
            return Kind switch
            {
                SceneLayerKind.Background => (Media?.IsVideo == true) ? MahApps.Metro.IconPacks.PackIconMaterialKind.VideoOutline : MahApps.Metro.IconPacks.PackIconMaterialKind.Image,
                SceneLayerKind.Avatar => MahApps.Metro.IconPacks.PackIconMaterialKind.Account,
                SceneLayerKind.Decor => Media?.IsVideo == true ? MahApps.Metro.IconPacks.PackIconMaterialKind.VideoOutline :
                                        Media?.IsSticker == true ? MahApps.Metro.IconPacks.PackIconMaterialKind.Sticker :
                                        MahApps.Metro.IconPacks.PackIconMaterialKind.Image,
                SceneLayerKind.Text => MahApps.Metro.IconPacks.PackIconMaterialKind.FormatText,
                SceneLayerKind.Frame => MahApps.Metro.IconPacks.PackIconMaterialKind.DotsSquare,
                SceneLayerKind.Camera => MahApps.Metro.IconPacks.PackIconMaterialKind.Webcam,
                _ => MahApps.Metro.IconPacks.PackIconMaterialKind.Layers,
            };
        }
    }

    [ObservableProperty]
    private string _displayName;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Only the sign matters here: a negative value marks a drop before this row, a positive value
    /// after it, and zero neither.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDropBefore), nameof(IsDropAfter))]
    private int _dropSide;

    /// <summary>
    /// Changing the group name also notifies HasGroup and ShowUnlinkSticker, since both are derived
    /// from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGroup), nameof(ShowUnlinkSticker))]
    private string? _groupName;

    [ObservableProperty]
    private System.Windows.Media.Brush? _groupBadgeBackground;

    [ObservableProperty]
    private System.Windows.Media.Brush? _groupBadgeForeground;

    [ObservableProperty]
    private bool _isDynamicText;

    [ObservableProperty]
    private bool _isDynamicMedia;

    [ObservableProperty]
    private bool _hasAnimation;

    [ObservableProperty]
    private bool _ruleHidden;

    public bool IsDropBefore => DropSide < 0;

    public bool IsDropAfter => DropSide > 0;

    public bool HasGroup => !string.IsNullOrWhiteSpace(GroupName);

    /// <summary>
    /// Notified only through GroupName changes, which is enough because Kind cannot change after
    /// construction.
    /// </summary>
    public bool ShowUnlinkSticker => IsText && HasGroup;

    /// <summary>
    /// A plain property with no change notification, unlike the observable fields around it.
    /// </summary>
    public bool CanTurn { get; set; }

    [ObservableProperty]
    private bool _visible = true;

    [ObservableProperty]
    private bool _locked;

    [ObservableProperty]
    private double _rotation;

    [ObservableProperty]
    private double _normX;

    [ObservableProperty]
    private double _normY;

    // Chẩn đoán: mọi thay đổi NormW/NormH đều được báo qua đây.
    public static System.Action<SceneLayerVm, string, double, double>? NormTrace;

    /// <summary>
    /// By default each layer spans 0.28 of the normalized range on each axis.
    /// </summary>
    [ObservableProperty]
    private double _normW = 0.28;

    [ObservableProperty]
    private double _normH = 0.28;

    /// <summary>
    /// Passes the old and new width to NormTrace when a handler is set; the hook is static, so one
    /// handler sees every layer.
    /// </summary>
    partial void OnNormWChanged(double oldValue, double newValue)
    {
        NormTrace?.Invoke(this, nameof(NormW), oldValue, newValue);
    }

    partial void OnNormHChanged(double oldValue, double newValue)
    {
        NormTrace?.Invoke(this, nameof(NormH), oldValue, newValue);
    }

    // Neo xoay tạm; NaN = chưa đặt.
    public double TurnPivotX { get; set; } = double.NaN;

    /// <summary>
    /// Uses the same NaN-means-unset convention as TurnPivotX.
    /// </summary>
    public double TurnPivotY { get; set; } = double.NaN;

    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string TurnTargetKey { get; set; } = "";
}
