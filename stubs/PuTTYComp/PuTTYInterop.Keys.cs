// Replacement for the missing native engine, written from its callers: SSH keys, through Debian's puttygen.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Obralio.PuTTYComp
{
	public static partial class PuTTYInterop
	{
		private static readonly string[] KeyTypes = { "rsa1", "rsa", "dsa" };

		/// <summary>
		/// Writes a new key file; blocks while puttygen works, so callers run it on a worker thread.
		/// Throws when the key could not be written.
		/// </summary>
		public static void CreateKey(string comment, string filename, int type, int size, string passphrase)
		{
			if (!RunPuttygen(passphrase, "--new-passphrase", out _, "-q", "-t", KeyTypes[type], "-b", size.ToString(), "-C", comment ?? "", "-o", filename))
			{
				throw new IOException("The key could not be written to " + filename);
			}
		}

		/// <summary>
		/// The public key in the one-line OpenSSH form, or "" for a wrong passphrase or a failure.
		/// </summary>
		public static string GetPublicKey(string filename, string passphrase)
		{
			string key;
			if (!IsPassphraseRight(filename, passphrase) || !RunPuttygen(null, null, out key, filename, "-O", "public-openssh"))
			{
				return "";
			}
			return key.Trim();
		}

		public static bool KeyIsPassphraseProtected(string filename)
		{
			if (!File.Exists(filename))
			{
				return false;
			}
			using (var file = File.OpenRead(filename))
			{
				var head = new byte[40];
				var count = file.Read(head, 0, head.Length);
				var text = Encoding.ASCII.GetString(head, 0, count);
				// An SSH-1 key (rsa1) is binary: its cipher type byte follows the header line and a 0.
				const string ssh1 = "SSH PRIVATE KEY FILE FORMAT 1.1\n";
				if (text.StartsWith(ssh1))
				{
					return count > ssh1.Length + 1 && head[ssh1.Length + 1] != 0;
				}
			}
			foreach (var line in File.ReadLines(filename))
			{
				if (line.StartsWith("Encryption:"))
				{
					return line.Substring("Encryption:".Length).Trim() != "none";
				}
			}
			return false;
		}

		/// <summary>
		/// Whether the key file opens with this passphrase (puttygen decrypts it to nowhere).
		/// </summary>
		internal static bool IsPassphraseRight(string filename, string passphrase)
		{
			return RunPuttygen(passphrase, "--old-passphrase", out _, filename, "-O", "text", "-o", "/dev/null");
		}

		/// <summary>
		/// Runs puttygen; a passphrase goes through a temporary file, never on the command line.
		/// </summary>
		private static bool RunPuttygen(string passphrase, string passphraseOption, out string output, params string[] args)
		{
			var info = new ProcessStartInfo("puttygen") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (var arg in args)
			{
				info.ArgumentList.Add(arg);
			}
			string passFile = null;
			try
			{
				if (passphraseOption != null)
				{
					// A new temporary file is readable by its owner only.
					passFile = Path.GetTempFileName();
					File.WriteAllText(passFile, passphrase ?? "");
					info.ArgumentList.Add(passphraseOption);
					info.ArgumentList.Add(passFile);
				}
				using (var process = Process.Start(info))
				{
					process.StandardInput.Close();
					var error = process.StandardError.ReadToEndAsync();
					output = process.StandardOutput.ReadToEnd();
					error.Wait();
					process.WaitForExit();
					return process.ExitCode == 0;
				}
			}
			finally
			{
				if (passFile != null)
				{
					File.Delete(passFile);
				}
			}
		}
	}
}
