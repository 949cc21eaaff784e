/*
 * Font-size limits for the app, with the maximum and default rising on screens whose scale factor
 * is above 100.
 */
using System.Windows;
using Microsoft.Phone.Info;

namespace Obralio.PuTTY.Helpers
{
    internal static class Params
    {
        public static int MinFontSize
        {
            get { return 16; }
        }

        public static int MaxFontSize
        {
            get
            {
                // Scale factor 100 or below gives 46, higher gives 64.
                return Application.Current.Host.Content.ScaleFactor <= 100 ? 46 : 64;
            }
        }

        public static int DefaultFontSize
        {
            get
            {
                // Scale factor 100 or below defaults to the minimum 16, higher to 24.
                return Application.Current.Host.Content.ScaleFactor <= 100 ? MinFontSize : 24;
            }
        }
    }
}
