using System.Collections.Generic;

namespace SymeBex.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Sets the value of key, adding the key if it is not there yet.
        /// </summary>
        public static void Update<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary[key] = value;
        }
    }
}
