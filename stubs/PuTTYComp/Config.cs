// Replacement for the missing native engine: the current configuration that the settings edit and connections use.
using System.Collections.Generic;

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
    }
}
