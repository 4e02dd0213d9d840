/*
 * A modal card whose code-behind only keeps mouse-down events inside the card from bubbling up to
 * its containers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelroVex.Studio.Controls
{
    public partial class ContactSupportModal : UserControl
    {
        public ContactSupportModal()
        {
            InitializeComponent();
        }

        private void OnCardMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops clicks inside the card from reaching handlers on
            // containing elements.
            e.Handled = true;
        }
    }
}
