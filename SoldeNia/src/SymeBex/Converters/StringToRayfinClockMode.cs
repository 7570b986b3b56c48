using System;
using System.ComponentModel;
using System.Globalization;
using SymeBex.Enums;

namespace SymeBex.Converters
{
    /// <summary>
    /// Reads a clock mode from its name in any case ("Auto", "manual"), or from the camera's
    /// network-time flag: "True" is Auto and "False" is Manual.
    /// </summary>
    public class StringToRayfinClockMode : EnumConverter
    {
        public StringToRayfinClockMode() : base(typeof(RayfinClockMode))
        {
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text && bool.TryParse(text.Trim(), out var isAuto))
                return isAuto ? RayfinClockMode.Auto : RayfinClockMode.Manual;
            return base.ConvertFrom(context, culture, value);
        }
    }
}
