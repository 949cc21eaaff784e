// Replacement for the missing native engine, written from its callers: SSH keys.
using System;

namespace Obralio.PuTTYComp
{
    public static partial class PuTTYInterop
    {
        public static void CreateKey(string comment, string filename, int type, int size, string passphrase)
        {
            throw new NotImplementedException();
        }

        public static string GetPublicKey(string filename, string passphrase)
        {
            throw new NotImplementedException();
        }

        public static bool KeyIsPassphraseProtected(string filename)
        {
            throw new NotImplementedException();
        }
    }
}
