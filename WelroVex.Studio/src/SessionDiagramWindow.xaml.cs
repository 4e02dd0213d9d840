/*
 * Shows the shell view model in its own window, bound through DataContext only.
 */
using System.Windows;
using WelroVex.Studio.ViewModels;

namespace WelroVex.Studio;

public partial class SessionDiagramWindow : Window
{
    public SessionDiagramWindow(ShellViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
