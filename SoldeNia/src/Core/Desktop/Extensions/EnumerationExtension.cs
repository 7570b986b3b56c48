/*
 * XAML markup extension that turns an enum type into an array of EnumerationMember items for
 * binding. Each item pairs a value with its [Description] text, or with its name when there is no
 * description. Nullable enum types are accepted and unwrapped.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;

namespace SoldeNia.Core.Desktop.Extensions
{
    public class EnumerationExtension : MarkupExtension
    {
        private Type enumType;

        public EnumerationExtension(Type enumType)
        {
            // A null type throws ArgumentNullException, and a type that is not an enum throws
            // ArgumentException in the setter.
            EnumType = enumType ?? throw new ArgumentNullException("enumType");
        }

        public Type EnumType
        {
            get { return enumType; }
            private set
            {
                if (enumType == value)
                    return;

                // Nullable<TEnum> passes the check through its underlying type, but the type is
                // stored as given.
                var underlyingType = Nullable.GetUnderlyingType(value) ?? value;

                if (underlyingType.IsEnum == false)
                    throw new ArgumentException("Type must be an Enum.");

                this.enumType = value;
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // A new array is built each time the markup is evaluated.
            var enumValues = Enum.GetValues(Nullable.GetUnderlyingType(EnumType) ?? EnumType)
                .Cast<object>()
                .Select(enumValue => new EnumerationMember
                {
                    Value = enumValue,
                    Description = GetDescription(enumValue)
                });

            return enumValues.ToArray();
        }

        private string GetDescription(object enumValue)
        {
            var descriptionAttribute = (Nullable.GetUnderlyingType(EnumType) ?? EnumType)
                .GetField(enumValue.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false)
                .FirstOrDefault() as DescriptionAttribute;

            return descriptionAttribute == null ? enumValue.ToString() : descriptionAttribute.Description;
        }
    }

    /// <summary>
    /// Description is the display text and Value is the boxed enum value it stands for.
    /// </summary>
    public class EnumerationMember
    {
        public string Description { get; set; }
        public object Value { get; set; }
    }
}
