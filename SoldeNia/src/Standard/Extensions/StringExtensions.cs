using System;
using System.Collections.Generic;

namespace SoldeNia.Standard.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Cuts the text into pieces of at most maxLength characters, in order: 150 characters in
        /// pieces of 64 give 64, 64 and 22. An empty text gives none.
        /// </summary>
        public static IEnumerable<string> ChunksUpto(this string text, int maxLength)
        {
            for (int i = 0; i < text.Length; i += maxLength)
            {
                yield return text.Substring(i, Math.Min(maxLength, text.Length - i));
            }
        }
    }
}
