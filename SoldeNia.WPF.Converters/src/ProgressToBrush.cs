/*
 * Uses the same three-colour scheme as a percentage, but relative to a maximum. values[0] is the
 * progress and values[1] the maximum, with thresholds at half and a quarter of it.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SoldeNia.WPF.Converters
{
    public class ProgressToBrush : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (!double.TryParse(values[0].ToString(), out double percent))
                return Brushes.Red;
            // An unparsable maximum stays 0, so any parsed progress of 0 or more passes the half
            // check and shows green.
            double.TryParse(values[1].ToString(), out double max);

            if (parameter is string param && param == "reverse")
            {
                // Reversed, the remaining amount is rated: progress 30 of 40 leaves 10, which
                // equals 40/4 and shows orange.
                percent = (max - percent);
            }

            // Check half
            if (percent >= (max / 2.0))
            {
                return Brushes.LimeGreen;
            }
            else if (percent >= (max / 4.0) && percent < (max / 2.0))
            {
                return Brushes.DarkOrange;
            }
            return Brushes.Red;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
