using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelroVex.Studio.ViewModels;

/// <summary>One photo or video of a product brief: where it came from, its local copy and a preview.</summary>
public sealed partial class ProductBriefMediaVm : ObservableObject
{
    private const int PreviewWidth = 240;

    [ObservableProperty] private string _id = Guid.NewGuid().ToString("N");
    /// <summary>"image" or "video".</summary>
    [ObservableProperty] private string _kind = "image";
    [ObservableProperty] private string _url = "";
    /// <summary>"hero" for the main photo, else "gallery".</summary>
    [ObservableProperty] private string _role = "gallery";
    [ObservableProperty] private string? _localPath;
    [ObservableProperty] private string? _caption;
    [ObservableProperty] private ImageSource? _preview;

    public bool IsVideo => string.Equals(Kind, "video", StringComparison.OrdinalIgnoreCase);

    /// <summary>Loads the preview of a local image copy; anything else (video, no file, bad file) leaves it empty.</summary>
    public void TryLoadPreview()
    {
        if (IsVideo || string.IsNullOrWhiteSpace(LocalPath) || !File.Exists(LocalPath)) return;
        LoadPreviewFrom(LocalPath);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadPreviewFrom(string path)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.DecodePixelWidth = PreviewWidth;
            img.UriSource = new Uri(path, UriKind.Absolute);
            img.EndInit();
            img.Freeze();
            Preview = img;
        }
        catch { Preview = null; }
    }
}
