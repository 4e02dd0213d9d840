using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Editor completo de produto como overlay 85% (Estúdio Minimalista):
/// dimensionado pelo SizeChanged do PRÓPRIO controle (que ocupa o host)
/// + backdrop fosco.
/// </summary>
public partial class ProductEditorModal : System.Windows.Controls.UserControl
{
    public ProductEditorModal()
    {
        InitializeComponent();
        SizeChanged += OnSizeChanged;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A zero height is skipped so the first layout pass does not collapse the card. For
        // example, a 1000px host gives an 850px card.
        if (e.NewSize.Height > 0)
            Card.Height = e.NewSize.Height * 0.85;
    }

    /// <summary>
    /// Marking the press handled keeps clicks inside the card from bubbling up to the modal's
    /// ancestors.
    /// </summary>
    private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
        => e.Handled = true;

    // Cartões respiram: 4 colunas normalmente, 3 quando espremido.
    // Ajusta só no estado que muda.
    private void OnThumbGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The sender is the UniformGrid panel built from the ItemsPanelTemplate.
        if (sender is System.Windows.Controls.Primitives.UniformGrid grid)
        {
            // 340px = 3 colunas mínimas com folga.
            int cols = e.NewSize.Width < 340 ? 3 : 4;
            if (grid.Columns != cols)
                grid.Columns = cols;
        }
    }
}
