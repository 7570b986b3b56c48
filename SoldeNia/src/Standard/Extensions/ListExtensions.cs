using System.Collections.Generic;

namespace SoldeNia.Standard.Extensions
{
    public static class ListExtensions
    {
        /// <summary>
        /// Makes the list hold the items given, in their order, through MakeEqualTo.
        /// </summary>
        public static void SetElementsTo<T>(this IList<T> list, IEnumerable<T> items)
        {
            list.MakeEqualTo(items);
        }
    }
}
