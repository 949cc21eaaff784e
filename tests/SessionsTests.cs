/*
 * Drives the app's main page through a PhoneRunner by sending text commands and reading back the
 * output of "show", a line-per-element dump that the static helpers parse. Edit and Save chain the
 * commands that fill the form and name a session, and TilesTests reuses them, so their command
 * strings must stay in step with the phone. Each test starts its own PhoneRunner inside a using
 * block; only the restart test shares a data home between two runs, and it deletes that home
 * afterwards.
 */
using System;
using System.Linq;
using Xunit;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// The main page's session jobs through the console phone: save, load, delete, Load
	/// Defaults, persistence, and the dirty state behind the Save and Open buttons.
	/// </summary>
	public class SessionsTests
	{
		// The line `show` prints for a text box with this header.
		internal static string Box(string header, string value)
		{
			// Tests compare this with Assert.Contains against the whole show output, so header and
			// value must match exactly, including an empty value for a cleared box.
			return "ValuedTextBox header=\"" + header + "\" value=\"" + value + "\"";
		}

		/// <summary>
		/// Two checks: the Assert fails the test when no line for the button exists at all, so a
		/// renamed or missing button is not read as disabled; the returned value is true only when
		/// a line is exactly the bare button text, so any suffix after the name counts as off.
		/// </summary>
		internal static bool Enabled(string show, string button)
		{
			var lines = show.Split('\n').Select(line => line.Trim()).ToList();
			Assert.Contains(lines, line => line.StartsWith("button \"" + button + "\""));
			return lines.Contains("button \"" + button + "\"");
		}

		// The session names listed on the sessions page, the selected one marked with '*'.
		internal static string[] Sessions(string show)
		{
			var lines = show.Split('\n').Select(line => line.Trim()).ToList();
			var start = lines.IndexOf("ListBox #SessionsListBox");
			var names = new System.Collections.Generic.List<string>();
			// The scan stops at the next PanoramaItem line, so only the items of the sessions page
			// are collected.
			for (var i = start + 1; i < lines.Count && !lines[i].StartsWith("PanoramaItem"); i++)
			{
				// An item's name is on the line after it as TextBlock "name"; the prefix is cut
				// and the closing quote trimmed, and an item line ending in "selected" adds the
				// '*'. Example: "ListBoxItem selected" followed by TextBlock "alpha" gives *alpha.
				if (lines[i].StartsWith("ListBoxItem"))
					names.Add((lines[i].EndsWith("selected") ? "*" : "") + lines[i + 1].Substring("TextBlock \"".Length).TrimEnd('"'));
			}
			return names.ToArray();
		}

		// The text of the first selected picker item (on the main page, the connection type).
		internal static string Picked(string show)
		{
			var lines = show.Split('\n').Select(line => line.Trim()).ToList();
			// The line after the selected item is returned whole, so callers compare against
			// TextBlock "Telnet" rather than the bare name.
			return lines[lines.IndexOf("ListPickerItem selected") + 1];
		}

		/// <summary>
		/// Opens the name prompt, types the name and submits it with enter; the form must already
		/// be dirty, since tapping a disabled Save only reports it.
		/// </summary>
		internal static void Save(PhoneRunner phone, string name)
		{
			phone.Send("tap Save");
			phone.Send("type \"Session Name\" " + name);
			phone.Send("enter \"Session Name\"");
		}

		// Host, port and connection type, and the auto-login username in the Data section.
		internal static void Edit(PhoneRunner phone, string host, string port, string type, string user)
		{
			phone.Send("type \"Host name\" " + host);
			phone.Send("type Port " + port);
			// The picker opens with one tap and the type is then chosen by tapping its own label.
			phone.Send("tap \"Connection type\"");
			phone.Send("tap " + type);
			phone.Send("tap Data");
			phone.Send("type \"Auto-login username\" " + user);
			// The username field is on the Data page; back returns to the main page so later
			// commands and shows see the form.
			phone.Send("back");
		}

		[Fact]
		public void EditsMakeTheFormDirtyAndEnableSaveAndOpen()
		{
			using (var phone = new PhoneRunner())
			{
				var show = phone.Send("show");
				// A fresh form is clean and has no host, so both buttons start off.
				Assert.False(Enabled(show, "Open"));
				Assert.False(Enabled(show, "Save"));

				phone.Send("type Port 2200");
				show = phone.Send("show");
				// A port alone makes the form dirty, enabling Save, but Open stays off until a
				// host name is typed.
				Assert.False(Enabled(show, "Open"));
				Assert.True(Enabled(show, "Save"));

				phone.Send("type \"Host name\" 127.0.0.1");
				Assert.True(Enabled(phone.Send("show"), "Open"));

				// While the name prompt is open both are off; Back closes it without saving.
				phone.Send("tap Save");
				show = phone.Send("show");
				Assert.False(Enabled(show, "Open"));
				Assert.False(Enabled(show, "Save"));
				phone.Send("back");
				show = phone.Send("show");
				// The list is still empty and the edits remain, so both buttons come back on.
				Assert.Empty(Sessions(show));
				Assert.True(Enabled(show, "Save"));
				Assert.True(Enabled(show, "Open"));
			}
		}

		[Fact]
		public void SaveListsTheSessionSelectedAndCleansTheForm()
		{
			using (var phone = new PhoneRunner())
			{
				Edit(phone, "127.0.0.1", "2200", "Telnet", "bob");
				Save(phone, "alpha");
				var show = phone.Send("show");
				// The saved session becomes the selected one and the form counts as clean, so Save
				// is off while Open stays on for its host.
				Assert.Equal(new[] { "*alpha" }, Sessions(show));
				Assert.False(Enabled(show, "Save"));
				Assert.True(Enabled(show, "Open"));

				// Saving under a listed name replaces that session.
				phone.Send("type \"Host name\" 127.0.0.2");
				Save(phone, "alpha");
				Assert.Equal(new[] { "*alpha" }, Sessions(phone.Send("show")));
				// Load Defaults clears the form and holding alpha reloads it, so the host seen
				// next comes from the stored copy and proves the second save replaced the first.
				phone.Send("tap \"Load Defaults\"");
				phone.Send("hold alpha");
				Assert.Contains(Box("Host name", "127.0.0.2"), phone.Send("show"));
			}
		}

		[Fact]
		public void HoldingASessionLoadsItsValuesAndLeavesTheFormClean()
		{
			using (var phone = new PhoneRunner())
			{
				Edit(phone, "127.0.0.1", "2200", "Telnet", "bob");
				Save(phone, "alpha");
				Edit(phone, "127.0.0.2", "23", "Raw", "eve");
				Save(phone, "beta");
				// Each save selects the new session, so beta carries the marker.
				Assert.Equal(new[] { "alpha", "*beta" }, Sessions(phone.Send("show")));

				// Hold selects (and so loads) the session without connecting, as a tap would.
				phone.Send("hold alpha");
				phone.Send("back");
				var show = phone.Send("show");
				Assert.Equal(new[] { "*alpha", "beta" }, Sessions(show));
				Assert.Contains(Box("Host name", "127.0.0.1"), show);
				Assert.Contains(Box("Port", "2200"), show);
				// The connection type comes back from the saved session rather than staying at Raw
				// from the last edit.
				Assert.Equal("TextBlock \"Telnet\"", Picked(show));
				Assert.False(Enabled(show, "Save"));
				Assert.True(Enabled(show, "Open"));
				phone.Send("tap Data");
				Assert.Contains(Box("Auto-login username", "bob"), phone.Send("show"));
			}
		}

		[Fact]
		public void DeleteAsksAndRemovesTheSessionOnlyOnOk()
		{
			using (var phone = new PhoneRunner())
			{
				phone.Send("type \"Host name\" 127.0.0.1");
				Save(phone, "alpha");
				// Save is enabled only for a changed form.
				Assert.Contains("[phone] disabled: Save", phone.Send("tap Save"));
				phone.Send("type \"Host name\" 127.0.0.2");
				Save(phone, "beta");

				phone.Send("hold beta");
				// The second argument to Send answers the message box the tap raises; cancel must
				// leave both sessions in place.
				var asked = phone.Send("tap Delete", "cancel");
				Assert.Contains("[MessageBox]", asked);
				Assert.Equal(new[] { "alpha", "*beta" }, Sessions(phone.Send("show")));

				// Beta is held again to reopen the menu before the second Delete.
				phone.Send("hold beta");
				phone.Send("tap Delete", "ok");
				Assert.Equal(new[] { "alpha" }, Sessions(phone.Send("show")));
			}
		}

		[Fact]
		public void LoadDefaultsEmptiesTheForm()
		{
			using (var phone = new PhoneRunner())
			{
				Edit(phone, "127.0.0.1", "2200", "Raw", "bob");
				Save(phone, "alpha");
				phone.Send("tap \"Load Defaults\"");
				var show = phone.Send("show");
				Assert.Contains(Box("Host name", ""), show);
				// Defaults give an empty host and port 22; the saved session stays listed but
				// unselected, and with no host and no edits both buttons are off.
				Assert.Contains(Box("Port", "22"), show);
				Assert.Equal(new[] { "alpha" }, Sessions(show));
				Assert.False(Enabled(show, "Save"));
				Assert.False(Enabled(show, "Open"));
				phone.Send("tap Data");
				Assert.Contains(Box("Auto-login username", ""), phone.Send("show"));
			}
		}

		[Fact]
		public void SessionsAreKeptAcrossARestart()
		{
			// The data home is made outside the runners so the second run reads what the first
			// wrote, and the finally block removes it even when an assertion fails.
			var home = PhoneRunner.NewDataHome();
			try
			{
				using (var phone = new PhoneRunner(dataHome: home))
				{
					Edit(phone, "127.0.0.1", "2200", "Telnet", "bob");
					Save(phone, "alpha");
					phone.Send("type \"Host name\" 127.0.0.2");
					Save(phone, "beta");
					// quit ends the first run, and its exit code 0 is checked before the second
					// run starts on the same data.
					phone.Send("quit");
					Assert.Equal(0, phone.ExitCode);
				}
				using (var phone = new PhoneRunner(dataHome: home))
				{
					// After the restart no session is selected, so neither name carries the
					// marker.
					Assert.Equal(new[] { "alpha", "beta" }, Sessions(phone.Send("show")));
					phone.Send("hold alpha");
					phone.Send("back");
					var show = phone.Send("show");
					Assert.Contains(Box("Host name", "127.0.0.1"), show);
					Assert.Contains(Box("Port", "2200"), show);
				}
			}
			finally
			{
				System.IO.Directory.Delete(home, true);
			}
		}
	}
}
