/*
 * Imports a PuTTY key file that another app shares with this page. A token for the shared file
 * arrives in the navigation query string. For a ".ppk" file, a Yes/No message box asks the user
 * whether to import it, and a Yes copies the file into the local "keys" folder under an encoded
 * name that no other file uses. After the import, or straight away for any other file type, the
 * page closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Text;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using Obralio.PuTTY.Resources;
using Windows.Storage;
using Windows.Phone.Storage.SharedAccess;
using Microsoft.Xna.Framework.GamerServices;
using Windows.Storage.Pickers;

namespace Obralio.PuTTY
{
    public partial class ImportKey : PhoneApplicationPage
    {
        /// <summary>
        /// Carries the display name and the shared-file token through the message box's async state
        /// into HandleResponse.
        /// </summary>
        private class FileInfo
        {
            public string ShortName;
            public string Token;
        }

        // Constructor
        public ImportKey()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            string token;
            // Without a "fileToken" entry, nothing happens and the page stays open.
            if(NavigationContext.QueryString.TryGetValue("fileToken", out token))
            {
                string shortName = SharedStorageAccessManager.GetSharedFileName(token);
                // Uses "imported" as the name when GetFileNameWithoutExtension returns null.
                var fileInfo = new FileInfo() { ShortName = Path.GetFileNameWithoutExtension(shortName) ?? "imported", Token = token };
                // The comparison ignores case, so ".PPK" also brings up the prompt.
                if (String.Compare(Path.GetExtension(shortName), ".ppk", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Button index 0 is Yes. HandleResponse runs when the box closes.
                    Guide.BeginShowMessageBox(String.Format(AppResources.ImportKeyTitle, fileInfo.ShortName), String.Format(AppResources.ImportKey, shortName), new string[] { AppResources.Yes, AppResources.No }, 0, MessageBoxIcon.None, HandleResponse, fileInfo);
                }
                else
                    Finished();
            }
        }

        private async void HandleResponse(IAsyncResult ar)
        {
            var fileInfo = (FileInfo)ar.AsyncState;
            var dr = Guide.EndShowMessageBox(ar);
            // A null result means the box was dismissed without a choice, so only an explicit Yes
            // imports.
            if (dr.HasValue && dr.Value == 0)
            {
                StorageFolder keysFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("keys", CreationCollisionOption.OpenIfExists);
                int i = 0;
                // Base64 of the UTF-8 name, with '_' for '/', keeps any characters of the shared
                // name out of the file name. Example: "id" becomes "aWQ=.ppk".
                String filename = String.Concat(Convert.ToBase64String(Encoding.UTF8.GetBytes(fileInfo.ShortName)).Replace('/', '_'), ".ppk");
                // Adds a bracketed counter before encoding until the name is free. For example, a
                // second "id" is stored as the encoding of "id[1]".
                while (File.Exists(Path.Combine(keysFolder.Path, filename)))
                {
                    i++;
                    filename = String.Concat(Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format("{0}[{1}]", fileInfo.ShortName, i))).Replace('/', '_'), ".ppk");
                }
                // ReplaceExisting only matters if a file with the chosen name appears after the
                // existence check.
                await SharedStorageAccessManager.CopySharedFileAsync(keysFolder, filename, NameCollisionOption.ReplaceExisting, fileInfo.Token);
            }

            //we always want to close the page
            Dispatcher.BeginInvoke(Finished);
        }

        private void Finished()
        {
            // Returns to the previous page, or goes to MainPage when there is no page to go back
            // to.
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
            else
            {
                NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            }
        }
    }
}
