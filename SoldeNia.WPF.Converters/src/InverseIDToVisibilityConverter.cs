/*
 * Reverses the first-ID check, so a letters-then-digits string is Visible when its digits parse to
 * anything but 1. Non-matching strings, digits that overflow int and non-string values still give
 * Collapsed, not Visible.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    public class InverseIDToVisibilityConverter : IValueConverter
    {
        private const string IDMatchString = @"^(([a-zA-Z]*)(\d+))$";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                // Check ID is 1
                var match = Regex.Match(value as string, IDMatchString);
                // "B2" gives 2 and is Visible, while "B01" parses to 1 and collapses.
                if (match.Success &&
                    int.TryParse(match.Groups.Cast<Group>().LastOrDefault().Value, out int number))
                {
                    // Check
                    return number != 1 ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // Default Behavior ...
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
