// Generated from KeyGen.xaml as the phone SDK's build did: the page's base class, a field per x:Name
// and InitializeComponent, which loads the XAML at run time.
using System;
using System.Windows;

namespace Obralio.PuTTY
{
    public partial class KeyGen : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        internal System.Windows.Controls.Grid LayoutRoot;
        internal System.Windows.Controls.StackPanel ContentPanel;
        internal Obralio.PuTTY.Editors.ValuedTextBox KeyName;
        internal Obralio.PuTTY.Editors.ValuedTextBox KeyComment;
        internal Obralio.PuTTY.Editors.ValuedList KeyType;
        internal Obralio.PuTTY.Editors.ValuedTextBox KeySize;
        internal System.Windows.Controls.Button GenerateButton;
        internal System.Windows.Controls.Grid Blocker;

        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/PuTTY;component/KeyGen.xaml", UriKind.Relative));
            LayoutRoot = (System.Windows.Controls.Grid)FindName("LayoutRoot");
            ContentPanel = (System.Windows.Controls.StackPanel)FindName("ContentPanel");
            KeyName = (Obralio.PuTTY.Editors.ValuedTextBox)FindName("KeyName");
            KeyComment = (Obralio.PuTTY.Editors.ValuedTextBox)FindName("KeyComment");
            KeyType = (Obralio.PuTTY.Editors.ValuedList)FindName("KeyType");
            KeySize = (Obralio.PuTTY.Editors.ValuedTextBox)FindName("KeySize");
            GenerateButton = (System.Windows.Controls.Button)FindName("GenerateButton");
            Blocker = (System.Windows.Controls.Grid)FindName("Blocker");
        }
    }
}
