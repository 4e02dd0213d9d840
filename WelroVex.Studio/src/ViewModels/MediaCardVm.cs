/*
 * Backs one card in a media library grid. It wraps a MediaLibraryItem, exposes kind flags and meta
 * labels, writes Visible, IsBackground and Opacity back to the item, and loads a small thumbnail
 * plus a 600 px preview. The constructor picks a source in order: an existing thumbnail file, a
 * disk-cached video frame, or decoding the image itself. Background tasks then create variants and
 * post their results through the application dispatcher. Video and avatar frames are captured on a
 * separate STA thread that runs its own dispatcher and MediaPlayer, then saved as PNG under local
 * app data, keyed by path and write time.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelroVex.Studio.Domain.Library;
using WelroVex.Studio.Media;

namespace WelroVex.Studio.ViewModels;

public partial class MediaCardVm : ObservableObject
{
    /// <summary>
    /// Decode width of the small thumbnail and the exact pixel width of a rendered video frame; the
    /// frame's height follows the video's aspect ratio.
    /// </summary>
    private const int ThumbWidth = 128;
    /// <summary>
    /// Watchdog on the capture thread: if no frame has been produced after this long, capture ends
    /// with no image. The outer Join waits 5 s, so this timer normally fires first.
    /// </summary>
    private static readonly TimeSpan VideoThumbTimeout = TimeSpan.FromSeconds(3);

    [ObservableProperty] private int _orderNumber;
    [ObservableProperty] private ImageSource? _thumbnail;
    [ObservableProperty] private ImageSource? _previewImage;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isBackground;
    [ObservableProperty] private bool _visible = true;
    [ObservableProperty] private double _opacity = 1.0;

    public MediaCardVm(MediaLibraryItem item)
    {
        Item = item;
        // IsAddSlot is set before the observable properties, because their change hooks check it
        // before writing back to Item; here they only write back the item's own values.
        IsAddSlot = false;
        Visible = item.Visible;
        IsBackground = item.IsBackground;
        Opacity = item.Opacity;

        // An existing small thumbnail file is the fast path and returns early, which skips both
        // the kind-specific decode and the EnsureVariants task below.
        if (!string.IsNullOrWhiteSpace(item.ThumbnailPath) && File.Exists(item.ThumbnailPath))
        {
            Thumbnail = MediaThumbnailGenerator.LoadThumbnailImage(item.ThumbnailPath, null, ThumbWidth);
            // Use the cached 600 px cover preview if present; otherwise build it off the UI thread.
            if (!string.IsNullOrWhiteSpace(item.ThumbnailMediumPath) && File.Exists(item.ThumbnailMediumPath))
                PreviewImage = MediaThumbnailGenerator.LoadThumbnailImage(item.ThumbnailMediumPath, null, 600);
            else
                _ = Task.Run(() =>
                {
                    try
                    {
                        var medium = MediaThumbnailGenerator.EnsureMediumThumbnail(item);
                        var mid = MediaThumbnailGenerator.LoadThumbnailImage(medium, null, 600);
                        if (mid == null) return;
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                        {
                            // Fills only an empty preview, so one set meanwhile on the UI thread
                            // (for example by EnsurePreviewImage) is kept.
                            if (PreviewImage == null) PreviewImage = mid;
                        });
                    }
                    catch { }
                });
            return;
        }

        // Same video test as IsVideo but without its animated-overlay exclusion.
        var isVideo = item.FileKind == MediaFileKind.Video || LooksLikeVideo(item.LocalPath);
        // Avatars take the video path whatever their kind: the disk cache first, then MediaPlayer
        // capture.
        if (isVideo || item.Role == MediaRole.Avatar)
        {
            // On a cache miss the capture starts without being awaited, and Thumbnail is set
            // whenever it completes.
            if (TryReadCachedThumb(item.LocalPath, out var cached) && cached != null)
                Thumbnail = cached;
            else
                _ = LoadVideoThumbnailAsync(item.LocalPath);
        }
        else
        {
            // Generator decode of the source file first, then a plain BitmapImage decode if that
            // yields null.
            Thumbnail = MediaThumbnailGenerator.LoadThumbnailImage(null, item.LocalPath, ThumbWidth)
                        ?? TryLoadImageThumbnail(item.LocalPath);
        }

        // Every item gets a small + medium variant, regardless of kind.
        _ = Task.Run(() =>
        {
            try
            {
                MediaThumbnailGenerator.EnsureVariants(item);
                // The item's thumbnail paths are read only after EnsureVariants has run.
                var small = MediaThumbnailGenerator.LoadThumbnailImage(item.ThumbnailPath, null, ThumbWidth);
                var medium = MediaThumbnailGenerator.LoadThumbnailImage(item.ThumbnailMediumPath, item.ThumbnailPath, 600);
                if (small == null && medium == null) return;
                var ui = System.Windows.Application.Current?.Dispatcher;
                // With no running Application the loaded images are discarded.
                if (ui == null) return;
                ui.BeginInvoke(() =>
                {
                    // A thumbnail already set by a video frame or image decode is not replaced,
                    // but the medium image always replaces the preview.
                    if (small != null && Thumbnail == null) Thumbnail = small;
                    if (medium != null) PreviewImage = medium;
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// Used only for add slots; IsAddSlot comes first so the change hooks leave the placeholder
    /// item alone.
    /// </summary>
    private MediaCardVm(MediaLibraryItem item, bool isAddSlot)
    {
        Item = item;
        IsAddSlot = isAddSlot;
        Visible = true;
        IsBackground = false;
        Opacity = 1.0;
    }

    /// <summary>
    /// Any role other than Avatar gets the decor id and "Add media" label; LocalPath is empty, so
    /// file-based labels come out blank.
    /// </summary>
    public static MediaCardVm CreateAddSlot(MediaRole role) =>
        new(new MediaLibraryItem
        {
            Id = role == MediaRole.Avatar ? "__add_avatar__" : "__add_decor__",
            Role = role,
            FileKind = MediaFileKind.Image,
            DisplayName = role == MediaRole.Avatar ? "Add avatar" : "Add media",
            LocalPath = ""
        }, isAddSlot: true);

    private static bool LooksLikeVideo(string path)
    {
        // Comparison is case-insensitive; a path with no extension gives "" and so is not a video.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".mp4" or ".mov" or ".mkv" or ".avi" or ".m4v" or ".wmv";
    }

    public MediaLibraryItem Item { get; }
    public bool IsAddSlot { get; }
    public string Id => Item.Id;
    public MediaRole Role => Item.Role;
    public MediaFileKind FileKind => Item.FileKind;
    public string DisplayName => Item.DisplayName;
    public string LocalPath => Item.LocalPath;

    public bool IsAnimatedOverlay =>
        !IsAddSlot &&
        Role == MediaRole.Decor &&
        AnimatedOverlayLimits.IsAnimatedImageOverlay(LocalPath, FileKind);

    /// <summary>
    /// Animated decor overlays count as images whatever their kind or extension says.
    /// </summary>
    public bool IsVideo => !IsAddSlot && !IsAnimatedOverlay && (FileKind == MediaFileKind.Video || LooksLikeVideo(LocalPath));
    public bool IsImage => !IsAddSlot && !IsVideo;
    public bool IsSticker => !IsAddSlot && Item.IsSticker;
    /// <summary>
    /// Unlike the flags above, IsAvatar and IsDecor are also true for add slots.
    /// </summary>
    public bool IsAvatar => Role == MediaRole.Avatar;
    public bool IsDecor => Role == MediaRole.Decor;

    public string MediaTypeLabel => IsAddSlot ? "" : (IsVideo ? "Video" : "Image");

    public string DimensionsLabel
    {
        get
        {
            if (IsAddSlot) return "";
            var w = Item.PixelWidth;
            var h = Item.PixelHeight;
            // For example 1920 and 1080 give "1920×1080"; an unknown or zero dimension gives "".
            return (w > 0 && h > 0) ? $"{w}×{h}" : "";
        }
    }

    public string FileSizeLabel
    {
        get
        {
            // Reads the file system on every get; a missing file or an IO error yields "".
            if (IsAddSlot || string.IsNullOrWhiteSpace(LocalPath) || !File.Exists(LocalPath))
                return "";
            try
            {
                return FormatByteSize(new FileInfo(LocalPath).Length);
            }
            catch
            {
                return "";
            }
        }
    }

    public string MetaLine
    {
        get
        {
            if (IsAddSlot) return "";
            // Empty parts are dropped so no stray separators appear, e.g. "Video · 1920×1080 · 4.2
            // MB" or just "Image".
            var parts = new[] { MediaTypeLabel, DimensionsLabel, FileSizeLabel }
                .Where(x => !string.IsNullOrWhiteSpace(x));
            return string.Join(" · ", parts);
        }
    }

    private static string FormatByteSize(long bytes)
    {
        // Binary units: 1023 gives "1023 B", 1536 gives "1.5 KB", 5,242,880 gives "5 MB"; GB keeps
        // two decimals.
        if (bytes < 1024) return $"{bytes} B";
        double kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:0.#} KB";
        double mb = kb / 1024.0;
        if (mb < 1024) return $"{mb:0.#} MB";
        return $"{mb / 1024.0:0.##} GB";
    }

    /// <summary>The page-preview image — falls back to the small thumb until the medium variant loads.</summary>
    public ImageSource? DisplayPreview => PreviewImage ?? Thumbnail;

    /// <summary>
    /// DisplayPreview is computed from both images, so each change has to announce it.
    /// </summary>
    partial void OnThumbnailChanged(ImageSource? value) => OnPropertyChanged(nameof(DisplayPreview));

    partial void OnPreviewImageChanged(ImageSource? value) => OnPropertyChanged(nameof(DisplayPreview));

    /// <summary>
    /// Keeps the wrapped item in step with edits made through the card; add slots are skipped.
    /// </summary>
    partial void OnVisibleChanged(bool value)
    {
        if (IsAddSlot) return;
        Item.Visible = value;
    }

    partial void OnIsBackgroundChanged(bool value)
    {
        if (IsAddSlot) return;
        Item.IsBackground = value;
    }

    partial void OnOpacityChanged(double value)
    {
        if (IsAddSlot) return;
        Item.Opacity = value;
    }

    /// <summary>Lazily load the crisp preview variant when the cover preview is opened (cached on disk).</summary>
    public void EnsurePreviewImage()
    {
        // Runs synchronously on the caller's thread and does nothing once a preview exists; an
        // empty medium path leaves the preview null.
        if (IsAddSlot || PreviewImage != null) return;
        var medium = MediaThumbnailGenerator.EnsureMediumThumbnail(Item);
        if (string.IsNullOrWhiteSpace(medium)) return;
        PreviewImage = MediaThumbnailGenerator.LoadThumbnailImage(medium, null, 600);
    }

    public void ReloadThumbnailFromItem()
    {
        // Synchronous refresh: images are replaced only by non-null loads, and the source file is
        // decoded only if no thumbnail exists at all.
        if (IsAddSlot) return;
        MediaThumbnailGenerator.EnsureVariants(Item);
        if (!string.IsNullOrWhiteSpace(Item.ThumbnailPath) && File.Exists(Item.ThumbnailPath))
        {
            var t = MediaThumbnailGenerator.LoadThumbnailImage(Item.ThumbnailPath, null, ThumbWidth);
            if (t != null) Thumbnail = t;
        }
        if (Thumbnail == null && !string.IsNullOrWhiteSpace(Item.LocalPath) && File.Exists(Item.LocalPath))
        {
            Thumbnail = MediaThumbnailGenerator.LoadThumbnailImage(null, Item.LocalPath, ThumbWidth)
                        ?? TryLoadImageThumbnail(Item.LocalPath);
        }

        if (!string.IsNullOrWhiteSpace(Item.ThumbnailMediumPath) && File.Exists(Item.ThumbnailMediumPath))
        {
            var p = MediaThumbnailGenerator.LoadThumbnailImage(Item.ThumbnailMediumPath, null, 600);
            if (p != null) PreviewImage = p;
        }
    }

    private static ImageSource? TryLoadImageThumbnail(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            // OnLoad reads the whole file during EndInit so the file is not kept open, and Freeze
            // lets the bitmap be used from other threads.
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.UriSource = new Uri(path, UriKind.Absolute);
            // Only the width is set, so the decoder scales the height to keep the aspect ratio.
            b.DecodePixelWidth = ThumbWidth;
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fire-and-forget from the constructor. The capture blocks a pool thread for up to 5 s,
    /// ConfigureAwait(true) resumes on the captured context before Thumbnail is set, and exceptions
    /// are swallowed.
    /// </summary>
    private async Task LoadVideoThumbnailAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        try
        {
            // MediaPlayer with a valid Dispatcher so MediaOpened / rendering actually fire.
            var img = await Task.Run(() => TryLoadVideoThumbnail(path)).ConfigureAwait(true);
            if (img != null) Thumbnail = img;
        }
        catch { }
    }

    /// <summary>Grab a frame shortly after the video renders (not the black start).</summary>
    private static ImageSource? TryLoadVideoThumbnail(string path)
    {
        try
        {
            // Checks the disk cache again, since another card for the same file may have written
            // it in the meantime.
            if (TryReadCachedThumb(path, out var cached) && cached != null) return cached;

            ImageSource? got = null;
            // MediaPlayer and DispatcherTimer need a dispatcher pumping on their own thread;
            // Dispatcher.Run below pumps until Finish queues a shutdown.
            var t = new Thread(() =>
            {
                try
                {
                    var dispatcher = Dispatcher.CurrentDispatcher;
                    var player = new MediaPlayer { Volume = 0, ScrubbingEnabled = true };
                    var timer = new DispatcherTimer { Interval = VideoThumbTimeout };
                    DispatcherTimer? renderDelay = null;
                    // The timeout, a media failure and the render tick can all fire; this flag
                    // makes the first one win.
                    var finished = false;

                    void Finish(ImageSource? src)
                    {
                        if (finished) return;
                        finished = true;
                        got = src;
                        // Stop the timers and close the player BEFORE shutting down
                        // the dispatcher, so no Tick callback can land post-run and
                        // crash the whole app with a native access violation.
                        try { timer.Stop(); } catch { }
                        try { renderDelay?.Stop(); } catch { }
                        try { player.Close(); } catch { }
                        dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                    }

                    // Timeout path: ends with no image.
                    timer.Tick += (_, _) => Finish(null);
                    player.MediaFailed += (_, _) => Finish(null);

                    player.MediaOpened += (_, _) =>
                    {
                        try
                        {
                            player.Pause();
                            // Seek target: 200 ms when the duration is unknown or 50 ms or less.
                            // Above 1 s it is min(500 ms, 5%), so 4 s gives 200 ms and 20 s gives
                            // 500 ms. Between 50 ms and 1 s it is min(100 ms, 10%), so 600 ms
                            // gives 60 ms.
                            var pos = TimeSpan.FromMilliseconds(200);
                            if (player.NaturalDuration.HasTimeSpan)
                            {
                                var d = player.NaturalDuration.TimeSpan;
                                if (d > TimeSpan.FromSeconds(1))
                                    pos = TimeSpan.FromMilliseconds(Math.Min(500, d.TotalMilliseconds * 0.05));
                                else if (d > TimeSpan.FromMilliseconds(50))
                                    pos = TimeSpan.FromMilliseconds(Math.Min(100, d.TotalMilliseconds * 0.1));
                            }
                            player.Position = pos;
                            // Capture only after the decoder has actually produced
                            // that frame (metadata-read alone left hosts blank).
                            renderDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
                            renderDelay.Tick += (_, _) =>
                            {
                                try { renderDelay.Stop(); } catch { }
                                Finish(RenderVideoFrame(player)); // may stay null → caller uses fallback
                            };
                            renderDelay.Start();
                        }
                        catch { Finish(null); }
                    };
                    // Started before Open so that a stalled open still times out.
                    timer.Start();

                    player.Open(new Uri(path, UriKind.Absolute));
                    // Blocks this thread until Finish shuts the dispatcher down.
                    Dispatcher.Run();
                }
                catch { got = null; }
            });
            // WPF media objects need STA; a background thread does not keep the process alive.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            // If the thread is still running after 5 s, null is returned and the thread is left to
            // finish on its own.
            if (!t.Join(TimeSpan.FromSeconds(5))) return null;
            if (got != null)
            {
                // Persist so every page/reopen shows the real frame instantly instead of
                // re-decoding (and sometimes falling back to the logo icon).
                TryWriteCachedThumb(path, got);
                return got;
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Snapshot the currently rendered video surface (whatever frame `Position` put us on).</summary>
    private static ImageSource? RenderVideoFrame(MediaPlayer player)
    {
        // Zero natural size (nothing decoded yet, or no video stream) gives null. Otherwise the
        // frame is scaled to 128 px wide: 1920×1080 becomes 128×72.
        var vw = player.NaturalVideoWidth;
        var vh = player.NaturalVideoHeight;
        if (vw < 1 || vh < 1) return null;
        const int w = ThumbWidth;
        var h = Math.Max(1, (int)Math.Round(w * (vh / (double)vw)));
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawVideo(player, new Rect(0, 0, w, h));
        // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly w×h
        // pixels.
        const double dpi = 96;
        var rtb = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);
        rtb.Render(dv);
        // Frozen so the capture thread can hand it back to the waiting caller.
        rtb.Freeze();
        return rtb;
    }

    // ---- disk cache for the rendered video thumb (survives app restarts) ----
    private static string CacheDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "thumbs");

    private static string CacheKey(string path)
    {
        // key includes the file's write time so a replaced file invalidates its thumb
        long stamp = File.GetLastWriteTimeUtc(path).Ticks;
        // The path is trimmed and lower-cased so case variants share one entry, and the first 16
        // bytes of SHA-256 give a 32-character hex file name.
        var raw = path.Trim().ToLowerInvariant() + "|" + stamp;
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw))[..16]);
    }

    private static bool TryReadCachedThumb(string path, out ImageSource? image)
    {
        image = null;
        try
        {
            // No source file means no lookup; any decode error yields false with a null image.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            var cachedPath = Path.Combine(CacheDir, CacheKey(path) + ".png");
            if (!File.Exists(cachedPath)) return false;
            var b = new BitmapImage();
            b.BeginInit();
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.UriSource = new Uri(cachedPath, UriKind.Absolute);
            b.EndInit();
            b.Freeze();
            image = b;
            return true;
        }
        catch
        {
            image = null;
            return false;
        }
    }

    private static void TryWriteCachedThumb(string path, ImageSource src)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            var cachedPath = Path.Combine(CacheDir, CacheKey(path) + ".png");
            // An existing entry is kept, and non-BitmapSource images are not written; any IO error
            // is swallowed.
            if (File.Exists(cachedPath)) return;
            var bmp = src as BitmapSource;
            if (bmp == null) return;
            if (!bmp.IsFrozen && bmp.CanFreeze) bmp.Freeze();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(cachedPath);
            encoder.Save(fs);
        }
        catch { }
    }
}
