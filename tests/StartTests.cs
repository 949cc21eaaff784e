using Xunit;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// Start-up: the console phone starts the app to its main page, whose host panel and
	/// settings list the engine built; Back closes the settings view first, then leaves the app.
	/// </summary>
	public class StartTests
	{
		[Fact]
		public void MainPageShowsTheEnginesControlsAndBackClosesTheSettingsThenTheApp()
		{
			using (var phone = new PhoneRunner())
			{
				var show = phone.Send("show");
				Assert.StartsWith("MainPage", show);
				Assert.Contains(SessionsTests.Box("Host name", ""), show);
				// Port and connection type side by side in the grid Hub builds.
				Assert.Matches("Grid\\s+" + SessionsTests.Box("Port", "22") + "\\s+ValuedList header=\"Connection type\"", show);
				Assert.Contains("TextBlock \"Tunnels\"", show);
				Assert.Contains("putty-0.63 Based on svn://svn.tartarus.org/sgt/putty-0.63 build 10134", show);

				phone.Send("tap Auth");
				show = phone.Send("show");
				Assert.Contains("Pivot #SettingsPivot", show);
				Assert.DoesNotContain("Panorama #Panorama", show);

				phone.Send("back");
				show = phone.Send("show");
				Assert.Contains("Panorama #Panorama", show);
				Assert.DoesNotContain("Pivot #SettingsPivot", show);

				phone.Send("back");
				Assert.Equal(0, phone.ExitCode);
			}
		}
	}
}
