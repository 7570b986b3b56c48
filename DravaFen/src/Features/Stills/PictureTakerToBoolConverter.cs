/*
 * WPF binding converter that is true when the bound source is either Rayfin still service and
 * false otherwise, null included; it can't convert back.
 */
using DravaFen.Features.Rayfin;
using System;
using System.Windows.Data;

namespace DravaFen.Features.Stills
{
    public class PictureTakerToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is RayfinStillService || value is RayfinInternalStillService;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
