/*
 * Remaps incoming navigation URIs. File-association links go to the key import page with their
 * token kept, and protocol links go to the terminal or the main page. Tile launches go to the
 * terminal, and anything else passes through unchanged.
 */
using System;
using System.Resources;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Obralio.PuTTY.Resources;

namespace Obralio.PuTTY
{
    internal class AssociationUriMapper : UriMapperBase
    {
        /// <summary>
        /// Parses incoming uris.
        /// </summary>
        /// <param name="uri">Uri to parse</param>
        /// <returns>Remapped Uri.</returns>
        public override Uri MapUri(Uri uri)
        {
            string tempUri = uri.ToString();

            if (tempUri.StartsWith("/FileTypeAssociation"))
            {
                // Adding 10 skips the length of "fileToken=", so everything after it becomes the
                // token; if the key is absent, IndexOf gives -1 and the substring starts at index
                // 9 instead.
                int fileIDIndex = tempUri.IndexOf("fileToken=", StringComparison.OrdinalIgnoreCase) + 10;
                string fileId = tempUri.Substring(fileIDIndex);
                return new Uri("/ImportKey.xaml?fileToken=" + fileId, UriKind.Relative);
            }
            
            if (tempUri.StartsWith("/Protocol"))
            {
                var par = System.Net.HttpUtility.UrlDecode(uri.ToString().Substring(27));
                // Only an inactive terminal combined with a payload not starting with
                // putty:launch? goes to the main page; every other case opens the terminal.
                if (!Hub.Instance.TerminalActive && !par.ToLower().StartsWith(@"putty:launch?"))
                    return new Uri(@"/MainPage.xaml", UriKind.Relative);
                else
                    return new Uri(@"/Terminal.xaml", UriKind.Relative);
            }

            // wp8: live tiles
            if (tempUri.StartsWith("/launch"))
                return new Uri(@"/Terminal.xaml", UriKind.Relative);

            //Otherwise perform normal launch.
            return uri;
        }
    }
}
