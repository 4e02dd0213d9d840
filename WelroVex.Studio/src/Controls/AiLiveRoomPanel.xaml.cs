using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Panneau de la salle live IA : fournit à la VM un lecteur de pages in-app, adossé à un
/// navigateur intégré créé à la demande.
/// </summary>
public partial class AiLiveRoomPanel
{
    private AiLiveRoomViewModel? _vm;
    private readonly LazyBrowser _browser;

    public AiLiveRoomPanel()
    {
        InitializeComponent();
        _browser = new LazyBrowser(this);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Clears the old VM's reader only if it is still this panel's, leaving any other reader in
        // place.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
        }
        if (_vm is not null && ReferenceEquals(_vm.PageReader, _browser))
        {
            _vm.PageReader = null; // ne jamais laisser un lecteur pendu à une VM qu'on quitte
        }
        _vm = DataContext as AiLiveRoomViewModel;
        if (_vm is not null)
        {
            _vm.PageReader = _browser;
            _vm.PropertyChanged += OnVmPropertyChanged;
        }
    }

    /// <summary>
    /// The in-app browser follows IsBrowserOpen both ways: "Open the page in the app" shows the
    /// product page, the page bar's "Đóng" puts it away, and when the user abandons it (the window's
    /// ✕) the page bar closes too, so the next open shows it again. "Xong" keeps the bar, whose
    /// "Đọc sản phẩm trên trang" is the next step.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AiLiveRoomViewModel.IsBrowserOpen) || _vm is not { } vm) return;
        if (!vm.IsBrowserOpen)
        {
            _browser.Hide();
            return;
        }
        _ = _browser.ShowForLoginAsync(vm.ProductUrl.Trim())
            .ContinueWith(t =>
            {
                if (t is not { IsCompletedSuccessfully: true, Result: true }) vm.IsBrowserOpen = false;
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Le navigateur (et WebView2) ne naît qu'à la première utilisation : ne jamais le charger en
    /// arrière-plan.
    /// </summary>
    private sealed class LazyBrowser : IInAppPageReader
    {
        private readonly System.Windows.FrameworkElement _host;
        private InAppBrowserWindow? _window;

        public LazyBrowser(System.Windows.FrameworkElement host)
        {
            _host = host;
        }

        /// <summary>
        /// Reuses the window while it is loaded or visible; otherwise, including before first use,
        /// builds a new one.
        /// </summary>
        private InAppBrowserWindow Window => _window is { IsLoaded: true } or { IsVisible: true }
            ? _window
            : _window = CreateAndTrack();

        private InAppBrowserWindow CreateAndTrack()
        {
            // Owned by the window hosting the panel at the moment of first use.
            _window = new InAppBrowserWindow(System.Windows.Window.GetWindow(_host));
            _window.Closed += (_, _) => _window = null; // fermeture manuelle → nouveau au prochain appel
            return _window;
        }

        /// <summary>
        /// Every call goes through Window, so the browser is created only when a page is first read
        /// or login is shown.
        /// </summary>
        public Task<InAppPage> LoadAndReadAsync(string url, CancellationToken ct = default)
        {
            return Window.LoadAndReadAsync(url, ct);
        }

        public Task<bool> ShowForLoginAsync(string url)
        {
            return Window.ShowForLoginAsync(url);
        }

        /// <summary>A browser never made is not made just to be hidden.</summary>
        public void Hide() => _window?.HideLogin();
    }
}
