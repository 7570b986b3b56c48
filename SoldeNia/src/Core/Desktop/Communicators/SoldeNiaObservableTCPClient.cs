using SymeBex.Communicators;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Models;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

using Microsoft.Win32;

using System.Net;
using System;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Communicators
{
    /// <summary>
    /// The bAC client
    /// </summary>
    /// <seealso cref="GalaSoft.MvvmLight.ObservableObject" />
    [System.Reflection.Obfuscation(Exclude = true)]
    public class SoldeNiaObservableTCPClient : ObservableObject, ICommunicator
    {
        /// <summary>
        /// The client
        /// </summary>
        private readonly SymeBex.Communicators.SubCTCPClient client;

        /// <summary>
        /// Starts empty so an unset value adds nothing to outgoing messages.
        /// </summary>
        private string append = string.Empty;

        private RelayCommand connectCmd;

        private RelayCommand disconnectCmd;

        private string ip;

        private bool isConnected;

        private bool isSending;

        /// <summary>
        /// Identity by default, so received text passes through unchanged.
        /// </summary>
        private Func<string, string> output = s => s;

        private int port;

        private string prepend = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="SoldeNiaObservableTCPClient"/> class.
        /// </summary>
        public SoldeNiaObservableTCPClient()
        {
            // Client events are re-raised with this wrapper as sender.
            client = new SymeBex.Communicators.SubCTCPClient();

            // Mirrors client state into bindable properties, which raise this class's own events.
            client.IsConnectedChanged += (s, e) => { IsConnected = e; };
            client.IsSendingChanged += (s, e) => IsSending = e;
            client.DataReceived += (s, e) => DataReceived?.Invoke(this, e);
            client.Notify += (s, e) => Notify?.Invoke(this, e);
        }

        /// <summary>
        /// Is called when [data received].
        /// </summary>
        public event EventHandler<string> DataReceived;

        /// <summary>
        /// Event fired when the running status has changed
        /// </summary>
        public event EventHandler<bool> IsConnectedChanged;

        public event EventHandler<bool> IsSendingChanged;

        /// <summary>
        /// Is called when [notify].
        /// </summary>
        public event EventHandler<NotifyEventArgs> Notify;

        /// <summary>
        /// Gets or sets the address
        /// </summary>
        /// <value>
        /// The address
        /// </value>
        public CommunicatorAddress Address
        {
            get => client.Address;
            set
            {
                // Compares by reference unless CommunicatorAddress overloads the operator.
                if (client.Address != value)
                {
                    client.Address = value;

                    // A notification is raised only when the address actually changes.
                    RaisePropertyChanged("Address");
                }
            }
        }

        /// <summary>
        /// Gets or sets a string to append to the message.
        /// </summary>
        /// <value>
        /// The prepend.
        /// </value>
        public string Append { get => append; set { if (append != value) { append = value; client.Append = value; } } }

        /// <summary>
        /// Gets the connect CMD.
        /// </summary>
        /// <value>
        /// The connect CMD.
        /// </value>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public RelayCommand ConnectCmd
        {
            get
            {
                return connectCmd ??
                    (connectCmd = new RelayCommand(async () =>
                    {
                        // An IP that fails to parse skips the connect silently, with no error or
                        // notification.
                        if (IPAddress.TryParse(IP, out IPAddress addr))
                        {
                            // The address is rebuilt from IP and Port on every connect, so those
                            // two are the source of truth.
                            Address = new EthernetAddress(addr, Port);

                            await ConnectAsync();
                        }
                    }, () => !IsConnected));
            }
        }

        /// <summary>
        /// Gets the disconnect CMD.
        /// </summary>
        /// <value>
        /// The disconnect CMD.
        /// </value>
        [Newtonsoft.Json.JsonIgnoreAttribute]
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

        /// <summary>
        /// Stored here only; it reaches the client through Address when ConnectCmd runs.
        /// </summary>
        public string IP
        {
            get => ip;
            set => Set(ref ip, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="SoldeNiaObservableTCPClient"/> is running.
        /// </summary>
        /// <value>
        ///   <c>true</c> if running; otherwise, <c>false</c>.
        /// </value>
        public bool IsConnected
        {
            get => isConnected;
            private set
            {
                // The event fires only on an actual change.
                if (Set(ref isConnected, value))
                {
                    IsConnectedChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is sending.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is sending; otherwise, <c>false</c>.
        /// </value>
        public bool IsSending
        {
            get => isSending;
            private set
            {
                if (Set(ref isSending, value))
                {
                    IsSendingChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the output function for manipulation of the received
        /// data before insertion into the ReceivedData property.
        /// </summary>
        /// <value>
        /// The output function.
        /// </value>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public Func<string, string> Output { get => output; set { output = value; client.Output = value; } }

        /// <summary>
        /// Stored here only; it reaches the client through Address when ConnectCmd runs.
        /// </summary>
        public int Port
        {
            get => port;
            set => Set(ref port, value);
        }

        /// <summary>
        /// Gets or sets a string to prepend to the message.
        /// </summary>
        /// <value>
        /// The prepend.
        /// </value>
        public string Prepend { get => prepend; set { if (prepend != value) { prepend = value; client.Prepend = value; } } }

        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public string Status => client.Status;

        /// <summary>
        /// Connects to the stream asynchronously
        /// </summary>
        /// <returns>True on a successful connection</returns>
        public Task<bool> ConnectAsync()
        {
            return client?.ConnectAsync();
        }

        /// <summary>
        /// Connects to the given address rather than the stored Address property.
        /// </summary>
        public Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            return client?.ConnectAsync(address);
        }

        /// <summary>
        /// Disconnects asynchronously from the stream
        /// </summary>
        /// <returns>A Task.</returns>
        public Task DisconnectAsync()
        {
            return client?.DisconnectAsync();
        }

        /// <summary>
        /// Sends the asynchronous.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>A task.</returns>
        public Task SendAsync(CommunicationData data)
        {
            return client?.SendAsync(data);
        }

        /// <summary>
        /// Sends the synchronous asynchronous.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>A Task&lt;System.String&gt;.</returns>
        public Task<string> SendSyncAsync(CommunicationData data)
        {
            return client?.SendSyncAsync(data);
        }

        public override string ToString()
        {
            // Shows the IP and Port as entered, which may differ from the client's current
            // address.
            return $"TCP Client {IP} @ {Port}";
        }
    }
}
