/*
 * WPF converter from an Encoders value to the file extension a recording gets, with a one-argument
 * overload for calls from code; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SymeBex.DVROverlay.Enums;

namespace SymeBex.DVR.Converters;

public class EncoderToFileExtension : IValueConverter
{
    /// <summary>
    /// Passes null for the binding arguments, which Convert ignores.
    /// </summary>
    public object Convert(object value)
    {
        return Convert(value, null, null, null);
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value falls back to the MPEG-2 extension.
        if (value is null)
            return ".mpg";

        var encoderType = (Encoders)value;

        switch (encoderType)
        {
            case Encoders.MPEG2:
                return ".mpg";
            case Encoders.MOV:
                return ".mov";
            // H263, H264, HEVC and any other value all give .mp4.
            default:
                return ".mp4";
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
