/*
 * Presents a SubCUDPListener through the ICommunicator interface as a receive-only endpoint.
 * ConnectAsync builds a listener on Port, subscribes to its data event and starts it. Each message
 * the listener delivers is raised both as DataReceived and as a Receive notification, with the
 * sender's endpoint discarded. DisconnectAsync stops and detaches the current listener.
 */
using SoldeNia.Core.Communicators;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

using Newtonsoft.Json;

using SymeBex.Communicators;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Models;

using System.Net;
using System;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Communicators
{
    public class SubCUDPBroadcastListener : ObservableObject, IDisposable, ICommunicator
    {
        private RelayCommand connectCmd;
        private RelayCommand disconnectCmd;
        private bool isConnected;
        private int port;
        private SubCUDPListener udpListener;

        [JsonConstructor()]
        public SubCUDPBroadcastListener()
        {
            // The default Address holds the IPv4 limited broadcast address under the "Address"
            // key; JSON deserialization can replace it through the public setter.
            Address = new CommunicatorAddress() { { "Address", "255.255.255.255" } };
        }

        public event EventHandler<string> DataReceived;

        public event EventHandler<bool> IsConnectedChanged;

        public event EventHandler<bool> IsSendingChanged;

        public event EventHandler<NotifyEventArgs> Notify;

        public CommunicatorAddress Address { get; set; }

        public string Append { get; set; }

        [JsonIgnore]
        public RelayCommand ConnectCmd
        {
            get
            {
                return connectCmd ??
                    (connectCmd = new RelayCommand(async () =>
                    {
                        await ConnectAsync();
                    }, () => !IsConnected));
            }
        }

        [JsonIgnore]
        public RelayCommand DisconnectCmd
        {
            get
            {
                return disconnectCmd ??
                    (disconnectCmd = new RelayCommand(async () =>
                    {
                        await DisconnectAsync();
                    }, () => IsConnected));
            }
        }

        [JsonIgnore]
        public bool IsConnected
        {
            get => isConnected;
            private set
            {
                if (Set(ref isConnected, value))
                {
                    IsConnectedChanged?.Invoke(this, value);
                }
            }
        }

        public bool IsSending => false;

        public Func<string, string> Output { get; set; }

        public int Port
        {
            get => port;
            set => Set(ref port, value);
        }

        public string Prepend { get; set; }
        public string Status { get; private set; }

        public async Task<bool> ConnectAsync()
        {
            // A port of zero or below fails at once without creating a listener, so Port must be
            // set before connecting.
            if (Port <= 0)
                return false;

            try
            {
                // Any exception thrown while creating, subscribing or starting the listener is
                // caught here and reported as false.
                udpListener = new SubCUDPListener(Port);
                udpListener.DataReceived += UpdListener_DataReceived;
                udpListener.StartAsync();
                IsConnected = true;
                IsConnectedChanged?.Invoke(this, true);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The address argument is not used; this overload behaves like ConnectAsync() and listens
        /// on Port.
        /// </summary>
        public async Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            return await ConnectAsync();
        }

        public async Task DisconnectAsync()
        {
            // If no listener was ever created, this returns without touching IsConnected; a
            // stopped listener stays referenced until the next ConnectAsync replaces it.
            if (udpListener == null)
                return;

            udpListener.Stop();
            udpListener.DataReceived -= UpdListener_DataReceived;
            IsConnected = false;
            IsConnectedChanged?.Invoke(this, false);
        }

        public void Dispose()
        {
            if (udpListener == null)
                return;

            // Only detaches the data handler from the current listener.
            udpListener.DataReceived -= UpdListener_DataReceived;
        }

        /// <summary>
        /// Sending is not supported: SendAsync completes at once and SendSyncAsync returns an empty
        /// string, whatever the data.
        /// </summary>
        public Task SendAsync(CommunicationData data)
        {
            return Task.CompletedTask;
        }

        public async Task<string> SendSyncAsync(CommunicationData data)
        {
            return string.Empty;
        }

        public override string ToString()
        {
            return $"UDP Broadcast @ {Port}";
        }

        /// <summary>
        /// The listener, not this object, is passed on as sender.
        /// </summary>
        private void UpdListener_DataReceived(object sender, (IPEndPoint endpoint, string message) e)
        {
            DataReceived?.Invoke(sender, e.message);
            Notify?.Invoke(sender, new NotifyEventArgs(e.message, MessageTypes.Receive));
        }
    }
}
