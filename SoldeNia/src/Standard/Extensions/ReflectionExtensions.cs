using System;
using System.Linq;
using System.Reflection;

namespace SoldeNia.Standard.Extensions
{
    public static class ReflectionExtensions
    {
        /// <summary>
        /// The public property of that name on the object's own type; null when there is none.
        /// </summary>
        public static PropertyInfo GetProperty(this object o, string name)
        {
            return o.GetType().GetProperty(name);
        }

        /// <summary>
        /// Whether the property carries a T, inherited ones included.
        /// </summary>
        public static bool ContainsAttribute<T>(this PropertyInfo property) where T : Attribute
        {
            return property.GetCustomAttributes(typeof(T), true).Any();
        }
    }
}
