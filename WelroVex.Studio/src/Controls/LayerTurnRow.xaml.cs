/*
 * Code-behind for a row control; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace WelroVex.Studio.Controls;

public partial class LayerTurnRow : UserControl
{
    public LayerTurnRow()
    {
        InitializeComponent();
    }
}
