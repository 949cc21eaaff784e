// Replacement for the missing native engine's terminal component, written from its caller, Terminal.
using System;
using System.Text;

namespace Obralio.PuTTYComp
{
	public delegate void SizesChangedHandler(int fontSize, int columns, int rows);

	/// <summary>
	/// The terminal a page shows: its size follows the surface and the font size, and it takes the
	/// page's keys and touches. The screen behind it is shared by every page.
	/// </summary>
	public sealed class TerminalComponent
	{
		private int _fontSize = PuTTYInterop.DefaultFontSize;
		private Windows.Foundation.Size _renderResolution;
		private int _lastColumns, _lastRows, _lastFontSize;

		public event SizesChangedHandler SizesChanged;

		public int FontSize
		{
			get { return _fontSize; }
			set
			{
				_fontSize = Math.Max(1, value);
				UpdateSize();
			}
		}

		/// <summary>The surface's size in physical pixels.</summary>
		public Windows.Foundation.Size RenderResolution
		{
			get { return _renderResolution; }
			set
			{
				_renderResolution = value;
				UpdateSize();
			}
		}

		private int CellWidth
		{
			get { return Math.Max(1, (int)(_fontSize * 0.6)); }
		}

		private int CellHeight
		{
			get { return _fontSize; }
		}

		/// <summary>
		/// Cells are the font size high and 0.6 of it wide; the surface holds as many whole cells
		/// as fit, at least one. Nothing changes until the surface has a size.
		/// </summary>
		private void UpdateSize()
		{
			if (_renderResolution.Width <= 0 || _renderResolution.Height <= 0)
				return;
			var columns = Math.Max(1, (int)(_renderResolution.Width / CellWidth));
			var rows = Math.Max(1, (int)(_renderResolution.Height / CellHeight));
			Screen.Current.Resize(columns, rows);
			if (columns != _lastColumns || rows != _lastRows || _fontSize != _lastFontSize)
			{
				_lastColumns = columns;
				_lastRows = rows;
				_lastFontSize = _fontSize;
				var handler = SizesChanged;
				if (handler != null)
					handler(_fontSize, columns, rows);
			}
		}

		public void Invalidate()
		{
			// There is no renderer: the content provider reads the screen whenever it is shown.
		}

		public Windows.Phone.Graphics.Interop.IDrawingSurfaceContentProvider CreateContentProvider()
		{
			return new TextContentProvider();
		}

		public void send_chars(byte[] bytes, int length, bool interactive)
		{
			var data = new byte[length];
			Array.Copy(bytes, data, length);
			Screen.Current.ScrollToBottom();
			Connection.Send(data);
		}

		public void send_function(string name, int modifiers)
		{
			var data = FunctionKey(name, modifiers);
			if (data == null)
				return;
			Screen.Current.ScrollToBottom();
			Connection.Send(data);
		}

		/// <summary>
		/// Selects text: DownLeft starts at the cell under the point (in pixels), Drag and Up move
		/// the end; block selects the rectangle between the two cells.
		/// </summary>
		public void MouseReport(MouseState state, double x, double y, bool block)
		{
			Screen.Current.Select(state, (int)(x / CellWidth), (int)(y / CellHeight), block);
		}

		/// <summary>
		/// The xterm sequence for a function key named by the keyboard layouts (case ignored), with
		/// the modifier bits of the app's Modifiers (1 Shift, 2 Ctrl, 0x80 Alt): cursor and editing
		/// keys and F1-F12 carry them as "CSI 1;m X" or "CSI n;m ~", other keys take an ESC prefix
		/// for Alt. "num_X" keys send X. Null for a name it doesn't know.
		/// </summary>
		internal static byte[] FunctionKey(string name, int modifiers)
		{
			var shift = (modifiers & 0x01) != 0;
			var ctrl = (modifiers & 0x02) != 0;
			var alt = (modifiers & 0x80) != 0;
			var m = 1 + (shift ? 1 : 0) + (alt ? 2 : 0) + (ctrl ? 4 : 0);
			var key = (name ?? string.Empty).ToLowerInvariant();
			if (key.StartsWith("num_"))
				key = key.Substring(4);

			string text;
			switch (key)
			{
				case "up": return Cursor('A', m);
				case "down": return Cursor('B', m);
				case "right": return Cursor('C', m);
				case "left": return Cursor('D', m);
				case "home": return Cursor('H', m);
				case "end": return Cursor('F', m);
				case "ins":
				case "insert": return Tilde(2, m);
				case "del":
				case "delete": return Tilde(3, m);
				case "pgup":
				case "pageup": return Tilde(5, m);
				case "pgdn":
				case "pagedown": return Tilde(6, m);
				case "esc":
				case "escape": text = "\x1b"; break;
				case "tab": text = shift ? "\x1b[Z" : "\t"; break;
				case "backspace":
				case "bksp": text = ctrl ? "\b" : "\x7f"; break;
				case "enter":
				case "return": text = "\r"; break;
				case "space": text = ctrl ? "\0" : " "; break;
				default:
					int number;
					if (key.Length > 1 && key[0] == 'f' && int.TryParse(key.Substring(1), out number) && number >= 1 && number <= 12)
					{
						if (number <= 4)
							return Encoding.ASCII.GetBytes(m == 1 ? "\x1bO" + "PQRS"[number - 1] : "\x1b[1;" + m + "PQRS"[number - 1]);
						return Tilde(new[] { 15, 17, 18, 19, 20, 21, 23, 24 }[number - 5], m);
					}
					if (key.Length != 1)
						return null;
					text = key;
					break;
			}
			return Encoding.UTF8.GetBytes(alt ? "\x1b" + text : text);
		}

		private static byte[] Cursor(char final, int m)
		{
			return Encoding.ASCII.GetBytes(m == 1 ? "\x1b[" + final : "\x1b[1;" + m + final);
		}

		private static byte[] Tilde(int code, int m)
		{
			return Encoding.ASCII.GetBytes(m == 1 ? "\x1b[" + code + "~" : "\x1b[" + code + ";" + m + "~");
		}

		/// <summary>
		/// Stands in for the renderer: it shows the text rows in view.
		/// </summary>
		private sealed class TextContentProvider : Windows.Phone.Graphics.Interop.IDrawingSurfaceContentProvider
		{
			public string[] TextRows
			{
				get { return Screen.Current.VisibleRows(); }
			}
		}
	}
}
