/*
 * Turns a bound value into a file extension: null gives ".png", and anything else gives a dot plus
 * its lower-cased text, so "Jpeg" becomes ".jpeg". Converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SymeBex.FenreRia.Converters
{
    public class ImageEncoderToFileExtension : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? ".png" : "." + value.ToString().ToLower();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
