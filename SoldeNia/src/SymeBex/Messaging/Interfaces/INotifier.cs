using System;
using SymeBex.Messaging.Models;

namespace SymeBex.Messaging.Interfaces
{
    /// <summary>
    /// Raises messages for whoever listens, the <see cref="MessageRouter"/> among them.
    /// </summary>
    public interface INotifier
    {
        event EventHandler<NotifyEventArgs> Notify;
    }

    /// <summary>
    /// Receives the messages that the <see cref="MessageRouter"/> hands on.
    /// </summary>
    public interface INotifiable
    {
        void ReceiveNotification(object sender, NotifyEventArgs e);
    }

    public interface IMessageRouter
    {
        void Add(object item);

        void Remove(object item);
    }
}
