using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio.Controls;

/// <summary>
/// An in-modal content surface for a list detail page. Clicking outside the
/// card closes the detail view.
/// </summary>
public partial class DetailViewModal : UserControl
{
    public DetailViewModal() => InitializeComponent();

    /// <summary>
    /// Marking the click handled stops it bubbling to the backdrop grid, so clicks on the card
    /// never close the view.
    /// </summary>
    private void OnCardMouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void OnBackdropMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Without a ShellViewModel as DataContext, a backdrop click does nothing.
        if (DataContext is ShellViewModel shell)
            shell.CloseDetailViewCommand.Execute(null);
    }
}
