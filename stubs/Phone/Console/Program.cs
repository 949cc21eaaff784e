// The console phone: starts the app as the phone does (working folder = the app's output folder, new App(),
// Launching, navigation to the manifest's start page or the URI given as argument), runs the UI thread, and
// takes commands one a line from standard input, printing "> done" after each.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Windows.Phone.Storage.SharedAccess;

namespace ConsolePhone
{
	internal static class Program
	{
		private static readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
		private static Dispatcher dispatcher;
		private static bool busy, dirty;
		private static int settling;
		// Touches come a frame apart: the next command waits a frame after one ends, so the short
		// timers it started (under a frame) tick before the next touch, as they do on the phone.
		private static readonly long FrameTicks = TimeSpan.FromMilliseconds(16).Ticks;
		private static long nextInput;
		private static string startFolder;

		private static PhoneApplicationFrame Frame { get { return Obralio.PuTTY.App.RootFrame; } }

		private static int Main(string[] args)
		{
			startFolder = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(Obralio.PuTTY.App).Assembly.Location));
			dispatcher = Deployment.Current.Dispatcher;
			SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(dispatcher));
			PhoneConsole.ReadLine = () =>
			{
				string line;
				return Lines.TryTake(out line, Timeout.Infinite) ? line : null;
			};

			// An exception that escapes another thread ends the app as well.
			AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
			{
				Crash((Exception)e.ExceptionObject);
				Environment.Exit(1);
			};

			busy = true;
			dispatcher.BeginInvoke(() => Start(args.Length > 0 ? args[0] : null));
			var reader = new Thread(() =>
			{
				string line;
				while ((line = Console.In.ReadLine()) != null)
				{
					Lines.Add(line);
					dispatcher.Wake();
				}
				Lines.CompleteAdding();
				dispatcher.Wake();
			}) { IsBackground = true };
			reader.Start();
			Run();
			return 0;
		}

		private static void Start(string uri)
		{
			try
			{
				// The folder the start screen reads tile images from exists on every phone.
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
					store.CreateDirectory("shared/shellcontent");
				new Obralio.PuTTY.App();
				if (PhoneApplicationService.Current != null)
					PhoneApplicationService.Current.RaiseLaunching();
				Frame.Navigate(new Uri(uri ?? StartPage(), UriKind.Relative));
			}
			finally
			{
				Finish();
			}
		}

		// The manifest's DefaultTask NavigationPage, e.g. "/MainPage.xaml".
		private static string StartPage()
		{
			var manifest = XDocument.Load(Path.Combine("Properties", "WMAppManifest.xml"));
			var task = manifest.Descendants().First(e => e.Name.LocalName == "DefaultTask");
			return "/" + ((string)task.Attribute("NavigationPage")).TrimStart('/');
		}

		// The UI thread: due work oldest first, a layout pass when it goes idle, then the next command.
		private static void Run()
		{
			while (true)
			{
				try
				{
					if (dispatcher.RunOne())
					{
						dirty = true;
						continue;
					}
					if (dirty)
					{
						dirty = false;
						DoLayout();
						continue;
					}
					string line;
					if (!busy && Dispatcher.Now >= nextInput && Lines.TryTake(out line))
					{
						busy = true;
						dirty = true;
						Execute(line.Trim());
						continue;
					}
					if (!busy && Lines.IsCompleted)
						Close();
				}
				catch (Exception ex)
				{
					Crash(ex);
					continue;
				}
				var now = Dispatcher.Now;
				dispatcher.Wait(nextInput > now ? TimeSpan.FromTicks(nextInput - now) : TimeSpan.FromSeconds(1));
			}
		}

		private static void DoLayout()
		{
			var root = Application.Current == null ? null : Application.Current.RootVisual;
			if (root == null)
				return;
			var size = Frame.ScreenSize;
			Layout.Update(root, size.Width, size.Height);
		}

		// Ends the command once the work it started has run: a layout pass, then "> done".
		private static void Finish()
		{
			settling = 0;
			dispatcher.BeginInvoke(Settle);
		}

		private static void Settle()
		{
			try
			{
				DoLayout();
			}
			catch (Exception ex)
			{
				Crash(ex);
			}
			if (dispatcher.HasDueWork && ++settling < 1000)
			{
				dispatcher.BeginInvoke(Settle);
				return;
			}
			nextInput = Dispatcher.Now + FrameTicks;
			Console.Out.WriteLine("> done");
			Console.Out.Flush();
			busy = false;
		}

		private static void Crash(Exception ex)
		{
			while (ex is TargetInvocationException && ex.InnerException != null)
				ex = ex.InnerException;
			if (Application.Current != null && Application.Current.RaiseUnhandledException(ex))
				return;
			Console.Error.WriteLine(ex);
			PhoneConsole.Exit("[crash] " + ex.GetType().FullName + ": " + ex.Message, 1);
		}

		// Back from the first page, quit, or the end of the input: the app closes.
		private static void Close()
		{
			if (PhoneApplicationService.Current != null)
				PhoneApplicationService.Current.RaiseClosing();
			PhoneConsole.Exit("[app] closed", 0);
		}

		private static void Execute(string line)
		{
			var space = line.IndexOf(' ');
			var command = space < 0 ? line : line.Substring(0, space);
			var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
			var deferred = false;
			try
			{
				switch (command)
				{
					case "":
						break;
					case "show":
						var output = new StringBuilder();
						Screen.Print(Frame, output);
						Console.Out.Write(output.ToString());
						break;
					case "tap":
						Tap(Unquote(rest));
						break;
					case "hold":
						With(Unquote(rest), e => Gestures.Hold(e));
						break;
					case "type":
						var target = FirstArgument(ref rest);
						WithTextBox(target, box =>
						{
							box.Focus();
							if (box is PasswordBox)
								((PasswordBox)box).Password = rest;
							else
								((TextBox)box).Text = rest;
						});
						break;
					case "enter":
						WithTextBox(Unquote(rest), box =>
						{
							box.Focus();
							Gestures.Key(box, Key.Enter);
						});
						break;
					case "key":
						PressKey(Unquote(rest));
						break;
					case "drag":
					{
						var n = Numbers(ref rest, 2);
						With(Unquote(rest), e => Gestures.Drag(e, n[0], n[1]));
						break;
					}
					case "pinch":
					{
						var n = Numbers(ref rest, 1);
						With(Unquote(rest), e => Gestures.Pinch(e, n[0]));
						break;
					}
					case "rotate":
						if (rest != "portrait" && rest != "landscape")
							PhoneConsole.Print("[phone] rotate portrait|landscape");
						else
							Frame.SetDeviceOrientation(rest == "landscape" ? PageOrientation.LandscapeLeft : PageOrientation.PortraitUp);
						break;
					case "back":
						Back();
						break;
					case "launch":
						Frame.Navigate(new Uri(rest, UriKind.Relative));
						break;
					case "share":
						var file = Path.Combine(startFolder, Unquote(rest));
						if (!File.Exists(file))
							PhoneConsole.Print("[phone] no such file: " + file);
						else
							Frame.Navigate(new Uri("/FileTypeAssociation?fileToken=" + SharedStorageAccessManager.Register(file), UriKind.Relative));
						break;
					case "wait":
						var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(int.Parse(rest, CultureInfo.InvariantCulture)) };
						timer.Tick += (sender, e) =>
						{
							timer.Stop();
							Finish();
						};
						timer.Start();
						deferred = true;
						break;
					case "quit":
						Close();
						break;
					default:
						PhoneConsole.Print("[phone] unknown command: " + command);
						break;
				}
			}
			finally
			{
				if (!deferred)
					Finish();
			}
		}

		private static string Unquote(string s)
		{
			return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
		}

		// Takes the first word (or "quoted words") off the text.
		private static string FirstArgument(ref string text)
		{
			var end = text.StartsWith("\"") ? text.IndexOf('"', 1) + 1 : text.IndexOf(' ');
			if (end <= 0)
				end = text.Length;
			var first = Unquote(text.Substring(0, end));
			text = text.Substring(end).TrimStart();
			return first;
		}

		// Takes the last count numbers off the text.
		private static double[] Numbers(ref string text, int count)
		{
			var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			var numbers = words.Skip(words.Count - count).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
			text = string.Join(" ", words.Take(words.Count - count));
			return numbers;
		}

		private static void With(string target, Func<UIElement, bool> act)
		{
			var element = Screen.Find(Frame, target);
			if (element == null)
				PhoneConsole.Print("[phone] not found: " + target);
			else if (!act(element))
				PhoneConsole.Print("[phone] disabled: " + target);
		}

		// The text box T, or the first one inside T or near it (an editor's header names its box).
		private static void WithTextBox(string target, Action<Control> act)
		{
			var element = Screen.Find(Frame, target);
			for (var up = 0; element != null && up < 3; up++, element = element.VisualParent)
			{
				var box = Screen.Walk(element).FirstOrDefault(e => e is TextBox || e is PasswordBox);
				if (box != null)
				{
					act((Control)box);
					return;
				}
			}
			PhoneConsole.Print("[phone] no text box: " + target);
		}

		private static void Tap(string target)
		{
			var page = Frame.Content as PhoneApplicationPage;
			var bar = page == null ? null : page.ApplicationBar as ApplicationBar;
			var element = Screen.Find(Frame, target);
			if (element != null || bar == null || !bar.IsVisible)
			{
				With(target, e => Gestures.Tap(e));
				return;
			}
			var button = bar.Buttons.Cast<ApplicationBarMenuItem>().FirstOrDefault(b => b.Text == target);
			var item = bar.MenuItems.Cast<ApplicationBarMenuItem>().FirstOrDefault(b => b.Text == target);
			if (item != null)
				bar.RaiseStateChanged(true);
			var chosen = button ?? item;
			if (chosen == null)
				PhoneConsole.Print("[phone] not found: " + target);
			else if (!chosen.IsEnabled)
				PhoneConsole.Print("[phone] disabled: " + target);
			else
				chosen.RaiseClick();
			if (item != null)
				bar.RaiseStateChanged(false);
		}

		// A touch down and up on the key that shows the caption, on the visible keyboard.
		private static void PressKey(string caption)
		{
			var keyboard = Screen.Roots(Frame).SelectMany(Screen.Walk).OfType<Obralio.PuTTY.Keyboard>().FirstOrDefault();
			var key = keyboard == null ? null : Screen.Walk(keyboard).Skip(1).FirstOrDefault(e => Screen.Text(e) == caption);
			if (key == null)
				PhoneConsole.Print("[phone] no key: " + caption);
			else
				Gestures.TouchTap(key);
		}

		// The hardware Back key: an open context menu or picker list closes first, else the frame and
		// the page see it.
		private static void Back()
		{
			var menu = VisualTreeHelper.GetOpenPopups().Select(p => p.Child).OfType<ContextMenu>().LastOrDefault();
			if (menu != null)
			{
				menu.IsOpen = false;
				return;
			}
			var picker = Screen.Roots(Frame).SelectMany(Screen.Walk).OfType<ListPicker>().FirstOrDefault(p => p.ListPickerMode == ListPickerMode.Expanded);
			if (picker != null)
			{
				picker.Close();
				return;
			}
			if (!Frame.PressBack())
				Close();
		}
	}
}
