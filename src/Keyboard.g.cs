// Generated from Keyboard.xaml as the phone SDK's build did: the page's base class, a field per x:Name
// and InitializeComponent, which loads the XAML at run time.
using System;
using System.Windows;

namespace Obralio.PuTTY
{
    public partial class Keyboard : System.Windows.Controls.UserControl
    {
        internal System.Windows.Controls.Grid Board;
        internal System.Windows.Controls.Border ShowKeyboard;

        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/PuTTY;component/Keyboard.xaml", UriKind.Relative));
            Board = (System.Windows.Controls.Grid)FindName("Board");
            ShowKeyboard = (System.Windows.Controls.Border)FindName("ShowKeyboard");
        }
    }
}
