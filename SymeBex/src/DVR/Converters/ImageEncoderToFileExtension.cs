/*
 * Builds a file extension by lower-casing the value's text after a dot, e.g. PNG gives ".png",
 * with ".png" for null; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SymeBex.DVR.Converters;

public class ImageEncoderToFileExtension : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is null)
            return ".png";

        return $".{value.ToString().ToLower()}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
