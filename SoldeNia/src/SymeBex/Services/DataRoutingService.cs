using System;
using System.Collections.Generic;
using System.Linq;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;

namespace SymeBex.Services
{
    /// <summary>
    /// Sends the data of a relay on to destinations: each destination gets the data of the source
    /// it was added with, or all of the relay's data when it was added with none.
    /// </summary>
    public class DataRoutingService
    {
        private readonly Dictionary<ISenderReceiver<CommunicationData>, ISenderReceiver<CommunicationData>> routes = new();

        public DataRoutingService(DataRelayService relay)
        {
            relay.DataReceived += Relay_DataReceived;
        }

        /// <summary>
        /// Adding a destination again replaces its source.
        /// </summary>
        public void Add(ISenderReceiver<CommunicationData> destination, ISenderReceiver<CommunicationData> source)
        {
            if (destination is null)
                return;
            lock (routes)
                routes[destination] = source;
        }

        public void Remove(ISenderReceiver<CommunicationData> destination)
        {
            if (destination is null)
                return;
            lock (routes)
                routes.Remove(destination);
        }

        /// <summary>
        /// A destination that fails to send is skipped; the others still get the data.
        /// </summary>
        private async void Relay_DataReceived(object sender, string data)
        {
            ISenderReceiver<CommunicationData>[] destinations;
            lock (routes)
                destinations = routes.Where(r => r.Value is null || ReferenceEquals(r.Value, sender)).Select(r => r.Key).ToArray();

            foreach (var destination in destinations)
            {
                try
                {
                    await destination.SendAsync(data);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
