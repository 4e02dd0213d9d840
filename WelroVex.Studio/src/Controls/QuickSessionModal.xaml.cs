using System.Windows;
using System.Windows.Input;

namespace WelroVex.Studio.Controls;

/// <summary>
/// Wizard Nova Sessão full-window (Estúdio Minimalista): overlay 100%,
/// SizeChanged no host para o resize.
/// </summary>
public partial class QuickSessionModal : System.Windows.Controls.UserControl
{
    public QuickSessionModal()
    {
        InitializeComponent();
    }

    private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
        => e.Handled = true;

    /// <summary>
    /// The card takes 88% of the host height, capped at 860px. A 700px host gives 616px, and a
    /// 1200px host gives 860px.
    /// </summary>
    private void OnHostSizeChanged(object sender, SizeChangedEventArgs e)
        => RootCard.Height = Math.Min(e.NewSize.Height * 0.88, 860);
}
