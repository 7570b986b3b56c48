using Microsoft.Win32;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

using SymeBex.Communicators;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Communicators
{
    /// <summary>
    /// The bAC client
    /// </summary>
    /// <seealso cref="GalaSoft.MvvmLight.ObservableObject" />
    [System.Reflection.Obfuscation(Exclude = true)]
    public class SoldeNiaObservableSerial : ObservableObject, ICommunicator
    {
        /// <summary>
        /// The client
        /// </summary>
        protected readonly SoldeNiaSerial client;

        /// <summary>
        /// Kept alongside client.Append so the getter can return the value without reading the
        /// client.
        /// </summary>
        private SerialAppender appender;

        private int baudRate;

        private Dictionary<string, int> baudRates;

        private RelayCommand connectCmd;

        private RelayCommand disconnectCmd;

        private bool isConnected;

        private bool isSending;

        private string receivedData;

        /// <summary>
        /// Initializes a new instance of the <see cref="SoldeNiaObservableSerial"/> class.
        /// </summary>
        public SoldeNiaObservableSerial()
        {
            // Client events are re-raised with this wrapper as sender, so subscribers never see
            // the inner client.
            client = new SoldeNiaSerial();

            // Mirrors the client's state into bindable properties, which raise the wrapper's own
            // change events.
            client.IsConnectedChanged += (s, e) => { IsConnected = e; };
            client.IsSendingChanged += (s, e) => IsSending = e;
            client.DataReceived += (s, e) => DataReceived?.Invoke(this, e);
            client.Notify += (s, e) => Notify?.Invoke(this, e);

            // Carriage return is the default terminator unless a constructor overload replaces it.
            Append = SerialAppender.CarriageReturn;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SoldeNiaObservableSerial" /> class.
        /// </summary>
        /// <param name="appender">The appender.</param>
        public SoldeNiaObservableSerial(SerialAppender appender) : this()
        {
            // Runs after the default constructor, so it overrides the carriage-return default.
            Append = appender;
        }

        /// <summary>
        /// Is called when [data received].
        /// </summary>
        public event EventHandler<string> DataReceived;

        /// <summary>
        /// Event fired when the running status has changed
        /// </summary>
        public event EventHandler<bool> IsConnectedChanged;

        /// <summary>
        /// Raised from the IsSending setter whenever the client's sending state changes.
        /// </summary>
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
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public CommunicatorAddress Address { get => client.Address; set => client.Address = value; }

        /// <summary>
        /// Gets or sets a string to append to the message.
        /// </summary>
        /// <value>
        /// The prepend.
        /// </value>
        public SerialAppender Append { get => appender; set { appender = value; client.Append = value; RaisePropertyChanged("Append"); } }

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
                // Commands are built lazily once; CanExecute reads IsConnected.
                return connectCmd ??
                    (connectCmd = new RelayCommand(async () =>
                    {
                        await ConnectAsync();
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
        /// Gets the port.
        /// </summary>
        /// <value>
        /// The port.
        /// </value>
        public string Port
        {
            // Port is stored only on the client, so this wrapper keeps no separate copy.
            get => client.Port;
            set
            {
                // Flaw here is the client could reject this port opening
                client.Port = value;
                // The change is raised even if the client does not accept the value.
                RaisePropertyChanged("Port");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="SoldeNiaObservableSerial"/> is running.
        /// </summary>
        /// <value>
        ///   <c>true</c> if running; otherwise, <c>false</c>.
        /// </value>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public bool IsConnected
        {
            get => isConnected;
            private set
            {
                // The event fires only when the value actually changes.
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
        [Newtonsoft.Json.JsonIgnoreAttribute]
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
        public Func<string, string> Output { get => client.Output; set => client.Output = value; }

        /// <summary>
        /// Gets the received data.
        /// </summary>
        /// <value>
        /// The received data.
        /// </value>
        [Newtonsoft.Json.JsonIgnoreAttribute]
        public string ReceivedData
        {
            get => receivedData;
            // Nothing in this class assigns it, so it stays null unless a subclass sets it.
            private set => Set(ref receivedData, value);
        }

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
            // Connects using the address already held by the client.
            return client?.ConnectAsync();
        }

        /// <summary>
        /// Stores the given address on the client and connects to it.
        /// </summary>
        public Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            Address = address;
            return client?.ConnectAsync();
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
        public virtual Task SendAsync(CommunicationData data)
        {
            // Virtual so subclasses can frame data before it reaches the client.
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
            // The baud rate in this text is fixed and does not come from the baudRate field.
            return $"Serial {client.Port} @ 115200";
        }
    }
}
