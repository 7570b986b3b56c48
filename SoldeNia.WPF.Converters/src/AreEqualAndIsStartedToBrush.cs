/*
 * Picks lime when all string inputs match and the last input is true, and otherwise the
 * application's "Highlight" brush, or white if that resource is not a Brush.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace SoldeNia.WPF.Converters;

public class AreEqualAndIsStartedToBrush : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {

        // Non-strings are ignored and zero strings count as unequal, so "a", "a", true gives lime.
        var equal = values.Where(v => v is string).Distinct().Count() == 1;
        var playing = (values[^1] as bool?) ?? false;

        return equal && playing ?
            Brushes.Lime :
            Application.Current.FindResource("Highlight") as Brush ?? Brushes.White;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
}
