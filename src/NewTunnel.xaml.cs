/*
 * A page that borrows the shared tunnels panel from the hub, hiding its first two children, and
 * applies a new tunnel through the interop layer when the app-bar button is tapped.
 */
using System;
using Microsoft.Phone.Controls;
using Obralio.PuTTY.Editors;
using Obralio.PuTTYComp;

namespace Obralio.PuTTY
{
    public partial class NewTunnel : PhoneApplicationPage
    {
        public NewTunnel()
        {
            InitializeComponent();
            Hub.Instance.TunnelsPanel.Children[0].Visibility =
            Hub.Instance.TunnelsPanel.Children[1].Visibility = System.Windows.Visibility.Collapsed;
            // An element may have only one parent, so the panel is first detached from the
            // ScrollViewer holding it; the cast throws if that parent is another kind of element.
            if (Hub.Instance.TunnelsPanel.Parent != null)
                ((System.Windows.Controls.ScrollViewer)Hub.Instance.TunnelsPanel.Parent).Content = null;
            ContentPanel.Content = Hub.Instance.TunnelsPanel;
        }

        private void ApplicationBarIconButton_OnClick(object sender, EventArgs e)
        {
            PuTTYInterop.ClearError();
            PuTTYInterop.InvokeControl(((IValueEditor) Hub.Instance.TunnelsPanel.Children[1]).ID);
            // The page closes only when the interop call leaves no error; clearing the error
            // beforehand keeps an earlier failure from blocking it.
            if (PuTTYInterop.LastError() == 0)
                NavigationService.GoBack();
        }
    }
}
