/*
 * Resolves a host name for a multi-binding. values[0] is a two-level dictionary of Uris, values[1]
 * selects the outer entry, and values[2] optionally filters the inner keys by substring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    public class NTPServerLookup : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            // Lookup dictionary by first key, then by second key
            var dictionary = (Dictionary<string, Dictionary<string, Uri>>)value[0];
            var firstKey = (string)value[1];
            var secondKey = (string)value[2];

            // With no second key, the host of the first inner entry is used. Otherwise it is the
            // first inner key that contains it, so "eu" matches "europe". A missing outer key or
            // no match throws.
            if (secondKey == null)
                return dictionary[firstKey].First().Value.Host;
            else
                return dictionary[firstKey].Where(d => d.Key.Contains(secondKey)).Select(d => d.Value.Host).First();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
