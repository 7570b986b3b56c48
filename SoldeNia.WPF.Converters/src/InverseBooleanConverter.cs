/*
 * Negates a bool in both directions, so a two-way binding round-trips. When the value is not a
 * bool, the result is true if any parameter is given and false otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Default Status
            bool parameterBool = parameter != null;

            // Cast to Nullable
            var nullable = value as bool?;

            // A null or non-bool value leaves the nullable empty, so the parameter-based default
            // is returned, for example true with ConverterParameter set.
            return nullable.HasValue ? !nullable.Value : parameterBool;
        }

        /// <summary>
        /// ConvertBack
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Default Status
            bool parameterBool = parameter != null;

            // Cast to Nullable
            var nullable = value as bool?;

            return nullable.HasValue ? !nullable.Value : parameterBool;
        }
    }
}
