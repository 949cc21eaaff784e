/*
 * Lists stored keys by decoding the file names in the local keys folder, with a "[None]" entry
 * always at index 0. The app bar opens KeyGen, deletes the selected key or copies its public key,
 * and shows import instructions. Static fields carry state between pages: SelectedKey preselects a
 * list entry on load. Tapping an entry writes its file path, or an empty string for None, to the
 * static Button editor, sets KeyAccepted and navigates back. Names and file names convert through
 * the same Base64 scheme KeyGen uses.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Windows.Storage;
using Obralio.PuTTY.Editors;
using Obralio.PuTTY.Resources;
using Obralio.PuTTYComp;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Obralio.PuTTY
{
    public partial class KeySelection : PhoneApplicationPage
    {
        public static string SelectedKey;
        /// <summary>
        /// Set true only in SelectKey and cleared by Refresh and by every selection change, so it
        /// is true only right after a tap has confirmed a choice.
        /// </summary>
        public static bool KeyAccepted;
        public static int TargetInteropId;

        readonly ApplicationBarIconButton _appBtnDelete;
        readonly ApplicationBarIconButton _appBtnExport;

        public KeySelection()
        {
            InitializeComponent();

            ApplicationBar = new ApplicationBar();
            var appBtnNew = new ApplicationBarIconButton(new Uri("/Assets/appbar/add.png", UriKind.Relative))
            {
                Text = AppResources.New
            };
            appBtnNew.Click += BtnNewOnClick;
            // Delete and Export start disabled; KeyListBox_OnSelectionChanged enables them only
            // for real keys.
            _appBtnDelete = new ApplicationBarIconButton(new Uri("/Assets/appbar/delete.png", UriKind.Relative))
            {
                Text = AppResources.Delete,
                IsEnabled = false
            };
            _appBtnDelete.Click += BtnDeleteOnClick;
            _appBtnExport = new ApplicationBarIconButton(new Uri("/Assets/appbar/copy.png", UriKind.Relative))
            {
                Text = AppResources.CopyPublicKey,
                IsEnabled = false
            };
            _appBtnExport.Click += BtnExportOnClick;
            var appBtnImport = new ApplicationBarIconButton(new Uri("/Assets/appbar/folder.png", UriKind.Relative))
            {
                Text = AppResources.Import
            };
            appBtnImport.Click += (sender, e) => MessageBox.Show(AppResources.ImportInstructions);

            ApplicationBar.Buttons.Add(appBtnNew);
            ApplicationBar.Buttons.Add(_appBtnDelete);
            ApplicationBar.Buttons.Add(_appBtnExport);
            ApplicationBar.Buttons.Add(appBtnImport);
        }

        /// <summary>
        /// Must be set before an entry is tapped, since SelectKey writes the chosen path to its
        /// Value.
        /// </summary>
        public static IValueEditor Button { get; set; }

        private void BtnDeleteOnClick(object sender, EventArgs eventArgs)
        {
            string keyName = KeyListBox.SelectedItem as string;
            // Index 0 is the None entry, which has no file to delete.
            if (keyName == null || KeyListBox.SelectedIndex <= 0) return;

            if (
                MessageBox.Show(string.Format(AppResources.DeleteKey, keyName),
                    string.Format(AppResources.DeleteKeyTitle, keyName), MessageBoxButton.OKCancel) !=
                MessageBoxResult.OK) return;

            // Refresh rebuilds the list so the deleted name disappears and the selection is
            // recomputed.
            File.Delete(ToFileName(keyName));
            Refresh();
        }

        private static string ToFileName(string keyName)
        {
            var localFolder = ApplicationData.Current.LocalFolder;

            return Path.Combine(localFolder.Path, Path.Combine("keys",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(keyName)).Replace('/', '_') + ".ppk"));
        }

        private void BtnNewOnClick(object sender, EventArgs eventArgs)
        {
            NavigationService.Navigate(new Uri("/KeyGen.xaml", UriKind.Relative));
        }

        private void KeyListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _appBtnDelete.IsEnabled = KeyListBox.SelectedIndex > 0;
            _appBtnExport.IsEnabled = KeyListBox.SelectedIndex > 0;
            KeyAccepted = false;
        }

        private void SelectKey(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Maps the None entry to an empty string and any other entry to its full .ppk path.
            SelectedKey = KeyListBox.SelectedIndex > 0 ? ToFileName((string)KeyListBox.SelectedItem) : string.Empty;
            KeyAccepted = true;

            // Store the selected key to the button
            Button.Value = SelectedKey;

            // And return from page
            NavigationService.GoBack();
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        public static string ToKeyName(string path)
        {
            // Reverses ToFileName by turning '_' back into '/' before Base64 decoding; a null path
            // yields an empty name.
            byte[] b = Convert.FromBase64String(Path.GetFileNameWithoutExtension(path ?? string.Empty).Replace('_', '/'));
            return Encoding.UTF8.GetString(b, 0, b.Length);
        }

        async void Refresh()
        {
            var localFolder = ApplicationData.Current.LocalFolder;

            var keysFolder = await localFolder.CreateFolderAsync("keys", CreationCollisionOption.OpenIfExists);
            
            var files = await keysFolder.GetFilesAsync();
            // Only names ending in .ppk are decoded, so other files in the folder are ignored.
            var keys = files.Select(file => file.Name).Where(file => file.EndsWith(".ppk")).Select(ToKeyName).ToList();
            keys.Sort();

            KeyListBox.ItemsSource = new[] { string.Format("[{0}]", AppResources.None) }.Concat(keys);
            // IndexOf gives -1 for an unknown SelectedKey, so adding 1 selects None; with keys
            // ["a","b"] and SelectedKey "b", the selection becomes 2.
            KeyListBox.SelectedIndex = keys.IndexOf(SelectedKey) + 1;
            KeyAccepted = false;
        }

        private void ShowPublicKey(string file, string password)
        {

            string key = PuTTYInterop.GetPublicKey(file, password);
            // Returns quietly when no key text comes back, leaving the clipboard unchanged.
            if (string.IsNullOrEmpty(key)) return;

            Clipboard.SetText(key);
            MessageBox.Show(string.Format(AppResources.KeyHasBeenCopied, KeyListBox.SelectedItem),
                AppResources.KeyHasBeenCopiedTitle, MessageBoxButton.OK);
        }

        private void BtnExportOnClick(object sender, EventArgs eventArgs)
        {
            string filename = ToFileName((string) KeyListBox.SelectedItem);
            // Protected keys prompt for a passphrase and continue in PasswordConfirm; others
            // export with an empty one.
            if (PuTTYInterop.KeyIsPassphraseProtected(filename))
            {
                PopupTextBox.Prompt(string.Format(AppResources.PassPrompt, KeyListBox.SelectedItem), string.Empty,
                    PasswordConfirm, true);
            }
            else
            {
                ShowPublicKey(filename, string.Empty);
            }
        }

        private void PasswordConfirm(string password)
        {
            var tmr = new DispatcherTimer();
            // The handler runs once: it reads the selection current at tick time, exports, then
            // stops the timer.
            tmr.Tick += (sender, args) =>
                {
                    var filename = ToFileName((string) KeyListBox.SelectedItem);

                    ShowPublicKey(filename, password);
                    tmr.Stop();
                };
            // TimeSpan(10) is ten ticks, one microsecond, so the delay lasts only until the
            // dispatcher fires the timer.
            tmr.Interval = new TimeSpan(10); // Wait some time so UI can be updated
            tmr.Start();
        }
    }
}
