using System;
using System.Globalization;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    /// <summary>
    /// Number of columns to lay a count of tiles out in a near square: the square root, rounded
    /// up, e.g. 4 gives 2, 5 gives 3.
    /// </summary>
    public class CountToColumns : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (int)Math.Ceiling(Math.Sqrt((int)value));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Number of rows the columns of CountToColumns need for a count of tiles, e.g. 4 gives 2, 5
    /// gives 2, 7 gives 3.
    /// </summary>
    public class CountToRows : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var count = (int)value;
            var columns = (int)new CountToColumns().Convert(count, targetType, parameter, culture);
            return columns == 0 ? 0 : (count + columns - 1) / columns;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
