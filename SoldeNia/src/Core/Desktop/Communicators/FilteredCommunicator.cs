/*
 * Pairs a communicator with a matcher so that each string the communicator outputs is run through
 * the matcher's Parse. SetMatcherCmd picks an NMEA matcher or a general matcher according to the
 * MatcherType text, and keeps an existing matcher of the right kind. Matcher property changes keep
 * the stored NMEA definitions applied and relay the matcher's definition updates as
 * NmeaDefinitionChanged. The definitions list is stored here so it can be handed to any NMEA
 * matcher that is created or switched to later.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNia.Core.Desktop.Models;
using SymeBex.Attributes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Interfaces;
using SymeBex.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SoldeNia.Core.Desktop.Communicators
{
    public class FilteredCommunicator : ObservableObject
    {
        /// <summary>
        /// Last definitions given; used to build a new NMEA matcher and reapplied whenever the NMEA
        /// matcher reports a property change.
        /// </summary>
        private IEnumerable<NmeaDefinition> defs;
        private IMatcher matcher;
        private RelayCommand setMatcherCmd;
        private string matcherType = "Custom";
        /// <summary>
        /// The NMEA matcher whose DefinitionUpdated is already relayed, kept so the same instance
        /// is not subscribed a second time.
        /// </summary>
        private NmeaMatcher subscribedNmea;

        [JsonProperty]
        public ICommunicator Communicator { get; private set; }
        [PrimaryKey]
        public int Id { get; set; }
        [JsonProperty]
        public IMatcher Matcher
        {
            get => matcher;
            private set => Set(ref matcher, value);
        }
        public string MatcherType { get => matcherType; set => Set(ref matcherType, value); }
        [JsonIgnore]
        public RelayCommand SetMatcherCmd
        {
            get => setMatcherCmd ?? (setMatcherCmd = new RelayCommand(() =>
            {
                // This is a substring test, so any type text that contains "NMEA" selects the NMEA
                // matcher, and every other text selects the general matcher.
                if (MatcherType.Contains("NMEA"))
                {
                    if (Matcher is not NmeaMatcher)
                    {
                        Matcher = new NmeaMatcher(defs);
                    }
                }
                else
                {
                    if (Matcher is not SymeBex.Matcher)
                        Matcher = new SymeBex.Matcher();
                }
                // The delegate reads Matcher on each call rather than capturing it, so later
                // matcher swaps take effect; assigning it replaces any Output set on the
                // communicator in the meantime.
                Communicator.Output = s =>
                {
                    return Matcher.Parse(s);
                };
            }));
        }

        public FilteredCommunicator(ICommunicator communicator, IMatcher matcher, IEnumerable<NmeaDefinition> defs, int id)
        {
            Communicator = communicator;
            this.defs = defs;
            Id = id;
            matcher.PropertyChanged += Matcher_PropertyChanged;
            Matcher = matcher;
            Communicator.Output = s =>
            {
                return Matcher.Parse(s);
            };
        }

        private void Matcher_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change reported by an NMEA matcher forces MatcherType to "NMEA", so the type text
            // follows the matcher actually in use.
            if (Matcher is NmeaMatcher)
                MatcherType = "NMEA";
            if (MatcherType.Contains("NMEA") && Matcher is NmeaMatcher nmea)
            {
                if (defs is not null) SetDefs(defs);
                // The reference check stops repeated property changes on the same matcher from
                // stacking up extra DefinitionUpdated handlers.
                if (!ReferenceEquals(nmea, subscribedNmea))
                {
                    subscribedNmea = nmea;
                    nmea.DefinitionUpdated += (_, e) => NmeaDefinitionChanged?.Invoke(this, e);
                }
            }
            MatcherChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetDefs(IEnumerable<NmeaDefinition> defs)
        {
            this.defs = defs;
            // The definitions are stored even when no NMEA matcher is active, so a later switch to
            // NMEA builds its matcher with them.
            if (MatcherType.Contains("NMEA") && Matcher is NmeaMatcher && defs is not null)
            {
                (Matcher as NmeaMatcher).SetDefs(defs);
            }
        }

        public override string ToString()
        {
            return Communicator.ToString();
        }

        public event EventHandler MatcherChanged;
        public event EventHandler<NmeaDefinition> NmeaDefinitionChanged;
    }
}
