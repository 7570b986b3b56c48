using System;

namespace SymeBex.Attributes
{
    /// <summary>
    /// Marks the property whose value tells a stored object apart from the others of its type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }
}
