using System;
using System.IO;
using Newtonsoft.Json;

namespace SoldeNia.Standard.Converters
{
    /// <summary>
    /// Writes a DirectoryInfo as its full path and reads it back from that path.
    /// </summary>
    public class DirectoryInfoJsonConverter : JsonConverter<DirectoryInfo>
    {
        public override void WriteJson(JsonWriter writer, DirectoryInfo value, JsonSerializer serializer)
        {
            writer.WriteValue(value?.FullName);
        }

        public override DirectoryInfo ReadJson(JsonReader reader, Type objectType, DirectoryInfo existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var path = reader.Value as string;
            return string.IsNullOrEmpty(path) ? null : new DirectoryInfo(path);
        }
    }
}
