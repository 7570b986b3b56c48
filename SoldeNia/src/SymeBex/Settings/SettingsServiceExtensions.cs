using SymeBex.Settings.Interfaces;

namespace SymeBex.Settings
{
    public static class SettingsServiceExtensions
    {
        /// <summary>
        /// Like TryLoad with out, but a missing entry leaves value as it was.
        /// </summary>
        public static bool TryLoad<T>(this ISettingsService settings, string name, ref T value)
        {
            if (!settings.TryLoad(name, out T loaded))
            {
                return false;
            }

            value = loaded;
            return true;
        }
    }
}
