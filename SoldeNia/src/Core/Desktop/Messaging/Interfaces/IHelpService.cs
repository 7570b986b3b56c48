using SoldeNia.Core.Desktop.EventArgsLibrary;

using GalaSoft.MvvmLight.CommandWpf;

using SymeBex.Settings.Interfaces;
using System;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Messaging.Interfaces
{
    /// <summary>
    /// Supplies contextual help text that is looked up by entry name from settings.
    /// </summary>
    public interface IHelpService
    {
        RelayCommand<string> GetHelpCmd { get; }
        string Help { get; }

        /// <summary>
        /// Event that is raised when the help source has changed
        /// </summary>
        event EventHandler<HelpEventArgs> SourceChanged;

        /// <summary>
        /// Loads help entries from the settings service into the help repository.
        /// </summary>
        void AddToRepository(ISettingsService settings);

        Task AddToRepositoryAsync(ISettingsService settings);

        /// <summary>
        /// Gets contextual help from the settings service based on a time
        /// </summary>
        /// <param name="entry">The name of the time entry to retrieve context for</param>
        void GetHelp(string entry);
    }
}
