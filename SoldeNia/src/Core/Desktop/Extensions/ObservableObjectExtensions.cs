/*
 * Makes an MVVM Light ObservableObject raise PropertyChanged for a named collection property
 * whenever that collection's contents change. The property is found by reflection. The method
 * returns silently when an argument is null, the property is missing, its type does not fit, or it
 * does not currently hold an ObservableCollection<T>.
 */
using System.Reflection;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace SoldeNia.Core.Desktop.Extensions
{
    public static class ObservableObjectExtensions
    {
        public static void NotifyWhenCollectionChanges<T>(this ObservableObject obj, string collectionName)
        {
            if (obj == null || collectionName == null)
            {
                return;
            }

            var objType = obj.GetType();
            var prop = objType.GetProperty(collectionName);
            if (prop is null)
            {
                return;
            }

            if (prop.PropertyType.IsAssignableFrom(typeof(ObservableCollection<T>)))
            {
                if (prop.GetValue(obj) is ObservableCollection<T> collection)
                {
                    // The handler is attached to the collection instance present now. A collection
                    // assigned to the property later is not tracked.
                    collection.CollectionChanged += (_, __) =>
                    {
                        obj.RaisePropertyChanged(prop.Name);
                    };
                }
            }
        }
    }
}
