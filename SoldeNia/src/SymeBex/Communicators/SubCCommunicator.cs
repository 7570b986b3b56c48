using System;
using System.Net;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Messaging.Models;

namespace SymeBex.Communicators
{
    /// <summary>
    /// What the TCP, UDP and serial links share: the address, the text put around each message
    /// sent, the Output applied to each message received, the connected and sending state, and
    /// the events that report them. A link only opens, closes and writes.
    /// </summary>
    public abstract class SubCCommunicator : ObservableObject, ICommunicator
    {
        private CommunicatorAddress address;
        private bool isConnected;
        private bool isSending;
        private TaskCompletionSource<string> reply;
        private string status = "Disconnected";

        public event EventHandler<string> DataReceived;

        public event EventHandler<bool> IsConnectedChanged;

        public event EventHandler<bool> IsSendingChanged;

        public event EventHandler<NotifyEventArgs> Notify;

        public CommunicatorAddress Address { get => address; set => Set(ref address, value); }

        public string Append { get; set; } = string.Empty;

        public bool IsConnected
        {
            get => isConnected;
            protected set
            {
                if (Set(ref isConnected, value))
                    IsConnectedChanged?.Invoke(this, value);
            }
        }

        public bool IsSending
        {
            get => isSending;
            protected set
            {
                if (Set(ref isSending, value))
                    IsSendingChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Applied to every message received before it is raised; a message that it turns into an
        /// empty string is not raised.
        /// </summary>
        public Func<string, string> Output { get; set; } = s => s;

        public string Prepend { get; set; } = string.Empty;

        public string Status { get => status; protected set => Set(ref status, value); }

        /// <summary>
        /// How long SendSyncAsync waits for a reply.
        /// </summary>
        protected virtual TimeSpan ReplyTimeout => TimeSpan.FromSeconds(5);

        public abstract Task<bool> ConnectAsync();

        public Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            Address = address;
            return ConnectAsync();
        }

        public abstract Task DisconnectAsync();

        /// <summary>
        /// Sends Prepend, the data and Append as one message. Nothing is sent while disconnected;
        /// a failed write is reported through Notify.
        /// </summary>
        public async Task SendAsync(CommunicationData data)
        {
            if (data is null || !IsConnected)
                return;

            IsSending = true;
            try
            {
                await WriteAsync($"{Prepend}{data}{Append}");
            }
            catch (Exception ex)
            {
                OnNotify($"{this}: {ex.Message}", MessageTypes.Error);
            }
            finally
            {
                IsSending = false;
            }
        }

        /// <summary>
        /// Sends the data and returns the next message received, or an empty string when none
        /// comes within the reply timeout.
        /// </summary>
        public async Task<string> SendSyncAsync(CommunicationData data)
        {
            var pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            reply = pending;
            await SendAsync(data);
            var done = await Task.WhenAny(pending.Task, Task.Delay(ReplyTimeout));
            reply = null;
            return done == pending.Task ? pending.Task.Result : string.Empty;
        }

        /// <summary>
        /// Reads an IP address and port from an address: an EthernetAddress as it is, any other
        /// from its "Address" and "Port" values. Null when either is missing or not valid.
        /// </summary>
        protected static IPEndPoint GetEndPoint(CommunicatorAddress address)
        {
            if (address is EthernetAddress ethernet)
                return ethernet.Address is null ? null : new IPEndPoint(ethernet.Address, ethernet.Port);

            if (address is not null &&
                address.TryGetValue("Address", out var ip) && IPAddress.TryParse(ip, out var ipAddress) &&
                address.TryGetValue("Port", out var port) && int.TryParse(port, out var portNumber))
                return new IPEndPoint(ipAddress, portNumber);

            return null;
        }

        protected void OnNotify(string message, MessageTypes messageType = MessageTypes.Devices)
        {
            Notify?.Invoke(this, new NotifyEventArgs(message, messageType));
        }

        /// <summary>
        /// Passes a received message through Output and raises it; a SendSyncAsync waiting for a
        /// reply gets it too.
        /// </summary>
        protected void OnReceived(string text)
        {
            var output = Output is null ? text : Output(text);
            reply?.TrySetResult(output);
            if (!string.IsNullOrEmpty(output))
                DataReceived?.Invoke(this, output);
        }

        protected abstract Task WriteAsync(string text);
    }
}
