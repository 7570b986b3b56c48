/*
 * Combines a MultiBinding's values with logical AND, giving true only when each value is true; an
 * empty array gives true.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    public class MultiBoolConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            // An unresolved source arrives as DependencyProperty.UnsetValue, and any such entry
            // gives false before the cast to bool is attempted.
            if (value.Any(v => v.GetType() == DependencyProperty.UnsetValue.GetType()))
            {
                return false;
            }

            return !value.Cast<bool>().ToArray().Contains(false);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
