/*
 * Converts between a TimeSpan and a whole number of units chosen by the binding parameter: "m",
 * "ms", "s" or "h". Both directions check the parameter against the same pattern before choosing
 * the unit.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    public class TimeSpanToIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // An int is returned unchanged without the parameter being read.
            if (value.GetType() == typeof(int))
                return (int)value;

            var paraString = parameter.ToString();
            var regex = Regex.Match(paraString ?? "", @"\b(m|ms|s|h)\b");
            if (!regex.Success)
                throw new ArgumentException("Please only use: m, ms, s, h");

            var timeSpan = (TimeSpan)value;

            // The int cast truncates toward zero, so 90 seconds with "m" gives 1. Any parameter
            // that passes the check but is not exactly "m", "ms" or "s" is treated as hours.
            return paraString switch
            {
                "m" => (int)timeSpan.TotalMinutes,
                "ms" => (int)timeSpan.TotalMilliseconds,
                "s" => (int)timeSpan.TotalSeconds,
                _ => (int)timeSpan.TotalHours
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var intValue = (int)value;

            var paraString = parameter.ToString();
            var regex = Regex.Match(paraString ?? "", @"\b(m|ms|s|h)\b");
            if (!regex.Success)
                throw new ArgumentException("Please only use: m, ms, s, h");

            // Converting 1 minute 30 seconds to "m" and back yields exactly one minute, since the
            // fraction was dropped going forward.
            return paraString switch
            {
                "m" => TimeSpan.FromMinutes(intValue),
                "ms" => TimeSpan.FromMilliseconds(intValue),
                "s" => TimeSpan.FromSeconds(intValue),
                _ => TimeSpan.FromHours(intValue)
            };
        }
    }
}
