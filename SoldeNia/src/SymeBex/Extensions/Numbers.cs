using System;

namespace SymeBex.Extensions
{
    public static class Numbers
    {
        /// <summary>
        /// The value held within min..max: 12 in 0..10 gives 10.
        /// </summary>
        public static T Clamp<T>(this T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
            {
                return min;
            }

            return value.CompareTo(max) > 0 ? max : value;
        }
    }
}
