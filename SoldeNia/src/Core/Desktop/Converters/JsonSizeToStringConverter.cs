/*
 * Serializes System.Drawing.Size as "WxH" text. When reading, it accepts that form or the
 * "{Width=W, Height=H}" text that Size.ToString produces.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace SoldeNia.Core.Desktop.Converters
{
    public class JsonSizeToStringConverter : JsonConverter<Size>
    {
        public override void WriteJson(JsonWriter writer, [AllowNull] Size value, JsonSerializer serializer)
        {
            writer.WriteValue($"{value.Width}x{value.Height}");
        }

        public override Size ReadJson(JsonReader reader, Type objectType, [AllowNull] Size existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var stringValue = (string)reader.Value ?? string.Empty;
            var matches = Regex.Match(stringValue, @"(\d+)x(\d+)");
            if (!matches.Success)
            {
                // This fallback handles, for example, "{Width=640, Height=480}", which gives
                // 640×480.
                matches = Regex.Match((string)reader.Value ?? string.Empty, "{Width=(\\d+), Height=(\\d+)}");
            }

            // Any other text, including a null token, yields the default Size of 0×0.
            return matches.Success ?
                new Size(Convert.ToInt32(matches.Groups[1].Value), Convert.ToInt32(matches.Groups[2].Value))
                : default;
        }
    }
}
