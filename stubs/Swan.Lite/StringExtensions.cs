// Stand-in for the helper library's string conversions.

namespace Swan
{
    public static class StringExtensions
    {
        /// <summary>
        /// "true"/"false" in any case, or a whole number where anything but 0 is true; all else is
        /// false.
        /// </summary>
        public static bool ToBoolean(this string str)
        {
            if (bool.TryParse(str?.Trim(), out bool value))
            {
                return value;
            }

            return long.TryParse(str, out long number) && number != 0;
        }
    }
}
