using System;

namespace SymeBex.Settings
{
    /// <summary>
    /// Marks a property whose value is kept in the settings; SaveAsName, when set, is the name it is
    /// kept under instead of the property's own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class Savable : Attribute
    {
        public string SaveAsName { get; set; }
    }
}
