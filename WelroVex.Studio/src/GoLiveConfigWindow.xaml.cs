using System.Windows;
using WelroVex.Studio.Domain.Settings;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio;

/// <summary>
/// Go-live dialog for one platform: destination, bitrate and the platform's policy preflight.
/// Start hands on to the shell, whose plan, live-hours and preflight checks decide; the dialog
/// closes once the stream is up and stays open with the reason otherwise.
/// </summary>
public partial class GoLiveConfigWindow : Window
{
    private readonly ShellViewModel _vm;
    private readonly StreamPlatform _platform;
    private bool _starting;

    public GoLiveConfigWindow(ShellViewModel vm, StreamPlatform platform)
    {
        _vm = vm;
        _platform = platform;
        InitializeComponent();
        DataContext = vm;
        // Loads the platform's destination and evaluates its policy before the dialog shows.
        vm.PrepareGoLiveConfig(platform);
        // A confirm still open here is cancelled, so the Start awaiting it goes on.
        Closing += (_, _) =>
        {
            if (_vm.ShowConfirmOverlay)
                _vm.ConfirmCancelCommand.Execute(null);
        };
    }

    private async void OnStartClick(object sender, RoutedEventArgs e)
    {
        // A second click while starting is ignored.
        if (_starting) return;
        _starting = true;
        try
        {
            if (await _vm.StartStreamingFromConfigAsync(_platform).ConfigureAwait(true))
                Close();
        }
        finally
        {
            _starting = false;
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();
}
