/*
 * Brings the list into line with the observable collection by calling MakeEqualTo once, then
 * subscribes a handler to the collection's CollectionChanged event.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SoldeNia.Standard.Extensions;

namespace SoldeNia.Core.Desktop.Extensions
{
    public static class ObjectExtensions
    {
        public static void SyncCollection<T>(this IList<T> sync, ObservableCollection<T> source)
        {
            sync.MakeEqualTo(source);

            source.CollectionChanged += (s, e) =>
            {
            };
        }
    }
}
