/*
 * Base for settings-backed view models. Properties marked Savable are written to an
 * ISettingsService one at a time on save and read back in bulk through SoldeNiaPropertySettings on
 * load. Each key is built from the SettingsID prefix, the property name or its SaveAsName, the ID
 * and the suffix, placed under an ID folder when nest is set. A null settings service makes load
 * and save do nothing, so the object still works as a plain observable model.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SymeBex.Interfaces;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;

namespace SoldeNia.Core.Desktop.Settings
{
    public class SavableObject : ObservableObject, ILoadable
    {
        protected readonly ISettingsService settings;
        private readonly IDispatcher dispatcher;
        /// <summary>
        /// When true, every key is placed under "{ID}\", grouping this object's values beneath its
        /// ID.
        /// </summary>
        private readonly bool nest;

        public SavableObject(ISettingsService settings, IDispatcher dispatcher, bool nest = false)
            : this(settings, string.Empty, dispatcher, nest)
        {
        }

        public SavableObject(ISettingsService settings, string id, IDispatcher dispatcher, bool nest = false)
            : this(settings, new SettingsID(id), dispatcher, nest)
        {
        }

        public SavableObject(ISettingsService settings, SettingsID id, IDispatcher dispatcher, bool nest = false)
        {
            this.settings = settings;
            SettingsID = id;
            this.dispatcher = dispatcher;
            this.nest = nest;
        }

        public string ID { get => SettingsID.ID; }

        public SettingsID SettingsID { get; set; }

        public virtual async Task LoadSettingsAsync(string path)
        {
            settings?.Open(path);
            // Runs after Open so the load reads from the newly opened path; with null settings
            // nothing is opened and the load returns without reading.
            await LoadSettingsAsync();
        }

        public virtual async Task LoadSettingsAsync()
        {
            await Task.Run(() => LoadSettings());
        }

        public virtual void SaveSettings()
        {
            // Go through all the properties and look for the ones with the savable attribute
            foreach (var p in GetType().GetProperties())
            {
                var attrib = p.GetCustomAttributes(true).OfType<Savable>().FirstOrDefault();

                if (attrib != null)
                {
                    // If the object has a savable atribute, then save the property.
                    this.Save(p.Name, p.GetValue(this));
                }
            }

        }

        protected void Save<T>(string propertyName, T value)
        {
            var attrib = GetType()
                .GetProperty(propertyName)
                .GetCustomAttributes(true)
                .OfType<Savable>()
                .FirstOrDefault();

            if (settings == null || attrib == null)
            {
                return;
            }

            // Example: nest true, ID "Cam1", empty Prefix and Suffix, property Format without
            // SaveAsName gives the key Cam1\FormatCam1.
            var name = !string.IsNullOrEmpty(attrib.SaveAsName) ? attrib.SaveAsName : propertyName;

            settings.Update(
                (nest ? $"{ID}\\" : string.Empty) + SettingsID.Prefix + name + SettingsID.ID + SettingsID.Suffix,
                value
            );
        }

        private void LoadSettings()
        {
            if (settings == null)
            {
                return;
            }

            // Get the setting values out
            SoldeNiaPropertySettings.LoadSettings(this, settings, dispatcher, nest ? $"{ID}\\" : string.Empty, SettingsID.ID);
        }
    }
}
