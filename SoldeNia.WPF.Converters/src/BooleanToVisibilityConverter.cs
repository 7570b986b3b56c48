/*
 * Maps a boolean to Visible or Collapsed and back, with the "inverse" parameter flipping both
 * directions.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters;

/// <summary>
///     True->Visible, False->Collapsed, Can invert with "inverse" as converter parameter
/// </summary>
public class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var val = false;
        if (value is bool?)
            val = ((bool?)value) ?? false;
        else if (value is bool)
            val = (bool)value;

        // Compares with the inverse flag like an XOR: true with "inverse" gives Collapsed. Null or
        // non-bool input counts as false.
        return val != (parameter as string == "inverse")
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // In inverse mode Hidden converts back to false, like any non-Visibility value.
        if (parameter as string == "inverse")
            return value is Visibility v && v == Visibility.Collapsed;
        else
            return value is Visibility v && v == Visibility.Visible;

    }
}
