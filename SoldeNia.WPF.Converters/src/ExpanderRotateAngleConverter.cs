/*
 * Gives an Expander's rotation angle in degrees from its ExpandDirection, scaled by an optional
 * numeric parameter. Left gives 90 times the scale, Right gives -90 times it, and Up, Down or a
 * non-direction value give 0, which is not scaled.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    public class ExpanderRotateAngleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Default Scale Factor Setup
            double scale = 1;

            // Parameter Parse ...
            if (parameter != null)
            {
                // A failed TryParse leaves 0 in scale, so it is reset to 1; a parameter "0.5"
                // instead turns Left into 45.
                if (!double.TryParse(parameter.ToString(), out scale))
                {
                    scale = 1;
                }
            }

            // Nullable Expander Direction Check
            if (value is ExpandDirection direction)
            {
                // Direction Check
                switch (direction)
                {
                    case ExpandDirection.Left:
                        return 90 * scale;
                    case ExpandDirection.Right:
                        return -90 * scale;
                }
            }

            // Down and Up
            return 0d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
