using System;
using System.Globalization;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    /// <summary>
    /// Convert a string to a bool.
    /// </summary>
    public class StringToBoolConverter : IValueConverter
    {
        /// <summary>
        /// Convert a string to a bool.
        /// </summary>
        /// <param name="value">The string value to convert.</param>
        /// <param name="targetType">The type to convert it to. (bool)</param>
        /// <param name="parameter">Additional parameter</param>
        /// <param name="culture">Culture info.</param>
        /// <returns>The converted value.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => System.Convert.ToBoolean(string.IsNullOrEmpty(value?.ToString()) ? "false" : value.ToString()); // Return a bool

        /// <summary>
        /// Convert back method.
        /// </summary>
        /// <param name="value">Value to convert back from.</param>
        /// <param name="targetType">The type to convert back to.</param>
        /// <param name="parameter">Additional parameter</param>
        /// <param name="culture">Culture info.</param>
        /// <returns>The converted value.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value?.ToString() ?? "false"; // Return a string
    }
}
