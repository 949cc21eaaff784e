/*
 * Collects a key name, comment, type, size and optional passphrase, and validates them. It then
 * generates a key file in the app's local keys folder through PuTTYInterop on a background task.
 * While generation runs, the Blocker overlay is shown and the back key is held. A failure hides
 * the overlay and shows the exception message. Success hands the new key name to KeySelection and
 * navigates back.
 */
using System;
using System.ComponentModel;
using System.Text;
using Windows.Storage;
using Obralio.PuTTY.Editors;
using Obralio.PuTTY.Resources;
using Microsoft.Phone.Controls;
using System.IO;
using Obralio.PuTTYComp;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace Obralio.PuTTY
{
    public partial class KeyGen : PhoneApplicationPage
    {
        readonly ValuedPassword _keypass1;
        readonly ValuedPassword _keypass2;

        public KeyGen()
        {
            InitializeComponent();

            // The default comment is "key-" followed by the current local time in DateTime's
            // string form.
            KeyComment.Text = string.Format("key-{0}", DateTime.Now);

            // CreateKey receives SelectedIndex as the type, so these items must stay in this order
            // for 0, 1 and 2 to match.
            KeyType.AddListItem("SSH-1 (RSA)", 0);
            KeyType.AddListItem("SSH-2 (RSA)", 1);
            KeyType.AddListItem("SSH-2 (DSA)", 2);
            KeyType.SelectItem(1);

            _keypass1 = new ValuedPassword() { Header = AppResources.OptionalPass };
            this.ContentPanel.Children.Add(_keypass1.UIElement);
            _keypass2 = new ValuedPassword() { Header = AppResources.RepeatPass };
            this.ContentPanel.Children.Add(_keypass2.UIElement);
        }

        private void Generate_OnClick(object sender, RoutedEventArgs e)
        {
            // Basic validation of content
            int size;

            var localFolder = ApplicationData.Current.LocalFolder;

            // Blocks the UI thread on Result until the keys folder has been created or opened.
            var keysFolder = localFolder.CreateFolderAsync("keys", CreationCollisionOption.OpenIfExists).AsTask().Result;
            // The stored file name is the Base64 of the UTF-8 key name with '_' for '/', e.g. "ab"
            // becomes "YWI=.ppk" and "ab?" "YWI_.ppk". KeySelection rebuilds paths the same way, so
            // both encodings must stay identical.
            var filename = Path.Combine(keysFolder.Path, Convert.ToBase64String(Encoding.UTF8.GetBytes(KeyName.Text)).Replace('/', '_') + ".ppk");
            if (File.Exists(filename))
            {
                MessageBox.Show(AppResources.KeyAlreadyExists);
                return;
            }

            // Accepts 256 to 8196 inclusive: "2048" passes, while "100", "9000" or "abc" show
            // InvalidKeySize.
            if (!int.TryParse(KeySize.Text, out size) || size < 256 || size > 8196)
            {
                MessageBox.Show(AppResources.InvalidKeySize);
                return;
            }

            // Null passwords count as empty, so two untouched fields match.
            if ((_keypass1.Value ?? string.Empty) != (_keypass2.Value ?? string.Empty))
            {
                MessageBox.Show(AppResources.PassedNotMatch);
                return;
            }


            Blocker.Visibility = Visibility.Visible;
            // Control values are read here on the UI thread because the task body runs off it.
            string comment = KeyComment.Text;
            int type = KeyType.SelectedIndex;
            string pass = _keypass1.Value;

            var t = new Task(() =>
            {
                try
                {
                    PuTTYInterop.CreateKey(comment, filename, type, size, pass);
                }
                catch (Exception ex)
                {
                    // A failed key leaves the page usable again and says why.
                    Dispatcher.BeginInvoke(() =>
                    {
                        Blocker.Visibility = Visibility.Collapsed;
                        MessageBox.Show(ex.Message);
                    });
                    return;
                }
                
                // KeySelection.Refresh looks SelectedKey up among decoded key names, so passing
                // the plain name preselects the new key there.
                Dispatcher.BeginInvoke(() =>
                {
                    // Switch back to key selection dialog
                    KeySelection.SelectedKey = KeyName.Text;
                    NavigationService.GoBack();
                });
            });
            t.Start();
        }

        void KeyGen_OnBackKeyPress(object sender, CancelEventArgs e)
        {
            // Keeps an earlier cancel, and otherwise cancels back navigation only while the
            // Blocker is visible, that is, during generation.
            if (!e.Cancel)
                e.Cancel = Blocker.Visibility == Visibility.Visible;
        }

        private void KeyName_OnValueChanged(object sender, RoutedEventArgs e)
        {
            // Generate stays disabled while the name is empty.
            GenerateButton.IsEnabled = !string.IsNullOrEmpty(this.KeyName.Text);
        }
    }
}
