using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoldeNia.Standard.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds the items one by one, in their order.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// Changes list in place until it holds the items of source, in their order: items already
        /// there are kept or moved (an observable collection raises a move), the others inserted,
        /// and what is left over removed.
        /// </summary>
        public static void MakeEqualTo<T>(this IList<T> list, IEnumerable<T> source)
        {
            var items = source.ToList();
            var comparer = EqualityComparer<T>.Default;

            for (int i = 0; i < items.Count; i++)
            {
                int j = i;
                while (j < list.Count && !comparer.Equals(list[j], items[i]))
                {
                    j++;
                }

                if (j == list.Count)
                {
                    list.Insert(i, items[i]);
                }
                else if (j != i && list is ObservableCollection<T> observable)
                {
                    observable.Move(j, i);
                }
                else if (j != i)
                {
                    var kept = list[j];
                    list.RemoveAt(j);
                    list.Insert(i, kept);
                }
            }

            while (list.Count > items.Count)
            {
                list.RemoveAt(list.Count - 1);
            }
        }
    }
}
