/*
 * Turns an item count into a column count for a grid of at most three columns.
 */
using System;
using System.Windows.Data;

namespace DravaFen.Features.Rayfin;
public class GridColumnConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        int length = (int)value;

        // Four items give a 2 by 2 grid; zero, negatives and anything above four give three
        // columns.
        return length switch
        {
            1 => 1,
            2 => 2,
            3 => 3,
            4 => 2,
            _ => 3,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
