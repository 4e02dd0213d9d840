using System.Windows;
using System.Windows.Input;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Carte modale : le fond assombri dismiss, mais la carte ne doit pas laisser le clic atteindre le
/// grid racine.
/// </summary>
public partial class AvatarModeChooserModal : System.Windows.Controls.UserControl
{
    public AvatarModeChooserModal()
    {
        InitializeComponent();
    }

    private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Handled here so a click on the card never bubbles to the backdrop that dismisses.
        e.Handled = true;
    }
}
