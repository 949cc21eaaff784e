// Replacement for the missing native engine, written from its callers: the terminal.
using System;

namespace Obralio.PuTTYComp
{
    public static partial class PuTTYInterop
    {
        public static void SetDefaultFontSize(int size)
        {
            throw new NotImplementedException();
        }

        public static void ScrollTerm(int type, int lines, int position)
        {
            throw new NotImplementedException();
        }

        public static string ReadCopiedData(bool wholeScreen)
        {
            throw new NotImplementedException();
        }
    }
}
