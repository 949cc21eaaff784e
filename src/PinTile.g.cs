// Generated from PinTile.xaml as the phone SDK's build did: the page's base class, a field per x:Name
// and InitializeComponent, which loads the XAML at run time.
using System;
using System.Windows;

namespace Obralio.PuTTY
{
    public partial class PinTile : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        internal System.Windows.Controls.Grid LayoutRoot;
        internal System.Windows.Controls.ScrollViewer ContentPanel;
        internal Obralio.PuTTY.Editors.ValuedTextBox TileTitle;
        internal Microsoft.Phone.Controls.ListPicker TileBackgroundColor;
        internal Microsoft.Phone.Controls.ListPicker TileImage;
        internal System.Windows.Controls.Border PreviewTile;
        internal System.Windows.Media.ImageBrush PreviewImage;
        internal System.Windows.Controls.TextBlock PreviewTitle;

        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/PuTTY;component/PinTile.xaml", UriKind.Relative));
            LayoutRoot = (System.Windows.Controls.Grid)FindName("LayoutRoot");
            ContentPanel = (System.Windows.Controls.ScrollViewer)FindName("ContentPanel");
            TileTitle = (Obralio.PuTTY.Editors.ValuedTextBox)FindName("TileTitle");
            TileBackgroundColor = (Microsoft.Phone.Controls.ListPicker)FindName("TileBackgroundColor");
            TileImage = (Microsoft.Phone.Controls.ListPicker)FindName("TileImage");
            PreviewTile = (System.Windows.Controls.Border)FindName("PreviewTile");
            PreviewImage = (System.Windows.Media.ImageBrush)FindName("PreviewImage");
            PreviewTitle = (System.Windows.Controls.TextBlock)FindName("PreviewTitle");
        }
    }
}
