using System;

namespace SoldeNia.Standard.Attributes
{
    /// <summary>
    /// Names the converter that turns the marked property's value to and from its text form.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyConverterAttribute : Attribute
    {
        public PropertyConverterAttribute(Type converterType)
        {
            ConverterType = converterType;
        }

        public Type ConverterType { get; }
    }
}
