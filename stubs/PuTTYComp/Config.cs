// Replacement for the missing native engine: the current configuration that the settings edit and connections use.
using System.Collections.Generic;
using System.Linq;

namespace Obralio.PuTTYComp
{
	internal enum Protocol
	{
		SSH,
		Telnet,
		Raw
	}

	internal sealed class Tunnel
	{
		public bool Remote;
		public int SourcePort;
		public string DestinationHost;
		public int DestinationPort;

		/// <summary>
		/// The text the tunnels list shows and sessions store, e.g. "L5000 127.0.0.1:7".
		/// </summary>
		public override string ToString()
		{
			return (Remote ? "R" : "L") + SourcePort + " " + DestinationHost + ":" + DestinationPort;
		}

		/// <summary>
		/// Reads the text ToString writes; null when it is not one.
		/// </summary>
		public static Tunnel Parse(string text)
		{
			var parts = (text ?? "").Split(' ');
			int source;
			if (parts.Length != 2 || parts[0].Length < 2 || (parts[0][0] != 'L' && parts[0][0] != 'R') ||
				!int.TryParse(parts[0].Substring(1), out source))
			{
				return null;
			}
			var tunnel = ParseDestination(parts[1]);
			if (tunnel != null)
			{
				tunnel.Remote = parts[0][0] == 'R';
				tunnel.SourcePort = source;
			}
			return tunnel;
		}

		/// <summary>
		/// Reads "host:port" (the last colon splits them) into a tunnel with only its destination
		/// set; null when the host is empty or the port is not 1..65535.
		/// </summary>
		public static Tunnel ParseDestination(string text)
		{
			var colon = (text ?? "").LastIndexOf(':');
			int port;
			if (colon <= 0 || !int.TryParse(text.Substring(colon + 1), out port) || port < 1 || port > 65535)
			{
				return null;
			}
			return new Tunnel { DestinationHost = text.Substring(0, colon), DestinationPort = port };
		}
	}

	/// <summary>
	/// The settings of the session being edited, loaded or opened.
	/// </summary>
	internal sealed class Config
	{
		public static Config Current = new Config();

		public string Host = "";
		public int Port = 22;
		public Protocol Protocol = Protocol.SSH;
		public string UserName = "";
		public bool KeyboardInteractive = true;
		public string KeyFile = "";
		public List<Tunnel> Tunnels = new List<Tunnel>();

		/// <summary>
		/// The values a session is stored with; only string, int, bool and string[], the types the
		/// app's storage can keep.
		/// </summary>
		public Dictionary<string, object> ToStorage()
		{
			return new Dictionary<string, object>
			{
				{ "HostName", Host },
				{ "PortNumber", Port },
				{ "Protocol", (int) Protocol },
				{ "UserName", UserName },
				{ "KeyboardInteractive", KeyboardInteractive },
				{ "PublicKeyFile", KeyFile },
				{ "PortForwardings", Tunnels.Select(tunnel => tunnel.ToString()).ToArray() }
			};
		}

		/// <summary>
		/// A configuration from stored values; missing or unreadable ones keep their defaults.
		/// </summary>
		public static Config FromStorage(IDictionary<string, object> node)
		{
			var config = new Config();
			config.Host = Read(node, "HostName", config.Host);
			config.Port = Read(node, "PortNumber", config.Port);
			var protocol = Read(node, "Protocol", (int) config.Protocol);
			if (protocol >= 0 && protocol <= (int) Protocol.Raw)
			{
				config.Protocol = (Protocol) protocol;
			}
			config.UserName = Read(node, "UserName", config.UserName);
			config.KeyboardInteractive = Read(node, "KeyboardInteractive", config.KeyboardInteractive);
			config.KeyFile = Read(node, "PublicKeyFile", config.KeyFile);
			config.Tunnels = Read(node, "PortForwardings", new string[0])
				.Select(Tunnel.Parse).Where(tunnel => tunnel != null).ToList();
			return config;
		}

		private static T Read<T>(IDictionary<string, object> node, string key, T otherwise)
		{
			object value;
			return node.TryGetValue(key, out value) && value is T ? (T) value : otherwise;
		}
	}
}
