using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace SymeBex.Interfaces
{
    /// <summary>
    /// Picks the part of incoming text that matters and formats it.
    /// </summary>
    public interface IMatcher : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised with the formatted text of each match.
        /// </summary>
        event EventHandler<string> MatchUpdated;

        /// <summary>
        /// Returns the formatted match, or an empty string when the text does not match.
        /// </summary>
        string Parse(string data);

        Task ParseAsync(string data);
    }
}
