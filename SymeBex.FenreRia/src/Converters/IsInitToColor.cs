/*
 * Maps a bound initialisation flag to a brush for one-way bindings. The value is cast to bool?, so
 * a non-boolean value throws an InvalidCastException instead of falling through to red, and
 * ConvertBack is unsupported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SymeBex.FenreRia.Converters
{
    public partial class IsInitToColor : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// An initialised source (true) shows green; false and null show red.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((bool?)value) == true
                ? System.Windows.Media.Brushes.LimeGreen
                : System.Windows.Media.Brushes.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
