using System;

namespace SymeBex.Attributes
{
    /// <summary>
    /// Names the type converter that reads the marked property's value from the text the device
    /// reports.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConverterAttribute : Attribute
    {
        public ConverterAttribute(Type converterType)
        {
            ConverterType = converterType;
        }

        public Type ConverterType { get; }
    }
}
