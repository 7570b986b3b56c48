using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;

namespace SymeBex.Converters
{
    /// <summary>
    /// Text form of a stream setting whose unset value means "keep the source's own": a frame
    /// rate of 0 and an empty size are written as "Auto", a size otherwise as "1920x1080" and a
    /// frame rate as its number.
    /// </summary>
    public class AutoSettingConverter : TypeConverter
    {
        private const string Auto = "Auto";

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType != typeof(string))
                return base.ConvertTo(context, culture, value, destinationType);

            return value switch
            {
                double frameRate => frameRate == 0 ? Auto : frameRate.ToString(culture ?? CultureInfo.InvariantCulture),
                Size size => size.IsEmpty ? Auto : $"{size.Width}x{size.Height}",
                _ => base.ConvertTo(context, culture, value, destinationType)
            };
        }
    }
}
