using System.Collections.Generic;

namespace SymeBex.Settings.Interfaces
{
    /// <summary>
    /// A store of named settings. A name may hold backslashes ("Overlay1\IsEnabled"): each part is
    /// one level below the one before.
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// Switches the store to the given file, reading what it already holds.
        /// </summary>
        void Open(string fileName);

        /// <summary>
        /// Sets the value kept under name, adding the entry if it is not there yet.
        /// </summary>
        void Update(string name, object value);

        /// <summary>
        /// Removes the entry under name with all the entries below it; a missing name does nothing.
        /// </summary>
        void Remove(string name);

        /// <summary>
        /// The entries one level below the entry called parent, in the order they are kept.
        /// </summary>
        IEnumerable<SettingNode> LoadAll(string parent);

        /// <summary>
        /// Reads the value under name as a T; false, with value at its default, when there is no
        /// such entry.
        /// </summary>
        bool TryLoad<T>(string name, out T value);

        /// <summary>
        /// The value kept for the named property of owner, or default(T) when none is kept.
        /// </summary>
        T GetValue<T>(object owner, string propertyName);

        void SetValue<T>(object owner, string propertyName, T value);
    }
}
