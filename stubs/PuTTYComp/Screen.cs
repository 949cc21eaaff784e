// Replacement for the missing native engine's terminal emulation: the screen buffer with scrollback.
using System;
using System.Collections.Generic;
using System.Text;

namespace Obralio.PuTTYComp
{
	/// <summary>
	/// The terminal's text: the screen the host writes to, with the lines scrolled off its top kept
	/// as scrollback, a view that can be scrolled back through them, and a selection. Control
	/// characters and the usual escape sequences move the cursor, erase and scroll; attributes,
	/// modes and other sequences are swallowed. One screen serves every terminal page.
	/// </summary>
	internal sealed class Screen
	{
		private const int MaxScrollback = 2000;

		public static readonly Screen Current = new Screen(80, 24);

		/// <summary>Raised with the new columns and rows when the size changes.</summary>
		public static event Action<int, int> Resized;

		private enum State
		{
			Text,
			Escape,
			EscapeIntermediate,
			Csi,
			String,
			StringEscape
		}

		private readonly object _lock = new object();
		private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
		private readonly StringBuilder _params = new StringBuilder();

		// The scrollback followed by the screen's rows: the screen is the last _rows lines.
		private readonly List<char[]> _lines = new List<char[]>();
		private int _columns, _rows;
		private int _x, _y, _savedX, _savedY, _top, _bottom;
		private bool _wrapNext;
		private State _state;

		// Lines scrolled back from the bottom, and the lines ever dropped off the scrollback's top,
		// which keeps a selection's line numbers on their text.
		private int _viewOffset, _dropped;
		private bool _hasSelection, _block;
		private int _selLine0, _selCol0, _selLine1, _selCol1;

		public Screen(int columns, int rows)
		{
			_columns = columns;
			_rows = rows;
			Reset();
		}

		public int Columns
		{
			get { return _columns; }
		}

		public int Rows
		{
			get { return _rows; }
		}

		/// <summary>
		/// Clears the screen, the scrollback and the selection for a new connection.
		/// </summary>
		public void Reset()
		{
			lock (_lock)
			{
				_lines.Clear();
				for (var i = 0; i < _rows; i++)
					_lines.Add(Blank());
				_x = _y = _savedX = _savedY = 0;
				_top = 0;
				_bottom = _rows - 1;
				_wrapNext = false;
				_state = State.Text;
				_decoder.Reset();
				_viewOffset = _dropped = 0;
				_hasSelection = false;
			}
		}

		/// <summary>
		/// Interprets bytes from the host (UTF-8 text, control characters and escape sequences).
		/// </summary>
		public void Write(byte[] data, int offset, int count)
		{
			var beep = false;
			lock (_lock)
			{
				var chars = new char[_decoder.GetCharCount(data, offset, count, false)];
				var n = _decoder.GetChars(data, offset, count, chars, 0, false);
				for (var i = 0; i < n; i++)
				{
					if (chars[i] == '\a' && (_state == State.Text || _state == State.Csi))
						beep = true;
					Process(chars[i]);
				}
			}
			if (beep && PuTTYInterop.Callbacks != null)
				PuTTYInterop.Callbacks.DoBeep();
		}

		/// <summary>
		/// Changes the size: fewer rows drop blank rows below the cursor first and then move the
		/// top rows into the scrollback; more rows take lines back from the scrollback first.
		/// Columns are cut or padded. Returns whether the size changed.
		/// </summary>
		public bool Resize(int columns, int rows)
		{
			lock (_lock)
			{
				if (columns == _columns && rows == _rows)
					return false;
				while (rows < _rows && _y < _rows - 1 && IsBlank(_lines[_lines.Count - 1]))
				{
					_lines.RemoveAt(_lines.Count - 1);
					_rows--;
				}
				if (rows < _rows)
				{
					// The top rows go into the scrollback as far as the cursor allows; the rest
					// are cut from the bottom.
					var up = Math.Min(_rows - rows, _y);
					_y -= up;
					_lines.RemoveRange(_lines.Count - (_rows - rows - up), _rows - rows - up);
				}
				else if (rows > _rows)
				{
					var back = Math.Min(rows - _rows, _lines.Count - _rows);
					_y += back;
					for (var i = back; i < rows - _rows; i++)
						_lines.Add(Blank());
				}
				_rows = rows;
				if (columns != _columns)
				{
					for (var i = 0; i < _lines.Count; i++)
					{
						var line = _lines[i];
						Array.Resize(ref line, columns);
						for (var j = _columns; j < columns; j++)
							line[j] = ' ';
						_lines[i] = line;
					}
					_columns = columns;
				}
				_x = Math.Min(_x, _columns - 1);
				_y = Math.Min(_y, _rows - 1);
				_savedX = Math.Min(_savedX, _columns - 1);
				_savedY = Math.Min(_savedY, _rows - 1);
				_wrapNext = false;
				_top = 0;
				_bottom = _rows - 1;
				_viewOffset = Math.Min(_viewOffset, Scrollback);
				_hasSelection = false;
			}
			var resized = Resized;
			if (resized != null)
				resized(columns, rows);
			return true;
		}

		/// <summary>
		/// Moves the view by whole lines: positive towards the newest lines, negative back
		/// through the scrollback.
		/// </summary>
		public void Scroll(int lines)
		{
			lock (_lock)
				_viewOffset = Math.Max(0, Math.Min(Scrollback, _viewOffset - lines));
		}

		public void ScrollToBottom()
		{
			lock (_lock)
				_viewOffset = 0;
		}

		/// <summary>The rows in view, trailing spaces trimmed.</summary>
		public string[] VisibleRows()
		{
			lock (_lock)
			{
				var rows = new string[_rows];
				var first = ViewTop;
				for (var i = 0; i < _rows; i++)
					rows[i] = new string(_lines[first + i]).TrimEnd(' ');
				return rows;
			}
		}

		/// <summary>The text in view, rows joined with "\n".</summary>
		public string VisibleText()
		{
			return string.Join("\n", VisibleRows());
		}

		/// <summary>
		/// Starts (DownLeft) or moves the end of (Drag, Up) the selection at a cell of the view.
		/// </summary>
		public void Select(MouseState state, int column, int row, bool block)
		{
			lock (_lock)
			{
				column = Math.Max(0, Math.Min(_columns - 1, column));
				row = Math.Max(0, Math.Min(_rows - 1, row));
				var line = _dropped + ViewTop + row;
				if (state == MouseState.DownLeft)
				{
					_hasSelection = true;
					_selLine0 = line;
					_selCol0 = column;
				}
				if (!_hasSelection)
					return;
				_selLine1 = line;
				_selCol1 = column;
				_block = block;
			}
		}

		/// <summary>
		/// The selected text, rows joined with "\r\n" and trailing spaces trimmed: from the start
		/// cell to the end cell, or the rectangle between them for a block selection.
		/// </summary>
		public string SelectedText()
		{
			lock (_lock)
			{
				if (!_hasSelection)
					return string.Empty;
				int line0 = _selLine0, col0 = _selCol0, line1 = _selLine1, col1 = _selCol1;
				if (_block ? col1 < col0 : line1 < line0 || line1 == line0 && col1 < col0)
				{
					var t = col0; col0 = col1; col1 = t;
				}
				if (line1 < line0)
				{
					var t = line0; line0 = line1; line1 = t;
				}
				var rows = new List<string>();
				for (var line = line0; line <= line1; line++)
				{
					var index = line - _dropped;
					if (index < 0 || index >= _lines.Count)
						continue;
					var from = _block || line == line0 ? col0 : 0;
					var to = _block || line == line1 ? col1 : _columns - 1;
					rows.Add(new string(_lines[index], from, to - from + 1).TrimEnd(' '));
				}
				return string.Join("\r\n", rows);
			}
		}

		private int Scrollback
		{
			get { return _lines.Count - _rows; }
		}

		private int ViewTop
		{
			get { return Scrollback - _viewOffset; }
		}

		private char[] Line(int y)
		{
			return _lines[Scrollback + y];
		}

		private char[] Blank()
		{
			var line = new char[_columns];
			for (var i = 0; i < line.Length; i++)
				line[i] = ' ';
			return line;
		}

		private static bool IsBlank(char[] line)
		{
			foreach (var c in line)
				if (c != ' ')
					return false;
			return true;
		}

		private void Process(char c)
		{
			switch (_state)
			{
				case State.Text:
					if (c == '\x1b')
						_state = State.Escape;
					else if (c < ' ' || c == '\x7f')
						Control(c);
					else if (c >= '\x80' && c < '\xa0' || char.IsLowSurrogate(c))
					{
						// C1 controls are ignored; a character beyond the BMP takes one cell.
					}
					else
						Print(char.IsHighSurrogate(c) ? '\ufffd' : c);
					break;

				case State.Escape:
					Escape(c);
					break;

				case State.EscapeIntermediate:
					// ESC ( B and the like: the final character ends the sequence.
					if (c >= '0')
						_state = State.Text;
					break;

				case State.Csi:
					if (c == '\x1b')
						_state = State.Escape;
					else if (c < ' ')
						Control(c);
					else if (c < '@')
						_params.Append(c);
					else
					{
						_state = State.Text;
						Csi(c);
					}
					break;

				case State.String:
					// OSC, DCS and the like end with BEL or ST (ESC \).
					if (c == '\a')
						_state = State.Text;
					else if (c == '\x1b')
						_state = State.StringEscape;
					break;

				case State.StringEscape:
					_state = State.Text;
					if (c != '\\')
						Escape(c);
					break;
			}
		}

		private void Control(char c)
		{
			switch (c)
			{
				case '\b':
					_wrapNext = false;
					if (_x > 0)
						_x--;
					break;
				case '\t':
					_wrapNext = false;
					_x = Math.Min(_columns - 1, (_x / 8 + 1) * 8);
					break;
				case '\n':
				case '\v':
				case '\f':
					LineFeed();
					break;
				case '\r':
					_wrapNext = false;
					_x = 0;
					break;
				case '\x18':
				case '\x1a':
					_state = State.Text;
					break;
			}
		}

		private void Print(char c)
		{
			if (_wrapNext)
			{
				_x = 0;
				LineFeed();
			}
			Line(_y)[_x] = c;
			if (_x == _columns - 1)
				_wrapNext = true;
			else
				_x++;
		}

		private void LineFeed()
		{
			_wrapNext = false;
			if (_y == _bottom)
				ScrollUp(_top, 1, _top == 0 && _bottom == _rows - 1);
			else if (_y < _rows - 1)
				_y++;
		}

		private void ReverseIndex()
		{
			_wrapNext = false;
			if (_y == _top)
				ScrollDown(_top, 1);
			else if (_y > 0)
				_y--;
		}

		/// <summary>
		/// Scrolls the rows from top to the region's bottom up by n; with intoScrollback (the
		/// full screen) the top rows go into the scrollback.
		/// </summary>
		private void ScrollUp(int top, int n, bool intoScrollback)
		{
			n = Math.Min(n, _bottom - top + 1);
			for (var i = 0; i < n; i++)
			{
				if (intoScrollback)
				{
					_lines.Add(Blank());
					if (_viewOffset > 0)
						_viewOffset++;
					if (Scrollback > MaxScrollback)
					{
						_lines.RemoveAt(0);
						_dropped++;
					}
					_viewOffset = Math.Min(_viewOffset, Scrollback);
				}
				else
				{
					var first = Scrollback;
					_lines.RemoveAt(first + top);
					_lines.Insert(first + _bottom, Blank());
				}
			}
		}

		private void ScrollDown(int top, int n)
		{
			n = Math.Min(n, _bottom - top + 1);
			for (var i = 0; i < n; i++)
			{
				var first = Scrollback;
				_lines.RemoveAt(first + _bottom);
				_lines.Insert(first + top, Blank());
			}
		}

		private void Escape(char c)
		{
			_state = State.Text;
			switch (c)
			{
				case '[':
					_params.Clear();
					_state = State.Csi;
					break;
				case ']':
				case 'P':
				case 'X':
				case '^':
				case '_':
					_state = State.String;
					break;
				case '7':
					SaveCursor();
					break;
				case '8':
					RestoreCursor();
					break;
				case 'D':
					LineFeed();
					break;
				case 'E':
					_x = 0;
					LineFeed();
					break;
				case 'M':
					ReverseIndex();
					break;
				case 'c':
					for (var y = 0; y < _rows; y++)
						Fill(y, 0, _columns);
					_x = _y = 0;
					_top = 0;
					_bottom = _rows - 1;
					_wrapNext = false;
					break;
				default:
					if (c >= ' ' && c < '0')
						_state = State.EscapeIntermediate;
					break;
			}
		}

		private void Csi(char final)
		{
			var text = _params.ToString();
			// Private sequences (modes, queries) and ones with intermediates are swallowed.
			if (text.Length > 0 && "?<=>".IndexOf(text[0]) >= 0)
				return;
			foreach (var ch in text)
				if (ch < '0')
					return;
			var parts = text.Split(';');
			var args = new int[parts.Length];
			for (var i = 0; i < parts.Length; i++)
			{
				var part = parts[i].Split(':')[0];
				int value;
				args[i] = int.TryParse(part, out value) ? Math.Min(value, 10000) : 0;
			}
			var n = args[0] > 0 ? args[0] : 1;
			var last = _rows - 1;

			switch (final)
			{
				case 'A':
					MoveTo(_x, Math.Max(_y < _top ? 0 : _top, _y - n));
					break;
				case 'B':
					MoveTo(_x, Math.Min(_y > _bottom ? last : _bottom, _y + n));
					break;
				case 'C':
				case 'a':
					MoveTo(_x + n, _y);
					break;
				case 'D':
					MoveTo(_x - n, _y);
					break;
				case 'E':
					MoveTo(0, _y + n);
					break;
				case 'F':
					MoveTo(0, _y - n);
					break;
				case 'G':
				case '`':
					MoveTo(n - 1, _y);
					break;
				case 'H':
				case 'f':
					MoveTo(args.Length > 1 && args[1] > 0 ? args[1] - 1 : 0, n - 1);
					break;
				case 'd':
					MoveTo(_x, n - 1);
					break;
				case 'J':
					if (args[0] == 0)
					{
						Fill(_y, _x, _columns);
						for (var y = _y + 1; y < _rows; y++)
							Fill(y, 0, _columns);
					}
					else if (args[0] == 1)
					{
						for (var y = 0; y < _y; y++)
							Fill(y, 0, _columns);
						Fill(_y, 0, _x + 1);
					}
					else if (args[0] == 2)
					{
						for (var y = 0; y < _rows; y++)
							Fill(y, 0, _columns);
					}
					else if (args[0] == 3)
					{
						_dropped += Scrollback;
						_lines.RemoveRange(0, Scrollback);
						_viewOffset = 0;
					}
					break;
				case 'K':
					if (args[0] == 0)
						Fill(_y, _x, _columns);
					else if (args[0] == 1)
						Fill(_y, 0, _x + 1);
					else if (args[0] == 2)
						Fill(_y, 0, _columns);
					break;
				case 'L':
					if (_y >= _top && _y <= _bottom)
						ScrollDown(_y, n);
					_x = 0;
					break;
				case 'M':
					if (_y >= _top && _y <= _bottom)
						ScrollUp(_y, n, false);
					_x = 0;
					break;
				case 'S':
					ScrollUp(_top, n, _top == 0 && _bottom == last);
					break;
				case 'T':
					ScrollDown(_top, n);
					break;
				case 'P':
				case '@':
				case 'X':
					n = Math.Min(n, _columns - _x);
					var line = Line(_y);
					if (final == 'P')
						Array.Copy(line, _x + n, line, _x, _columns - _x - n);
					else if (final == '@')
						Array.Copy(line, _x, line, _x + n, _columns - _x - n);
					Fill(_y, final == 'P' ? _columns - n : _x, final == 'P' ? _columns : _x + n);
					_wrapNext = false;
					break;
				case 'r':
					var top = n - 1;
					var bottom = args.Length > 1 && args[1] > 0 ? Math.Min(args[1], _rows) - 1 : last;
					if (top < bottom)
					{
						_top = top;
						_bottom = bottom;
						MoveTo(0, 0);
					}
					break;
				case 's':
					SaveCursor();
					break;
				case 'u':
					RestoreCursor();
					break;
			}
		}

		private void MoveTo(int x, int y)
		{
			_wrapNext = false;
			_x = Math.Max(0, Math.Min(_columns - 1, x));
			_y = Math.Max(0, Math.Min(_rows - 1, y));
		}

		private void Fill(int y, int from, int to)
		{
			var line = Line(y);
			for (var i = from; i < to && i < _columns; i++)
				line[i] = ' ';
		}

		private void SaveCursor()
		{
			_savedX = _x;
			_savedY = _y;
		}

		private void RestoreCursor()
		{
			MoveTo(_savedX, _savedY);
		}
	}
}
