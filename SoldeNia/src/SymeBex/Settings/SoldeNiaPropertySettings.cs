using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using SymeBex.Interfaces;
using SymeBex.Settings.Interfaces;

namespace SymeBex.Settings
{
    /// <summary>
    /// Reads kept values back into the properties of an object that are marked Savable. Each value
    /// is looked up under prefix + (SaveAsName or the property's name) + id, the name the savers
    /// write it under.
    /// </summary>
    public static class SoldeNiaPropertySettings
    {
        /// <summary>
        /// A property with no kept value, or a value that does not read as the property's type, is
        /// left as it is. Properties are set through the dispatcher, as bindings may watch them.
        /// </summary>
        public static void LoadSettings(object target, ISettingsService settings, IDispatcher dispatcher, string prefix = "", string id = "")
        {
            if (target == null || settings == null)
            {
                return;
            }

            foreach (var property in target.GetType().GetProperties())
            {
                var attrib = property.GetCustomAttributes(true).OfType<Savable>().FirstOrDefault();
                var setter = property.GetSetMethod(true);
                if (attrib == null || setter == null)
                {
                    continue;
                }

                var name = !string.IsNullOrEmpty(attrib.SaveAsName) ? attrib.SaveAsName : property.Name;
                if (!settings.TryLoad(prefix + name + id, out string text)
                    || !SettingText.TryFromText(text, property.PropertyType, out var value))
                {
                    continue;
                }

                if (dispatcher == null)
                {
                    property.SetValue(target, value);
                }
                else
                {
                    dispatcher.Invoke(() => property.SetValue(target, value));
                }
            }
        }

        public static Task LoadSettingsAsync(object target, ISettingsService settings, IDispatcher dispatcher, string prefix = "", string id = "")
        {
            return Task.Run(() => LoadSettings(target, settings, dispatcher, prefix, id));
        }
    }
}
