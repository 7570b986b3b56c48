/*
 * Turns a nullable boolean into text picked from the converter parameter, a comma-separated list
 * of true, false and optional null strings.
 */
using System;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters;

/// <summary>
///     Converts a boolean to a custom string
///     "True,False,Null"
/// </summary>
public class BoolToCustomString : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var strings = parameter.ToString().Split(',');
        if (strings.Length < 2)
            throw new ArgumentException("BoolToCustomString: Must supply at least two strings separated by commas. (third value represents null)");

        // For "Yes,No,Maybe", true gives "Yes" and null gives "Maybe". With only "Yes,No", null
        // gives the literal "null". Extra entries are ignored and spaces are not trimmed.
        var nullValue = "null";
        if (strings.Length >= 3)
            nullValue = strings[2];

        bool? boolValue = (bool?)value;
        if (!boolValue.HasValue)
            return nullValue;

        return boolValue.Value ? strings[0] : strings[1];
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
}
