using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WelroVex.Studio.Media;

/// <summary>
/// Opens a video with a muted WPF MediaPlayer on its own STA thread and reads its size and,
/// when asked, one rendered frame a little after the start (not the black first frame).
/// </summary>
internal static class VideoFrames
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);

    /// <summary>Video size in pixels and, for <paramref name="frameWidth"/> &gt; 0, a frozen frame that wide; null when the file cannot be played.</summary>
    public static (int Width, int Height, BitmapSource? Frame)? Grab(string path, int frameWidth)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        (int, int, BitmapSource?)? got = null;
        var thread = new Thread(() =>
        {
            try
            {
                var dispatcher = Dispatcher.CurrentDispatcher;
                var player = new MediaPlayer { Volume = 0, ScrubbingEnabled = true };
                var timer = new DispatcherTimer { Interval = Timeout };
                DispatcherTimer? renderDelay = null;
                var finished = false;

                void Finish((int, int, BitmapSource?)? result)
                {
                    if (finished) return;
                    finished = true;
                    got = result;
                    try { timer.Stop(); } catch { }
                    try { renderDelay?.Stop(); } catch { }
                    try { player.Close(); } catch { }
                    dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                }

                timer.Tick += (_, _) => Finish(null);
                player.MediaFailed += (_, _) => Finish(null);
                player.MediaOpened += (_, _) =>
                {
                    try
                    {
                        int w = player.NaturalVideoWidth, h = player.NaturalVideoHeight;
                        if (w < 1 || h < 1) { Finish(null); return; }
                        if (frameWidth <= 0) { Finish((w, h, null)); return; }
                        player.Pause();
                        var pos = TimeSpan.FromMilliseconds(200);
                        if (player.NaturalDuration.HasTimeSpan && player.NaturalDuration.TimeSpan > TimeSpan.FromSeconds(1))
                            pos = TimeSpan.FromMilliseconds(Math.Min(500, player.NaturalDuration.TimeSpan.TotalMilliseconds * 0.05));
                        player.Position = pos;
                        renderDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
                        renderDelay.Tick += (_, _) =>
                        {
                            try { renderDelay.Stop(); } catch { }
                            Finish((w, h, Render(player, w, h, frameWidth)));
                        };
                        renderDelay.Start();
                    }
                    catch { Finish(null); }
                };
                timer.Start();
                player.Open(new Uri(path, UriKind.Absolute));
                Dispatcher.Run();
            }
            catch { got = null; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return thread.Join(Timeout + TimeSpan.FromSeconds(2)) ? got : null;
    }

    private static BitmapSource? Render(MediaPlayer player, int videoW, int videoH, int width)
    {
        try
        {
            var w = Math.Min(width, videoW);
            var h = Math.Max(1, (int)Math.Round(w * (videoH / (double)videoW)));
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
                dc.DrawVideo(player, new Rect(0, 0, w, h));
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }
        catch { return null; }
    }
}
