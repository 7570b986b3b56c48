/*
 * Static helpers that write each character of a string as its numeric code, in decimal or hex,
 * each followed by a space.
 */
using System;

namespace SoldeNia.WPF.Converters
{
    public class StringConverters
    {
        public delegate string StringConverter(string text);

        public static string StringToDec(string text)
        {
            string toReturn = "";
            foreach (char c in text)
                toReturn += Convert.ToInt32(c).ToString() + " ";

            return toReturn;
        }

        /// <summary>
        /// X2 pads to at least two digits, so "A" gives "41 ".
        /// </summary>
        public static string StringToHex(string text)
        {
            string toReturn = "";
            foreach (char c in text)
                toReturn += Convert.ToInt32(c).ToString("X2") + " ";

            return toReturn;
        }
    }
}
