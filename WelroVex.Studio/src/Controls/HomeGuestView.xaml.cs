/*
 * Connects the guest view's password boxes, show-password toggles and language combo to a
 * ShellViewModel taken from DataContext. Because PasswordBox.Password cannot be data-bound,
 * handlers push each edit to the view model, and OnPasswordRefresh pulls the login password back
 * when the view model raises RequestLoginPasswordRefresh. Suppress flags stop values written by
 * this code from echoing back as user edits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Controls;

/// <summary>Guest welcome view with sign-in, password setup and language choice.</summary>
public partial class HomeGuestView : UserControl
{
    /// <summary>
    /// Set while code writes the login box, so OnLoginPasswordChanged does not copy that value back
    /// to the view model.
    /// </summary>
    private bool _suppressPassword;
    /// <summary>
    /// Blocks a nested OnLanguageChanged while SelectCultureCommand runs, in case the selection
    /// changes during it.
    /// </summary>
    private bool _suppressLanguage;

    public HomeGuestView()
    {
        InitializeComponent();
        // Moving the subscription along with DataContext stops a replaced view model from still
        // refreshing, and referencing, this view.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ShellViewModel old)
                old.RequestLoginPasswordRefresh -= OnPasswordRefresh;
            if (e.NewValue is ShellViewModel shell)
                shell.RequestLoginPasswordRefresh += OnPasswordRefresh;
        };
    }

    private void OnPasswordRefresh()
    {
        if (DataContext is not ShellViewModel shell) return;
        _suppressPassword = true;
        LoginPasswordBox.Password = shell.LoginPassword ?? "";
        _suppressPassword = false;
        // Only the login box is restored from the view model; both new-password boxes are always
        // emptied.
        NewPasswordBox.Password = "";
        NewPasswordConfirmBox.Password = "";
    }

    private void OnDragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            Window.GetWindow(this)?.DragMove();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipping until loaded ignores the selection applied while the XAML initializes.
        if (_suppressLanguage || !IsLoaded) return;
        if (sender is not ComboBox combo || combo.SelectedValue is not string code) return;
        if (DataContext is not ShellViewModel shell) return;
        _suppressLanguage = true;
        shell.SelectCultureCommand.Execute(code);
        _suppressLanguage = false;
    }

    private void OnLoginPasswordLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox box) return;
        if (DataContext is not ShellViewModel shell) return;
        _suppressPassword = true;
        box.Password = shell.LoginPassword ?? "";
        _suppressPassword = false;
    }

    private void OnNewPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox box && DataContext is ShellViewModel shell)
            shell.LoginNewPassword = box.Password;
    }

    private void OnNewPasswordConfirmChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox box && DataContext is ShellViewModel shell)
            shell.LoginNewPasswordConfirm = box.Password;
    }

    /// <summary>
    /// Tag names a PasswordBox whose plain-text twin has the same name plus "Text", e.g.
    /// "LoginPasswordBox" pairs with "LoginPasswordBoxText". Checking shows the twin holding the
    /// password; unchecking copies its text back and shows the PasswordBox again.
    /// </summary>
    private void OnTogglePasswordClick(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.ToggleButton btn) return;
        if (btn.Tag is not string passId) return;
        if (FindName(passId) is not PasswordBox pass) return;
        if (FindName(passId + "Text") is not TextBox text) return;
        if (btn.IsChecked == true)
        {
            text.Text = pass.Password;
            text.Visibility = Visibility.Visible;
            pass.Visibility = Visibility.Collapsed;
            text.Focus();
            text.CaretIndex = text.Text.Length;
        }
        else
        {
            pass.Password = text.Text;
            pass.Visibility = Visibility.Visible;
            text.Visibility = Visibility.Collapsed;
            pass.Focus();
        }
    }

    private void OnPasswordTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox text) return;
        if (text.Tag is not string id) return;
        // The toggle fills the twin while it is still collapsed, so this check keeps that fill
        // from writing back.
        if (!text.IsVisible) return;
        if (FindName(id) is not PasswordBox pass) return;
        // Comparing first skips rewriting the PasswordBox when nothing changed.
        if (pass.Password != text.Text) pass.Password = text.Text;
    }

    private void OnLoginPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressPassword) return;
        if (sender is not PasswordBox box) return;
        if (DataContext is ShellViewModel shell) shell.LoginPassword = box.Password;
    }
}
