/*
 * Tests the key pages on the console phone runner. Keys come either straight from the engine's
 * CreateKey, written into the folder the app lists, or from the KeyGen page. Each test checks what
 * the pages show, what they print as message boxes or clipboard lines, and what they leave on
 * disk. OpenList, Generate and KeyFile set up the list page, the KeyGen fields and the file path
 * the app uses for a key name. Until is borrowed from ConnectionTests.
 */
using System;
using System.IO;
using System.Text;
using Obralio.PuTTYComp;
using Xunit;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// The key pages on the console phone: the key list of the Auth setting, KeyGen, Delete, Copy
	/// public key, Import and the import of shared files.
	/// </summary>
	public class KeyPagesTests
	{
		/// <summary>
		/// The passphrase box is found by its label, so the whole sentence is its name.
		/// </summary>
		private const string Passphrase = "Please enter any passphrase to protect your key.";

		private static string KeyFile(PhoneRunner phone, string name)
		{
			// The folder is created so CreateKey can write there. The file name is the Base64 of
			// the key name's UTF-8 bytes, so "work" becomes "d29yaw==.ppk".
			var keys = Directory.CreateDirectory(Path.Combine(phone.DataHome, "PuTTYPhone", "Local", "keys")).FullName;
			return Path.Combine(keys, Convert.ToBase64String(Encoding.UTF8.GetBytes(name)) + ".ppk");
		}

		/// <summary>Opens the key list from the Auth settings, with the key (if given) stored and selected.</summary>
		private static string OpenList(PhoneRunner phone, string key = null)
		{
			phone.Send("tap Auth");
			phone.Send("tap <None Selected>");
			if (key != null)
			{
				// The first tap picks the key and returns to Auth, where the button now bears its
				// name; the second tap on that button reopens the list with the key selected.
				phone.Send("tap " + key);
				phone.Send("tap " + key);
			}
			return phone.Send("show");
		}

		/// <summary>Fills in KeyGen and taps Generate; returns what it printed.</summary>
		private static string Generate(PhoneRunner phone, string name, string size, string type = null, string pass = null, string repeat = null)
		{
			if (type != null)
			{
				// The type list shows "SSH-2 (RSA)" until changed, so that item is tapped to open
				// it.
				phone.Send("tap SSH-2 (RSA)");
				phone.Send("tap " + type);
			}
			phone.Send("type KeyName " + name);
			phone.Send("type KeySize " + size);
			if (pass != null)
			{
				phone.Send("type \"" + Passphrase + "\" " + pass);
				phone.Send("type Confirm " + repeat);
			}
			return phone.Send("tap GenerateButton");
		}

		[Fact]
		public void KeyGenRefusesBadInputThenGoesBackWithTheNewKeySelected()
		{
			using (var phone = new PhoneRunner())
			{
				OpenList(phone);
				phone.Send("tap New");
				var page = phone.Send("show");
				// Generate stays disabled until a key name is typed.
				Assert.Contains("#GenerateButton \"Generate\" enabled=false", page);
				foreach (var header in new[] { "Private Key", "Comment for Key", "Type of Key to Generate", "Key Size" })
					Assert.Contains("header=\"" + header + "\"", page);
				phone.Send("type KeyName work");
				Assert.DoesNotContain("enabled=false", phone.Send("show"));
				Assert.Contains("[MessageBox] Invalid key size.", Generate(phone, "work", "100"));
				// After a refused size the page stays open with the name kept, so only KeySize is
				// retyped before tapping Generate again.
				Assert.Contains("[MessageBox] Invalid key size.", phone.Send("type KeySize 9000") + phone.Send("tap GenerateButton"));
				Assert.Contains("[MessageBox] Invalid key size.", phone.Send("type KeySize abc") + phone.Send("tap GenerateButton"));
				Assert.Contains("[MessageBox] Passphrases do not match", Generate(phone, "work", "1024", null, "secret", "other"));
				Generate(phone, "work", "1024", null, "secret", "secret");
				// A successful generation returns to the list with the new key selected.
				Assert.Contains("ListBoxItem \"work\" selected", ConnectionTests.Until(phone, "KeySelection"));
				Assert.True(PuTTYInterop.KeyIsPassphraseProtected(KeyFile(phone, "work")));
				phone.Send("tap New");
				Assert.Contains("[MessageBox] key already exists", Generate(phone, "work", "1024"));

				// A name too long for a file name: the failure is shown and the page can be left.
				var failed = Generate(phone, new string('k', 200), "1024");
				for (var i = 0; i < 100 && !failed.Contains("[MessageBox]"); i++)
					failed += phone.Send("wait 100");
				Assert.Contains("[MessageBox] The key could not be written", failed);
				phone.Send("back");
				// A name whose Base64 holds a '/' is stored, listed and shown like any other.
				phone.Send("tap New");
				// "ab?" encodes to "YWI/", so its file name would hold a '/'.
				Generate(phone, "ab?", "1024");
				Assert.Contains("ListBoxItem \"ab?\" selected", ConnectionTests.Until(phone, "KeySelection"));
				phone.Send("tap ab?");
				Assert.Contains("Button \"ab?\"", phone.Send("show"));
			}
		}

		[Fact]
		public void KeyGenMakesEachTypeAndATapOnTheListStoresOrClearsTheKey()
		{
			using (var phone = new PhoneRunner())
			{
				OpenList(phone);
				// Each triple holds a name, the type to pick (null keeps RSA), and the start of
				// its public key. SSH-1 keys start with size and exponent, SSH-2 keys with the
				// algorithm name.
				foreach (var pair in new[] { new[] { "v1", "SSH-1 (RSA)", "1024 65537 " }, new[] { "rsa", null, "ssh-rsa " }, new[] { "dsa", "SSH-2 (DSA)", "ssh-dss " } })
				{
					phone.Send("tap New");
					Generate(phone, pair[0], "1024", pair[1]);
					ConnectionTests.Until(phone, "KeySelection");
					Assert.StartsWith(pair[2], PuTTYInterop.GetPublicKey(KeyFile(phone, pair[0]), null));
				}
				Assert.Matches("\\[<none>\\]\"\\s+ListBoxItem \"dsa\" selected\\s+ListBoxItem \"rsa\"\\s+ListBoxItem \"v1\"", phone.Send("show"));
				phone.Send("tap rsa");
				Assert.Contains("Button \"rsa\"", phone.Send("show"));
				phone.Send("tap rsa");
				phone.Send("tap [<none>]");
				Assert.Contains("Button \"<None Selected>\"", phone.Send("show"));
			}
		}

		[Fact]
		public void CopyPublicKeyAsksForThePassphraseOnlyWhenTheKeyHasOne()
		{
			using (var phone = new PhoneRunner())
			{
				PuTTYInterop.CreateKey("locked key", KeyFile(phone, "locked"), 1, 1024, "secret");
				PuTTYInterop.CreateKey("open key", KeyFile(phone, "open"), 1, 1024, null);
				OpenList(phone, "locked");
				phone.Send("tap Copy Public Key");
				phone.Send("type Passphrase wrong");
				// The extra wait gives a late clipboard line time to appear, so its absence means
				// something.
				Assert.DoesNotContain("[Clipboard]", phone.Send("tap OK") + phone.Send("wait 100"));
				phone.Send("tap Copy Public Key");
				phone.Send("type Passphrase secret");
				var output = phone.Send("tap OK") + phone.Send("wait 100");
				Assert.Matches("\\[Clipboard\\] ssh-rsa \\S+ locked key", output);
				Assert.Contains("[MessageBox] Public Key Copied", output);

				phone.Send("tap open");
				phone.Send("tap open");
				// The key without a passphrase is copied with no prompt.
				Assert.Matches("\\[Clipboard\\] ssh-rsa \\S+ open key", phone.Send("tap Copy Public Key"));
			}
		}

		[Fact]
		public void DeleteRemovesTheKeyOnlyAfterOkAndNeverNone()
		{
			using (var phone = new PhoneRunner())
			{
				var file = KeyFile(phone, "old");
				PuTTYInterop.CreateKey("old", file, 2, 1024, null);
				OpenList(phone, "old");
				// Answering cancel must leave the file in place.
				Assert.Contains("[MessageBox] Delete Key:", phone.Send("tap Delete", "cancel"));
				Assert.True(File.Exists(file));
				phone.Send("tap Delete", "ok");
				Assert.False(File.Exists(file));
				Assert.DoesNotContain("\"old\"", phone.Send("show"));
				// With the key gone nothing is selected, so the runner reports Delete as disabled.
				Assert.Contains("[phone] disabled: Delete", phone.Send("tap Delete"));
			}
		}

		[Fact]
		public void ImportShowsTheInstructionsAndSharedPpkFilesGetFreeNames()
		{
			using (var phone = new PhoneRunner())
			{
				var ppk = Path.Combine(phone.DataHome, "id.ppk");
				var txt = Path.Combine(phone.DataHome, "id.txt");
				File.WriteAllText(ppk, "key");
				File.WriteAllText(txt, "text");
				// Only the first share shows the guide; the second share of the same name is
				// stored as "id[1]". The .txt file is not stored, so two files remain.
				Assert.Contains("[Guide] Import Public Key:", phone.Send("share " + ppk, "yes"));
				phone.Send("share " + ppk, "yes");
				phone.Send("share " + txt);
				Assert.Equal(2, Directory.GetFiles(Path.GetDirectoryName(KeyFile(phone, "id"))).Length);
				Assert.Matches("\"id\"\\s+ListBoxItem \"id\\[1\\]\"", ConnectionTests.Until(phone, "MainPage") + OpenList(phone));
				// The Import button gives instructions rather than opening a picker.
				Assert.Contains("[MessageBox] Please copy your OpenSSh key", phone.Send("tap Import"));
			}
		}
	}
}
