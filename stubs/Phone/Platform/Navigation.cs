// Stands in for System.Windows.Navigation and the phone's PhoneApplicationFrame / PhoneApplicationPage: navigation
// to pages made from their XAML's x:Class, the back stack, the Back key and page orientation.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
	public enum NavigationMode { New, Back, Forward, Refresh, Reset }

	public class NavigationEventArgs : EventArgs
	{
		public NavigationEventArgs(object content, Uri uri, NavigationMode mode)
		{
			Content = content;
			Uri = uri;
			NavigationMode = mode;
		}

		public object Content { get; private set; }
		public Uri Uri { get; private set; }
		public NavigationMode NavigationMode { get; private set; }
		/// <summary>
		/// Always true in this stub; on the phone it is false when the navigation comes from
		/// outside the app, such as returning to it from another app.
		/// </summary>
		public bool IsNavigationInitiator { get { return true; } }
	}

	public class NavigatingCancelEventArgs : CancelEventArgs
	{
		public NavigatingCancelEventArgs(Uri uri, NavigationMode mode, bool isCancelable)
		{
			Uri = uri;
			NavigationMode = mode;
			IsCancelable = isCancelable;
		}

		public Uri Uri { get; private set; }
		public NavigationMode NavigationMode { get; private set; }
		public bool IsCancelable { get; private set; }
	}

	public class NavigationFailedEventArgs : EventArgs
	{
		public NavigationFailedEventArgs(Uri uri, Exception exception)
		{
			Uri = uri;
			Exception = exception;
		}

		public Uri Uri { get; private set; }
		public Exception Exception { get; private set; }
		public bool Handled { get; set; }
	}

	public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
	public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);
	public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

	public class JournalEntry
	{
		internal JournalEntry(Uri source, object content)
		{
			Source = source;
			Content = content;
		}

		public Uri Source { get; private set; }
		internal object Content { get; private set; }
	}

	public abstract class UriMapperBase
	{
		public abstract Uri MapUri(Uri uri);
	}

	public sealed class NavigationContext
	{
		internal NavigationContext(IDictionary<string, string> queryString)
		{
			QueryString = queryString;
		}

		// The query of the (mapped) URI, values as they stand in it.
		public IDictionary<string, string> QueryString { get; private set; }
	}

	public sealed class NavigationService
	{
		private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

		internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
		{
			this.frame = frame;
		}

		public bool Navigate(Uri source) { return frame.Navigate(source); }
		public void GoBack() { frame.GoBack(); }
		public bool CanGoBack { get { return frame.CanGoBack; } }
		public JournalEntry RemoveBackEntry() { return frame.RemoveBackEntry(); }
		public IEnumerable<JournalEntry> BackStack { get { return frame.BackStack; } }
		public Uri CurrentSource { get { return frame.CurrentSource; } }
	}
}

namespace Microsoft.Phone.Controls
{
	[Flags]
	public enum PageOrientation
	{
		None = 0,
		Portrait = 1,
		Landscape = 2,
		PortraitUp = 5,
		PortraitDown = 9,
		LandscapeLeft = 18,
		LandscapeRight = 34
	}

	public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }

	public class OrientationChangedEventArgs : EventArgs
	{
		public OrientationChangedEventArgs(PageOrientation orientation)
		{
			Orientation = orientation;
		}

		public PageOrientation Orientation { get; private set; }
	}

	public class PhoneApplicationPage : UserControl
	{
		private SupportedPageOrientation supportedOrientations = SupportedPageOrientation.Portrait;

		public PhoneApplicationPage()
		{
			Orientation = PageOrientation.PortraitUp;
		}

		public NavigationService NavigationService { get; internal set; }
		public NavigationContext NavigationContext { get; internal set; }
		public IApplicationBar ApplicationBar { get; set; }
		public PageOrientation Orientation { get; set; }

		public SupportedPageOrientation SupportedOrientations
		{
			get { return supportedOrientations; }
			set
			{
				supportedOrientations = value;
				var frame = Application.Current == null ? null : Application.Current.RootVisual as PhoneApplicationFrame;
				if (frame != null && frame.Content == this)
					Dispatcher.BeginInvoke(() => frame.UpdateOrientation());
			}
		}

		public event EventHandler<OrientationChangedEventArgs> OrientationChanged;
		public event EventHandler<CancelEventArgs> BackKeyPress;

		protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
		protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
		protected virtual void OnBackKeyPress(CancelEventArgs e) { }

		protected virtual void OnOrientationChanged(OrientationChangedEventArgs e)
		{
			if (OrientationChanged != null)
				OrientationChanged(this, e);
		}

		internal void RaiseNavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
		internal void RaiseNavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
		internal void RaiseOrientationChanged(OrientationChangedEventArgs e) { OnOrientationChanged(e); }

		internal void RaiseBackKeyPress(CancelEventArgs e)
		{
			if (BackKeyPress != null)
				BackKeyPress(this, e);
			OnBackKeyPress(e);
		}

		internal bool Supports(PageOrientation o)
		{
			return ((int)supportedOrientations & (int)o & 3) != 0;
		}
	}

	public class PhoneApplicationFrame : ContentControl
	{
		private readonly List<JournalEntry> backStack = new List<JournalEntry>();
		private readonly NavigationService service;
		private int navigation;
		private PageOrientation deviceOrientation = PageOrientation.PortraitUp;

		public PhoneApplicationFrame()
		{
			service = new NavigationService(this);
			Orientation = PageOrientation.PortraitUp;
		}

		public UriMapperBase UriMapper { get; set; }
		public Uri CurrentSource { get; private set; }
		/// <summary>
		/// Read-only here; on the phone's frame, setting Source starts a navigation to the new URI.
		/// </summary>
		public Uri Source { get { return CurrentSource; } }
		public PageOrientation Orientation { get; private set; }

		// Most recent first.
		public IEnumerable<JournalEntry> BackStack { get { return Enumerable.Reverse(backStack).ToList(); } }
		public bool CanGoBack { get { return backStack.Count > 0; } }

		public event NavigatingCancelEventHandler Navigating;
		public event NavigatedEventHandler Navigated;
		public event NavigationFailedEventHandler NavigationFailed;
		public event EventHandler<CancelEventArgs> BackKeyPress;
		public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

		// The screen's size in the frame's orientation.
		internal Size ScreenSize
		{
			get { return (Orientation & PageOrientation.Landscape) != 0 ? new Size(800, 480) : new Size(480, 800); }
		}

		public bool Navigate(Uri source)
		{
			return Start(source, NavigationMode.New, null);
		}

		public void GoBack()
		{
			if (!CanGoBack)
				throw new InvalidOperationException("Cannot go back: the back stack is empty.");
			var entry = backStack[backStack.Count - 1];
			Start(entry.Source, NavigationMode.Back, entry);
		}

		public JournalEntry RemoveBackEntry()
		{
			if (backStack.Count == 0)
				return null;
			var entry = backStack[backStack.Count - 1];
			backStack.RemoveAt(backStack.Count - 1);
			return entry;
		}

		// Navigating is raised now; the page changes on a later pass of the UI thread, and a newer
		// navigation started meanwhile replaces this one.
		private bool Start(Uri uri, NavigationMode mode, JournalEntry entry)
		{
			// Only the frame's Navigating handlers see this request: this stub calls no
			// OnNavigatingFrom on the current page, unlike the phone's frame, which lets the page
			// cancel there.
			var e = new NavigatingCancelEventArgs(uri, mode, true);
			if (Navigating != null)
				Navigating(this, e);
			if (e.Cancel)
				return false;
			var id = ++navigation;
			Dispatcher.BeginInvoke(() =>
			{
				if (id == navigation)
					Complete(uri, mode, entry);
			});
			return true;
		}

		private void Complete(Uri uri, NavigationMode mode, JournalEntry entry)
		{
			object content;
			Dictionary<string, string> query = null;
			if (entry != null)
			{
				content = entry.Content;
				backStack.Remove(entry);
			}
			else
			{
				var mapped = UriMapper != null ? UriMapper.MapUri(uri) : uri;
				query = ParseQuery(mapped.OriginalString);
				try
				{
					content = CreatePage(mapped.OriginalString);
				}
				catch (Exception ex)
				{
					if (ex is TargetInvocationException && ex.InnerException != null)
						ex = ex.InnerException;
					var failed = new NavigationFailedEventArgs(uri, ex);
					if (NavigationFailed != null)
						NavigationFailed(this, failed);
					if (!failed.Handled)
						ExceptionDispatchInfo.Capture(ex).Throw();
					return;
				}
			}

			var args = new NavigationEventArgs(content, uri, mode);
			var oldPage = Content as PhoneApplicationPage;
			if (oldPage != null)
				oldPage.RaiseNavigatedFrom(args);
			if (mode == NavigationMode.New && Content != null)
				backStack.Add(new JournalEntry(CurrentSource, Content));

			var page = content as PhoneApplicationPage;
			if (page != null)
			{
				page.NavigationService = service;
				if (query != null)
					page.NavigationContext = new NavigationContext(query);
				page.Orientation = OrientationFor(page);
				Orientation = page.Orientation;
			}
			Content = content;
			CurrentSource = uri;
			if (Navigated != null)
				Navigated(this, args);
			if (page != null)
				page.RaiseNavigatedTo(args);
		}

		// Makes the page whose XAML is embedded under the URI's path, through the XAML's x:Class.
		private static object CreatePage(string uri)
		{
			var path = uri.Split('?')[0].TrimStart('/');
			var assembly = Application.Current.GetType().Assembly;
			var resource = assembly.GetManifestResourceNames()
				.FirstOrDefault(n => string.Equals(n.Replace('\\', '/'), path, StringComparison.OrdinalIgnoreCase));
			if (resource == null)
				throw new InvalidOperationException("No XAML was found at the location '" + uri + "'.");
			string cls;
			using (var stream = assembly.GetManifestResourceStream(resource))
				cls = (string)XDocument.Load(stream).Root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"));
			var type = cls == null ? null : assembly.GetType(cls);
			if (type == null)
				throw new InvalidOperationException("The page '" + uri + "' has no class.");
			return Activator.CreateInstance(type);
		}

		private static Dictionary<string, string> ParseQuery(string uri)
		{
			var query = new Dictionary<string, string>();
			var mark = uri.IndexOf('?');
			if (mark < 0)
				return query;
			foreach (var part in uri.Substring(mark + 1).Split('&'))
			{
				if (part.Length == 0)
					continue;
				var eq = part.IndexOf('=');
				query[eq < 0 ? part : part.Substring(0, eq)] = eq < 0 ? "" : part.Substring(eq + 1);
			}
			return query;
		}

		// The device's orientation when the page supports it, else the one the page supports.
		private PageOrientation OrientationFor(PhoneApplicationPage page)
		{
			if (page.Supports(deviceOrientation))
				return deviceOrientation;
			return page.Supports(PageOrientation.Portrait) ? PageOrientation.PortraitUp : PageOrientation.LandscapeLeft;
		}

		// The console phone's "rotate": the device turns, and the page follows if it supports it.
		internal void SetDeviceOrientation(PageOrientation orientation)
		{
			deviceOrientation = orientation;
			UpdateOrientation();
		}

		internal void UpdateOrientation()
		{
			var page = Content as PhoneApplicationPage;
			if (page == null)
				return;
			var o = OrientationFor(page);
			if (o == page.Orientation && o == Orientation)
				return;
			page.Orientation = o;
			Orientation = o;
			var e = new OrientationChangedEventArgs(o);
			if (OrientationChanged != null)
				OrientationChanged(this, e);
			page.RaiseOrientationChanged(e);
		}

		// The hardware Back key: the frame's handlers, then the page's, then back navigation;
		// false when nothing is left to go back to (the app then ends).
		internal bool PressBack()
		{
			var e = new CancelEventArgs();
			if (BackKeyPress != null)
				BackKeyPress(this, e);
			var page = Content as PhoneApplicationPage;
			if (page != null)
				page.RaiseBackKeyPress(e);
			if (e.Cancel)
				return true;
			if (!CanGoBack)
				return false;
			GoBack();
			return true;
		}
	}
}
