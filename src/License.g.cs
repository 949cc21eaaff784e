// Generated from License.xaml as the phone SDK's build did: the page's base class, a field per x:Name
// and InitializeComponent, which loads the XAML at run time.
using System;
using System.Windows;

namespace Obralio.PuTTY
{
    public partial class License : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/PuTTY;component/License.xaml", UriKind.Relative));
        }
    }
}
