/*
 * Presents the shell view model's teleprompter in its own window and drives it from the keyboard.
 * Right, Down, PageDown and Space advance; Left, Up and PageUp go back; Escape closes. Closing
 * clears ShowTeleprompter, so the view model's state follows the window.
 */
using System.Windows;
using System.Windows.Input;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio;

public partial class TeleprompterWindow : Window
{
    private readonly ShellViewModel _vm;
    public TeleprompterWindow(ShellViewModel viewModel)
    {
        _vm = viewModel;
        InitializeComponent();
        DataContext = _vm;
        PreviewKeyDown += OnKey;
        Closed += (_, _) => _vm.ShowTeleprompter = false;
    }
    private void OnKey(object sender, KeyEventArgs e)
    {
        // Keys not listed pass through unhandled.
        switch (e.Key)
        {
            case Key.Right:
            case Key.Down:
            case Key.PageDown:
            case Key.Space:
                _vm.TeleprompterNextCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Left:
            case Key.Up:
            case Key.PageUp:
                _vm.TeleprompterPreviousCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }
}
