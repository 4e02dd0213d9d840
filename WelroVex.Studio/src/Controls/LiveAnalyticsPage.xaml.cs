/*
 * Code-behind for the live analytics page; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace WelroVex.Studio.Controls;

public partial class LiveAnalyticsPage : UserControl
{
    public LiveAnalyticsPage()
    {
        InitializeComponent();
    }
}
