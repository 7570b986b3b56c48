using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    /// <summary>
    /// This converter shows an element when two paths end in the same file name.
    /// </summary>
    public class SameFilenameToVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Convert method.
        /// </summary>
        /// <param name="values">The two paths to compare.</param>
        /// <param name="targetType">The target of the binding.</param>
        /// <param name="parameter">Additional paramater.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>Visible if the file names match, otherwise Collapsed.</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Exactly two values are required; either one that is not a string becomes null and
            // makes LastIndexOfAny throw.
            if (values.Count() != 2)
                throw new ArgumentException("SameFilenameToVisibilityConverter takes two and only two values.");

            var value1 = values[0] as string;
            var value2 = values[1] as string;

            // Both separators are searched so Windows and URL-style paths compare alike; with no
            // separator the index is -1 + 1 = 0 and the whole string is the name.
            var lastSlashPosition1 = value1.LastIndexOfAny(new[] { '\\', '/' }) + 1;
            var lastSlashPosition2 = value2.LastIndexOfAny(new[] { '\\', '/' }) + 1;

            // The +1 index is at most Length, so this test is always true and Substring always
            // runs; "a/b.txt" gives "b.txt", and a trailing slash gives an empty name.
            var value1Name = value1.Length >= lastSlashPosition1 ? value1.Substring(lastSlashPosition1) : value1;
            var value2Name = value2.Length >= lastSlashPosition2 ? value2.Substring(lastSlashPosition2) : value2;

            // Ordinal, case-sensitive comparison: "A.txt" and "a.txt" collapse the element.
            return value1Name == value2Name ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Convert back method. Not implemented.
        /// </summary>
        /// <param name="value">The value to convert back.</param>
        /// <param name="targetTypes">The target types to convert back to.</param>
        /// <param name="parameter">Additional paramater.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>Nothing.</returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
