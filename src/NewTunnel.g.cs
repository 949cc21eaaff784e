// Generated from NewTunnel.xaml as the phone SDK's build did: the page's base class, a field per x:Name
// and InitializeComponent, which loads the XAML at run time.
using System;
using System.Windows;

namespace Obralio.PuTTY
{
    public partial class NewTunnel : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        internal System.Windows.Controls.Grid LayoutRoot;
        internal System.Windows.Controls.ScrollViewer ContentPanel;

        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/PuTTY;component/NewTunnel.xaml", UriKind.Relative));
            LayoutRoot = (System.Windows.Controls.Grid)FindName("LayoutRoot");
            ContentPanel = (System.Windows.Controls.ScrollViewer)FindName("ContentPanel");
        }
    }
}
