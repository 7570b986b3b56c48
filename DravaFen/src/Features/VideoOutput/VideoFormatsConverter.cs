/*
 * Maps a sequence of video format values to display names by running each one through
 * VideoFormatConverter. The result is a lazy Select, and ConvertBack throws, so bindings must be
 * one-way.
 */
using MPLATFORMLib;
using System.Globalization;
using System.Windows.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaFen.Features.VideoOutput;

internal class VideoFormatsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return ((IEnumerable<eMVideoFormat>)value).Select(f => new VideoFormatConverter().Convert(f, null, null, null));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
