/*
 * Main screen of the app: a panorama listing saved sessions and host settings, plus a settings
 * pivot shown in its place, all built from controls owned by the shared Hub singleton. The
 * constructor moves those controls into this page and registers callbacks so the Hub can report
 * saves, updates and section requests. Selecting a session loads it into the Hub; edits mark the
 * Hub dirty, which clears the list selection and drives the Open and Save buttons through
 * UpdateAppIcons. Two flags and the list's Tag stop selection changes made in code from feeding
 * back into loads or pivot syncing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Obralio.PuTTY.Annotations;
using Obralio.PuTTY.Editors;
using Obralio.PuTTY.Resources;
using System.Reflection;
using System.Windows.Input;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework;
using System.Threading;

namespace Obralio.PuTTY
{
    using System.Windows.Threading;

    [UsedImplicitly]
    public partial class MainPage : PhoneApplicationPage
    {
        private readonly ApplicationBarIconButton _appBtnConnect;
        private readonly ApplicationBarIconButton _appBtnSave;
        /// <summary>
        /// Set while the group pivot is being moved to match the settings pivot, so
        /// settingsGroupPivot_SelectionChanged does not push the selection back.
        /// </summary>
        private bool _updatingGroup;
        /// <summary>
        /// True from a session load until a posted reset runs; while set, OnUpdated keeps the list
        /// selection even though the load made the Hub dirty.
        /// </summary>
        private bool _inBatchUpdate;
        /// <summary>
        /// Static, so every page instance shares the same Hub and therefore the same control
        /// instances it hands out.
        /// </summary>
        private static readonly Hub Hub = Hub.Instance;

        public MainPage()
        {
            InitializeComponent();

            SessionsListBox.ItemsSource = Hub.SessionList;

            VersionText.Text = string.Format(AppResources.VersionString, Assembly.GetExecutingAssembly().GetName().Version);
            BasedOnText.Text = string.Format(AppResources.BasedOn, ImportedVersion.Base, ImportedVersion.Url, ImportedVersion.Revision);
            
            //hide "could be translated" line if it wasn't translated
            if (TranslatedBy.Text == "Translated by XXX")
            {
                TranslatedBy.Visibility = Visibility.Collapsed;
            }
            
            // The Hub's elements may still sit inside a pivot from an earlier page instance; an
            // element can have only one parent, so each is detached before being added here.
            foreach (PivotItem pi in Hub.SettingsGroupPivotItems)
            {
                Pivot p = pi.Parent as Pivot;
                if (p != null)
                {
                    p.Items.Remove(pi);
                }
                SettingsGroupPivot.Items.Add(pi);
            }

            foreach (PivotItem pi in Hub.SettingsPivotItems)
            {
                Pivot p = pi.Parent as Pivot;
                if (p != null)
                {
                    p.Items.Remove(pi);
                }
                SettingsPivot.Items.Add(pi);
            }

            foreach (FrameworkElement fe in Hub.SettingsList)
            {
                StackPanel p = fe.Parent as StackPanel;
                if (p != null)
                {
                    p.Children.Remove(fe);
                }
                SettingsList.Children.Add(fe);
            }

            // These assignments replace any delegates set by an earlier page, so the Hub calls
            // back into this instance only.
            Hub.ShowSettingsSection = ShowSettingsSection;
            Hub.SessionSaved = SessionSaved;
            Hub.Updated = OnUpdated;
            // Same reparenting for the host panel, whose previous parent is assumed to be a
            // ScrollViewer.
            if (Hub.HostPanel.Parent != null)
            {
                ((ScrollViewer)Hub.HostPanel.Parent).Content = null;
            }
            HostPanelScroller.Content = Hub.HostPanel;

            ApplicationBar = new ApplicationBar { IsMenuEnabled = true };
            
            _appBtnConnect = new ApplicationBarIconButton(new Uri("/Assets/appbar/open.png", UriKind.Relative))
            {
                Text = AppResources.Open
            };
            _appBtnConnect.Click += StartSession;

            _appBtnSave = new ApplicationBarIconButton(new Uri("/Assets/appbar/save.png", UriKind.Relative))
            {
                Text = AppResources.Save
            };

            // Icons are refreshed after saving because Save's enabled state follows Hub.Dirty.
            _appBtnSave.Click += (sender, e) =>
            {
                Hub.SaveSession();
                UpdateAppIcons();
            };

            ApplicationBar.Buttons.Add(_appBtnConnect);
            ApplicationBar.Buttons.Add(_appBtnSave);

            ApplicationBarMenuItem btnRestoreDefaults = new ApplicationBarMenuItem(AppResources.LoadDefaults);
            btnRestoreDefaults.Click += RestoreDefaults;
            ApplicationBar.MenuItems.Add(btnRestoreDefaults);

            Hub.Dirty = false;//so the FocusedChanged event doesn't trigger false dirty

            UpdateAppIcons();

            if (SessionsListBox.Items.Count == 0)//no saved sessions
            {
                // Default to the host settings page if there are no sessions
                Panorama.DefaultItem = HostPanel;
            }
        }

        /// <summary>
        /// Called by the Hub after a save. Tag is set to 1 around the selection change so
        /// SessionsListBox_OnSelectionChanged skips reloading the session just saved; a name not in
        /// the list clears the selection instead.
        /// </summary>
        private void SessionSaved(string name)
        {
            int i = Hub.SessionList.IndexOf(name);
            if (i != -1)
            {
                SessionsListBox.Tag = 1;
                SessionsListBox.SelectedIndex = i;
                SessionsListBox.Tag = null;
            }
            else
            {
                SessionsListBox.SelectedIndex = -1;
            }
            UpdateAppIcons();
            PanoramaSessionsPage.Focus();
        }
        /// <summary>
        /// Hub callback: swaps the panorama for the settings pivot and opens the requested item;
        /// the back key reverses this in PhoneApplicationPage_BackKeyPress.
        /// </summary>
        private void ShowSettingsSection(object item)
        {
            SettingsPivot.Visibility = Visibility.Visible;
            Panorama.Visibility = Visibility.Collapsed;
            SettingsPivot.SelectedItem = item;
            UpdateAppIcons();
        }
        private void StartSession(object sender, EventArgs e)
        {
            ShowBlocker(true);

            //this is to allow the blocker to be shown before the title is changed
            //otherwise it looks sluggish
            DispatcherTimer tmr = new DispatcherTimer();
            // The timer stops itself on its first tick, so Connect runs once, on a later
            // dispatcher pass after the blocker has been shown.
            tmr.Tick += (_,__) =>
                {
                    tmr.Stop();
                    Hub.Connect();
                    ShowBlocker(false);
                };
            // Ten ticks is one microsecond; the interval only needs to defer the tick past the
            // current pass.
            tmr.Interval = TimeSpan.FromTicks(10);
            tmr.Start();
        }
        private void RestoreDefaults(object sender, EventArgs e)
        {
            Hub.RestoreDefaults();
            SessionsListBox.SelectedItem = null;
            UpdateAppIcons();
        }
        /// <summary>
        /// Covers the page with Blocker and disables every app bar button and menu item while a
        /// connection starts, so no second tap can start another.
        /// </summary>
        private void ShowBlocker(bool show)
        {
            Blocker.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

            foreach (ApplicationBarIconButton btn in ApplicationBar.Buttons)
            {
                btn.IsEnabled = !show;
            }

            foreach (ApplicationBarMenuItem btn in ApplicationBar.MenuItems)
            {
                btn.IsEnabled = !show;
            }
        }

        /// <summary>
        /// Each settings pivot item's Tag is its group pivot item and vice versa; the flag stops
        /// the resulting group change from setting the settings pivot again.
        /// </summary>
        private void settingsPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count != 0 && e.AddedItems[0] != null)
            {
                _updatingGroup = true;
                SettingsGroupPivot.SelectedItem = ((PivotItem)e.AddedItems[0]).Tag;
                _updatingGroup = false;
            }
        }

        private void settingsGroupPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_updatingGroup && e.AddedItems.Count != 0 && e.AddedItems[0] != null)
            {
                SettingsPivot.SelectedItem = ((PivotItem)e.AddedItems[0]).Tag;
            }
        }

        private void PhoneApplicationPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Back may just have closed the name prompt, which re-enables the buttons.
            UpdateAppIcons();
            // Only when nothing else has cancelled the back press and the settings pivot is open
            // does back return to the panorama instead of leaving the page.
            if (!e.Cancel && SettingsPivot.Visibility == Visibility.Visible)
            {
                SettingsPivot.Visibility = Visibility.Collapsed;
                Panorama.Visibility = Visibility.Visible;
                UpdateAppIcons();
                e.Cancel = true;
            }
        }

        private void GotoUrlTag(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The tapped element's Tag must hold an absolute URL string, which is opened in the
            // browser.
            string uri = (string)((FrameworkElement)sender).Tag;
            WebBrowserTask browserTask = new WebBrowserTask
                                             {
                                                 Uri = new Uri(uri, UriKind.Absolute)
                                             };
            browserTask.Show();
        }

        /// <summary>
        /// Hub callback after a change. An edit that makes the session dirty means it no longer
        /// matches a saved entry, so the list selection is cleared, except while a load is in
        /// progress.
        /// </summary>
        private void OnUpdated()
        {
            if (Hub.Dirty && !_inBatchUpdate)
            {
                SessionsListBox.SelectedIndex = -1;
            }

            UpdateAppIcons();
        }

        private void UpdateAppIcons()
        {
            // Open needs a non-blank host name and Save needs unsaved changes; both are disabled
            // while the name popup is open.
            _appBtnConnect.IsEnabled = !PopupTextBox.IsOpen && !string.IsNullOrWhiteSpace(Hub.HostName);
            _appBtnSave.IsEnabled = !PopupTextBox.IsOpen && Hub.Dirty;
        }

        private void ConnectToSessionTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            StartSession(sender, e);
        }

        private void SessionsListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a single selection made by the user loads a session; changes made from
            // SessionSaved carry a non-null Tag and are ignored.
            if (e.AddedItems.Count == 1 && SessionsListBox.Tag == null)
            {
                _inBatchUpdate = true;
                Hub.LoadSession((string)e.AddedItems[0]);
                // The flag is cleared through a post rather than directly, so Updated callbacks
                // delivered before that posted callback runs still see the load in progress.
                SynchronizationContext.Current.Post(state => _inBatchUpdate = false, null);
            }
        }

        // When we navigate to this page, get rid of the back stack entries
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Tiles whose link points straight at this page use an older format; each is recreated
            // with a /launch? link carrying the session name, and the old tile is deleted.
            var tilesToUpdate = ShellTile.ActiveTiles.Where(tile => tile.NavigationUri.ToString().StartsWith("/MainPage.xaml")).ToList();
            if (tilesToUpdate.Any())
            {
                MessageBox.Show(string.Format("Connections that were pinned to the start screen in v0.4.1 are not compatible with v{0}\r\n\r\nYour pinned tiles will now be upgraded", Assembly.GetExecutingAssembly().GetName().Version));
                foreach (var tile in tilesToUpdate)
                {
                    // The name is everything after the first '=' in the old link, unescaped here
                    // and escaped again for the new link.
                    var connectionName = Uri.UnescapeDataString(tile.NavigationUri.ToString().Split(new char[] { '=' }, 2)[1]);
                    var tiledata = new StandardTileData()
                                                 {
                                                     BackgroundImage = new Uri("/Assets/pins/raspberry.png", UriKind.Relative),
                                                     Title = connectionName
                                                 };
                    ShellTile.Create(new Uri("/launch?" + Uri.EscapeDataString(connectionName), UriKind.Relative), tiledata);
                    tile.Delete();
                }
            }

            // Emptying the back stack means pressing back from this page leaves the app.
            while (NavigationService.RemoveBackEntry() != null)
            { // wipe out the entire back history
            }
        }

        private void PinToStart(object sender, RoutedEventArgs e)
        {
            // A session counts as pinned when some tile's link equals the /launch? link built from
            // the current session name, the same form OnNavigatedTo creates.
            if (ShellTile.ActiveTiles.Any(tile => tile.NavigationUri.ToString() == UriForSelected()))
            {
                MessageBox.Show("This session is already pinned");
                return;
            }

            // Pinning itself happens on the PinTile page, which receives the escaped session name.
            NavigationService.Navigate(new Uri("/PinTile.xaml?session=" + Uri.EscapeDataString(Hub.CurrentSessionName()), UriKind.Relative));
        }

        private static string UriForSelected()
        {
            return "/launch?" + Uri.EscapeDataString(Hub.CurrentSessionName());
        }

        /// <summary>
        /// Static and takes no session: it deletes whatever session the Hub has as current, which
        /// Session_OnHold has just selected.
        /// </summary>
        private static void DeleteSession(object sender, RoutedEventArgs e)
        {
            Hub.DeleteSession();
        }
        private static MenuItem NewMenuItem(string header, RoutedEventHandler handler)
        {
            var menuItem = new MenuItem() { Header = header };
            menuItem.Click += handler;
            return menuItem;
        }
        /// <summary>
        /// Selecting the held item raises SessionsListBox_OnSelectionChanged, which loads it into
        /// the Hub, so pin and delete then act on that session. The menu is built once per item
        /// container and reused; only the pin entry's enabled state is recomputed on each hold.
        /// </summary>
        private void Session_OnHold(object sender, System.Windows.Input.GestureEventArgs e)
        {
            //not sure how much of this is needed to ensure contextmenu is attached to item
            //and not to listbox (which is where the selected item is stored)
            object dataContext = ((FrameworkElement)sender).DataContext;
            DependencyObject contextItem = SessionsListBox.ItemContainerGenerator.ContainerFromItem(dataContext);
            SessionsListBox.SelectedItem = dataContext;
            //create menu if not already created
            ContextMenu contextMenu = ContextMenuService.GetContextMenu(contextItem);
            if (contextMenu == null)
            {
                contextMenu = new ContextMenu();
                contextMenu.Items.Add(NewMenuItem(AppResources.PinToStart, PinToStart));
                contextMenu.Items.Add(NewMenuItem(AppResources.Delete, DeleteSession));
                ContextMenuService.SetContextMenu(contextItem, contextMenu);
            }
            //now we can enable/disable items as appropriate
            ((MenuItem)contextMenu.Items[0]).IsEnabled = ShellTile.ActiveTiles.All(tile => tile.NavigationUri.ToString() != UriForSelected());
            contextMenu.IsOpen = true;
        }
    }
}
