using System.IO;
using Obralio.PuTTYComp;
using Xunit;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// Key files through Debian's puttygen: generate each type, read the public key, tell whether
	/// a passphrase protects it.
	/// </summary>
	public class KeysTests
	{
		[Theory]
		[InlineData(0, "1024 65537 ")]
		[InlineData(1, "ssh-rsa AAAA")]
		[InlineData(2, "ssh-dss AAAA")]
		public void CreateKeyOfEachTypeAndReadItsPublicKey(int type, string publicStart)
		{
			var folder = Directory.CreateTempSubdirectory().FullName;
			try
			{
				var locked = Path.Combine(folder, "locked.ppk");
				PuTTYInterop.CreateKey("my key", locked, type, 1024, "pass phrase");
				Assert.True(PuTTYInterop.KeyIsPassphraseProtected(locked));
				var key = PuTTYInterop.GetPublicKey(locked, "pass phrase");
				Assert.StartsWith(publicStart, key);
				Assert.EndsWith(" my key", key);
				Assert.DoesNotContain("\n", key);
				Assert.Equal("", PuTTYInterop.GetPublicKey(locked, "wrong"));
				Assert.Equal("", PuTTYInterop.GetPublicKey(locked, null));

				var open = Path.Combine(folder, "open.ppk");
				PuTTYInterop.CreateKey("open", open, type, 1024, null);
				Assert.False(PuTTYInterop.KeyIsPassphraseProtected(open));
				Assert.StartsWith(publicStart, PuTTYInterop.GetPublicKey(open, null));
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
