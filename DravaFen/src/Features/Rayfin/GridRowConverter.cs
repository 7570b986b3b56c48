/*
 * Turns an item count into a row count at three items per row, rounding up: 5 gives 2, 7 gives 3
 * and 0 gives 0.
 */
using System;
using System.Windows.Data;

namespace DravaFen.Features.Rayfin;
public class GridRowConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        int length = (int)value;

        return (int)Math.Ceiling(length / 3d);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
