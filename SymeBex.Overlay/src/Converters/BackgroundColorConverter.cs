/*
 * Maps stored color strings to plain names and back. Convert turns "White(0)" into "Transparent"
 * and otherwise keeps the leading word, so "Red(255)" gives "Red". ConvertBack reverses this, and
 * null gives "White(255)".
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace SymeBex.Overlay.Converters
{
    public class BackgroundColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.ToString() == "White(0)" ? "Transparent" : Regex.Match(value.ToString(), @"\w+").Value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() == "Transparent" ? "White(0)" : (value?.ToString() ?? "White") + "(255)";
        }
    }
}
