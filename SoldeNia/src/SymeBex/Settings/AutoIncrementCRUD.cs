using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SoldeNia.Standard.Interfaces;

namespace SymeBex.Settings
{
    /// <summary>
    /// Keeps a list of objects in a JSON file, each under an Id given on Create: one more than the
    /// highest Id stored, starting at 1. Every change is written to the file at once.
    /// </summary>
    public class AutoIncrementCRUD<T> where T : IId
    {
        private readonly FileInfo file;
        private readonly object sync = new object();
        private List<T> items;

        /// <summary>
        /// Reads the file, making an empty one when it is missing; a file that is not a JSON list
        /// of T throws.
        /// </summary>
        public AutoIncrementCRUD(FileInfo file)
        {
            this.file = file ?? throw new ArgumentNullException(nameof(file));

            file.Refresh();
            if (file.Exists)
            {
                items = JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(file.FullName)) ?? new List<T>();
            }
            else
            {
                items = new List<T>();
                Save();
            }
        }

        /// <summary>
        /// Stores item under a new Id, which is set on it.
        /// </summary>
        public void Create(T item)
        {
            lock (sync)
            {
                item.Id = items.Any() ? items.Max(i => i.Id) + 1 : 1;
                items.Add(item);
                Save();
            }
        }

        public IEnumerable<T> ReadAll()
        {
            lock (sync)
            {
                return items.ToList();
            }
        }

        /// <summary>
        /// Stores item in place of the one with its Id; with no such one nothing changes.
        /// </summary>
        public void Update(T item)
        {
            lock (sync)
            {
                var index = items.FindIndex(i => i.Id == item.Id);
                if (index < 0)
                {
                    return;
                }

                items[index] = item;
                Save();
            }
        }

        /// <summary>
        /// Removes the item with the Id; with no such one nothing changes.
        /// </summary>
        public void Delete(int id)
        {
            lock (sync)
            {
                if (items.RemoveAll(i => i.Id == id) > 0)
                {
                    Save();
                }
            }
        }

        private void Save()
        {
            file.Directory?.Create();
            File.WriteAllText(file.FullName, JsonConvert.SerializeObject(items, Formatting.Indented));
        }
    }
}
