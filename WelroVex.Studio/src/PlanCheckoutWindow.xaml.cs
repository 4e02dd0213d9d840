using System.Windows;
using System.Windows.Input;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio;

public partial class PlanCheckoutWindow : Window
{
    /// <summary>
    /// The window owns this view model and disposes it in Closed, so one instance cannot be reused
    /// for a second window.
    /// </summary>
    private readonly PlanCheckoutViewModel _vm;

    public PlanCheckoutWindow(PlanCheckoutViewModel vm)
    {
        _vm = vm;
        // The close callback goes through Dispatcher.Invoke, so the view model may request closing
        // from a non-UI thread.
        _vm.RequestClose = () => Dispatcher.Invoke(Close);
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) => await _vm.LoadAsync().ConfigureAwait(true);
        Closed += (_, _) => _vm.Dispose();
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnConfirmScrimClick(object sender, MouseButtonEventArgs e)
    {
        // Bấm nền mờ = "Ở lại trang" (giống nút Hủy trong thẻ)
        if (_vm.ConfirmCancelCommand.CanExecute(null))
            _vm.ConfirmCancelCommand.Execute(null);
        e.Handled = true;
    }

    private void OnConfirmCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Chặn bubble lên scrim để click trong card không bị coi là click nền
        e.Handled = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Esc khi popup xác nhận đóng = "Ở lại trang" (an toàn nhất)
        if (e.Key != Key.Escape || !_vm.ShowConfirmOverlay)
            return;
        if (_vm.ConfirmCancelCommand.CanExecute(null))
            _vm.ConfirmCancelCommand.Execute(null);
        // Marking Esc handled stops it from reaching other handlers while the confirm popup is
        // open.
        e.Handled = true;
    }
}
