/*
 * Lets the user pin a session to the start screen as a tile with a chosen title, background color
 * and bundled image. The constructor fills the color picker and starts loading images from the
 * package's Assets\pins folder. OnNavigatedTo reads the session from the query string, and the
 * change handlers keep the preview tile in sync. CreateTile_Click either uses the image as is or
 * renders the preview into a 336×336 JPEG, then creates a tile linking to /launch? plus the
 * session.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Windows.Storage;

namespace Obralio.PuTTY
{
    public partial class PinTile: Microsoft.Phone.Controls.PhoneApplicationPage
    {
        private string _session;
        /// <summary>
        /// The last entry must stay the default: its Brush shows the phone accent color in the
        /// preview while its RealBrush is fully transparent, and both the constructor's initial
        /// selection and CreateTile_Click's no-render check rely on it being last.
        /// </summary>
        private readonly List<ColorEntry> _colors = new List<ColorEntry>()
        {
            new ColorEntry("Lime", Color.FromArgb(255, 164, 196, 0)),
            new ColorEntry("Green", Color.FromArgb(255, 96, 169, 23)),
            new ColorEntry("Emerald", Color.FromArgb(255, 0, 138, 0)),
            new ColorEntry("Teal", Color.FromArgb(255, 0, 171, 169)),
            new ColorEntry("Cyan", Color.FromArgb(255, 27, 161, 226)),
            new ColorEntry("Cobalt", Color.FromArgb(255, 11, 108, 248)),
            new ColorEntry("Indigo", Color.FromArgb(255, 106, 0, 255)),
            new ColorEntry("Violet", Color.FromArgb(255, 170, 0, 255)),
            new ColorEntry("Pink", Color.FromArgb(255, 244, 114, 208)),
            new ColorEntry("Magenta", Color.FromArgb(255, 216, 0, 115)),
            new ColorEntry("Crimson", Color.FromArgb(255, 162, 0, 37)),
            new ColorEntry("Red", Color.FromArgb(255, 229, 20, 0)),
            new ColorEntry("Orange", Color.FromArgb(255, 250, 104, 0)),
            new ColorEntry("Amber", Color.FromArgb(255, 240, 163, 10)),
            new ColorEntry("Yellow", Color.FromArgb(255, 227, 200, 0)),
            new ColorEntry("Brown", Color.FromArgb(255, 130, 90, 44)),
            new ColorEntry("Olive", Color.FromArgb(255, 109, 135, 100)),
            new ColorEntry("Steel", Color.FromArgb(255, 100, 118, 135)),
            new ColorEntry("Taupe", Color.FromArgb(255, 135, 121, 78)),
            new ColorEntry("Mauve", Color.FromArgb(255, 118, 96, 138)),
            new ColorEntry("[Default]", (Color)Application.Current.Resources["PhoneAccentColor"], "Default (Transparent/Accent color)", Color.FromArgb(0, 0, 0, 0))
        };

        private IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();

        public PinTile()
        {
            InitializeComponent();

            _session = string.Empty;
            TileTitle.Text = string.Empty;
            TileBackgroundColor.ItemsSource = _colors;
            // Count - 1 selects the default entry, so a new tile starts without a rendered
            // background.
            TileBackgroundColor.SelectedIndex = _colors.Count - 1;

            LoadImages();
        }

        /// <summary>
        /// Pairs a picker name with the brush shown in the preview and a second brush; the short
        /// constructor makes both the same color with width 99, while the long one keeps them
        /// apart, adds a title and uses width 426.
        /// </summary>
        public class ColorEntry
        {
            public string Name { get; private set; }
            public Brush Brush { get; private set; }
            public string Title { get; private set; }
            public double Width { get; private set; }
            public Brush RealBrush { get; private set; }

            public ColorEntry(string name, Color color)
            {
                Name = name;
                Brush = new SolidColorBrush(color);
                RealBrush = Brush;
                Title = string.Empty;
                Width = 99;
            }

            public ColorEntry(string name, Color color, string title, Color realColor)
            {
                Name = name;
                Brush = new SolidColorBrush(color);
                RealBrush = new SolidColorBrush(realColor);
                Title = title;
                Width = 426;
            }
        }

        public class ImageEntry
        {
            public string Name { get; set; }
            public Uri ImageUri { get; set; }
        }

        private async void LoadImages()
        {
            var list = new List<ImageEntry>();

            var folder = await Windows.ApplicationModel.Package.Current.InstalledLocation.GetFolderAsync(@"Assets\pins");

            var files = await folder.GetFilesAsync();
            foreach (var file in files)
                list.Add(new ImageEntry()
                {
                    ImageUri = new Uri("/Assets/pins/" + file.Name, UriKind.Relative),
                    Name = file.Name
                });

            TileImage.ItemsSource = list;
            // LoadImages is async void, so this list arrives after the constructor returns; index
            // 1 picks the second file in the order GetFilesAsync returned them.
            TileImage.SelectedIndex = 1;
        }

        private void TileTitle_OnValueChanged(object sender, RoutedEventArgs e)
        {
            PreviewTitle.Text = TileTitle.Text;
        }

        private void TileBackgroundColor_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ColorEntry item = TileBackgroundColor.SelectedItem as ColorEntry;
            PreviewTile.Background = item != null ? item.Brush : (Brush)Application.Current.Resources["PhoneAccentBrush"];
        }

        private void TileImage_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ImageEntry item = TileImage.SelectedItem as ImageEntry;
            PreviewImage.ImageSource = new BitmapImage(item != null ? item.ImageUri : null);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // The session arrives escaped and is unescaped only for the shown title, while
            // _session keeps the raw value for the file name and tile link; a missing session key
            // makes the dictionary indexer throw.
            _session = NavigationContext.QueryString["session"];
            TileTitle.Text = Uri.UnescapeDataString(_session);
            PreviewTitle.Text = TileTitle.Text;
        }

        private void CreateTile_Click(object sender, EventArgs e)
        {
            var tileData = new StandardTileData()
            {
                Title = TileTitle.Text
            };

            // do we need to create a jpeg as the background?
            var file = ((ImageEntry) TileImage.SelectedItem).ImageUri;
            // Reference comparison with the default entry: its bundled image URI becomes the
            // background directly, with no rendering.
            if (TileBackgroundColor.SelectedItem == _colors.Last())
            {
                tileData.BackgroundImage = file;
            }
            else
            {
                // create a jpeg containing a background color and the image
                var border = new Border()
                {
                    Width = 336,
                    Height = 336,
                    Background = PreviewTile.Background,
                    Child = new Image()
                    {
                        Source = PreviewImage.ImageSource,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    }
                };
                // Measure, Arrange and UpdateLayout lay the border out off-screen at 336×336 so
                // WriteableBitmap has a sized visual to capture.
                border.Measure(new Size(border.Width, border.Height));
                border.Arrange(new Rect(0, 0, border.Width, border.Height));
                border.UpdateLayout();
                var renderTarget = new WriteableBitmap(border, null);
                // Shared/ShellContent is the isolated-storage folder tiles can take images from;
                // the file is named after the raw session, and FileMode.Create overwrites it when
                // the same session is pinned again.
                using (var stream = isoStore.OpenFile("shared/shellcontent/" + _session + ".jpg", FileMode.Create, FileAccess.ReadWrite))
                {
                    // Writes 336×336 pixels at quality 100; the 0 is the orientation argument.
                    renderTarget.SaveJpeg(stream, 336, 336, 0, 100);
                }

                tileData.BackgroundImage = new Uri("isostore:/Shared/ShellContent/" + _session + ".jpg");
            }

            // The mapper routes /launch links to the terminal page; GoBack then returns to the
            // page that opened this one.
            ShellTile.Create(new Uri("/launch?" + _session, UriKind.Relative), tileData);
            NavigationService.GoBack();
        }
    }
}
