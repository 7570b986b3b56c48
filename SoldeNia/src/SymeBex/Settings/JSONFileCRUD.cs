using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SoldeNia.Standard.Converters;
using SoldeNia.Standard.Interfaces;
using SymeBex.Attributes;

namespace SymeBex.Settings
{
    /// <summary>
    /// Keeps objects in one JSON file, grouped by the full name of their type. Objects of a type
    /// are told apart by their [PrimaryKey] property; a type without one keeps a single object.
    /// Values whose type differs from the declared one carry their type name, written and read
    /// through the binder when one is given; folders are kept as their full path.
    /// </summary>
    public class JSONFileCRUD : ICRUD
    {
        private readonly FileInfo file;
        private readonly JsonSerializer serializer;
        private readonly object sync = new object();
        private JObject store = new JObject();

        public JSONFileCRUD(FileInfo file)
            : this(file, null)
        {
        }

        public JSONFileCRUD(FileInfo file, ISerializationBinder binder)
        {
            this.file = file ?? throw new ArgumentNullException(nameof(file));

            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.Indented,
                Converters = { new DirectoryInfoJsonConverter() }
            };
            if (binder != null)
            {
                settings.SerializationBinder = binder;
            }

            serializer = JsonSerializer.Create(settings);
        }

        /// <summary>
        /// Reads the file; a missing file gives an empty store, a file that is not a JSON object
        /// throws.
        /// </summary>
        public void Load()
        {
            lock (sync)
            {
                file.Refresh();
                store = file.Exists ? JObject.Parse(File.ReadAllText(file.FullName)) : new JObject();
            }
        }

        /// <summary>
        /// The stored object of type with item's primary key, read as type; null when there is
        /// none.
        /// </summary>
        public object Read(object item, Type type)
        {
            lock (sync)
            {
                var stored = Find(type, item, out _);
                return stored?.ToObject(type, serializer);
            }
        }

        public IEnumerable<T> ReadAll<T>()
        {
            lock (sync)
            {
                if (store[typeof(T).FullName] is not JArray entries)
                {
                    return Enumerable.Empty<T>();
                }

                return entries.Select(e => e.ToObject<T>(serializer)).ToList();
            }
        }

        public void Update(object item)
        {
            UpdateRange(new[] { item });
        }

        /// <summary>
        /// Stores each item in place of the stored one of its type and key, then writes the file
        /// once.
        /// </summary>
        public void UpdateRange(IEnumerable<object> items)
        {
            lock (sync)
            {
                foreach (var item in items)
                {
                    var type = item.GetType();
                    var entry = JToken.FromObject(item, serializer);
                    var stored = Find(type, item, out var entries);
                    if (stored is null)
                    {
                        entries.Add(entry);
                    }
                    else
                    {
                        stored.Replace(entry);
                    }
                }

                Save();
            }
        }

        public void Delete(object item)
        {
            lock (sync)
            {
                var stored = Find(item.GetType(), item, out _);
                if (stored is null)
                {
                    return;
                }

                stored.Remove();
                Save();
            }
        }

        private static PropertyInfo GetPrimaryKey(Type type)
        {
            return type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<PrimaryKeyAttribute>() != null);
        }

        /// <summary>
        /// The stored entry of type matching item's key, and the list of type's entries, made when
        /// the type has none yet.
        /// </summary>
        private JToken Find(Type type, object item, out JArray entries)
        {
            if (store[type.FullName] is not JArray list)
            {
                list = new JArray();
                store[type.FullName] = list;
            }

            entries = list;
            var key = GetPrimaryKey(type);
            if (key is null)
            {
                return list.FirstOrDefault();
            }

            var value = key.GetValue(item);
            var keyToken = value is null ? JValue.CreateNull() : JToken.FromObject(value, serializer);
            return list.FirstOrDefault(e => JToken.DeepEquals(e[key.Name], keyToken));
        }

        private void Save()
        {
            file.Directory?.Create();
            File.WriteAllText(file.FullName, store.ToString(serializer.Formatting));
        }
    }
}
