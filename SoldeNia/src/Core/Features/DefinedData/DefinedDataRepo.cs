using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Services;

namespace SoldeNia.Core.Features.DefinedData
{
    /// <summary>
    /// Keeps the latest named value of every definition for each data source that the relay
    /// service carries, and raises DataUpdated with the source as sender each time a source brings
    /// defined values.
    /// </summary>
    public class DefinedDataRepo
    {
        private readonly DataDefiningService definingService;

        public DefinedDataRepo(DataRelayService relayService, DataDefiningService definingService)
        {
            this.definingService = definingService;
            relayService.DataReceived += RelayService_DataReceived;
        }

        public event EventHandler<Dictionary<string, string>> DataUpdated;

        /// <summary>
        /// The latest values of all sources in one set; where two sources define the same name,
        /// either value may be the one given.
        /// </summary>
        public Dictionary<string, string> CombinedData
        {
            get
            {
                var combined = new Dictionary<string, string>();
                foreach (var set in Data.Values)
                {
                    foreach (var value in set.GetData())
                    {
                        combined[value.Key] = value.Value;
                    }
                }
                return combined;
            }
        }

        public ConcurrentDictionary<ISenderReceiver<CommunicationData>, DefinedDataSet> Data { get; } = new ConcurrentDictionary<ISenderReceiver<CommunicationData>, DefinedDataSet>();

        /// <summary>
        /// Data that no definition names changes nothing and raises nothing.
        /// </summary>
        private void RelayService_DataReceived(object sender, string e)
        {
            var defined = definingService.Define(e);
            if (defined.Count == 0 || sender is not ISenderReceiver<CommunicationData> source)
            {
                return;
            }

            Data.GetOrAdd(source, _ => new DefinedDataSet()).Update(defined);
            DataUpdated?.Invoke(source, defined);
        }
    }

    /// <summary>
    /// The latest named values of one data source.
    /// </summary>
    public class DefinedDataSet
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>
        /// A copy, so the caller may keep it while new values come in.
        /// </summary>
        public Dictionary<string, string> GetData()
        {
            lock (values)
            {
                return new Dictionary<string, string>(values);
            }
        }

        public void Update(Dictionary<string, string> newValues)
        {
            lock (values)
            {
                foreach (var value in newValues)
                {
                    values[value.Key] = value.Value;
                }
            }
        }
    }
}
