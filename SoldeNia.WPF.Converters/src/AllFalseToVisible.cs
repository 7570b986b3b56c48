using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters;

public class AllFalseToVisible : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Visible only when every value is a set false; an unset, null or true value collapses it,
        // and an empty array counts as all false.
        return values.All(b => b != DependencyProperty.UnsetValue && ((bool?)b) == false)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
}
