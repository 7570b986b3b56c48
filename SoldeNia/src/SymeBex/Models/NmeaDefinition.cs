/*
 * Models a sentence layout as a header plus an ordered list of field descriptors, for data binding
 * and JSON storage. Each field has a name and optionally a target type or a regex. The layout
 * renders back to text as the header followed by comma-separated field descriptions. A field turns
 * a raw token into a value in two steps: the regex picks out the useful part, then a type
 * converter parses it.
 */
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using SoldeNia.Standard.Attributes;
using SoldeNia.Standard.Extensions;
using SymeBex.Attributes;
using SymeBex.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace SymeBex.Models
{
    public class NmeaDefinition : ObservableObject
    {
        public NmeaDefinition(string header) : this(header, new List<NmeaField>()) { }
        /// <summary>
        /// Get-only, so outside the constructors the list instance can't be swapped; SetFieldNames
        /// changes it through SetElementsTo instead.
        /// </summary>
        public List<NmeaField> Fields { get; } = [];
        [JsonConstructor]
        public NmeaDefinition(string header, IEnumerable<string> fieldNames)
        {
            Header = header;
            // Each name goes through NmeaField(string), so every field built here is typed int;
            // for example ["time","lat"] gives two int fields.
            Fields = [.. fieldNames.Select(f => new NmeaField(f))];
        }
        [JsonConstructor]
        public NmeaDefinition(string header, IEnumerable<NmeaField> fields)
        {
            Header = header;
            // Enumerates into a new list, so later changes to the caller's collection don't reach
            // Fields, but the NmeaField objects themselves are shared.
            Fields = [.. fields];
        }

        private string header;
        [PrimaryKey]
        public string Header { get => header; set => Set(ref header, value); }
        /// <summary>
        /// Builds fresh int-typed fields from the names, so any types or regexes the old fields had
        /// are not carried over.
        /// </summary>
        public void SetFieldNames(IEnumerable<string> names) => Fields.SetElementsTo(names.Select(f => new NmeaField(f)).ToList());
        /// <summary>
        /// Example: header "$GPGGA" with an int field "time" and a field "lat" holding regex
        /// "(\d+)" gives "$GPGGA,time:Int32,lat:(\d+)". With no fields the result is "$GPGGA,"
        /// because Join of nothing is empty.
        /// </summary>
        public override string ToString() => Header + "," + string.Join(",", Fields);
    }

    public class NmeaField : ObservableObject
    {
        public const string DefaultName = "";

        private string name = DefaultName;
        private string? regex;
        private Type? type;
        [JsonConstructor]
        public NmeaField(string name = DefaultName)
        {
            Name = name;
            Type = typeof(int);
        }

        public NmeaField(string name, Type? type)
        {
            Name = name;
            Type = type;
        }
        public NmeaField(string name, string regex)
        {
            Name = name;
            Type = typeof(string);
            Regex = regex;
        }

        public string Name
        {
            get => name;
            set
            {
                if (name == value) return;
                Set(ref name, value);
            }
        }
        [PropertyConverter(typeof(StringToRegex))]
        public string? Regex
        {
            get => regex;
            set => Set(ref regex, value);
        }
        /// <summary>
        /// Not serialized, so a field read back from JSON gets int from the marked constructor
        /// whatever type it had before; Regex is stored.
        /// </summary>
        [JsonIgnore]
        public Type? Type
        {
            get => type;
            set => Set(ref type, value);
        }
        /// <summary>
        /// The order of checks sets precedence: "12" is int, not double; "12.5" fails int and
        /// becomes double; text that parses as neither but as a date becomes DateTime. Anything
        /// else is string, so the result is never null. Parsing uses the current culture.
        /// </summary>
        public static Type? InferType(string data)
        {
            if (int.TryParse(data, out var _)) return typeof(int);
            if (double.TryParse(data, out var _)) return typeof(double);
            if (DateTime.TryParse(data, out var _)) return typeof(DateTime);
            return typeof(string);
        }
        public string GetMatchedData(string? data)
        {
            if (data is null) return string.Empty;
            if (string.IsNullOrEmpty(regex)) return data;

            // The regex is rebuilt from the stored pattern on every call, and an invalid pattern
            // throws here.
            var r = new Regex(regex);
            var m = r.Match(data);
            if (m.Success)
            {
                // Group 0 is the whole match, so Count > 1 means the pattern has an explicit
                // group. Example: pattern "(\d+)\*" on "42*AB" returns "42", while pattern "\d+"
                // returns the whole match. If group 1 didn't take part, its Value is empty.
                if (m.Groups.Count > 1) return m.Groups[1].Value;
                return m.Value;
            }
            // With no match the raw input is passed through unchanged.
            return data;
        }
        public override string ToString()
        {
            // A regex takes precedence over a type: a field made with the regex constructor is
            // typed string but prints as name:regex.
            if (Type is null && string.IsNullOrEmpty(Regex)) return Name;
            if (!string.IsNullOrEmpty(Regex)) return Name + ":" + Regex;
            return Name + ":" + Type!.Name;
        }
        public bool TryParseData(string data, out object? value)
        {
            // No type or a string type needs no conversion, so the raw text is returned as
            // success.
            if (type is null || type == typeof(string))
            {
                value = data;
                return true;
            }

            try
            {
                var converter = TypeDescriptor.GetConverter(type);
                if (converter is not null)
                {
                    // Example: for an int field, "42" gives boxed 42 and true. "4x" makes the
                    // converter throw, which lands in the catch and returns "4x" with false.
                    value = converter.ConvertFromString(data);
                    return true;
                }
                else
                {
                    value = data;
                    return false;
                }
            }
            catch
            {
                value = data;
                return false;
            }
        }

        /// <summary>
        /// Unlike the instance overload there is no shortcut for string, and on failure value is
        /// default(T) rather than the raw text.
        /// </summary>
        public static bool TryParseData<T>(string data, out T? value)
        {
            try
            {
                var converter = TypeDescriptor.GetConverter(typeof(T));
                if (converter is not null)
                {
                    value = (T?)converter.ConvertFromString(data);
                    return true;
                }
                else
                {
                    value = default;
                    return false;
                }
            }
            catch
            {
                value = default;
                return false;
            }
        }
    }
}
