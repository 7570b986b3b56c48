/*
 * Builds an overlay view model from JSON text. The "Type" field names a BaseOverlayVM subclass.
 * That subclass's constructor with the most parameters is filled by parameter name from the IoC
 * container or a settings file. The "Components" values are then copied onto same-named writable
 * properties of the new view model's components. Failed checks return null, while malformed JSON
 * throws from JObject.Parse.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoldeNia.Core.Desktop.IOC;
using SymeBex.Communicators.Interfaces;
using SymeBex.Interfaces;
using SymeBex.Overlay.ViewModels;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SymeBex.Overlay
{
    public class OverlayParser : IParser
    {
        private SimpleIoc ioc;

        public OverlayParser(SimpleIoc ioc)
        {
            this.ioc = ioc;
        }

        public object Parse(string data)
        {
            return ParseJSONOverlay(data);
        }

        public BaseOverlayVM ParseJSONOverlay(string data)
        {
            // Texts shorter than 26 characters give null before any parsing.
            if (data.Length < 26)
            {
                return null;
            }

            var lastCurlyBracet = data.LastIndexOf('}');
            if (!data.StartsWith("{") || lastCurlyBracet == -1)
            {
                return null;
            }

            // Anything after the last closing brace, such as a trailing newline, is cut off before
            // parsing.
            var jsonData = data.Substring(0, lastCurlyBracet + 1);
            JObject json = JObject.Parse(jsonData);

            var typeStr = json.Value<string>("Type");

            // Type.GetType returns null for an unresolved name, which the next check turns into a
            // null result. Types outside the calling assembly and mscorlib need an
            // assembly-qualified name.
            var type = Type.GetType(typeStr);
            if (type == null || !typeof(BaseOverlayVM).IsAssignableFrom(type))
            {
                return null;
            }

            var paramsList = new List<object>();

            // Iterate through constructor parameters
            var ctors = type.GetConstructors();
            if (ctors.Length == 0)
            {
                return null;
            }

            var ctor = GetLongestParamList(ctors);
            var ownerID = json["OwnerID"]?.ToString();
            var names = ctor.GetParameters().Select(p => p.Name);
            // Parameter names not matched below add nothing, so the array fits the constructor
            // only when every parameter is among these names.
            foreach (var name in names)
            {
                switch (name.ToLower())
                {
                    case "id":
                        {
                            paramsList.Add(json["ID"].ToString());
                            break;
                        }
                    case "settings":
                        {
                            // Settings and timer are keyed per owner, falling back to key "1" when
                            // OwnerID is missing or empty.
                            paramsList.Add(ioc.GetInstance<ISettingsService>(string.IsNullOrEmpty(ownerID) ? "1" : ownerID));
                            break;
                        }
                    case "dispatcher":
                        {
                            paramsList.Add(ioc.GetInstance<IDispatcher>());
                            break;
                        }
                    case "timer":
                        {
                            paramsList.Add(ioc.GetInstance<IRecordingTimer>(string.IsNullOrEmpty(ownerID) ? "1" : ownerID));
                            break;
                        }
                    case "communicators":
                        {
                            paramsList.Add(ioc.GetInstance<IEnumerable<ICommunicator>>());
                            break;
                        }
                    case "matcherproperties":
                        {
                            var settingsDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\");
                            var matcherPath = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\MatcherProperties" + json["ID"].ToString() + ".xml");
                            // GetFullPath resolves any ".." first: ID "7" maps to
                            // Settings\MatcherProperties7.xml, while an ID climbing out of that
                            // folder makes the whole parse return null.
                            if (!matcherPath.StartsWith(settingsDir, StringComparison.OrdinalIgnoreCase))
                            {
                                return null;
                            }
                            ISettingsService set = new SubCXDoc(matcherPath, false);
                            paramsList.Add(set);
                            break;
                        }
                }
            }

            var vm = Activator.CreateInstance(type, paramsList.ToArray()) as BaseOverlayVM;
            vm.OwnerID = ownerID;

            // Goes through all properties and applies them
            var properties = json["Components"].Children<JObject>().SelectMany(j => j.Properties());
            // Gathers the properties of every component's runtime type; a JSON name matching
            // several of them is set on each, with case-sensitive matching.
            var props = vm?.Components?.SelectMany(c => c.GetType().GetProperties());

            foreach (var jProperty in properties)
            {
                var property = props?.Where(p => p.Name == jProperty.Name);

                if (property == null || property.Count() == 0)
                {
                    continue;
                }

                foreach (var prop in property)
                {
                    if (prop == null || !prop.CanWrite)
                    {
                        continue;
                    }

                    // Every value converts from its JSON text, so "12" becomes an int and "true" a
                    // bool; a type Convert cannot reach throws.
                    var newValue = Convert.ChangeType(jProperty.Value.ToString(), prop.PropertyType);
                    // ReflectedType is the type GetProperties was called on, so the value goes to
                    // the first component of that type.
                    prop.SetValue(vm.Components.Where(c => c.GetType() == prop.ReflectedType).First(), newValue);
                }
            }

            return vm;
        }

        /// <summary>
        /// Strict greater-than keeps the earliest constructor on a tie; an empty sequence gives
        /// null.
        /// </summary>
        private ConstructorInfo GetLongestParamList(IEnumerable<ConstructorInfo> ctors)
        {
            ConstructorInfo candidate = null;
            foreach (var ctor in ctors)
            {
                if (candidate == null || ctor.GetParameters().Length > candidate.GetParameters().Length)
                {
                    candidate = ctor;
                }
            }
            return candidate;
        }

    }
}
