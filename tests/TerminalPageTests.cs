using System;
using Xunit;
using static Obralio.PuTTY.Tests.ConnectionTests;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// The terminal page's own jobs on the console phone (portrait, 53x47 cells at 16px), on a Raw
	/// session to a loopback echo service. Typed input and Enter: ConnectionTests' Raw test.
	/// </summary>
	public class TerminalPageTests
	{
		private static readonly string NL = Environment.NewLine;

		private static void OnTerminal(Action<PhoneRunner> job)
		{
			var echo = EchoService();
			using (var phone = new PhoneRunner())
			{
				Open(phone, "Raw", PortOf(echo));
				job(phone);
			}
			echo.Stop();
		}

		[Fact]
		public void VerticalDragScrollsBackAndADragSelectsLinesOrABlockToCopy()
		{
			OnTerminal(phone =>
			{
				for (var i = 1; i <= 50; i++)
					Enter(phone, "TxtInput", "line " + i + " with words past the middle");
				Until(phone, "| line 50 ");
				Assert.DoesNotContain("| line 1 ", phone.Send("show"));
				phone.Send("drag DrawingSurface 0 300");
				Assert.Contains("| line 1 ", phone.Send("show"));

				// The drag starts at the surface's centre; copy waits for a selection. The surface
				// resizes 50 ms after the selection panel takes the input box's place, so the drag
				// waits for it as a person's would.
				phone.Send("tap \"select text\"\nwait 100");
				Assert.Contains("disabled: copy", phone.Send("tap copy"));
				phone.Send("drag DrawingSurface -200 -40");
				var copied = phone.Send("tap copy");
				Assert.Contains("[Clipboard] 23 with words past the middle" + NL + "line 24 with words past the middle" + NL + "line 25", copied);
				Assert.Contains("[MessageBox] The following data has been copied to the clipboard:", copied);

				phone.Send("tap \"select text\"\nwait 100");
				phone.Send("tap BlockSelSwitch");
				phone.Send("drag DrawingSurface -200 -40");
				Assert.Contains("[Clipboard] 23 with words past the" + NL + " 24 with words past the" + NL, phone.Send("tap copy"));
			});
		}

		[Fact]
		public void OpenUrlListsTheScreensUrlsAndHandsOneToTheLauncher()
		{
			OnTerminal(phone =>
			{
				Assert.Contains("disabled: open url", phone.Send("tap \"open url\""));
				Enter(phone, "TxtInput", "see http://example.com/x now");
				Until(phone, "| see http");
				phone.Send("tap \"open url\"");
				Assert.Contains("\"http://example.com/x\"", phone.Send("show"));
				Assert.Contains("[Launcher] http://example.com/x", phone.Send("tap http://example.com/x"));
				Assert.DoesNotContain("#UriContainer", phone.Send("show"));
			});
		}

		[Fact]
		public void PasteSendsTheBoxAndBackLeavesPastingThenAsksBeforeDisconnecting()
		{
			OnTerminal(phone =>
			{
				phone.Send("tap paste");
				phone.Send("type PasteBox pasted text");
				phone.Send("tap paste");
				Until(phone, "| pasted text");

				phone.Send("tap paste");
				phone.Send("back");
				Assert.DoesNotContain("#PastePanel", phone.Send("show"));
				Assert.Contains("[OK/Cancel]?", phone.Send("back", "cancel"));
				Enter(phone, "TxtInput", "still here");
				// The paste added no Enter.
				Until(phone, "| pasted textstill here");
				phone.Send("back", "ok");
				Until(phone, "MainPage");
			});
		}

		[Fact]
		public void PinchWithinTheLimitsAndRotationResizeTheTerminal()
		{
			OnTerminal(phone =>
			{
				string Tip(string command)
				{
					phone.Send(command);
					phone.Send("wait 200");
					return phone.Send("show");
				}

				Assert.Contains("\"25x23 @ 32px\"", Tip("pinch DrawingSurface 2"));
				Assert.Contains("\"17x16 @ 46px\"", Tip("pinch DrawingSurface 10"));
				Assert.Contains("\"53x47 @ 16px\"", Tip("pinch DrawingSurface 0.1"));
				// Rotation sends what was typed, without Enter.
				phone.Send("type TxtInput abc");
				Assert.Contains("\"85x19 @ 16px\"", Tip("rotate landscape"));
				Until(phone, "| abc");
				Assert.Contains("\"53x47 @ 16px\"", Tip("rotate portrait"));
			});
		}
	}
}
