/*
 * Drives the app on the console phone runner through real connections. Each test fills the main
 * page's host panel, taps Open, and follows the terminal page by polling what it shows. It then
 * goes back to the main page. Loopback listeners that the tests start act as the Telnet, Raw and
 * echo servers. SSH tests read the sshd's port, user, password and home from the environment.
 * Open, Until, Enter, EchoService and PortOf are internal so the key page tests can reuse them.
 * Commands are sent one at a time, and a message box takes its answer from the command that was
 * being sent when it appeared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Obralio.PuTTYComp;
using Xunit;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// Connections on the console phone: SSH to the loopback sshd of .ci/sshd (PUTTY_TEST_SSH_*),
	/// Telnet and Raw to listeners of the tests' own, all on 127.0.0.1.
	/// </summary>
	public class ConnectionTests
	{
		/// <summary>
		/// Throws instead of returning a default, so an SSH test stops at once with the setup hint
		/// rather than connecting with empty values.
		/// </summary>
		private static string Env(string name)
		{
			var value = Environment.GetEnvironmentVariable(name);
			if (string.IsNullOrEmpty(value))
				throw new InvalidOperationException(name + " is not set: as root, `source .ci/sshd` first (or run .ci/run).");
			return value;
		}

		private static int FreePort()
		{
			// Port 0 lets the system pick an unused loopback port. The listener is stopped before
			// returning, so nothing listens there: the refused-connection test and the tunnels'
			// source ports rely on that.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = PortOf(listener);
			listener.Stop();
			return port;
		}

		/// <summary>A loopback service that sends back what it gets; stopped with the listener.</summary>
		internal static TcpListener EchoService()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// The accept loop runs until Stop makes the pending accept fail. Each client gets its
			// own task that copies its stream back onto itself until the client closes.
			Task.Run(async () =>
			{
				while (true)
				{
					var client = await listener.AcceptTcpClientAsync();
					_ = Task.Run(() => client.GetStream().CopyTo(client.GetStream()));
				}
			});
			return listener;
		}

		internal static int PortOf(TcpListener listener)
		{
			// Once Start has run, LocalEndpoint holds the port the system chose for port 0.
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		/// <summary>Fills in the main page's host panel.</summary>
		private static void Fill(PhoneRunner phone, string protocol, int port)
		{
			// The connection type list shows SSH at first, so for another protocol the runner taps
			// SSH to open the list and then taps the wanted item.
			if (protocol != "SSH")
			{
				phone.Send("tap SSH");
				phone.Send("tap " + protocol);
			}
			// The label "Host name" holds a space, so it is quoted for the runner; "Port" needs no
			// quotes.
			phone.Send("type \"Host name\" 127.0.0.1");
			phone.Send("type Port " + port);
		}

		/// <summary>
		/// Taps Open and waits for what the connection asks or reports first (the host key question,
		/// an error; answered OK): a question that comes while later commands are queued would take
		/// one of them as its answer. Then closes the keyboard settings that a first terminal page shows.
		/// </summary>
		private static string Start(PhoneRunner phone)
		{
			// Tap and wait go out as one command, so the "ok" answer goes to a box that appears
			// during those three seconds rather than to a later command.
			var output = phone.Send("tap Open\nwait 3000", "ok");
			// The keyboard overlay appears only on a first terminal page, so it is dismissed only
			// when show lists it.
			if (phone.Send("show").Contains("#KeyboardSettingsOverlay"))
				output += phone.Send("tap ok", "ok");
			return output;
		}

		internal static string Open(PhoneRunner phone, string protocol, int port)
		{
			Fill(phone, protocol, port);
			return Start(phone);
		}

		/// <summary>Whether nothing listens on the port any more (within a few seconds).</summary>
		private static bool Closed(int port)
		{
			// Fifty tries 100 ms apart give about five seconds. A connect that succeeds is closed
			// at once and retried; a refused one means the port is closed.
			for (var i = 0; i < 50; i++)
			{
				try
				{
					new TcpClient("127.0.0.1", port).Dispose();
				}
				catch (SocketException)
				{
					return true;
				}
				System.Threading.Thread.Sleep(100);
			}
			return false;
		}

		private static bool Contains(byte[] data, params byte[] part)
		{
			// Tries every start index from 0 to data.Length - part.Length. For example, 9 bytes of
			// data and a 3-byte part try starts 0 to 6.
			return Enumerable.Range(0, data.Length - part.Length + 1).Any(i => data.Skip(i).Take(part.Length).SequenceEqual(part));
		}

		/// <summary>Waits until the page shows text; returns what was printed meanwhile.</summary>
		internal static string Until(PhoneRunner phone, string text)
		{
			var output = new StringBuilder();
			// There are 100 rounds of a 100 ms wait plus a page dump, which gives about ten
			// seconds. The result collects printed lines and every dump, so callers can search it
			// for message boxes.
			for (var i = 0; i < 100; i++)
			{
				output.Append(phone.Send("wait 100"));
				var page = phone.Send("show");
				output.Append(page);
				if (page.Contains(text))
					return output.ToString();
			}
			throw new TimeoutException("Never shown: " + text + "\n" + output);
		}

		internal static void Enter(PhoneRunner phone, string box, string text)
		{
			phone.Send("type " + box + " " + text);
			phone.Send("enter " + box);
		}

		private static void Login(PhoneRunner phone)
		{
			Until(phone, "login as:");
			Enter(phone, "TxtInput", Env("PUTTY_TEST_SSH_USER"));
			Until(phone, "#PassInput");
			Enter(phone, "PassInput", Env("PUTTY_TEST_SSH_PASSWORD"));
		}

		[Fact]
		public void SshAsksAgainAfterAWrongPasswordRunsACommandAndRemembersTheHostKey()
		{
			using (var phone = new PhoneRunner())
			{
				// This is the first connection to this sshd from a fresh phone, so the host key
				// question comes up; Start answers it ok and its output keeps the alert.
				var output = Open(phone, "SSH", int.Parse(Env("PUTTY_TEST_SSH_PORT")));
				Until(phone, "login as:");
				Assert.Contains("[MessageBox] PuTTY Security Alert: The server's host key is not cached.", output);
				Enter(phone, "TxtInput", Env("PUTTY_TEST_SSH_USER"));
				Until(phone, "#PassInput");
				Enter(phone, "PassInput", "wrong");
				Until(phone, "Access denied");
				// After "Access denied" the password prompt comes back, so the test waits for a
				// new PassInput before typing the right password.
				Until(phone, "#PassInput");
				Enter(phone, "PassInput", Env("PUTTY_TEST_SSH_PASSWORD"));
				Until(phone, "~$");
				Enter(phone, "TxtInput", "echo hello $((6*7))");
				// "| " marks terminal output in the dump. The typed line shows only the
				// expression, so only the shell's reply contains "hello 42".
				Until(phone, "| hello 42");

				Enter(phone, "TxtInput", "exit");
				Until(phone, "MainPage");
				// Again: no host key question (an unanswered one would throw).
				phone.Send("tap Open");
				Until(phone, "login as:");
				// Going back from a live session asks for confirmation, which is answered ok.
				phone.Send("back", "ok");
				Until(phone, "MainPage");
			}
		}

		[Fact]
		public async Task TelnetAnswersTheNegotiationAndReachesTheLoginPrompt()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var server = Task.Run(() =>
			{
				using (var client = listener.AcceptTcpClient())
				{
					var stream = client.GetStream();
					// IAC WILL ECHO, IAC DO NAWS, IAC DO LINEMODE
					stream.Write(new byte[] { 255, 251, 1, 255, 253, 31, 255, 253, 34 });
					stream.Write(Encoding.ASCII.GetBytes("login: "));
					var got = new List<byte>();
					var buffer = new byte[256];
					// Collects bytes until they end with the typed name and CRLF, so the client's
					// negotiation replies, sent before the name, are in got.
					while (!Encoding.ASCII.GetString(got.ToArray()).EndsWith("guest\r\n"))
						got.AddRange(buffer.Take(stream.Read(buffer, 0, buffer.Length)));
					stream.Write(Encoding.ASCII.GetBytes("\r\nWelcome guest\r\n"));
					// Keeps the connection open until the phone closes it, so the welcome text can
					// be shown.
					while (stream.Read(buffer, 0, buffer.Length) > 0)
					{
					}
					return got.ToArray();
				}
			});
			using (var phone = new PhoneRunner())
			{
				Open(phone, "Telnet", PortOf(listener));
				Until(phone, "| login:");
				Enter(phone, "TxtInput", "guest");
				Until(phone, "| Welcome guest");
				phone.Send("back", "ok");
				Until(phone, "MainPage");
			}
			// The server task ends once the phone's side has closed; stopping the listener first
			// frees the port.
			listener.Stop();
			// DO ECHO, WILL NAWS and the window size, WONT LINEMODE.
			var reply = await server;
			Assert.True(Contains(reply, 255, 253, 1));
			// WILL NAWS must be followed directly by IAC SB NAWS, which starts the window size.
			Assert.True(Contains(reply, 255, 251, 31, 255, 250, 31));
			Assert.True(Contains(reply, 255, 252, 34));
		}

		[Fact]
		public void RawShowsWhatAnEchoServiceSendsBack()
		{
			var echo = EchoService();
			using (var phone = new PhoneRunner())
			{
				Open(phone, "Raw", PortOf(echo));
				// Raw shows no prompt, so the test waits only for the input box.
				Until(phone, "#TxtInput");
				Enter(phone, "TxtInput", "hello raw");
				Until(phone, "| hello raw");
				phone.Send("back", "ok");
				Until(phone, "MainPage");
			}
			echo.Stop();
		}

		[Fact]
		public void RefusedConnectionShowsTheErrorAndReturnsToTheMainPage()
		{
			using (var phone = new PhoneRunner())
			{
				// Nothing listens on a FreePort port, so the connect is refused. Start answers the
				// error box and the app returns to the main page.
				var output = Open(phone, "Raw", FreePort());
				output += Until(phone, "MainPage");
				Assert.Contains("[MessageBox] PuTTY Fatal Error: Network error: Connection refused", output);
			}
		}

		[Fact]
		public void SshLogsInWithAPassphraseProtectedKey()
		{
			var home = Env("PUTTY_TEST_SSH_HOME");
			// The authorized_keys file is written for this test alone and deleted in finally, so
			// other tests still log in by password.
			var authorized = Path.Combine(home, ".ssh", "authorized_keys");
			using (var phone = new PhoneRunner())
			{
				var keys = Directory.CreateDirectory(Path.Combine(phone.DataHome, "PuTTYPhone", "Local", "keys")).FullName;
				var file = Path.Combine(keys, Convert.ToBase64String(Encoding.UTF8.GetBytes("work")) + ".ppk");
				// The key is made directly through the engine with a passphrase, in the folder the
				// app lists keys from; GetPublicKey needs the same passphrase.
				PuTTYInterop.CreateKey("work key", file, 1, 1024, "secret words");
				Directory.CreateDirectory(Path.GetDirectoryName(authorized));
				File.WriteAllText(authorized, PuTTYInterop.GetPublicKey(file, "secret words") + "\n");
				try
				{
					Fill(phone, "SSH", int.Parse(Env("PUTTY_TEST_SSH_PORT")));
					phone.Send("tap Auth");
					// The Auth page's key button opens the key list, and tapping "work" picks that
					// key for the session.
					phone.Send("tap <None Selected>");
					phone.Send("tap work");
					Start(phone);
					Until(phone, "login as:");
					Enter(phone, "TxtInput", Env("PUTTY_TEST_SSH_USER"));
					// The prompt names the key by its comment, "work key", not by its file name.
					Until(phone, "Passphrase for key \"work key\":");
					Enter(phone, "PassInput", "secret words");
					Until(phone, "~$");
					Enter(phone, "TxtInput", "echo key $((6*7))");
					Until(phone, "| key 42");
					phone.Send("back", "ok");
					Until(phone, "MainPage");
				}
				finally
				{
					File.Delete(authorized);
				}
			}
		}

		/// <summary>Adds a tunnel on the NewTunnel page, connects, and sends bytes to the port it opens.</summary>
		private static void Forward(bool remote)
		{
			var echo = EchoService();
			var source = FreePort();
			using (var phone = new PhoneRunner())
			{
				Fill(phone, "SSH", int.Parse(Env("PUTTY_TEST_SSH_PORT")));
				phone.Send("tap Tunnels");
				phone.Send("tap Add new...");
				phone.Send("type \"Source port\" " + source);
				phone.Send("type \"Destination (host:port)\" 127.0.0.1:" + PortOf(echo));
				// The direction starts on Local, because Show selects item 0, so Local is tapped
				// to open the choice and then Remote.
				if (remote)
				{
					phone.Send("tap Local");
					phone.Send("tap Remote");
				}
				phone.Send("tap add");
				Start(phone);
				Login(phone);
				Until(phone, "~$");
				// A local tunnel makes the app listen on the source port, and a remote one makes
				// the loopback sshd listen there. Either way the bytes reach the echo service and
				// come back.
				using (var client = new TcpClient("127.0.0.1", source))
				{
					client.GetStream().Write(Encoding.ASCII.GetBytes("ping"));
					var buffer = new byte[4];
					// Without a receive timeout, a tunnel that carries nothing would leave the
					// read waiting forever.
					client.ReceiveTimeout = 10000;
					client.GetStream().ReadExactly(buffer);
					Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
				}
				phone.Send("back", "ok");
				Until(phone, "MainPage");
				// Leaving the session must close the forwarded port on either side.
				Assert.True(Closed(source));
			}
			echo.Stop();
		}

		[Fact]
		public void LocalForwardingReachesTheDestinationThroughTheServer()
		{
			Forward(false);
		}

		[Fact]
		public void RemoteForwardingReachesTheDestinationFromHere()
		{
			Forward(true);
		}
	}
}
