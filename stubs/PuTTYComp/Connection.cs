// Replacement for the missing native engine: the connection to the host (SSH, Telnet or Raw) and the events it queues for the UI thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obralio.PuTTYComp
{
	/// <summary>
	/// The one connection the terminal shows. Blocking work (connect, handshake, login, reading)
	/// runs on a background thread; whatever touches the app runs on the UI thread: the background
	/// queues it, Hub's socket monitor sees HasEvent and posts Tick, and Tick runs the queue.
	/// </summary>
	internal static partial class Connection
	{
		/// <summary>
		/// What a connection's background thread works with, copied from the configuration at Open.
		/// </summary>
		private sealed class Link
		{
			public int Generation;
			public CancellationToken Token;
			public string Host;
			public int Port;
			public Protocol Protocol;
			public string UserName;
			public bool KeyboardInteractive;
			public string KeyFile;
			public List<Tunnel> Tunnels;
			public Telnet Telnet;
		}

		/// <summary>
		/// A question shown in the terminal; what the person types is collected here until Enter.
		/// </summary>
		private sealed class Prompt
		{
			public bool Echo;
			public readonly List<byte> Text = new List<byte>();
			public TaskCompletionSource<string> Answer;
		}

		private static readonly ConcurrentQueue<KeyValuePair<int, Action>> Events = new ConcurrentQueue<KeyValuePair<int, Action>>();
		private static readonly AutoResetEvent Queued = new AutoResetEvent(false);

		// UI thread only.
		private static int _generation;
		private static bool _active;
		private static Link _link;
		private static CancellationTokenSource _cancel;
		private static Stream _stream;
		private static Prompt _prompt;

		// The terminal size, kept for the background thread.
		private static volatile int _columns = 80;
		private static volatile int _rows = 24;

		static Connection()
		{
			Screen.Resized += OnResized;
		}

		/// <summary>
		/// Opens the terminal page and connects to the configuration's host (UI thread).
		/// </summary>
		public static void Open()
		{
			if (_active)
			{
				return;
			}
			var config = Config.Current;
			_generation++;
			_active = true;
			_stream = null;
			_prompt = null;
			_cancel = new CancellationTokenSource();
			_link = new Link
			{
				Generation = _generation,
				Token = _cancel.Token,
				Host = config.Host,
				Port = config.Port,
				Protocol = config.Protocol,
				UserName = config.UserName ?? "",
				KeyboardInteractive = config.KeyboardInteractive,
				KeyFile = config.KeyFile ?? "",
				Tunnels = new List<Tunnel>(config.Tunnels)
			};
			var link = _link;

			PuTTYInterop.Callbacks.Navigate("/Terminal.xaml");
			PuTTYInterop.Callbacks.UpdateStatus(true);
			Screen.Current.Reset();
			_columns = Screen.Current.Columns;
			_rows = Screen.Current.Rows;
			PuTTYInterop.Callbacks.EnableSocketMonitor(true);
			new Thread(() => Run(link)) { IsBackground = true, Name = "Connection" }.Start();
		}

		/// <summary>
		/// Ends the connection the person asked to leave (UI thread).
		/// </summary>
		public static void Close()
		{
			End(null);
		}

		/// <summary>
		/// Sends typed bytes to the host, or into the question the terminal shows (UI thread).
		/// </summary>
		public static void Send(byte[] data)
		{
			if (_prompt != null)
			{
				Type(data);
				return;
			}
			var stream = _stream;
			if (stream == null)
			{
				return;
			}
			if (_link.Protocol != Protocol.SSH)
			{
				// Enter is CR LF on Telnet and Raw; Telnet doubles IAC.
				var bytes = new List<byte>();
				foreach (var b in data)
				{
					bytes.Add(b);
					if (b == '\r')
					{
						bytes.Add((byte) '\n');
					}
					else if (b == Telnet.Iac && _link.Protocol == Protocol.Telnet)
					{
						bytes.Add(b);
					}
				}
				data = bytes.ToArray();
			}
			Write(stream, data);
		}

		/// <summary>
		/// Waits briefly for queued events (the socket monitor's thread).
		/// </summary>
		public static bool HasEvent()
		{
			return Queued.WaitOne(100);
		}

		/// <summary>
		/// Runs the queued events of the current connection (UI thread).
		/// </summary>
		public static void Tick()
		{
			KeyValuePair<int, Action> item;
			while (Events.TryDequeue(out item))
			{
				if (item.Key == _generation && _active)
				{
					item.Value();
				}
			}
		}

		private static void Post(Link link, Action action)
		{
			Events.Enqueue(new KeyValuePair<int, Action>(link.Generation, action));
			Queued.Set();
		}

		/// <summary>
		/// Shows text in the terminal (from any thread).
		/// </summary>
		private static void Show(Link link, string text)
		{
			var data = Encoding.UTF8.GetBytes(text);
			Post(link, () => Screen.Current.Write(data, 0, data.Length));
		}

		private static void Write(Stream stream, byte[] data)
		{
			try
			{
				lock (stream)
				{
					stream.Write(data, 0, data.Length);
					stream.Flush();
				}
			}
			catch (Exception)
			{
				// The reading thread reports the end of the connection.
			}
		}

		private static void Run(Link link)
		{
			try
			{
				if (link.Protocol == Protocol.SSH)
				{
					RunSsh(link);
				}
				else
				{
					RunTcp(link);
				}
				Post(link, () => End(null));
			}
			catch (Exception e)
			{
				var text = e is SocketException ? "Network error: " + e.Message : e.Message;
				Post(link, () => End(text));
			}
		}

		private static void RunTcp(Link link)
		{
			var tcp = new TcpClient();
			link.Token.Register(tcp.Dispose);
			tcp.Connect(link.Host, link.Port);
			tcp.NoDelay = true;
			var stream = tcp.GetStream();
			if (link.Protocol == Protocol.Telnet)
			{
				link.Telnet = new Telnet(reply => Write(stream, reply), _columns, _rows);
			}
			Ready(link, stream);
			Read(link, stream);
		}

		/// <summary>
		/// The stream is open: typed bytes go to it from now on.
		/// </summary>
		private static void Ready(Link link, Stream stream)
		{
			Post(link, () =>
			{
				_stream = stream;
				PuTTYInterop.Callbacks.SetIsConnected(true);
				OnResized(Screen.Current.Columns, Screen.Current.Rows);
			});
		}

		/// <summary>
		/// Carries what the host sends into the terminal until the connection closes.
		/// </summary>
		private static void Read(Link link, Stream stream)
		{
			var buffer = new byte[8192];
			int count;
			while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				var data = link.Telnet != null ? link.Telnet.Filter(buffer, count) : buffer.AsSpan(0, count).ToArray();
				if (data.Length > 0)
				{
					Post(link, () => Screen.Current.Write(data, 0, data.Length));
				}
			}
		}

		private static void OnResized(int columns, int rows)
		{
			_columns = columns;
			_rows = rows;
			if (_stream == null)
			{
				return;
			}
			if (_link.Telnet != null)
			{
				_link.Telnet.SendSize(columns, rows);
			}
			else
			{
				var shell = _stream as Renci.SshNet.ShellStream;
				if (shell != null)
				{
					try
					{
						shell.ChangeWindowSize((uint) columns, (uint) rows, 0, 0);
					}
					catch (Exception)
					{
						// Closing: the reading thread reports it.
					}
				}
			}
		}

		/// <summary>
		/// Asks a question in the terminal and waits for the answer (background thread); null when
		/// the connection ends first.
		/// </summary>
		private static string Ask(Link link, string text, bool echo)
		{
			var answer = new TaskCompletionSource<string>();
			using (link.Token.Register(() => answer.TrySetResult(null)))
			{
				Post(link, () =>
				{
					var data = Encoding.UTF8.GetBytes(text);
					Screen.Current.Write(data, 0, data.Length);
					if (!echo)
					{
						PuTTYInterop.Callbacks.MaskInput(true);
					}
					_prompt = new Prompt { Echo = echo, Answer = answer };
				});
				return answer.Task.Result;
			}
		}

		/// <summary>
		/// Typed bytes while a question is shown: collected and echoed (unless masked) until Enter.
		/// </summary>
		private static void Type(byte[] data)
		{
			var prompt = _prompt;
			var echo = new List<byte>();
			foreach (var b in data)
			{
				if (b == '\r' || b == '\n')
				{
					_prompt = null;
					if (!prompt.Echo)
					{
						PuTTYInterop.Callbacks.MaskInput(false);
					}
					echo.AddRange(new byte[] { (byte) '\r', (byte) '\n' });
					prompt.Answer.TrySetResult(Encoding.UTF8.GetString(prompt.Text.ToArray()));
					break;
				}
				if (b == 8 || b == 127)
				{
					// Remove the last character with its UTF-8 continuation bytes.
					var end = prompt.Text.Count;
					while (end > 0 && (prompt.Text[end - 1] & 0xC0) == 0x80)
					{
						end--;
					}
					if (end > 0)
					{
						prompt.Text.RemoveRange(end - 1, prompt.Text.Count - end + 1);
						echo.AddRange(new byte[] { 8, (byte) ' ', 8 });
					}
				}
				else if (b >= 32)
				{
					prompt.Text.Add(b);
					echo.Add(b);
				}
			}
			if (!prompt.Echo)
			{
				echo.RemoveAll(b => b != '\r' && b != '\n');
			}
			Screen.Current.Write(echo.ToArray(), 0, echo.Count);
		}

		/// <summary>
		/// Ends the connection and tells the app (UI thread); an error is shown first.
		/// </summary>
		private static void End(string error)
		{
			if (!_active)
			{
				return;
			}
			_active = false;
			_stream = null;
			// Wakes the background thread and closes the socket or SSH client.
			_cancel.Cancel();
			if (_prompt != null && !_prompt.Echo)
			{
				PuTTYInterop.Callbacks.MaskInput(false);
			}
			_prompt = null;
			if (error != null)
			{
				PuTTYInterop.Callbacks.ShowMessageBox(error, "PuTTY Fatal Error", false);
			}
			PuTTYInterop.Callbacks.SetIsConnected(false);
			PuTTYInterop.Callbacks.UpdateStatus(false);
			PuTTYInterop.Callbacks.EnableSocketMonitor(false);
		}
	}
}
