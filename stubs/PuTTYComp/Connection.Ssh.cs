// Replacement for the missing native engine: SSH connections through SSH.NET (host key, login, shell, tunnels).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Obralio.PuTTYComp
{
	internal static partial class Connection
	{
		private const string HostKeysStorage = "SshHostKeys";

		/// <summary>
		/// An authentication method whose secrets are asked in the terminal only when the server
		/// gets to it, tried again (in the same session) after a refusal.
		/// </summary>
		private sealed class AskingMethod : AuthenticationMethod
		{
			private readonly string _name;
			private readonly int _tries;
			private readonly string _refused;
			private readonly Link _link;
			private readonly Func<AuthenticationMethod> _create;

			public AskingMethod(Link link, string name, int tries, string refused, Func<AuthenticationMethod> create)
				: base(link.UserName)
			{
				_link = link;
				_name = name;
				_tries = tries;
				_refused = refused;
				_create = create;
			}

			public override string Name
			{
				get { return _name; }
			}

			public override AuthenticationResult Authenticate(Session session)
			{
				for (var i = 0; i < _tries; i++)
				{
					var method = _create();
					if (method == null)
					{
						break;
					}
					using (method)
					{
						var result = method.Authenticate(session);
						AllowedAuthentications = method.AllowedAuthentications;
						if (result != AuthenticationResult.Failure)
						{
							return result;
						}
					}
					Show(_link, _refused + "\r\n");
					if (AllowedAuthentications == null || !AllowedAuthentications.Contains(_name))
					{
						break;
					}
				}
				return AuthenticationResult.Failure;
			}
		}

		private static void RunSsh(Link link)
		{
			SshClient client;
			while (true)
			{
				// Without a user name, the first connection only checks the host key, then asks
				// "login as: " and is dropped; the next one logs in.
				var user = link.UserName == "" ? "login" : link.UserName;
				// PuTTY asks for the user name on the same connection after the host key check.
				// Here a second connection is opened with the name, and HostKeyReceived runs
				// TrustHostKey again on it.
				var info = new ConnectionInfo(link.Host, link.Port, user, Methods(link)) { Timeout = TimeSpan.FromMinutes(3) };
				client = new SshClient(info);
				var closing = client;
				link.Token.Register(() => Task.Run(closing.Dispose));
				var refused = false;
				var again = false;
				client.ServerIdentificationReceived += (sender, e) => Post(link, () => PuTTYInterop.Callbacks.SetIsConnected(true));
				client.HostKeyReceived += (sender, e) =>
				{
					refused = !TrustHostKey(link, e);
					if (!refused && link.UserName == "")
					{
						var name = Ask(link, "login as: ", true);
						refused = name == null;
						again = !refused;
						link.UserName = name ?? "";
					}
					e.CanTrust = !refused && !again;
				};
				try
				{
					client.Connect();
					break;
				}
				catch (Exception) when (refused || again)
				{
					client.Dispose();
					if (refused)
					{
						// The host key was refused: the connection ends without a message.
						return;
					}
				}
			}

			var shell = client.CreateShellStream("xterm", (uint) _columns, (uint) _rows, 0, 0, 4096);
			foreach (var tunnel in link.Tunnels)
			{
				ForwardedPort port = tunnel.Remote
					? new ForwardedPortRemote((uint) tunnel.SourcePort, tunnel.DestinationHost, (uint) tunnel.DestinationPort)
					: new ForwardedPortLocal("127.0.0.1", (uint) tunnel.SourcePort, tunnel.DestinationHost, (uint) tunnel.DestinationPort);
				try
				{
					client.AddForwardedPort(port);
					port.Start();
				}
				catch (Exception e)
				{
					Show(link, string.Format("Port forwarding {0} to {1}:{2} failed: {3}\r\n", tunnel.SourcePort, tunnel.DestinationHost, tunnel.DestinationPort, e.Message));
				}
			}
			Ready(link, shell);
			Read(link, shell);
		}

		/// <summary>
		/// Key file, keyboard-interactive and password, as PuTTY tries them.
		/// </summary>
		private static AuthenticationMethod[] Methods(Link link)
		{
			// PuTTY first offers keys held in its agent and can try GSSAPI; neither exists here.
			// An empty user name gives only the "none" method, so that connection gets no further
			// than the host key check.
			var user = link.UserName;
			if (user == "")
			{
				return new AuthenticationMethod[] { new NoneAuthenticationMethod("login") };
			}
			var methods = new List<AuthenticationMethod>();
			if (link.KeyFile != "")
			{
				methods.Add(new AskingMethod(link, "publickey", 1, "Server refused our key", () => LoadKey(link)));
			}
			if (link.KeyboardInteractive)
			{
				methods.Add(new AskingMethod(link, "keyboard-interactive", 3, "Access denied", () =>
				{
					var method = new KeyboardInteractiveAuthenticationMethod(user);
					method.AuthenticationPrompt += (sender, e) =>
					{
						if (!string.IsNullOrEmpty(e.Instruction))
						{
							Show(link, e.Instruction + "\r\n");
						}
						foreach (var prompt in e.Prompts)
						{
							prompt.Response = Ask(link, prompt.Request, prompt.IsEchoed) ?? "";
						}
					};
					return method;
				}));
			}
			methods.Add(new AskingMethod(link, "password", 3, "Access denied", () =>
			{
				var password = Ask(link, string.Format("{0}@{1}'s password: ", user, link.Host), false);
				return password == null ? null : new PasswordAuthenticationMethod(user, password);
			}));
			return methods.ToArray();
		}

		/// <summary>
		/// The key file's method, after its passphrase is asked when it has one; null when it
		/// cannot be used.
		/// </summary>
		private static AuthenticationMethod LoadKey(Link link)
		{
			var file = link.KeyFile;
			try
			{
				string passphrase = null;
				if (PuTTYInterop.KeyIsPassphraseProtected(file))
				{
					var comment = File.ReadLines(file).FirstOrDefault(line => line.StartsWith("Comment: "));
					var question = string.Format("Passphrase for key \"{0}\": ", comment == null ? Path.GetFileName(file) : comment.Substring("Comment: ".Length));
					for (var i = 0; passphrase == null; i++)
					{
						if (i == 3)
						{
							return null;
						}
						passphrase = Ask(link, question, false);
						if (passphrase == null)
						{
							return null;
						}
						if (!PuTTYInterop.IsPassphraseRight(file, passphrase))
						{
							Show(link, "Wrong passphrase\r\n");
							passphrase = null;
						}
					}
				}
				return new PrivateKeyAuthenticationMethod(link.UserName, new PrivateKeyFile(file, passphrase));
			}
			catch (Exception e)
			{
				Show(link, string.Format("Unable to use key file \"{0}\" ({1})\r\n", file, e.Message));
				return null;
			}
		}

		/// <summary>
		/// Compares the host key with the remembered one on the UI thread, asks about an unknown or
		/// changed one, and remembers it on OK (blocks the background thread until answered).
		/// </summary>
		private static bool TrustHostKey(Link link, HostKeyEventArgs e)
		{
			var id = string.Format("{0}@{1}:{2}", e.HostKeyName, link.Port, link.Host);
			var fingerprint = string.Format("{0} {1} SHA256:{2}", e.HostKeyName, e.KeyLength, e.FingerPrintSHA256);
			var answer = new TaskCompletionSource<bool>();
			using (link.Token.Register(() => answer.TrySetResult(false)))
			{
				Post(link, () =>
				{
					var keys = new Dictionary<string, object>(PuTTYStorage.Storage.OpenStorageKey(HostKeysStorage));
					object known;
					keys.TryGetValue(id, out known);
					if (fingerprint.Equals(known))
					{
						answer.TrySetResult(true);
						return;
					}
					var text = known == null
						? "The server's host key is not cached. You have no guarantee that the server is the computer you think it is.\n"
						: "WARNING - POTENTIAL SECURITY BREACH!\nThe server's host key does not match the one cached. Either the server administrator has changed the host key, or you have actually connected to another computer pretending to be the server.\n";
					text += "The server's key fingerprint is:\n" + fingerprint + "\nPress OK to trust this key and carry on connecting, or Cancel to abandon the connection.";
					var trust = PuTTYInterop.Callbacks.ShowMessageBox(text, "PuTTY Security Alert", true);
					if (trust)
					{
						// The fingerprint text is what gets stored under the id, whereas PuTTY's
						// own host key cache holds the key itself. An entry written by either one
						// does not match the other, so the alert is shown again.
						keys[id] = fingerprint;
						PuTTYStorage.Storage.WriteStorage(HostKeysStorage, keys);
					}
					answer.TrySetResult(trust);
				});
				return answer.Task.Result;
			}
		}
	}
}
