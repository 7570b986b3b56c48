/*
 * Lets an ObservableCollection call AddRange and MakeEqualTo as its own extension methods, passing
 * the collection and the items unchanged to the shared CollectionExtensions methods of the same
 * names.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SoldeNia.Inspector.WPF.UI.Extensions
{
    public static class ObservableCollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items) =>
            SoldeNia.Standard.Extensions.CollectionExtensions.AddRange(collection, items);

        public static void MakeEqualTo<T>(this ObservableCollection<T> collection, IEnumerable<T> items) =>
            SoldeNia.Standard.Extensions.CollectionExtensions.MakeEqualTo(collection, items);
    }
}
