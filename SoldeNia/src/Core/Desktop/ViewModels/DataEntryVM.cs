/*
 * View model that pairs a raw data entry with the NMEA definition whose Header equals the first
 * comma-separated field of the entry's data. Assigning a different Entry repeats the lookup on a
 * background task and then raises change notifications for Header and Fields.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System;
using System.Linq;
using GalaSoft.MvvmLight;
using SoldeNia.Standard.SoldeNiaPresenter.Models;
using SymeBex.Models;

namespace SoldeNia.Core.Desktop.ViewModels
{
    public static class DataEntryHelpers
    {
        public static string GetHeader(this DataEntry entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            // Example: Data "$GPGGA,123519,4807.038" gives "$GPGGA"; null Data or a null entry
            // gives an empty string.
            return entry.Data?.Split(',')?.FirstOrDefault() ?? string.Empty;
        }
    }

    public class DataEntryVM : ObservableObject
    {
        public ObservableCollection<NmeaField> Fields { get; } = new ObservableCollection<NmeaField>();
        private readonly IEnumerable<NmeaDefinition> definitions;
        private NmeaDefinition definition;
        private DataEntry entry;

        public DataEntryVM(IEnumerable<NmeaDefinition> definitions) : this(definitions, null)
        {
        }

        public DataEntryVM(IEnumerable<NmeaDefinition> definitions, DataEntry entry)
        {
            this.definitions = definitions;
            this.entry = entry;
            EntryUpdated();
        }

        public event EventHandler FieldNamesUpdated;

        public NmeaDefinition Definition { get => definition; set => Set(ref definition, value); }
        /// <summary>
        /// Only a changed value triggers the lookup, and it runs through Task.Run, so Definition
        /// and the notifications arrive after the setter returns.
        /// </summary>
        public DataEntry Entry { get => entry; set { if (Set(ref entry, value)) { Task.Run(() => EntryUpdated()); } } }

        public string Header { get => entry.GetHeader(); }

        private void EntryUpdated()
        {
            if (entry == null)
            {
                return;
            }

            // Without a matching Header, Definition becomes null.
            Definition = definitions.FirstOrDefault(d => d.Header == Header);

            RaisePropertyChanged(nameof(Header));
            RaisePropertyChanged(nameof(Fields));
        }

        private void NewField_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NmeaField.Name))
            {
                FieldNamesUpdated?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
