/*
 * Turns a bound dictionary into the Visibility of one entry, named by the converter parameter. The
 * entry is Visible only when its key is present and its value is non-null and, for strings,
 * non-empty. A non-dictionary value, a missing parameter or an absent key gives Collapsed, and
 * converting back throws.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SoldeNia.WPF.Converters
{
    public class DictionaryValueNotNullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IDictionary values = value as IDictionary;

            if (values != null &&
                parameter != null)
            {
                // Type Adapt
                Type keyType = values.GetType().GetGenericArguments()[0];
                // The parameter is converted to the dictionary's first generic argument type, so a
                // XAML string "3" becomes the int 3 for an int-keyed dictionary and Contains can
                // match it.
                object key = System.Convert.ChangeType(parameter, keyType);

                // Check
                if (values.Contains(key))
                {
                    // Not Text Checker
                    if (values[key] is string valueString)
                    {
                        // An empty string counts as no value, so "" collapses even though the key
                        // exists.
                        return !string.IsNullOrEmpty(valueString) ? Visibility.Visible : Visibility.Collapsed;
                    }

                    // Value Null Checker
                    else
                    {
                        return values[key] == null ? Visibility.Collapsed : Visibility.Visible;
                    }
                }
            }

            // Default Behavior ...
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
