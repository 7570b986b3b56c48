/*
 * Two-way text form of a System.Drawing.Size. An empty size is shown as "Auto" and any other as
 * width x height, such as "800x600"; ConvertBack parses that form back.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    public class SizeToText : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var size = (Size)value;

            if (size == Size.Empty)
                return "Auto";
            return $"{((Size)value).Width}x{((Size)value).Height}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value as string == "Auto")
                return Size.Empty;

            // Only the first digits-x-digits run is read, so "1024x768 px" gives 1024 by 768. Text
            // without such a run leaves empty groups and int.Parse throws.
            var res = Regex.Match(value.ToString(), @"(\d+)x(\d+)");
            var width = int.Parse(res.Groups[1].Value);
            var height = int.Parse(res.Groups[2].Value);

            return new Size(width, height);
        }
    }
}
