using System;
using System.Collections.Generic;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;

namespace SymeBex.Services
{
    /// <summary>
    /// Gathers the data of every source added into one feed: each message is raised as
    /// DataReceived and as a Data notification, with the source it came from as sender.
    /// </summary>
    public class DataRelayService : IContainer<ISenderReceiver<CommunicationData>>, INotifier
    {
        private readonly Dictionary<ISenderReceiver<CommunicationData>, EventHandler<string>> sources = new();

        public event EventHandler<string> DataReceived;

        public event EventHandler<NotifyEventArgs> Notify;

        /// <summary>
        /// A source already added is not added twice.
        /// </summary>
        public void Add(ISenderReceiver<CommunicationData> item)
        {
            if (item is null)
                return;

            EventHandler<string> handler = (_, data) => Relay(item, data);
            lock (sources)
            {
                if (sources.ContainsKey(item))
                    return;
                sources.Add(item, handler);
            }

            item.DataReceived += handler;
        }

        public void Remove(ISenderReceiver<CommunicationData> item)
        {
            if (item is null)
                return;

            EventHandler<string> handler;
            lock (sources)
            {
                if (!sources.Remove(item, out handler))
                    return;
            }

            item.DataReceived -= handler;
        }

        private void Relay(ISenderReceiver<CommunicationData> source, string data)
        {
            DataReceived?.Invoke(source, data);
            Notify?.Invoke(source, new NotifyEventArgs(data, MessageTypes.Data));
        }
    }
}
