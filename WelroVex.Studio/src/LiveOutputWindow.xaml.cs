using System.Windows;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio;

/// <summary>Cửa sổ riêng hiện Đầu ra theo khung canvas; hỏi xác nhận trước khi đóng.</summary>
public partial class LiveOutputWindow : Window
{
    private bool _closeConfirmed;

    public LiveOutputWindow(ShellViewModel vm, bool portrait)
    {
        InitializeComponent();
        DataContext = vm;
        FitToCanvas(portrait);
    }

    /// <summary>Đóng thật (không hỏi xác nhận).</summary>
    public void CloseWithoutConfirm()
    {
        // This must be set before Close, or OnClosing would cancel and show the overlay again.
        _closeConfirmed = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_closeConfirmed)
        {
            // Every unconfirmed close, including from the title bar, is cancelled and becomes the
            // overlay prompt.
            e.Cancel = true;
            ConfirmOverlay.Visibility = Visibility.Visible;
            return;
        }
        base.OnClosing(e);
    }

    private void OnKeepOpenClick(object sender, RoutedEventArgs e) => ConfirmOverlay.Visibility = Visibility.Collapsed;
    private void OnConfirmCloseClick(object sender, RoutedEventArgs e) => CloseWithoutConfirm();

    private void FitToCanvas(bool portrait)
    {
        // For example, portrait on a 1040 px high work area gives 884 by 497.25; landscape on a
        // 1920 px wide one gives 1280 by 720.
        var work = SystemParameters.WorkArea;
        // Theo hướng canvas: dọc 9:16, ngang 16:9.
        if (portrait) { Height = Math.Min(960, work.Height * 0.85); Width = Height * 9 / 16; }
        else { Width = Math.Min(1280, work.Width * 0.7); Height = Width * 9 / 16; }
        Left = work.Left + (work.Width - Width) / 2;                // căn giữa vùng làm việc
        Top = work.Top + (work.Height - Height) / 2;
    }
}
