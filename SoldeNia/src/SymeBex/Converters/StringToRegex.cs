using System;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SymeBex.Converters
{
    /// <summary>
    /// Reads a regular expression from its text form, the pattern: a pattern that is not a valid
    /// regular expression is refused with an ArgumentException, so that it is never stored.
    /// Written back, a Regex or a pattern gives the pattern.
    /// </summary>
    public class StringToRegex : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is not string pattern)
                return base.ConvertFrom(context, culture, value);

            if (!string.IsNullOrEmpty(pattern))
                _ = new Regex(pattern);
            return pattern;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is Regex regex)
                return regex.ToString();
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
