using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// The on-screen keyboard on the console phone, in landscape on a terminal with a Raw connection
	/// to a loopback service of the test's own that keeps what it receives.
	/// </summary>
	public class KeyboardTests
	{
		private sealed class Sink : IDisposable
		{
			private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
			private readonly List<byte> _received = new List<byte>();
			private readonly ManualResetEventSlim _connected = new ManualResetEventSlim();

			public Sink()
			{
				_listener.Start();
				Task.Run(async () =>
				{
					using (var client = await _listener.AcceptTcpClientAsync())
					{
						_connected.Set();
						var buffer = new byte[256];
						int n;
						while ((n = await client.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
							lock (_received) _received.AddRange(buffer.Take(n));
					}
				});
			}

			public int Port
			{
				get { return ConnectionTests.PortOf(_listener); }
			}

			public void WaitConnected()
			{
				Assert.True(_connected.Wait(TimeSpan.FromSeconds(30)), "The terminal never connected.");
			}

			/// <summary>Waits for the text's bytes, checks that exactly they arrived, and forgets them.</summary>
			public void Expect(string text)
			{
				var length = Encoding.UTF8.GetByteCount(text);
				for (var i = 0; i < 100; i++)
				{
					lock (_received)
						if (_received.Count >= length)
							break;
					Thread.Sleep(100);
				}
				Thread.Sleep(100);
				lock (_received)
				{
					Assert.Equal(text, Encoding.UTF8.GetString(_received.ToArray()));
					_received.Clear();
				}
			}

			public void Dispose()
			{
				_listener.Stop();
			}
		}

		/// <summary>Opens a Raw session to the sink from the main page; returns the terminal page.</summary>
		private static string Open(PhoneRunner phone, Sink sink)
		{
			phone.Send("tap SSH");
			phone.Send("tap Raw");
			phone.Send("type \"Host name\" 127.0.0.1");
			phone.Send("type Port " + sink.Port);
			phone.Send("tap Open", "ok");
			sink.WaitConnected();
			return phone.Send("show");
		}

		/// <summary>A terminal in landscape, past the keyboard settings of the first time.</summary>
		private static PhoneRunner Landscape(Sink sink, string dataHome = null)
		{
			var phone = new PhoneRunner(dataHome: dataHome);
			if (Open(phone, sink).Contains("#KeyboardSettingsOverlay"))
				phone.Send("tap ok", "ok");
			phone.Send("rotate landscape");
			return phone;
		}

		private static void Keys(PhoneRunner phone, params string[] captions)
		{
			foreach (var caption in captions)
				Assert.Equal("", phone.Send("key " + caption));
		}

		[Fact]
		public void FirstTerminalAsksForTheLayoutThenTheKeysType()
		{
			using (var sink = new Sink())
			using (var phone = new PhoneRunner())
			{
				Assert.Contains("#KeyboardSettingsOverlay", Open(phone, sink));
				Assert.Contains("[MessageBox]", phone.Send("tap ok", "ok"));
				phone.Send("rotate landscape");
				Keys(phone, "h", "i");
				sink.Expect("hi");
			}
		}

		[Fact]
		public void ModifiersChangeTheNextKeyAndTheCaptions()
		{
			using (var sink = new Sink())
			using (var phone = Landscape(sink))
			{
				Keys(phone, "Shift");
				Assert.Contains("KeyButton \"A\"", phone.Send("show"));
				// Ctrl codes derived from letters; Alt an ESC prefix; AltGr the "+g" value, whose
				// upper case is the Shift AltGr value; Ctrl space the third value given.
				Keys(phone, "A", "Ctrl", "c", "Alt", "x", "AltGr", "é", "AltGr", "Shift", "É", "Ctrl", "space");
				sink.Expect("A\x03\x1bxéÉ\0");
			}
		}

		[Fact]
		public void FunctionKeysSendTheirSequencesWithTheModifiers()
		{
			using (var sink = new Sink())
			using (var phone = Landscape(sink))
			{
				Keys(phone, "Fn", "↑", "Shift", "F5", "Ctrl", "←", "Esc", "Home", "Del");
				sink.Expect("\x1b[A\x1b[15;2~\x1b[1;5D\x1b\x1b[H\x1b[3~");
			}
		}

		[Fact]
		public void DeadKeyComposesWithTheNextKey()
		{
			using (var sink = new Sink())
			using (var phone = Landscape(sink))
			{
				Keys(phone, "`");
				Assert.Contains("KeyButton \"è\"", phone.Send("show"));
				// With space it gives the mark alone, with a letter it has no form for the mark and
				// the letter; "+d1" is dead only without Shift.
				Keys(phone, "è", "`", "space", "`", "x", "Shift", "`");
				sink.Expect("è``x¬");
			}
		}

		[Fact]
		public void PagesJumpAndTheKeyboardHidesAndComesBack()
		{
			using (var sink = new Sink())
			using (var phone = Landscape(sink))
			{
				// Each jump key lands on a jump key of the page it shows, so a tap stays there.
				Keys(phone, "123", "1", "Shift", "£", "Fn", "F1", "123", "abc", "h");
				sink.Expect("1£\x1bOPh");

				phone.Send("tap hide");
				Assert.DoesNotContain("KeyButton", phone.Send("show"));
				Assert.Contains("no key", phone.Send("key h"));
				phone.Send("tap ShowKeyboard");
				Keys(phone, "h");
				sink.Expect("h");

				phone.Send("hold hide");
				Assert.Contains("#KeyboardSettingsOverlay", phone.Send("show"));
			}
		}

		[Fact]
		public void ChosenLayoutIsKeptAfterARestart()
		{
			var home = PhoneRunner.NewDataHome();
			try
			{
				using (var sink = new Sink())
				using (var phone = Landscape(sink, home))
				{
					phone.Send("hold hide");
					phone.Send("tap English (UK)");
					phone.Send("tap Deutsch");
					// The hint comes only the first time.
					Assert.DoesNotContain("[MessageBox]", phone.Send("tap ok", "ok"));
					Keys(phone, "ö", "´", "é");
					sink.Expect("öé");
				}
				using (var sink = new Sink())
				using (var phone = new PhoneRunner(dataHome: home))
				{
					Assert.DoesNotContain("#KeyboardSettingsOverlay", Open(phone, sink));
					phone.Send("rotate landscape");
					Keys(phone, "ö");
					sink.Expect("ö");
				}
			}
			finally
			{
				Directory.Delete(home, true);
			}
		}
	}
}
