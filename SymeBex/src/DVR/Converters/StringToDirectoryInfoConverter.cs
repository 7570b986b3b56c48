/*
 * Two-way converter between a path string and a DirectoryInfo: forward wraps the value's text, and
 * back returns the directory's full, absolute path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace SymeBex.DVR.Converters;

public class StringToDirectoryInfoConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var convertedValue = new DirectoryInfo(value.ToString());

        return convertedValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return ((DirectoryInfo)value).FullName;
    }
}
