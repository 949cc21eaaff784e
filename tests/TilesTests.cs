/*
 * Runs the phone against a data home made per test instance and deleted in Dispose, so files such
 * as tiles.xml and a crash record survive restarts within one test but not between tests.
 * WriteTiles plants a tile list in the PuTTYPhone folder to stand for tiles already pinned, and
 * the tests reuse the SessionsTests helpers to build sessions. The launch test uses a loopback
 * TcpListener as the host a session connects to.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// Start-screen tiles, launch links, the crash report and the about panel on the
	/// console phone; each test has its own data home, kept across the phone's restarts.
	/// </summary>
	public class TilesTests : IDisposable
	{
		private readonly string _home = PhoneRunner.NewDataHome();

		private string WriteTiles(string xml)
		{
			var file = Path.Combine(Directory.CreateDirectory(Path.Combine(_home, "PuTTYPhone")).FullName, "tiles.xml");
			File.WriteAllText(file, xml);
			return file;
		}

		public void Dispose()
		{
			Directory.Delete(_home, true);
		}

		[Fact]
		public void PinWithAColourWritesTheImageWithTheDefaultUsesTheIconAndPinsOnce()
		{
			using (var phone = new PhoneRunner(dataHome: _home))
			{
				phone.Send("type \"Host name\" 127.0.0.1");
				SessionsTests.Save(phone, "alpha");
				phone.Send("type \"Host name\" 127.0.0.2");
				SessionsTests.Save(phone, "beta");

				// Pinned elsewhere while the menu is open: PinToStart says so.
				phone.Send("hold alpha");
				// The file is written after the menu has opened, so the pinned check happens at
				// tap time; deleting it afterwards lets the next pin go through.
				var tiles = WriteTiles("<tiles><tile uri=\"/launch?alpha\"/></tiles>");
				Assert.Contains("This session is already pinned", phone.Send("tap \"Pin to Start\""));
				File.Delete(tiles);

				phone.Send("hold alpha");
				phone.Send("tap \"Pin to Start\"");
				phone.Send("tap \"background color\"");
				phone.Send("tap Red");
				// With a colour chosen the tile uses a generated image under the shared shell
				// content folder, found on disk with a lowercase path.
				Assert.Contains("[tile] pinned /launch?alpha \"alpha\" isostore:/Shared/ShellContent/alpha.jpg", phone.Send("tap pin"));
				var image = Assert.Single(Directory.GetFiles(_home, "alpha.jpg", SearchOption.AllDirectories));
				Assert.EndsWith("/shared/shellcontent/alpha.jpg", image);

				phone.Send("hold beta");
				phone.Send("tap \"Pin to Start\"");
				// Without a colour the tile uses the default icon.
				Assert.Contains("[tile] pinned /launch?beta \"beta\" /Assets/pins/terminal.png", phone.Send("tap pin"));

				phone.Send("hold alpha");
				// Once alpha is pinned, its menu item is shown disabled.
				Assert.Contains("MenuItem header=\"Pin to Start\" enabled=false", phone.Send("show"));
			}
		}

		[Fact]
		public void AnOldTileIsUpgradedOnStart()
		{
			// A tile with the older link format is planted before start; the app re-pins it under
			// the new launch link and deletes the old one.
			WriteTiles("<tiles><tile uri=\"/MainPage.xaml?session=beta\" title=\"beta\"/></tiles>");
			using (var phone = new PhoneRunner(dataHome: _home))
			{
				Assert.Contains("pinned to the start screen in v0.4.1", phone.StartOutput);
				Assert.Contains("[tile] pinned /launch?beta \"beta\" /Assets/pins/raspberry.png", phone.StartOutput);
				Assert.Contains("[tile] deleted /MainPage.xaml?session=beta", phone.StartOutput);
			}
		}

		[Fact]
		public async Task LaunchLinksConnectTheSessionAskFirstOrSayWhyNot()
		{
			const string Protocol = "/Protocol?encodedLaunchUri=putty%3Alaunch%3Falpha";
			// Port 0 lets the system pick a free port, read back through ConnectionTests.PortOf
			// for the session.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				using (var phone = new PhoneRunner(dataHome: _home))
				{
					SessionsTests.Edit(phone, "127.0.0.1", ConnectionTests.PortOf(listener).ToString(), "Raw", "bob");
					SessionsTests.Save(phone, "alpha");
					phone.Send("launch /launch?alpha");
					// An accepted connection proves the session connected; the ten-second limit
					// keeps a failure from hanging the test.
					await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
					Assert.Contains("Terminal #ApplicationPage", phone.Send("show"));

					// With a terminal active, another session and a cancelled protocol link stay.
					Assert.Contains("Disconnect the current session first", phone.Send("launch /launch?beta"));
					Assert.Contains("[OK/Cancel]?", phone.Send("launch " + Protocol, "cancel"));
					Assert.Contains("Terminal #ApplicationPage", phone.Send("show"));
				}
				// Started with a launch link to an unknown session, the app reports it and
				// terminates.
				using (var phone = new PhoneRunner("/launch?nosuch", _home))
				{
					Assert.Contains("We couldn't find an active session", phone.StartOutput);
					Assert.Contains("[app] terminated", phone.StartOutput);
				}
				// The fourth argument answers the launch prompt shown at start; cancel ends the
				// app without connecting.
				using (var phone = new PhoneRunner(Protocol, _home, null, "cancel"))
				{
					Assert.Contains("[MessageBox] Launch alpha?", phone.StartOutput);
					Assert.Contains("[app] terminated", phone.StartOutput);
				}
				using (var phone = new PhoneRunner(Protocol, _home, null, "ok"))
				{
					await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
					Assert.Contains("Terminal #ApplicationPage", phone.Send("show"));
				}
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void ACrashIsOfferedOnceOnTheNextStart()
		{
			using (var phone = new PhoneRunner(dataHome: _home))
			{
				// Opening the pin page directly throws KeyNotFoundException, which the phone
				// reports as a crash with exit code 1.
				Assert.Contains("[crash] System.Collections.Generic.KeyNotFoundException", phone.Send("launch /PinTile.xaml"));
				Assert.Equal(1, phone.ExitCode);
			}
			using (var phone = new PhoneRunner(dataHome: _home, answers: "ok"))
			{
				// The next start offers the report; once answered, the third start shows nothing.
				Assert.Contains("[MessageBox] Crash Report:", phone.StartOutput);
				Assert.Contains("(KeyNotFoundException)", phone.StartOutput);
			}
			using (var phone = new PhoneRunner(dataHome: _home))
			{
				Assert.DoesNotContain("Crash Report", phone.StartOutput);
			}
		}

		[Fact]
		public void TheAboutPanelOpensTheWebsite()
		{
			using (var phone = new PhoneRunner(dataHome: _home))
			{
				// Tapping the link hands it to the web browser task, which the phone echoes.
				Assert.Contains("[WebBrowserTask] http://www.putty.org/", phone.Send("tap http://www.putty.org/"));
			}
		}
	}
}
