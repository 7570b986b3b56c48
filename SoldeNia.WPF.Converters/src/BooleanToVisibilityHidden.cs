/*
 * Maps a boolean to Visible or Hidden, so the element keeps its layout space when not shown, and
 * converts back. The "inverse" parameter swaps both directions.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters;

/// <summary>
///     True->Visible, False->Hidden, Can invert with "inverse" as converter parameter
/// </summary>
public class BooleanToVisibilityHidden : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Null or non-bool input counts as false, so it shows as Hidden, or as Visible under
        // "inverse".
        var originalValue = false;
        if (value is bool)
            originalValue = (bool)value;
        else if (value is bool?)
            originalValue = ((bool?)value) ?? false;

        if (parameter as string == "inverse")
            return originalValue ? Visibility.Hidden : Visibility.Visible;
        else
            return originalValue ? Visibility.Visible : Visibility.Hidden;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Only the exact counterpart converts back to true, so Collapsed yields false in both
        // modes.
        if (parameter as string == "inverse")
            return value is Visibility v && v == Visibility.Hidden;
        else
            return value is Visibility v && v == Visibility.Visible;
    }
}
