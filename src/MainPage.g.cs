// Generated from MainPage.xaml as the phone SDK's build did: the page's base class, a field per x:Name
// and InitializeComponent, which loads the XAML at run time.
using System;
using System.Windows;

namespace Obralio.PuTTY
{
    public partial class MainPage : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        internal System.Windows.Controls.Grid LayoutRoot;
        internal Microsoft.Phone.Controls.Panorama Panorama;
        internal Microsoft.Phone.Controls.PanoramaItem PanoramaSessionsPage;
        internal System.Windows.Controls.ListBox SessionsListBox;
        internal Microsoft.Phone.Controls.PanoramaItem HostPanel;
        internal System.Windows.Controls.ScrollViewer HostPanelScroller;
        internal System.Windows.Controls.StackPanel SettingsList;
        internal System.Windows.Controls.TextBlock VersionText;
        internal System.Windows.Controls.TextBlock TranslatedBy;
        internal System.Windows.Controls.TextBlock BasedOnText;
        internal Microsoft.Phone.Controls.Pivot SettingsPivot;
        internal Microsoft.Phone.Controls.Pivot SettingsGroupPivot;
        internal System.Windows.Controls.Grid Blocker;

        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("/PuTTY;component/MainPage.xaml", UriKind.Relative));
            LayoutRoot = (System.Windows.Controls.Grid)FindName("LayoutRoot");
            Panorama = (Microsoft.Phone.Controls.Panorama)FindName("Panorama");
            PanoramaSessionsPage = (Microsoft.Phone.Controls.PanoramaItem)FindName("PanoramaSessionsPage");
            SessionsListBox = (System.Windows.Controls.ListBox)FindName("SessionsListBox");
            HostPanel = (Microsoft.Phone.Controls.PanoramaItem)FindName("HostPanel");
            HostPanelScroller = (System.Windows.Controls.ScrollViewer)FindName("HostPanelScroller");
            SettingsList = (System.Windows.Controls.StackPanel)FindName("SettingsList");
            VersionText = (System.Windows.Controls.TextBlock)FindName("VersionText");
            TranslatedBy = (System.Windows.Controls.TextBlock)FindName("TranslatedBy");
            BasedOnText = (System.Windows.Controls.TextBlock)FindName("BasedOnText");
            SettingsPivot = (Microsoft.Phone.Controls.Pivot)FindName("SettingsPivot");
            SettingsGroupPivot = (Microsoft.Phone.Controls.Pivot)FindName("SettingsGroupPivot");
            Blocker = (System.Windows.Controls.Grid)FindName("Blocker");
        }
    }
}
