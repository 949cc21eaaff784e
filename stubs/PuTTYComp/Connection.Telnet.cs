// Replacement for the missing native engine: Telnet option negotiation on a connection's data.
using System;
using System.Collections.Generic;
using System.Text;

namespace Obralio.PuTTYComp
{
	/// <summary>
	/// Strips Telnet commands from received data and answers the option negotiation: the server
	/// may echo and suppress go-ahead; this side tells its window size (NAWS) and terminal type.
	/// </summary>
	internal sealed class Telnet
	{
		public const byte Iac = 255;
		private const byte Se = 240, Sb = 250, Will = 251, Wont = 252, Do = 253, Dont = 254;
		private const byte Echo = 1, Sga = 3, TerminalType = 24, Naws = 31;

		private readonly Action<byte[]> _reply;
		private readonly HashSet<byte> _his = new HashSet<byte>();
		private readonly HashSet<byte> _mine = new HashSet<byte>();
		private readonly List<byte> _sub = new List<byte>();
		private int _state;
		private byte _command;
		private bool _afterCr;
		private volatile bool _naws;
		private int _columns, _rows;

		public Telnet(Action<byte[]> reply, int columns, int rows)
		{
			_reply = reply;
			_columns = columns;
			_rows = rows;
		}

		/// <summary>
		/// The data without Telnet commands (reading thread).
		/// </summary>
		public byte[] Filter(byte[] buffer, int count)
		{
			var data = new List<byte>();
			for (var i = 0; i < count; i++)
			{
				var b = buffer[i];
				switch (_state)
				{
					case 0: // data
						if (b == Iac)
						{
							_state = 1;
						}
						else if (!(b == 0 && _afterCr))
						{
							data.Add(b);
						}
						_afterCr = b == '\r';
						break;
					case 1: // after IAC
						_state = 0;
						if (b == Iac)
						{
							data.Add(b);
						}
						else if (b >= Will)
						{
							_command = b;
							_state = 2;
						}
						else if (b == Sb)
						{
							_sub.Clear();
							_state = 3;
						}
						break;
					case 2: // the option of WILL, WONT, DO, DONT
						Negotiate(_command, b);
						_state = 0;
						break;
					case 3: // subnegotiation
						if (b == Iac)
						{
							_state = 4;
						}
						else
						{
							_sub.Add(b);
						}
						break;
					case 4: // IAC in subnegotiation
						_state = 3;
						if (b == Iac)
						{
							_sub.Add(b);
						}
						else if (b == Se)
						{
							_state = 0;
							// TERMINAL-TYPE SEND
							if (_sub.Count >= 2 && _sub[0] == TerminalType && _sub[1] == 1)
							{
								var reply = new List<byte> { Iac, Sb, TerminalType, 0 };
								reply.AddRange(Encoding.ASCII.GetBytes("XTERM"));
								reply.AddRange(new[] { Iac, Se });
								_reply(reply.ToArray());
							}
						}
						break;
				}
			}
			return data.ToArray();
		}

		/// <summary>
		/// Tells the server the window size, once it asked for it.
		/// </summary>
		public void SendSize(int columns, int rows)
		{
			_columns = columns;
			_rows = rows;
			if (_naws)
			{
				var reply = new List<byte> { Iac, Sb, Naws };
				foreach (var value in new[] { columns >> 8, columns & 255, rows >> 8, rows & 255 })
				{
					reply.Add((byte) value);
					if (value == Iac)
					{
						reply.Add(Iac);
					}
				}
				reply.AddRange(new[] { Iac, Se });
				_reply(reply.ToArray());
			}
		}

		private void Negotiate(byte command, byte option)
		{
			// Only a change of state is answered, so the two sides never loop.
			if (command == Will && !_his.Contains(option))
			{
				var accept = option == Echo || option == Sga;
				if (accept)
				{
					_his.Add(option);
				}
				_reply(new[] { Iac, accept ? Do : Dont, option });
			}
			else if (command == Wont && _his.Remove(option))
			{
				_reply(new[] { Iac, Dont, option });
			}
			else if (command == Do && !_mine.Contains(option))
			{
				var accept = option == Naws || option == TerminalType;
				if (accept)
				{
					_mine.Add(option);
				}
				_reply(new[] { Iac, accept ? Will : Wont, option });
				if (option == Naws)
				{
					_naws = true;
					SendSize(_columns, _rows);
				}
			}
			else if (command == Dont && _mine.Remove(option))
			{
				_reply(new[] { Iac, Wont, option });
				_naws = _naws && option != Naws;
			}
		}
	}
}
