using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Two stacked <see cref="MediaElement"/>s that can hand off from one item
/// to the next with no black frame. The outgoing player stops only after
/// the incoming one has raised <see cref="MediaElement.MediaOpened"/>.
///
/// Player configuration (<see cref="Stretch"/>, <see cref="Volume"/>,
/// <see cref="IsMuted"/>) is applied to both elements when set.
/// </summary>
public sealed class GaplessVideoPlayer : Grid
{
    private MediaElement _front;   // currently on screen
    private MediaElement _back;    // loading the next item
    private bool _backReady;       // _back has opened its media
    private bool _backPending;     // _back shows the program we are waiting for
    private Uri? _preload;         // queued next program, loaded after a flip
    private bool _muted;
    private double _volume = 0.8;
    private Stretch _stretch = Stretch.Uniform;

    public GaplessVideoPlayer()
    {
        _front = NewPlayer();
        _back = NewPlayer();
        // Adding order is only the starting stack; Show sets z-order explicitly, so it stays right
        // after the elements swap roles.
        Children.Add(_back);
        Children.Add(_front);
        Show(_front, true);
        Show(_back, false);
    }

    /// <summary>Fired with the event args of the element that reached its end.</summary>
    public event RoutedEventHandler? MediaEnded;

    /// <summary>Program currently on stage, if any.</summary>
    public Uri? Source => _front.Source;

    public Stretch Stretch
    {
        get => _stretch;
        // Both elements get the value, so settings survive the swap on every flip.
        set => _front.Stretch = _back.Stretch = _stretch = value;
    }

    public double Volume
    {
        get => _volume;
        set => _front.Volume = _back.Volume = _volume = value;
    }

    public bool IsMuted
    {
        get => _muted;
        set => _front.IsMuted = _back.IsMuted = _muted = value;
    }

    /// <summary>
    /// Open a program on screen. The current program stays on stage until
    /// the new one has opened. Opening the program already on screen
    /// restarts it in place; opening the one already ready in the back
    /// flips to it immediately.
    /// </summary>
    public void Open(Uri uri)
    {
        // While another item is pending, reopening the current one goes through the back too,
        // replacing the pending item instead of being ignored.
        if (_front.Source == uri && !_backPending) { Restart(); return; }
        // Already preloaded and opened, so no wait for MediaOpened.
        if (_back.Source == uri && _backReady) { Flip(); return; }
        // Clear any stale ready flag; OnMediaOpened flips once this load opens because the request
        // is pending.
        _backReady = false;
        _backPending = true;
        Load(_back, uri);
    }

    /// <summary>Load in the background so the flip is instant.</summary>
    public void Preload(Uri uri)
    {
        // Remembered even when skipped, so Flip can load it into the freed element afterwards.
        _preload = uri;
        // Never overwrite the back while it holds the item Open is waiting for.
        if (_backPending || uri == null || _front.Source == uri || _back.Source == uri) return;
        _backReady = false;
        Load(_back, uri);
    }

    /// <summary>Rewind and play the visible item. Never flips, so a single-item playlist stays seamless.</summary>
    public void Restart()
    {
        _front.Position = TimeSpan.Zero;
        _front.Play();
    }

    public void Play() => _front.Play();

    public void Pause() => _front.Pause();

    public void Stop()
    {
        _backReady = _backPending = false;
        _preload = null;
        Clear(_front);
        Clear(_back);
    }

    private MediaElement NewPlayer()
    {
        var player = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Stop,
            Stretch = _stretch,
            Volume = _volume,
            IsHitTestVisible = false,
        };
        player.MediaOpened += OnMediaOpened;
        player.MediaFailed += OnMediaFailed;
        player.MediaEnded += OnMediaEnded;
        return player;
    }

    private static void Load(MediaElement p, Uri uri)
    {
        // In manual mode Pause opens the new source without playing it, so MediaOpened fires and
        // the first frame is ready.
        p.Stop();
        p.Source = uri;
        p.Pause();
    }

    private static void Clear(MediaElement p)
    {
        try { p.Stop(); p.Source = null; }
        catch { /* already released */ }
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // Only the back element's opening can complete a handoff.
        if (sender != _back) return;
        _backReady = true;
        // A preload alone only marks ready; the flip waits for Open.
        if (_backPending) Flip();
    }

    private void OnMediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        // A failed load drops the request; the front keeps playing the old item.
        if (sender != _back) return;
        _backReady = _backPending = false;
        Clear(_back);
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        // Only the on-screen element reports its end.
        if (sender == _front) MediaEnded?.Invoke(this, e);
    }

    /// <summary>Reveal the back element and demote the old one.</summary>
    private void Flip()
    {
        _backPending = _backReady = false;
        var fresh = _back;
        // Preloaded items start from the beginning, not where the paused element was.
        fresh.Position = TimeSpan.Zero;
        fresh.Play();
        // Show and play the new element before hiding the old one, so a frame is always on screen;
        // the old one is cleared only once hidden.
        Show(fresh, true);
        Show(_front, false);
        Clear(_front);
        _back = _front;
        _front = fresh;
        // E.g. A plays, B opened in back, C queued: Open(B) flips, then C loads into A's old
        // element.
        if (_preload is not null) Preload(_preload);
    }

    private static void Show(MediaElement p, bool visible)
    {
        p.Opacity = visible ? 1 : 0;
        Panel.SetZIndex(p, visible ? 1 : 0);
    }
}
