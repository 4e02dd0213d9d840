using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace WelroVex.Studio.Controls;

public partial class SessionProductLibraryModal : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The card's shadow is dropped when the whole process renders in software only.
    /// </summary>
    public SessionProductLibraryModal()
    {
        InitializeComponent();
        // DropShadowEffect força caminho de software no RDP e impede fallback para Overlay.
        if (RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly)
            RootCard.Effect = null;
    }

    /// <summary>
    /// Marking the press handled keeps card clicks from bubbling past the card.
    /// </summary>
    private void OnCardMouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
