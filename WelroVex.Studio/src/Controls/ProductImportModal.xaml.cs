using System.Windows;
using System.Windows.Input;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Modal de importação full-window com backdrop fosco. Mesmo padrão dos demais modais.
/// </summary>
public partial class ProductImportModal : System.Windows.Controls.UserControl
{
    public ProductImportModal()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Marking the press handled keeps clicks on the card from bubbling up to the modal's parents.
    /// </summary>
    private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
        => e.Handled = true;
}
