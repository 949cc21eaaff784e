using System.Linq;
using Xunit;
using static Obralio.PuTTY.Tests.SessionsTests;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// The Tunnels section's jobs through the console phone, without an sshd: add, a
	/// refused add, remove, and the tunnels saved with the session.
	/// </summary>
	public class TunnelsTests
	{
		// The items of the forwarded ports list, as `show` prints them.
		private static string[] Tunnels(string show)
		{
			var lines = show.Split('\n').Select(line => line.Trim()).ToList();
			var start = lines.IndexOf("ValuedListEx header=\"Forwarded ports\"");
			Assert.True(start >= 0, show);
			return lines.Skip(start).TakeWhile(line => !line.StartsWith("ValuedButton"))
				.Where(line => line.StartsWith("TextBlock \"")).Select(line => line.Substring(11).TrimEnd('"')).ToArray();
		}

		// From the Tunnels section: Add new..., the fields, then the app bar's add.
		private static string Add(PhoneRunner phone, string source, string destination, bool remote = false)
		{
			phone.Send("tap \"Add new...\"");
			phone.Send("type \"Source port\" " + source);
			phone.Send("type \"Destination (host:port)\" " + destination);
			if (remote)
			{
				phone.Send("tap Direction");
				phone.Send("tap Remote");
			}
			return phone.Send("tap add");
		}

		[Fact]
		public void AddedTunnelsAreListed()
		{
			using (var phone = new PhoneRunner())
			{
				phone.Send("tap Tunnels");
				Assert.Empty(Tunnels(phone.Send("show")));
				Add(phone, "5000", "127.0.0.1:7");
				Add(phone, "6000", "localhost:22", true);
				var show = phone.Send("show");
				Assert.StartsWith("MainPage", show);
				Assert.Equal(new[] { "L5000 127.0.0.1:7", "R6000 localhost:22" }, Tunnels(show));
				Assert.True(Enabled(show, "Save"));

				// The fields are empty for the next one.
				phone.Send("tap \"Add new...\"");
				Assert.Contains(Box("Source port", ""), phone.Send("show"));
			}
		}

		[Fact]
		public void AnIncompleteTunnelIsRefusedAndThePageStays()
		{
			using (var phone = new PhoneRunner())
			{
				phone.Send("tap Tunnels");
				foreach (var fields in new[] { new[] { "5000", "" }, new[] { "x", "127.0.0.1:7" }, new[] { "70000", "127.0.0.1:7" }, new[] { "5000", "127.0.0.1:port" } })
				{
					var said = Add(phone, fields[0], fields[1]);
					Assert.Contains("[MessageBox] PuTTY:", said);
					Assert.StartsWith("NewTunnel", phone.Send("show"));
					phone.Send("back");
				}
				// A port already forwarded in the same direction.
				Add(phone, "5000", "127.0.0.1:7");
				Assert.Contains("[MessageBox] PuTTY:", Add(phone, "5000", "127.0.0.1:9"));
				phone.Send("back");
				Assert.Equal(new[] { "L5000 127.0.0.1:7" }, Tunnels(phone.Send("show")));
			}
		}

		[Fact]
		public void TheItemActionRemovesThatTunnel()
		{
			using (var phone = new PhoneRunner())
			{
				phone.Send("tap Tunnels");
				Add(phone, "5000", "127.0.0.1:7");
				Add(phone, "6000", "127.0.0.1:9");
				// The first item's image (`tap` takes the first match).
				phone.Send("tap cancel.png");
				var show = phone.Send("show");
				Assert.Equal(new[] { "L6000 127.0.0.1:9" }, Tunnels(show));
				Assert.True(Enabled(show, "Save"));
			}
		}

		[Fact]
		public void TunnelsAreSavedAndLoadedWithTheSession()
		{
			using (var phone = new PhoneRunner())
			{
				phone.Send("type \"Host name\" 127.0.0.1");
				phone.Send("tap Tunnels");
				Add(phone, "5000", "127.0.0.1:7");
				Add(phone, "6000", "localhost:22", true);
				phone.Send("back");
				Save(phone, "alpha");
				phone.Send("tap \"Load Defaults\"");
				phone.Send("tap Tunnels");
				Assert.Empty(Tunnels(phone.Send("show")));
				phone.Send("back");
				phone.Send("hold alpha");
				phone.Send("back");
				phone.Send("tap Tunnels");
				Assert.Equal(new[] { "L5000 127.0.0.1:7", "R6000 localhost:22" }, Tunnels(phone.Send("show")));

				// A removal saved with the session stays removed after a reload.
				phone.Send("tap cancel.png");
				phone.Send("back");
				Save(phone, "alpha");
				phone.Send("tap \"Load Defaults\"");
				phone.Send("hold alpha");
				phone.Send("back");
				phone.Send("tap Tunnels");
				Assert.Equal(new[] { "R6000 localhost:22" }, Tunnels(phone.Send("show")));
			}
		}
	}
}
