/*
 * Returns whether a bound value's text equals one of the options listed in the converter
 * parameter; only one-way bindings are supported.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    /// <summary>
    /// Equals Comparer and return using Parameter.
    /// </summary>
    public class IsEqualConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Commas take precedence as separators, so "A,B|C" yields "A" and "B|C"; without a
            // comma, "A|B" splits on bars. A null value never matches, since Split yields no null
            // entries.
            if (parameter.ToString()!.Contains(","))
            {
                return parameter.ToString()!.Split(',').Contains(value?.ToString());
            }
            else
            {
                return parameter.ToString()!.Split('|').Contains(value?.ToString());
            }
        }

        /// <summary>
        /// NotImplement
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("Binding must be Mode=OneWay");
        }
    }
}
