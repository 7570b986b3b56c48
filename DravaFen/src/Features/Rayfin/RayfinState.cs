/*
 * Wraps a string-to-string map of device settings and converts a stored text value on demand to
 * string, int, long, float, double, bool or nullable bool. TryGetValue checks the key first, then
 * calls GetValue, turns any exception into a false result and leaves the value at its default.
 */
using System;
using System.Collections.Generic;

namespace DravaFen.Features.Rayfin
{
    public class RayfinState
    {
        /// <summary>
        /// The caller's dictionary reference is kept, not copied, so later changes made through
        /// that reference are seen by every read.
        /// </summary>
        private readonly Dictionary<string, string> dict;

        public RayfinState(Dictionary<string, string> dict)
        {
            this.dict = dict;
        }

        /// <summary>
        /// Types are checked in a fixed order and the first match whose parse succeeds is returned.
        /// A missing key, an unlisted T, or text that fails to parse for a numeric or bool type all
        /// reach the InvalidCastException at the end; for example, GetValue&lt;int&gt; on "abc"
        /// throws. Numeric parsing uses the current culture.
        /// </summary>
        public T GetValue<T>(string key)
        {
            if (dict.TryGetValue(key, out var strValue))
            {
                if (typeof(T) == typeof(string))
                {
                    return (T)(object)strValue;
                }

                if (typeof(T) == typeof(int) && int.TryParse(strValue, out var intValue))
                {
                    return (T)(object)intValue;
                }

                if (typeof(T) == typeof(long) && long.TryParse(strValue, out var longValue))
                {
                    return (T)(object)longValue;
                }

                if (typeof(T) == typeof(float) && float.TryParse(strValue, out var floatValue))
                {
                    return (T)(object)floatValue;
                }

                if (typeof(T) == typeof(double) && double.TryParse(strValue, out var doubleValue))
                {
                    return (T)(object)doubleValue;
                }

                if (typeof(T) == typeof(bool) && bool.TryParse(strValue, out var boolValue))
                {
                    return (T)(object)boolValue;
                }

                // Once the key exists, nullable bool never throws: empty text, "null" in any
                // casing, and any text that is not true or false all give null.
                if (typeof(T) == typeof(bool?))
                {
                    if (string.IsNullOrEmpty(strValue) || strValue.Equals("null", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return default;
                    }

                    if (bool.TryParse(strValue, out var isTrueValue))
                    {
                        return (T)(object)isTrueValue;
                    }
                    return default;
                }
            }

            throw new InvalidCastException($"Cannot convert value to type {typeof(T)}.");
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            value = default;

            // The key is checked here so a missing key returns false without raising GetValue's
            // exception.
            if (dict == null || !dict.TryGetValue(key, out string strValue))
                return false;

            try
            {
                value = GetValue<T>(key);
                return true;
            }
            catch
            {

            }

            return false;
        }
    }
}
