/*
 * Adds two nested types to the partial ShellViewModel: an empty partial LiveScriptEditorVm, whose
 * members can be declared in other parts, and a private FollowerItem record that ties a
 * SceneLayerVm to four double values.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Domain.Host;
using WelroVex.Studio.Domain.Runtime;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfCornerRadius = System.Windows.CornerRadius;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMouse = System.Windows.Input.Mouse;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfSystemFonts = System.Windows.SystemFonts;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace WelroVex.Studio.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    public sealed partial class LiveScriptEditorVm : ObservableObject
    {
    }

    /// <summary>
    /// As a positional record it has value equality, so two items whose Layer values compare equal
    /// and whose X, Y, W and H match are treated as equal.
    /// </summary>
    private sealed record FollowerItem(SceneLayerVm Layer, double X, double Y, double W, double H);

}
