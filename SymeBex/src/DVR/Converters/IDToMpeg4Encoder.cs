/*
 * WPF converter that picks an MPEG-4 family encoder from the last character of a value's text;
 * converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SymeBex.DVROverlay.Enums;

namespace SymeBex.DVR.Converters;

public class IDToMpeg4Encoder : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only the final character counts, e.g. "cam1" gives "1" and "11" also gives "1".
        var input = value.ToString().Substring(value.ToString().Length - 1);

        Encoders encoder;

        // Only 1 selects H264; any other digit selects H263, and a non-digit makes ToInt32 throw.
        if (System.Convert.ToInt32(input) == 1)
            encoder = Encoders.H264;
        else
            encoder = Encoders.H263;

        return encoder;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
