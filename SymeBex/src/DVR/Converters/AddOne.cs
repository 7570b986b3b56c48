/*
 * WPF converter that shows a boxed int plus one, e.g. 0 becomes 1; converting back is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SymeBex.DVR.Converters;

public class AddOne : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A direct unbox, so a null or non-int value throws here.
        return (int)value + 1;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
