using System;
using System.Collections.Generic;

namespace SoldeNia.Standard.Interfaces
{
    /// <summary>
    /// A store of objects: each object is read back as a stored copy of its type.
    /// </summary>
    public interface ICRUD
    {
        void Load();

        object Read(object item, Type type);

        void UpdateRange(IEnumerable<object> items);

        /// <summary>
        /// Every stored object of type T.
        /// </summary>
        IEnumerable<T> ReadAll<T>();

        /// <summary>
        /// Stores item, in place of the stored object of its type with the same primary key.
        /// </summary>
        void Update(object item);

        /// <summary>
        /// Removes the stored object of item's type with item's primary key.
        /// </summary>
        void Delete(object item);
    }
}
