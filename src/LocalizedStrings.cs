/*
 * Hands every instance the same AppResources object, created once in a static field.
 */
using Obralio.PuTTY.Resources;

namespace Obralio.PuTTY
{
    public class LocalizedStrings
    {
        private static readonly AppResources InternalLocalizedResources = new AppResources();

        public AppResources LocalizedResources { get { return InternalLocalizedResources; } }
    }
}
