// Stands in for the phone's devices and tasks: XNA's title files, sound effects (loaded, never played) and
// message box (asked on the console), the device type, the geolocator (raises no events), the launcher and the
// browser / e-mail tasks (printed), HttpUtility and DesignerProperties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Microsoft.Xna.Framework
{
	public static class TitleContainer
	{
		// A file of the app's output folder.
		public static Stream OpenStream(string name)
		{
			return File.OpenRead(Path.Combine(Windows.ApplicationModel.Package.AppFolder, name.TrimStart('/')));
		}
	}

	public static class FrameworkDispatcher
	{
		public static void Update() { }
	}
}

namespace Microsoft.Xna.Framework.Audio
{
	public sealed class SoundEffect
	{
		private readonly byte[] data;

		private SoundEffect(byte[] data)
		{
			this.data = data;
		}

		public static SoundEffect FromStream(Stream stream)
		{
			var buffer = new MemoryStream();
			stream.CopyTo(buffer);
			return new SoundEffect(buffer.ToArray());
		}

		public bool Play()
		{
			return true;
		}
	}
}

namespace Microsoft.Xna.Framework.GamerServices
{
	public enum MessageBoxIcon { None, Error, Warning, Alert }

	public static class Guide
	{
		private sealed class Result : IAsyncResult
		{
			public object AsyncState { get; set; }
			public int? Button;
			public System.Threading.WaitHandle AsyncWaitHandle { get { return null; } }
			public bool CompletedSynchronously { get { return false; } }
			public bool IsCompleted { get { return true; } }
		}

		// Asks on the console on a later pass of the UI thread; the answer is a button's text
		// (or "ok" for the first, "cancel" for none), then the callback gets the result.
		public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton,
			MessageBoxIcon icon, AsyncCallback callback, object state)
		{
			var names = buttons.ToList();
			var result = new Result { AsyncState = state };
			Deployment.Current.Dispatcher.BeginInvoke(() =>
			{
				PhoneConsole.Print("[Guide] " + title + ": " + text);
				var answer = PhoneConsole.Ask("[" + string.Join("/", names) + "]?");
				var index = names.FindIndex(n => n.ToLowerInvariant() == answer);
				result.Button = index >= 0 ? index : answer == "ok" ? 0 : (int?)null;
				if (callback != null)
					callback(result);
			});
			return result;
		}

		public static int? EndShowMessageBox(IAsyncResult result)
		{
			return ((Result)result).Button;
		}
	}
}

namespace Microsoft.Devices
{
	public enum DeviceType { Emulator, Device }

	public static class Environment
	{
		public static DeviceType DeviceType { get { return DeviceType.Emulator; } }
	}
}

namespace Microsoft.Phone.Info
{
	// Named by the app's usings only.
	public static class DeviceStatus
	{
	}
}

namespace Microsoft.Phone.Tasks
{
	public sealed class WebBrowserTask
	{
		public Uri Uri { get; set; }

		public void Show()
		{
			PhoneConsole.Print("[WebBrowserTask] " + Uri);
		}
	}

	public sealed class EmailComposeTask
	{
		public string To { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }

		public void Show()
		{
			PhoneConsole.Print("[EmailComposeTask] " + To + ": " + Subject + "\n" + Body);
		}
	}
}

namespace Windows.System
{
	public static class Launcher
	{
		public static Task<bool> LaunchUriAsync(Uri uri)
		{
			PhoneConsole.Print("[Launcher] " + uri);
			return Task.FromResult(true);
		}
	}
}

namespace Windows.Foundation
{
	public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Geolocation
{
	public enum PositionAccuracy { Default, High }

	public class PositionChangedEventArgs : EventArgs { }

	public class StatusChangedEventArgs : EventArgs { }

	// Never raises its events: there is no position here.
	public sealed class Geolocator
	{
		public PositionAccuracy DesiredAccuracy { get; set; }
		public double MovementThreshold { get; set; }
		public event Windows.Foundation.TypedEventHandler<Geolocator, PositionChangedEventArgs> PositionChanged;
		public event Windows.Foundation.TypedEventHandler<Geolocator, StatusChangedEventArgs> StatusChanged;
	}
}

namespace System.Net
{
	public static class HttpUtility
	{
		public static string UrlDecode(string url)
		{
			return WebUtility.UrlDecode(url);
		}
	}
}

namespace System.ComponentModel
{
	public static class DesignerProperties
	{
		public static bool IsInDesignTool { get { return false; } }
	}
}
