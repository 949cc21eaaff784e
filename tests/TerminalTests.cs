using System.Collections.Generic;
using System.Text;
using Obralio.PuTTYComp;
using Xunit;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// The terminal's rules that the terminal page rests on, in process. Tests that use the shared
	/// Screen.Current are in the "Screen" collection so that they never run at the same time.
	/// </summary>
	[Collection("Screen")]
	public class TerminalTests
	{
		private static void Write(Screen screen, string text)
		{
			var bytes = Encoding.UTF8.GetBytes(text);
			screen.Write(bytes, 0, bytes.Length);
		}

		[Fact]
		public void TextWrapsAndScrollsIntoTheScrollback()
		{
			var screen = new Screen(10, 3);
			// A full line waits for the next character before wrapping, so CR LF adds no blank row.
			Write(screen, "abcdefghij\r\nKLMNOPQRSTuv\r\n");
			// UTF-8 split across writes.
			screen.Write(new byte[] { 0xC3 }, 0, 1);
			screen.Write(new byte[] { 0xA9 }, 0, 1);
			Assert.Equal(new[] { "KLMNOPQRST", "uv", "é" }, screen.VisibleRows());

			screen.Scroll(-1);
			Assert.Equal(new[] { "abcdefghij", "KLMNOPQRST", "uv" }, screen.VisibleRows());
			screen.Scroll(-5);
			Assert.Equal("abcdefghij", screen.VisibleRows()[0]);
			screen.Scroll(5);
			Assert.Equal("é", screen.VisibleRows()[2]);
		}

		[Fact]
		public void SequencesMoveTheCursorEraseAndScrollTheRegion()
		{
			var screen = new Screen(10, 4);
			Write(screen, "xxxxxxxxxx\x1b[1;5H\x1b[K\x1b[2;3Hab\x1b[3;1Hyyyyy\x1b[3;3H\x1b[1K");
			Assert.Equal(new[] { "xxxx", "  ab", "   yy", "" }, screen.VisibleRows());

			// Tab stops, backspace, save and restore, and swallowed OSC and SGR.
			Write(screen, "\x1b[2J\x1b[H\x1b]0;title\a\x1b[1;31mred\x1b[0m\ta\u001b7\r\nabc\b\bX\u001b8!");
			Assert.Equal(new[] { "red     a!", "aXc", "", "" }, screen.VisibleRows());

			// Lines scrolled out of a region are lost, not kept in the scrollback.
			Write(screen, "\x1b[H\x1b[2J1\r\n2\r\n3\r\n4\x1b[2;3r\x1b[3;1H\n\x1bM\x1bM");
			Assert.Equal(new[] { "1", "", "3", "4" }, screen.VisibleRows());
			screen.Scroll(-1);
			Assert.Equal("1", screen.VisibleRows()[0]);
		}

		[Fact]
		public void TouchSelectsLinesOrABlock()
		{
			var terminal = new TerminalComponent { FontSize = 20, RenderResolution = new Windows.Foundation.Size(120, 60) };
			Screen.Current.Reset();
			var bytes = Encoding.UTF8.GetBytes("hello wor\r\nabcdefgh\r\nlast");
			Screen.Current.Write(bytes, 0, bytes.Length);

			// Cells are 12x20 pixels; dragging backwards from (2,1) to (3,0).
			terminal.MouseReport(MouseState.DownLeft, 2 * 12 + 5, 25, false);
			terminal.MouseReport(MouseState.Drag, 0, 0, false);
			terminal.MouseReport(MouseState.Up, 3 * 12 + 1, 10, false);
			Assert.Equal("lo wor\r\nabc", PuTTYInterop.ReadCopiedData(false));

			terminal.MouseReport(MouseState.DownLeft, 5 * 12, 0, true);
			terminal.MouseReport(MouseState.Up, 1 * 12, 2 * 20, true);
			Assert.Equal("ello\r\nbcdef\r\nast", PuTTYInterop.ReadCopiedData(false));
		}

		[Fact]
		public void WholeScreenTextShowsTheUrls()
		{
			new TerminalComponent { RenderResolution = new Windows.Foundation.Size(300, 60), FontSize = 20 };
			Screen.Current.Reset();
			var bytes = Encoding.UTF8.GetBytes("see\r\nhttp://example.com/a  \r\n");
			Screen.Current.Write(bytes, 0, bytes.Length);
			Assert.Equal("see\nhttp://example.com/a\n", PuTTYInterop.ReadCopiedData(true));
		}

		[Fact]
		public void FunctionKeysSendXtermSequences()
		{
			string Key(string name, Modifiers modifiers)
			{
				return Encoding.UTF8.GetString(TerminalComponent.FunctionKey(name, (int)modifiers));
			}

			Assert.Equal("\r", Key("enter", Modifiers.None));
			Assert.Equal("\x1b[A", Key("Up", Modifiers.None));
			Assert.Equal("\x1b[1;5D", Key("left", Modifiers.Ctrl));
			Assert.Equal("\x1b[1;4H", Key("home", Modifiers.Shift | Modifiers.Alt));
			Assert.Equal("\x1b[3;2~", Key("del", Modifiers.Shift));
			Assert.Equal("\x1bOP", Key("F1", Modifiers.None));
			Assert.Equal("\x1b[24;5~", Key("F12", Modifiers.Ctrl));
			Assert.Equal("\x1b[Z", Key("tab", Modifiers.Shift));
			Assert.Equal("\x1b\x7f", Key("backspace", Modifiers.Alt));
			Assert.Null(TerminalComponent.FunctionKey("nosuchkey", 0));
		}

		[Fact]
		public void SizeFollowsResolutionAndFontSizeAndKeepsTheCursorLine()
		{
			var changes = new List<string>();
			var resized = new List<string>();
			System.Action<int, int> onResized = (columns, rows) => resized.Add(columns + "x" + rows);
			Screen.Resized += onResized;
			try
			{
				var terminal = new TerminalComponent();
				terminal.SizesChanged += (fontSize, columns, rows) => changes.Add(columns + "x" + rows + "@" + fontSize);
				terminal.FontSize = 20;
				terminal.RenderResolution = new Windows.Foundation.Size(480, 728);
				Screen.Current.Reset();
				var bytes = Encoding.UTF8.GetBytes("a\r\nb\r\nc");
				Screen.Current.Write(bytes, 0, bytes.Length);
				terminal.FontSize = 30;
				terminal.RenderResolution = new Windows.Foundation.Size(480, 728);
				Assert.Equal(new[] { "a", "b", "c" }, Screen.Current.VisibleRows()[..3]);
				terminal.RenderResolution = new Windows.Foundation.Size(5, 5);

				Assert.Equal(new[] { "40x36@20", "26x24@30", "1x1@30" }, changes);
				Assert.Equal(new[] { "40x36", "26x24", "1x1" }, resized);
				Assert.Equal(new[] { "c" }, Screen.Current.VisibleRows());
			}
			finally
			{
				Screen.Resized -= onResized;
			}
		}
	}
}
