// Generated from Styles/ValuedListEx.xaml as the phone SDK's build did: the page's base class, a field per x:Name
// and InitializeComponent, which loads the XAML at run time.
using System;
using System.Windows;

namespace Obralio.PuTTY.Styles
{
    public partial class ValuedListEx : System.Windows.ResourceDictionary
    {
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/PuTTY;component/Styles/ValuedListEx.xaml", UriKind.Relative));
        }
    }
}
