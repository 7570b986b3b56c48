using System;
using System.ComponentModel;

namespace SymeBex.Settings
{
    /// <summary>
    /// How a setting's value is written as text and read back, through the type's own converter in
    /// the invariant culture.
    /// </summary>
    internal static class SettingText
    {
        public static string ToText(object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is string text)
            {
                return text;
            }

            return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
        }

        public static bool TryFromText(string text, Type type, out object value)
        {
            if (type == typeof(string) || type == typeof(object))
            {
                value = text;
                return true;
            }

            try
            {
                value = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text ?? string.Empty);
                return true;
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }
    }
}
