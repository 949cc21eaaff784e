// Replacement for the missing native engine's entry point, written from its callers: settings and sessions.
using System.Collections.Generic;
using System.Linq;

namespace Obralio.PuTTYComp
{
	/// <summary>
	/// The engine's static entry point; the app links its callbacks, builds its settings through
	/// it, and runs sessions, terminals and keys through it.
	/// </summary>
	public static partial class PuTTYInterop
	{
		private const string SessionPrefix = "Session.";
		private const string DefaultSettings = "Default Settings";

		// What each control id edits, and the id of each control that edits something.
		private static readonly Dictionary<int, ConfigId> Controls = new Dictionary<int, ConfigId>();
		private static readonly Dictionary<ConfigId, int> Ids = new Dictionary<ConfigId, int>();
		private static int _nextId;
		private static int _lastError;

		// The session list's selection as last reported: -1 none, 0 the defaults.
		private static int _selectedSession = -1;
		private static string _selectedSessionName;

		internal static IPuTTYInterop Callbacks { get; private set; }

		public static void Link(IPuTTYInterop callbacks)
		{
			Callbacks = callbacks;
		}

		public static void Init(string language)
		{
			Config.Current = new Config();
			Controls.Clear();
			Ids.Clear();
			_nextId = 1;
			_lastError = 0;
			_selectedSession = -1;
		}

		public static void CreateControls(int container, string path)
		{
			switch (path)
			{
				case "Internals/Host":
					Setting(container, "Host name", EControlType.EditBox, ConfigId.Host);
					Setting(container, "Port", EControlType.EditBox, ConfigId.Port);
					Setting(container, "Connection type", EControlType.DropDownList, ConfigId.Protocol, "SSH", "Telnet", "Raw");
					break;
				case "Internals/NewTunnel":
					Callbacks.CreateLabel(container, _nextId++, "Add new forwarded port");
					Setting(container, "Add", EControlType.PushButton, ConfigId.AddTunnel);
					Setting(container, "Source port", EControlType.EditBox, ConfigId.TunnelSourcePort);
					Setting(container, "Destination (host:port)", EControlType.EditBox, ConfigId.TunnelDestination);
					Setting(container, "Direction", EControlType.RadioButtons, ConfigId.TunnelDirection, "Local", "Remote");
					break;
				case "Internals/Session":
					Setting(container, "Session name", EControlType.EditBox, ConfigId.SessionName);
					Setting(container, "Saved sessions", EControlType.FileSelection, ConfigId.SessionList);
					Setting(container, "Load", EControlType.PushButton, ConfigId.LoadSession);
					Setting(container, "Save", EControlType.PushButton, ConfigId.SaveSession);
					Setting(container, "Delete", EControlType.PushButton, ConfigId.DeleteSession);
					Setting(container, "Open", EControlType.PushButton, ConfigId.Open);
					break;
				case "":
					// Each section makes the app call back here with its path for its own controls.
					Callbacks.CreateSettingSection(0, "Connection", "Connection");
					Callbacks.CreateSettingSection(1, "Data", "Connection/Data");
					Callbacks.CreateSettingSection(0, "SSH", "SSH");
					Callbacks.CreateSettingSection(1, "Auth", "SSH/Auth");
					Callbacks.CreateSettingSection(1, "Tunnels", "SSH/Tunnels");
					break;
				case "Connection":
					Callbacks.CreateLabel(container, _nextId++, "Settings for the connection to the host");
					break;
				case "Connection/Data":
					Setting(container, "Auto-login username", EControlType.EditBox, ConfigId.UserName);
					break;
				case "SSH":
					Callbacks.CreateLabel(container, _nextId++, "Settings for SSH connections");
					break;
				case "SSH/Auth":
					var id = Add(ConfigId.KeyboardInteractive);
					Callbacks.CreateCheckbox(container, id, "Attempt keyboard-interactive auth", ConfigId.KeyboardInteractive);
					Show(ConfigId.KeyboardInteractive);
					Setting(container, "Private key file for authentication", EControlType.UpDownControl, ConfigId.KeyFile);
					break;
				case "SSH/Tunnels":
					Setting(container, "Forwarded ports", EControlType.FileSelection, ConfigId.PortForwardings);
					Setting(container, "Add new...", EControlType.PushButton, ConfigId.NewTunnel);
					break;
			}
		}

		public static int[] GetSpecialControls()
		{
			return new[]
			{
				Ids[ConfigId.SessionName], Ids[ConfigId.SessionList], Ids[ConfigId.LoadSession],
				Ids[ConfigId.SaveSession], Ids[ConfigId.DeleteSession], Ids[ConfigId.Open]
			};
		}

		public static void NotifyControlChanged(int id)
		{
			ConfigId what;
			if (!Controls.TryGetValue(id, out what))
			{
				return;
			}

			var config = Config.Current;
			int value;
			switch (what)
			{
				case ConfigId.Host:
					config.Host = (Callbacks.GetTextValue(id) ?? "").Trim();
					break;
				case ConfigId.Port:
					// Anything but a port number keeps the last good one.
					if (int.TryParse(Callbacks.GetTextValue(id), out value) && value > 0 && value <= 65535)
					{
						config.Port = value;
					}
					break;
				case ConfigId.Protocol:
					Callbacks.GetSelectedItem(id, out value);
					if (value >= 0)
					{
						config.Protocol = (Protocol) value;
					}
					break;
				case ConfigId.UserName:
					config.UserName = Callbacks.GetTextValue(id) ?? "";
					break;
				case ConfigId.KeyboardInteractive:
					config.KeyboardInteractive = Callbacks.GetChecked(id);
					break;
				case ConfigId.KeyFile:
					config.KeyFile = Callbacks.GetTextValue(id) ?? "";
					break;
				case ConfigId.SessionList:
					_selectedSession = Callbacks.GetSelectedItem(id, out value);
					_selectedSessionName = _selectedSession > 0 ? Callbacks.GetTextValue(id) : null;
					break;
			}
		}

		public static void InvokeControl(int id)
		{
			_lastError = 0;
			ConfigId what;
			Controls.TryGetValue(id, out what);
			switch (what)
			{
				case ConfigId.LoadSession:
					LoadSession();
					break;
				case ConfigId.SaveSession:
					SaveSession();
					break;
				case ConfigId.DeleteSession:
					if (_selectedSession > 0)
					{
						PuTTYStorage.Storage.DeleteStorage(SessionPrefix + _selectedSessionName);
						FillSessionList(null);
					}
					break;
				case ConfigId.Open:
					Connection.Open();
					break;
				case ConfigId.NewTunnel:
					Callbacks.Navigate("/NewTunnel.xaml");
					break;
				case ConfigId.AddTunnel:
					AddTunnel();
					break;
			}
		}

		/// <summary>
		/// The item action of the forwarded ports list: removes the selected tunnel.
		/// </summary>
		public static void InvokeControlAux(int id)
		{
			ConfigId what;
			if (!Controls.TryGetValue(id, out what) || what != ConfigId.PortForwardings)
			{
				return;
			}
			int value;
			var index = Callbacks.GetSelectedItem(id, out value);
			if (index >= 0 && index < Config.Current.Tunnels.Count)
			{
				Config.Current.Tunnels.RemoveAt(index);
				Callbacks.RemoveListItem(id, index);
			}
		}

		public static void ClearError()
		{
			_lastError = 0;
		}

		public static int LastError()
		{
			return _lastError;
		}

		private static int Add(ConfigId what)
		{
			var id = _nextId++;
			Controls[id] = what;
			Ids[what] = id;
			return id;
		}

		/// <summary>
		/// Builds a control with its list items (values 0, 1, ...) and shows its current value.
		/// </summary>
		private static void Setting(int container, string label, EControlType type, ConfigId what, params string[] items)
		{
			var id = Add(what);
			Callbacks.CreateGenericSetting(container, id, label, type, what);
			for (var i = 0; i < items.Length; i++)
			{
				Callbacks.AddListItem(id, items[i], i);
			}
			Show(what);
		}

		/// <summary>
		/// Sets a control to the current configuration's value. The app reports the change back,
		/// which reads the same value again.
		/// </summary>
		private static void Show(ConfigId what)
		{
			int id;
			if (!Ids.TryGetValue(what, out id))
			{
				return;
			}
			var config = Config.Current;
			switch (what)
			{
				case ConfigId.Host:
					Callbacks.SetTextValue(id, config.Host);
					break;
				case ConfigId.Port:
					Callbacks.SetTextValue(id, config.Port.ToString());
					break;
				case ConfigId.Protocol:
					Callbacks.SelectItem(id, (int) config.Protocol);
					break;
				case ConfigId.UserName:
					Callbacks.SetTextValue(id, config.UserName);
					break;
				case ConfigId.KeyboardInteractive:
					Callbacks.SetChecked(id, config.KeyboardInteractive);
					break;
				case ConfigId.KeyFile:
					Callbacks.SetTextValue(id, config.KeyFile);
					break;
				case ConfigId.PortForwardings:
					Callbacks.ClearItems(id);
					for (var i = 0; i < config.Tunnels.Count; i++)
					{
						Callbacks.AddListItem(id, config.Tunnels[i].ToString(), i);
					}
					break;
				case ConfigId.TunnelDirection:
					Callbacks.SelectItem(id, 0);
					break;
				case ConfigId.SessionList:
					FillSessionList(null);
					break;
			}
		}

		/// <summary>
		/// Loads the selected session, or the defaults for item 0, into every control.
		/// </summary>
		private static void LoadSession()
		{
			if (_selectedSession < 0)
			{
				return;
			}
			var name = _selectedSession == 0 ? "" : _selectedSessionName;
			Config.Current = _selectedSession == 0
				? new Config()
				: Config.FromStorage(PuTTYStorage.Storage.OpenStorageKey(SessionPrefix + name));
			foreach (var what in new[] { ConfigId.Host, ConfigId.Port, ConfigId.Protocol, ConfigId.UserName,
				ConfigId.KeyboardInteractive, ConfigId.KeyFile, ConfigId.PortForwardings })
			{
				Show(what);
			}
			Callbacks.SetTextValue(Ids[ConfigId.SessionName], name);
		}

		private static void SaveSession()
		{
			var name = Callbacks.GetTextValue(Ids[ConfigId.SessionName]);
			if (string.IsNullOrWhiteSpace(name))
			{
				Fail("Enter a name for the session.");
				return;
			}
			PuTTYStorage.Storage.WriteStorage(SessionPrefix + name, Config.Current.ToStorage());
			FillSessionList(name);
		}

		/// <summary>
		/// Refills the session list: the defaults, then the stored sessions; selects the one named.
		/// </summary>
		private static void FillSessionList(string select)
		{
			var id = Ids[ConfigId.SessionList];
			var names = new List<string> { DefaultSettings };
			for (var name = PuTTYStorage.Storage.FindSessionName(0); name != ""; name = PuTTYStorage.Storage.FindSessionName(names.Count - 1))
			{
				names.Add(name);
			}

			Callbacks.ClearItems(id);
			for (var i = 0; i < names.Count; i++)
			{
				Callbacks.AddListItem(id, names[i], i);
			}

			_selectedSession = select == null ? -1 : names.IndexOf(select, 1);
			_selectedSessionName = _selectedSession > 0 ? select : null;
			if (_selectedSession > 0)
			{
				Callbacks.SelectItem(id, _selectedSession);
			}
		}

		/// <summary>
		/// Adds the tunnel the new-tunnel fields describe, or reports what is wrong with them.
		/// </summary>
		private static void AddTunnel()
		{
			int source;
			var sourceText = Callbacks.GetTextValue(Ids[ConfigId.TunnelSourcePort]) ?? "";
			if (!int.TryParse(sourceText.Trim(), out source) || source < 1 || source > 65535)
			{
				Fail("The source port must be a number from 1 to 65535.");
				return;
			}
			var tunnel = Tunnel.ParseDestination((Callbacks.GetTextValue(Ids[ConfigId.TunnelDestination]) ?? "").Trim());
			if (tunnel == null)
			{
				Fail("The destination must be host:port, with a port number from 1 to 65535.");
				return;
			}
			int direction;
			Callbacks.GetSelectedItem(Ids[ConfigId.TunnelDirection], out direction);
			tunnel.Remote = direction == 1;
			tunnel.SourcePort = source;
			if (Config.Current.Tunnels.Any(other => other.Remote == tunnel.Remote && other.SourcePort == source))
			{
				Fail("That port is already forwarded.");
				return;
			}

			Config.Current.Tunnels.Add(tunnel);
			Callbacks.AddListItem(Ids[ConfigId.PortForwardings], tunnel.ToString(), Config.Current.Tunnels.Count - 1);
			Callbacks.SetTextValue(Ids[ConfigId.TunnelSourcePort], "");
			Callbacks.SetTextValue(Ids[ConfigId.TunnelDestination], "");
		}

		private static void Fail(string message)
		{
			_lastError = 1;
			Callbacks.ShowMessageBox(message, "PuTTY", false);
		}
	}
}
