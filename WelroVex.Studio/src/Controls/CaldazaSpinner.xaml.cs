/*
 * Code-behind that only loads the spinner's XAML-defined content.
 */
using System.Windows;

namespace WelroVex.Studio.Controls;

public partial class CaldazaSpinner : System.Windows.Controls.UserControl
{
    public CaldazaSpinner()
    {
        InitializeComponent();
    }
}
