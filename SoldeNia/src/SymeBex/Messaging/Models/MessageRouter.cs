/*
 * Routes messages. Add subscribes any item that raises messages and keeps any item that takes
 * them, and Remove undoes both. Route then hands each raised message, with its sender, to the
 * receivers kept at that moment. A lock guards the receiver list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SymeBex.Messaging.Interfaces;

namespace SymeBex.Messaging.Models
{
    /// <summary>
    /// Hands every message of each added notifier on to each added notifiable.
    /// </summary>
    public class MessageRouter : IMessageRouter
    {
        private static readonly Lazy<MessageRouter> instance = new(() => new MessageRouter());
        private readonly List<INotifiable> receivers = new();
        private readonly object sync = new();

        public static MessageRouter Instance => instance.Value;

        public void Add(object item)
        {
            if (item is INotifier notifier)
            {
                // Unsubscribing first means a notifier added twice is still routed only once.
                notifier.Notify -= Route;
                notifier.Notify += Route;
            }

            lock (sync)
            {
                if (item is INotifiable notifiable && !receivers.Contains(notifiable))
                    receivers.Add(notifiable);
            }
        }

        public void Remove(object item)
        {
            if (item is INotifier notifier)
                notifier.Notify -= Route;

            lock (sync)
            {
                if (item is INotifiable notifiable)
                    receivers.Remove(notifiable);
            }
        }

        private void Route(object sender, NotifyEventArgs e)
        {
            List<INotifiable> current;
            // The copy lets receivers be added or removed while the message is handed on, even
            // from within ReceiveNotification.
            lock (sync)
                current = receivers.ToList();

            foreach (var receiver in current)
                receiver.ReceiveNotification(sender, e);
        }
    }
}
