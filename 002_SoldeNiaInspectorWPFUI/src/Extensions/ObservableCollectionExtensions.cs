using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoldeNia.Inspector.WPF.UI.Extensions
{
    public static class ObservableCollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// Changes the collection in place until it holds items, in their order: items already
        /// there are kept or moved, the others inserted, and what is left over removed.
        /// </summary>
        public static void MakeEqualTo<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            var list = items.ToList();
            var comparer = EqualityComparer<T>.Default;

            for (int i = 0; i < list.Count; i++)
            {
                int j = i;
                while (j < collection.Count && !comparer.Equals(collection[j], list[i]))
                {
                    j++;
                }

                if (j == collection.Count)
                {
                    collection.Insert(i, list[i]);
                }
                else if (j != i)
                {
                    collection.Move(j, i);
                }
            }

            while (collection.Count > list.Count)
            {
                collection.RemoveAt(collection.Count - 1);
            }
        }
    }
}
