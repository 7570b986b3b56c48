using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters;

public class AllFalseToVisible : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Visible only when every value is a set true; an unset, null or false value collapses it,
        // and an empty array counts as all true.
        return values.All(b => b != DependencyProperty.UnsetValue && ((bool?)b).GetValueOrDefault())
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
}
