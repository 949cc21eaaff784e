// Replacement for the missing native engine, written from its callers: connections.
using System;

namespace Obralio.PuTTYComp
{
    public static partial class PuTTYInterop
    {
        public static bool HasSocketEvent()
        {
            throw new NotImplementedException();
        }

        public static void Tick()
        {
            throw new NotImplementedException();
        }

        public static void SendString(string text, bool isUtf8)
        {
            throw new NotImplementedException();
        }

        public static void Disconnect()
        {
            throw new NotImplementedException();
        }
    }
}
