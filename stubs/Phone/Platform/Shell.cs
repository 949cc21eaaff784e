// Stands in for Microsoft.Phone.Shell: the app's lifetime events, the application bar, the system tray,
// start-screen tiles (kept in a file, so they survive a restart) and toasts (printed).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace Microsoft.Phone.Shell
{
	public class LaunchingEventArgs : EventArgs { }
	public class ActivatedEventArgs : EventArgs { }
	public class DeactivatedEventArgs : EventArgs { }
	public class ClosingEventArgs : EventArgs { }
	public class RunningInBackgroundEventArgs : EventArgs { }

	public class PhoneApplicationService
	{
		public PhoneApplicationService()
		{
			Current = this;
		}

		public static PhoneApplicationService Current { get; private set; }

		public event EventHandler<LaunchingEventArgs> Launching;
		public event EventHandler<ActivatedEventArgs> Activated;
		/// <summary>
		/// Activated, Deactivated and RunningInBackground are never raised by this stub; the phone
		/// raises them when the app is resumed, leaves the foreground or keeps running in the
		/// background.
		/// </summary>
		public event EventHandler<DeactivatedEventArgs> Deactivated;
		public event EventHandler<ClosingEventArgs> Closing;
		public event EventHandler<RunningInBackgroundEventArgs> RunningInBackground;

		internal void RaiseLaunching()
		{
			if (Launching != null)
				Launching(this, new LaunchingEventArgs());
		}

		internal void RaiseClosing()
		{
			if (Closing != null)
				Closing(this, new ClosingEventArgs());
		}
	}

	public enum ApplicationBarMode { Default, Minimized }

	public class ApplicationBarStateChangedEventArgs : EventArgs
	{
		public ApplicationBarStateChangedEventArgs(bool isMenuVisible)
		{
			IsMenuVisible = isMenuVisible;
		}

		public bool IsMenuVisible { get; private set; }
	}

	public interface IApplicationBar
	{
		bool IsVisible { get; set; }
		bool IsMenuEnabled { get; set; }
		ApplicationBarMode Mode { get; set; }
		IList Buttons { get; }
		IList MenuItems { get; }
		event EventHandler<ApplicationBarStateChangedEventArgs> StateChanged;
	}

	public class ApplicationBar : IApplicationBar
	{
		/// <summary>
		/// Neither list limits its count here; the phone's application bar allows at most four
		/// buttons.
		/// </summary>
		private readonly ArrayList buttons = new ArrayList();
		private readonly ArrayList menuItems = new ArrayList();

		public ApplicationBar()
		{
			IsVisible = true;
			IsMenuEnabled = true;
		}

		public bool IsVisible { get; set; }
		public bool IsMenuEnabled { get; set; }
		public ApplicationBarMode Mode { get; set; }
		public IList Buttons { get { return buttons; } }
		public IList MenuItems { get { return menuItems; } }

		public event EventHandler<ApplicationBarStateChangedEventArgs> StateChanged;

		// The menu opens (or closes), as when the person expands the bar.
		internal void RaiseStateChanged(bool isMenuVisible)
		{
			if (StateChanged != null)
				StateChanged(this, new ApplicationBarStateChangedEventArgs(isMenuVisible));
		}
	}

	public interface IApplicationBarMenuItem
	{
		bool IsEnabled { get; set; }
		string Text { get; set; }
		event EventHandler Click;
	}

	public interface IApplicationBarIconButton : IApplicationBarMenuItem
	{
		Uri IconUri { get; set; }
	}

	public class ApplicationBarMenuItem : IApplicationBarMenuItem
	{
		public ApplicationBarMenuItem()
		{
			IsEnabled = true;
		}

		public ApplicationBarMenuItem(string text) : this()
		{
			Text = text;
		}

		public bool IsEnabled { get; set; }
		public string Text { get; set; }
		public event EventHandler Click;

		internal void RaiseClick()
		{
			if (Click != null)
				Click(this, EventArgs.Empty);
		}
	}

	public class ApplicationBarIconButton : ApplicationBarMenuItem, IApplicationBarIconButton
	{
		public ApplicationBarIconButton() { }

		public ApplicationBarIconButton(Uri iconUri)
		{
			IconUri = iconUri;
		}

		public Uri IconUri { get; set; }
	}

	public static class SystemTray
	{
		public static readonly DependencyProperty IsVisibleProperty =
			DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));

		public static bool GetIsVisible(DependencyObject element)
		{
			return (bool)element.GetValue(IsVisibleProperty);
		}

		public static void SetIsVisible(DependencyObject element, bool isVisible)
		{
			element.SetValue(IsVisibleProperty, isVisible);
		}
	}

	public abstract class ShellTileData
	{
		public string Title { get; set; }
	}

	public class StandardTileData : ShellTileData
	{
		public Uri BackgroundImage { get; set; }
		public int? Count { get; set; }
		public string BackTitle { get; set; }
		public string BackContent { get; set; }
		public Uri BackBackgroundImage { get; set; }
	}

	// A start-screen tile. The app's own tile ("/") comes first; the pinned ones are kept in
	// $XDG_DATA_HOME/PuTTYPhone/tiles.xml as <tile uri="..." title="..." image="..." />.
	public sealed class ShellTile
	{
		private ShellTile(Uri uri, string title, string image)
		{
			NavigationUri = uri;
			Title = title;
			Image = image;
		}

		public Uri NavigationUri { get; private set; }
		internal string Title { get; private set; }
		internal string Image { get; private set; }

		internal static string FilePath
		{
			get { return Path.Combine(Windows.Storage.ApplicationData.DataRoot, "tiles.xml"); }
		}

		public static IEnumerable<ShellTile> ActiveTiles
		{
			get { return new[] { new ShellTile(new Uri("/", UriKind.Relative), "PuTTY", null) }.Concat(Pinned()); }
		}

		public static void Create(Uri navigationUri, ShellTileData initialData)
		{
			var tiles = Pinned();
			if (tiles.Any(t => t.NavigationUri.OriginalString == navigationUri.OriginalString))
				throw new InvalidOperationException("A tile with this navigation URI already exists.");
			var standard = initialData as StandardTileData;
			var image = standard != null && standard.BackgroundImage != null ? standard.BackgroundImage.OriginalString : null;
			tiles.Add(new ShellTile(navigationUri, initialData.Title, image));
			Save(tiles);
			// The app keeps running here; on the phone, pinning a tile sends the app to the
			// background and shows the start screen.
			PhoneConsole.Print("[tile] pinned " + navigationUri.OriginalString + " \"" + initialData.Title + "\"" + (image != null ? " " + image : ""));
		}

		public void Delete()
		{
			var tiles = Pinned();
			if (tiles.RemoveAll(t => t.NavigationUri.OriginalString == NavigationUri.OriginalString) == 0)
				throw new InvalidOperationException("The tile is not pinned.");
			Save(tiles);
			PhoneConsole.Print("[tile] deleted " + NavigationUri.OriginalString);
		}

		private static List<ShellTile> Pinned()
		{
			if (!File.Exists(FilePath))
				return new List<ShellTile>();
			return XDocument.Load(FilePath).Root.Elements("tile")
				.Select(t => new ShellTile(new Uri((string)t.Attribute("uri"), UriKind.RelativeOrAbsolute), (string)t.Attribute("title"), (string)t.Attribute("image")))
				.ToList();
		}

		private static void Save(List<ShellTile> tiles)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
			new XDocument(new XElement("tiles", tiles.Select(t => new XElement("tile",
				new XAttribute("uri", t.NavigationUri.OriginalString),
				new XAttribute("title", t.Title ?? ""),
				t.Image == null ? null : new XAttribute("image", t.Image))))).Save(FilePath);
		}
	}

	public class ShellToast
	{
		public string Title { get; set; }
		public string Content { get; set; }
		public Uri NavigationUri { get; set; }

		public void Show()
		{
			// Printed every time here; on the phone a toast is shown only when the app is not in
			// the foreground.
			PhoneConsole.Print("[toast] " + Title + ": " + Content);
		}
	}
}
