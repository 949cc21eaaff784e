// Replacement for the missing native engine's entry point, written from its callers: settings and sessions.
using System;

namespace Obralio.PuTTYComp
{
    /// <summary>
    /// The engine's static entry point; the app links its callbacks, builds its settings through
    /// it, and runs sessions, terminals and keys through it.
    /// </summary>
    public static partial class PuTTYInterop
    {
        internal static IPuTTYInterop Callbacks { get; private set; }

        public static void Link(IPuTTYInterop callbacks)
        {
            Callbacks = callbacks;
        }

        public static void Init(string language)
        {
            throw new NotImplementedException();
        }

        public static void CreateControls(int container, string path)
        {
            throw new NotImplementedException();
        }

        public static int[] GetSpecialControls()
        {
            throw new NotImplementedException();
        }

        public static void NotifyControlChanged(int id)
        {
            throw new NotImplementedException();
        }

        public static void InvokeControl(int id)
        {
            throw new NotImplementedException();
        }

        public static void InvokeControlAux(int id)
        {
            throw new NotImplementedException();
        }

        public static void ClearError()
        {
            throw new NotImplementedException();
        }

        public static int LastError()
        {
            throw new NotImplementedException();
        }
    }
}
