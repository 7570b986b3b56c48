/*
 * Maps a percentage to a traffic-light brush: 50 and above is LimeGreen, 25 up to 50 is
 * DarkOrange, and anything lower is Red.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace SoldeNia.WPF.Converters
{
    [ValueConversion(typeof(int), typeof(Brush))]
    public class PercentToBrush : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Text that does not parse as a double, such as an empty string, shows red rather than
            // failing.
            if (!double.TryParse(value.ToString(), out double percent))
                return Brushes.Red;

            // The "reverse" parameter flips the scale so that low values are good: 80 becomes 20
            // and shows red.
            if (parameter is string param && param == "reverse")
            {
                percent = (100.0 - percent);
            }

            if (percent >= 50.0)
            {
                return Brushes.LimeGreen;
            }
            else if (percent >= 25.0 && percent < 50.0)
            {
                return Brushes.DarkOrange;
            }
            return Brushes.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
