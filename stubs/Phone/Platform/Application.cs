// Stands in for System.Windows.Application, Deployment, the host's content size, MessageBox and Clipboard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: InternalsVisibleTo("ConsolePhone")]

namespace System.Windows
{
	public class Application
	{
		private ResourceDictionary resources;
		private readonly List<object> lifetimeObjects = new List<object>();

		public Application()
		{
			Current = this;
			Host = new SilverlightHost();
			Resources = new ResourceDictionary();
		}

		public static Application Current { get; private set; }

		// The app's resources; the phone theme's resources are merged in first, so they are found last.
		public ResourceDictionary Resources
		{
			get { return resources; }
			set
			{
				if (value != null && !value.MergedDictionaries.Contains(ThemeResources.Resources))
					value.MergedDictionaries.Insert(0, ThemeResources.Resources);
				resources = value;
			}
		}

		public UIElement RootVisual { get; set; }

		public SilverlightHost Host { get; private set; }

		public IList ApplicationLifetimeObjects { get { return lifetimeObjects; } }

		public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

		public void Terminate()
		{
			PhoneConsole.Exit("[app] terminated", 0);
		}

		// Reads the XAML embedded under the part of the URI after ";component/" into the component.
		public static void LoadComponent(object component, Uri resourceLocator)
		{
			var path = resourceLocator.OriginalString;
			var marker = path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
			XamlLoader.Load(component, marker >= 0 ? path.Substring(marker + ";component/".Length) : path.TrimStart('/'));
		}

		// Raises UnhandledException; true when a handler marked the exception handled.
		internal bool RaiseUnhandledException(Exception ex)
		{
			var e = new ApplicationUnhandledExceptionEventArgs(ex, false);
			if (UnhandledException != null)
				UnhandledException(this, e);
			return e.Handled;
		}
	}

	public class ApplicationUnhandledExceptionEventArgs : EventArgs
	{
		public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
		{
			ExceptionObject = ex;
			Handled = handled;
		}

		public Exception ExceptionObject { get; set; }
		public bool Handled { get; set; }
	}

	public class Deployment
	{
		private static readonly Deployment current = new Deployment();

		private Deployment()
		{
			Dispatcher = new Dispatcher();
		}

		// Made on first use; its dispatcher belongs to the thread that first asks (the console phone's UI thread).
		public static Deployment Current { get { return current; } }

		public Dispatcher Dispatcher { get; private set; }
	}

	public enum MessageBoxButton { OK = 0, OKCancel = 1 }

	public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

	public static class MessageBox
	{
		public static MessageBoxResult Show(string messageBoxText)
		{
			return Show(messageBoxText, "", MessageBoxButton.OK);
		}

		// Prints the message; a question (OK/Cancel) takes the next input line as its answer.
		public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
		{
			PhoneConsole.Print("[MessageBox] " + (string.IsNullOrEmpty(caption) ? "" : caption + ": ") + messageBoxText);
			if (button == MessageBoxButton.OK)
				return MessageBoxResult.OK;
			var answer = PhoneConsole.Ask("[OK/Cancel]?");
			return answer == "ok" || answer == "yes" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
		}
	}

	public static class Clipboard
	{
		private static string text = "";

		public static void SetText(string value)
		{
			text = value ?? "";
			PhoneConsole.Print("[Clipboard] " + text);
		}

		public static string GetText() { return text; }

		public static bool ContainsText() { return text.Length > 0; }
	}

	// What the stand-in phone shows or asks the person: lines on standard output, answers from the input.
	internal static class PhoneConsole
	{
		// The console phone points this at its input queue; null means the input has ended.
		internal static Func<string> ReadLine = Console.ReadLine;

		internal static void Print(string text)
		{
			Console.Out.WriteLine((text ?? "").Replace("\r\n", "\n").Replace('\r', '\n'));
			Console.Out.Flush();
		}

		// Prints the question and returns the answer, trimmed and lower case; "" when the input has ended.
		internal static string Ask(string question)
		{
			Print(question);
			var answer = ReadLine();
			return answer == null ? "" : answer.Trim().ToLowerInvariant();
		}

		internal static void Exit(string message, int code)
		{
			Print(message);
			Environment.Exit(code);
		}
	}
}

namespace System.Windows.Interop
{
	public class SilverlightHost
	{
		public SilverlightHost() { Content = new Content(); }

		public Content Content { get; private set; }
	}

	// The screen the app draws on: 480x800 at scale factor 100.
	public class Content
	{
		public int ScaleFactor { get { return 100; } }
		public double ActualWidth { get { return 480; } }
		public double ActualHeight { get { return 800; } }
	}
}

namespace System.Windows.Resources
{
	public class StreamResourceInfo
	{
		public StreamResourceInfo(System.IO.Stream stream, string contentType)
		{
			Stream = stream;
			ContentType = contentType;
		}

		public System.IO.Stream Stream { get; private set; }
		public string ContentType { get; private set; }
	}
}
