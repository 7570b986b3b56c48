/*
 * Flips Visibility in both directions: Visible becomes Collapsed, and Collapsed or Hidden becomes
 * Visible, so Hidden does not survive a round trip.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    [ValueConversion(typeof(Visibility), typeof(Visibility))]
    public class InverseVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Convert
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast requires a boxed Visibility; null or any other type throws rather
            // than falling back to a default.
            return ((Visibility)value).Equals(Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// ConvertBack
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((Visibility)value).Equals(Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
