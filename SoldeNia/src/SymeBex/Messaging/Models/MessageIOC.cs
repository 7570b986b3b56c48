using System;
using System.Collections.Generic;

namespace SymeBex.Messaging.Models
{
    /// <summary>
    /// The program's list of message receivers: each receiver is kept with the kind of message it
    /// takes and the type it takes it as.
    /// </summary>
    public class MessageIOC
    {
        private static readonly Lazy<MessageIOC> instance = new(() => new MessageIOC());
        private readonly List<(MessageTypes MessageType, object Receiver, Type ReceiverType)> receivers = new();
        private readonly object sync = new();

        public static MessageIOC Instance => instance.Value;

        public void Add(MessageTypes messageType, object receiver, Type receiverType)
        {
            lock (sync)
                receivers.Add((messageType, receiver, receiverType));
        }
    }
}
