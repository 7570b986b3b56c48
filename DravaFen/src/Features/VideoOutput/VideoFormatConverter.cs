/*
 * Turns a video format enum value into its name after the first underscore for display; for
 * example eMVF_Custom gives Custom, which is shown as Auto. ConvertBack maps Auto back to Custom
 * and re-adds the eMVF_ prefix before parsing.
 */
using MPLATFORMLib;
using System.Globalization;
using System.Windows.Data;
using System;

namespace DravaFen.Features.VideoOutput;

internal class VideoFormatConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string s = value.ToString().Substring(value.ToString().IndexOf("_") + 1);
        // These need to be the same name to be selected
        if (s == "Custom")
        {
            return "Auto";
        }
        return s;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Back to the original
        if (value.ToString() == "Auto")
        {
            value = "Custom";
        }
        return Enum.Parse<eMVideoFormat>("eMVF_" + value);
    }
}
