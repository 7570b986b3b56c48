/*
 * Yields true only for a RayfinRTSPInputVM or a subclass, and false for anything else, null
 * included; it works one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DravaFen.Features.Rayfin;

internal class IsInputRayfinConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is RayfinRTSPInputVM;
    }

    public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new System.NotImplementedException();
    }
}
