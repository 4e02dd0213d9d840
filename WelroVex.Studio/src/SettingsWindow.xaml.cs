/*
 * Hosts the settings dialog over a shell view model that is passed in. It switches between ten
 * panels by the Tag of the selected nav item and copies password box text into the view model.
 * Edits stay pending in the view model until Apply or OK calls ApplySettingsChanges. Closing
 * without OK calls DiscardSettingsChanges, because only OK sets the flag that keeps them.
 * Navigation is ignored until Loaded, which syncs the language combo and picks the first panel.
 * Some panels refresh their data each time they are shown.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio;

public partial class SettingsWindow : Window
{
    private readonly ShellViewModel _vm;
    /// <summary>
    /// Stays false until Loaded, so selection events raised while the XAML is built show no panel;
    /// OnLoaded shows the first one itself.
    /// </summary>
    private bool _navReady;
    /// <summary>
    /// Set only by OK; the Closing handler reads it to decide whether to discard pending changes.
    /// </summary>
    private bool _keepChanges;

    public SettingsWindow(ShellViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        Loaded += OnLoaded;
        Closing += (_, _) =>
        {
            // Cancels a confirm overlay that is still open, so it is not left showing on the view
            // model after this window is gone.
            if (_vm.ShowConfirmOverlay)
                _vm.ConfirmCancelCommand.Execute(null);
            if (!_keepChanges) _vm.DiscardSettingsChanges();
        };
        // The view model is passed in and may outlive this window, so the handler is removed on
        // Closed; otherwise it would keep clearing boxes of a closed window.
        _vm.PropertyChanged += OnVmPropertyChanged;
        Closed += (_, _) => _vm.PropertyChanged -= OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A successful password change clears the view model's fields; the boxes follow.
        if (e.PropertyName == nameof(ShellViewModel.AccountPasswordOk) && _vm.AccountPasswordOk)
        {
            AccountCurrentPasswordBox.Clear();
            AccountNewPasswordBox.Clear();
            AccountConfirmPasswordBox.Clear();
        }
    }

    // PasswordBox.Password cannot be bound, so each box copies its text to the view model.
    private void OnAccountCurrentPasswordChanged(object sender, RoutedEventArgs e) =>
        _vm.AccountCurrentPassword = AccountCurrentPasswordBox.Password;

    private void OnAccountNewPasswordChanged(object sender, RoutedEventArgs e) =>
        _vm.AccountNewPassword = AccountNewPasswordBox.Password;

    private void OnAccountConfirmPasswordChanged(object sender, RoutedEventArgs e) =>
        _vm.AccountConfirmPassword = AccountConfirmPasswordBox.Password;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // With navigation enabled, selecting index 0 raises SelectionChanged, which shows that
        // panel. If an item is already selected, no event comes, so its panel is shown directly.
        _navReady = true;
        SyncLanguageCombo();
        if (NavList.SelectedItem == null && NavList.Items.Count > 0)
            NavList.SelectedIndex = 0;
        else
            ShowPanel(CurrentNavTag());
    }

    private string CurrentNavTag()
    {
        // An item without a string Tag falls back to the general panel.
        if (NavList.SelectedItem is ListBoxItem li && li.Tag is string t)
            return t;
        return "general";
    }

    private void SyncLanguageCombo()
    {
        // A null culture matches the "vi" item. If no item's Tag matches, the combo keeps its
        // current selection.
        var want = _vm.SelectedCulture ?? "vi";
        foreach (ComboBoxItem item in LanguageCombo.Items)
        {
            if (string.Equals(item.Tag as string, want, StringComparison.OrdinalIgnoreCase))
            {
                LanguageCombo.SelectedItem = item;
                break;
            }
        }
    }

    private void OnNavSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_navReady)
            return;
        ShowPanel(CurrentNavTag());
    }

    private void ShowPanel(string tag)
    {
        // Returns early while the named panels are not yet created.
        if (PanelGeneral == null)
            return;

        PanelGeneral.Visibility = tag == "general" ? Visibility.Visible : Visibility.Collapsed;
        PanelAppearance.Visibility = tag == "appearance" ? Visibility.Visible : Visibility.Collapsed;
        PanelPlatforms.Visibility = tag == "platforms" ? Visibility.Visible : Visibility.Collapsed;
        PanelOutput.Visibility = tag == "output" ? Visibility.Visible : Visibility.Collapsed;
        PanelAudio.Visibility = tag == "audio" ? Visibility.Visible : Visibility.Collapsed;
        PanelVideo.Visibility = tag == "video" ? Visibility.Visible : Visibility.Collapsed;
        PanelAdvanced.Visibility = tag == "advanced" ? Visibility.Visible : Visibility.Collapsed;
        PanelDevices.Visibility = tag == "devices" ? Visibility.Visible : Visibility.Collapsed;
        PanelAccount.Visibility = tag == "account" ? Visibility.Visible : Visibility.Collapsed;
        PanelEnterprise.Visibility = tag == "enterprise" ? Visibility.Visible : Visibility.Collapsed;

        // These panels refresh their data on every visit. Enterprise workspaces are searched only
        // while the list is empty, so coming back keeps earlier results.
        if (tag == "platforms")
            _vm.LoadPlatformSettingsAsync();
        if (tag == "account")
            _vm.RefreshAccountUsageCommand.Execute(null);
        if (tag == "advanced")
            _vm.RefreshCacheSizes();
        if (tag == "devices")
            _vm.RefreshMyDevicesCommand.Execute(null);
        if (tag == "enterprise" && _vm.AdminWorkspaces.Count == 0)
            _vm.AdminSearchWorkspacesCommand.Execute(null);
    }

    private void OnLanguageComboChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keeps a selection made while the XAML loads from running SelectCultureCommand.
        if (!IsLoaded) return;
        if (LanguageCombo.SelectedItem is ComboBoxItem item && item.Tag is string culture)
            _vm.SelectCultureCommand.Execute(culture);
    }

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        // Applies without closing; a later Cancel or close still runs DiscardSettingsChanges for
        // anything changed afterwards.
        _vm.ApplySettingsChanges();
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        _vm.ApplySettingsChanges();
        // Must be set before Close, so that the Closing handler skips the discard.
        _keepChanges = true;
        try { DialogResult = true; } catch { /* not modal */ }
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Leaves _keepChanges false, so Closing discards any changes that were not applied.
        try { DialogResult = false; } catch { /* not modal */ }
        Close();
    }
}
