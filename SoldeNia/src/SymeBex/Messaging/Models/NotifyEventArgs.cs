using System;

namespace SymeBex.Messaging.Models
{
    /// <summary>
    /// A message and its kind, raised by an <see cref="Interfaces.INotifier"/>.
    /// </summary>
    public class NotifyEventArgs : EventArgs
    {
        public NotifyEventArgs(string message, MessageTypes messageType = MessageTypes.Information)
        {
            Message = message;
            MessageType = messageType;
        }

        /// <summary>
        /// A message that carries an object, such as the help text of HelpEventArgs: Message is its
        /// text form and Content the object itself.
        /// </summary>
        public NotifyEventArgs(object content, MessageTypes messageType)
        {
            Content = content;
            Message = content?.ToString();
            MessageType = messageType;
        }

        /// <summary>
        /// A message meant for receivers of one type, such as a layout that one overlay view model
        /// queues for the others.
        /// </summary>
        public NotifyEventArgs(string message, MessageTypes messageType, Type receiverType) : this(message, messageType)
        {
            ReceiverType = receiverType;
        }

        public string Message { get; }

        public object Content { get; }

        public MessageTypes MessageType { get; }

        public Type ReceiverType { get; }

        public override string ToString() => Message;
    }
}
