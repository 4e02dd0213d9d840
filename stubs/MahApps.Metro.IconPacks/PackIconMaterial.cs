// Stand-in for the PackIconMaterial control of the package MahApps.Metro.IconPacks (not served here).
// The icon shapes are the Material Design icons of the served package Material.Icons, matched by kind name.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Material.Icons;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/iconpacks", "iconPacks")]

namespace MahApps.Metro.IconPacks;

/// <summary>
/// Unlike the MahApps control, this one has no Flip, RotationAngle or Spin properties.
/// </summary>
public class PackIconMaterial : Control
{
    private static readonly Dictionary<PackIconMaterialKind, Geometry?> Shapes = new();

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconMaterialKind), typeof(PackIconMaterial),
        new FrameworkPropertyMetadata(default(PackIconMaterialKind), FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => ((PackIconMaterial)d).SetValue(DataPropertyKey, ShapeOf(((PackIconMaterial)d).Kind))));

    private static readonly DependencyPropertyKey DataPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(Data), typeof(Geometry), typeof(PackIconMaterial), new PropertyMetadata(null));

    public static readonly DependencyProperty DataProperty = DataPropertyKey.DependencyProperty;

    static PackIconMaterial()
    {
        WidthProperty.OverrideMetadata(typeof(PackIconMaterial), new FrameworkPropertyMetadata(16.0));
        HeightProperty.OverrideMetadata(typeof(PackIconMaterial), new FrameworkPropertyMetadata(16.0));
        FocusableProperty.OverrideMetadata(typeof(PackIconMaterial), new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(PackIconMaterial), new FrameworkPropertyMetadata(false));

        var path = new FrameworkElementFactory(typeof(Path));
        path.SetValue(Shape.StretchProperty, Stretch.Uniform);
        path.SetBinding(Path.DataProperty, new Binding(nameof(Data)) { RelativeSource = RelativeSource.TemplatedParent });
        path.SetBinding(Shape.FillProperty, new Binding(nameof(Foreground)) { RelativeSource = RelativeSource.TemplatedParent });
        var box = new FrameworkElementFactory(typeof(Viewbox));
        box.AppendChild(path);
        TemplateProperty.OverrideMetadata(typeof(PackIconMaterial),
            new FrameworkPropertyMetadata(new ControlTemplate(typeof(PackIconMaterial)) { VisualTree = box }));
    }

    public PackIconMaterial() => SetValue(DataPropertyKey, ShapeOf(Kind));

    public PackIconMaterialKind Kind
    {
        get => (PackIconMaterialKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Geometry? Data => (Geometry?)GetValue(DataProperty);

    /// <summary>
    /// The shape comes from the Material.Icons icon of the same name, cached per kind. A kind with
    /// no such icon gives a null Data and draws nothing, whereas MahApps reads path data from its
    /// own table.
    /// </summary>
    private static Geometry? ShapeOf(PackIconMaterialKind kind)
    {
        lock (Shapes)
        {
            if (Shapes.TryGetValue(kind, out var cached)) return cached;
            Geometry? shape = null;
            if (Enum.IsDefined(kind) && Enum.TryParse<MaterialIconKind>(kind.ToString(), out var material))
            {
                shape = Geometry.Parse(MaterialIconDataProvider.GetData(material));
                shape.Freeze();
            }
            Shapes[kind] = shape;
            return shape;
        }
    }
}
