/*
 * Shows an element only for the first ID, meaning a string of optional letters followed by digits
 * whose digits parse to 1. Any other number, a string that does not match, or a non-string value
 * gives Collapsed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    public class IDToVisibilityConverter : IValueConverter
    {
        private const string IDMatchString = @"^(([a-zA-Z]*)(\d+))$";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                // Check ID is 1
                var match = Regex.Match(value as string, IDMatchString);
                // The last group is the digit run, so "A001" gives 1 and is Visible while "A12"
                // gives 12; digits too large for int fail TryParse and collapse.
                if (match.Success &&
                    int.TryParse(match.Groups.Cast<Group>().LastOrDefault().Value, out int number))
                {
                    // Check
                    return number == 1 ? Visibility.Visible : Visibility.Collapsed;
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
