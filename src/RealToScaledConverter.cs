/*
 * Binding converter that scales an integer tile size for the screen as size × 100 ÷ ScaleFactor,
 * so 336 at scale factor 150 gives 224; converting back throws NotSupportedException.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Obralio.PuTTY
{
    public class RealToScaledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var tileSize = (int)value;
            return tileSize * 100f / (Application.Current.Host.Content.ScaleFactor);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
