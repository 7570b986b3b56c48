/*
 * View model that forwards parsing to an inner IMatcher and republishes each match it reports. The
 * inner matcher's MatchUpdated sets LatestMatch, whose setter raises this object's MatchUpdated
 * only when the value changes, so a repeated identical match is reported once. CellsToMatch,
 * Format and HeaderToMatch carry the Savable attribute for the settings base class.
 */
using SoldeNia.Core.Desktop.Settings;
using SymeBex.Interfaces;
using SymeBex.Settings;
using SymeBex.Settings.Interfaces;
using System;
using System.Threading.Tasks;
using System.ComponentModel;

namespace SoldeNia.Core.Desktop.ViewModels
{
    public partial class MatcherVM : SavableObject, IMatcher, INotifyPropertyChanged
    {
        private readonly IMatcher matcher;
        private string cellsToMatch;
        private string headerToMatch;
        private string latestMatch;
        private int fileCaretPosition;
        private string format;

        /// <summary>
        /// With no inner matcher, no match events are received.
        /// </summary>
        public MatcherVM(IDispatcher dispatcher)
            : this(null, string.Empty, dispatcher)
        {
        }

        /// <summary>
        /// Takes each match of the inner matcher as LatestMatch. No settings service is given, so
        /// the Savable properties are kept under the id but not saved.
        /// </summary>
        public MatcherVM(IMatcher matcher, string id, IDispatcher dispatcher)
            : base(null, id, dispatcher)
        {
            this.matcher = matcher;
            if (matcher is not null)
                matcher.MatchUpdated += Matcher_MatchUpdated;
        }

        public event EventHandler<string> MatchUpdated;

        [Savable]
        public string CellsToMatch { get => cellsToMatch; set => Set(ref cellsToMatch, value); }
        public int FileCaretPosition { get => fileCaretPosition; set => Set(ref fileCaretPosition, value); }
        [Savable]
        public string Format { get => format; set => Set(ref format, value); }
        [Savable]
        public string HeaderToMatch { get => headerToMatch; set => Set(ref headerToMatch, value); }
        public string LatestMatch { get => latestMatch; private set { if (Set(ref latestMatch, value)) { MatchUpdated?.Invoke(this, latestMatch); } } }

        public string Parse(string data) { return matcher.Parse(data); }
        /// <summary>
        /// No result is returned here; matches the inner matcher reports reach callers through
        /// LatestMatch and MatchUpdated.
        /// </summary>
        public async Task ParseAsync(string data) { await matcher.ParseAsync(data); }

        private void Matcher_MatchUpdated(object s, string e)
        {
            LatestMatch = e;
        }
    }
}
