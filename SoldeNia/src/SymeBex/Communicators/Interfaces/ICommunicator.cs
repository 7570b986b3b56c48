using System;
using System.Threading.Tasks;
using SymeBex.Communicators.DataTypes;
using SymeBex.Messaging.Interfaces;

namespace SymeBex.Communicators.Interfaces
{
    /// <summary>
    /// Something that data can be sent to and that reports the data it receives.
    /// </summary>
    public interface ISenderReceiver<T>
    {
        event EventHandler<string> DataReceived;

        Task SendAsync(T data);
    }

    /// <summary>
    /// A communicator reached at an address of type <typeparamref name="TAddress"/>.
    /// </summary>
    public interface IMiniCommunicator<TAddress, TData, TReply> : ISenderReceiver<TData>, INotifier
    {
        event EventHandler<bool> IsConnectedChanged;

        TAddress Address { get; set; }

        bool IsConnected { get; }

        Task<bool> ConnectAsync();

        Task DisconnectAsync();

        Task<TReply> SendSyncAsync(TData data);
    }

    /// <summary>
    /// A connection (serial, TCP, UDP …) that sends and receives text.
    /// </summary>
    public interface ICommunicator : IMiniCommunicator<CommunicatorAddress, CommunicationData, string>, System.ComponentModel.INotifyPropertyChanged
    {
        event EventHandler<bool> IsSendingChanged;

        string Append { get; set; }

        bool IsSending { get; }

        Func<string, string> Output { get; set; }

        string Prepend { get; set; }

        string Status { get; }

        Task<bool> ConnectAsync(CommunicatorAddress address);
    }
}
