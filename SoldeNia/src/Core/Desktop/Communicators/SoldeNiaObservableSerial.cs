/*
 * Wraps a lower-level serial object so that it can be bound in a view and serialized. Each setting
 * is held in an observable property and copied to the inner object when it changes. The
 * constructor first copies the inner object's defaults into these properties and then relays the
 * inner object's data, notify, connection and sending events. As a result, IsConnected and
 * IsSending follow the inner object and raise their change events only on real transitions.
 * Connect, disconnect and send calls are forwarded unchanged, and ConnectCmd and DisconnectCmd
 * give bindable entry points.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Newtonsoft.Json;
using SymeBex.Communicators;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Models;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Communicators
{
    /// <summary>
    ///     Wrapper for SerialPort
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class SoldeNiaObservableSerial : ObservableObject, ICommunicator
    {
        private string append = string.Empty;
        private int baudRate = 9600;
        /// <summary>
        /// The inner object that does the port work; settings reach it only through the setters
        /// below.
        /// </summary>
        private readonly SoldeNiaSerial serial;
        private SerialAddress address;
        private RelayCommand connectCmd;
        private TimeSpan dataTimeout;
        private RelayCommand disconnectCmd;
        private bool dtrEnable;
        private bool isConnected;
        private bool isSending;
        private TimeSpan masterTimeout;
        private string port;
        private string prepend = string.Empty;
        private bool rtsEnable;
        private string terminator;
        private bool waitForNewLine;

        [PreferredConstructor]
        public SoldeNiaObservableSerial() : this(new DataAppender())
        {
        }
        /// <summary>
        /// The appender is handed to the inner object; the parameterless constructor, which MVVM
        /// Light's IoC container prefers, creates a new one.
        /// </summary>
        public SoldeNiaObservableSerial(DataAppender appender)
        {
            serial = new(appender);
            // The defaults are copied through the setters, so these properties start out equal to
            // the inner object; BaudRate, Port, DTREnable and RTSEnable are not copied and keep
            // their field values.
            MasterTimeout = serial.MasterTimeout;
            DataTimeout = serial.DataTimeout;
            WaitForNewLine = serial.WaitForNewLine;
            Terminator = serial.Terminator;
            Append = serial.Append;
            serial.DataReceived += (s, e) => DataReceived?.Invoke(s, e);
            // Connection and sending state come only from these events, and the private setters
            // keep outside code from changing them.
            serial.IsConnectedChanged += (s, e) => IsConnected = e;
            serial.IsSendingChanged += (s, e) => IsSending = e;
            serial.Notify += (s, e) => Notify?.Invoke(s, e);
        }
        /// <summary>
        ///     Connection details for the serial port
        /// </summary>
        public SerialAddress Address
        {
            get => address;
            set
            {
                // The inner object's address is changed only when a different address is set, and
                // BaudRate is announced as changed at the same time so that bindings refresh.
                if (Set(ref address, value))
                {
                    serial.Address = value;
                    RaisePropertyChanged(nameof(BaudRate));
                }
            }
        }
        /// <summary>
        /// An address that is not a SerialAddress becomes null through the as cast, and that null
        /// is then stored as Address.
        /// </summary>
        CommunicatorAddress IMiniCommunicator<CommunicatorAddress, CommunicationData, string>.Address { get => Address; set => Address = value as SerialAddress; }
        /// <summary>
        /// Characters to be appended to ending of sent data
        /// </summary>
        public string Append { get => append; set { if (Set(ref append, value)) serial.Append = append; } }
        /// <summary>
        ///     Baud rate of serial port
        /// </summary>
        public int BaudRate { get => baudRate; set => Set(ref baudRate, value); }
        [JsonIgnore]
        public RelayCommand ConnectCmd
        {
            // The command can run only when a Port is set and no connection is open; it goes
            // through ConnectAsync, so it connects using Port and BaudRate.
            get => connectCmd ?? (connectCmd = new RelayCommand(async () => await ConnectAsync(), () => !IsConnected && !string.IsNullOrEmpty(Port), false));
        }
        /// <summary>
        /// Max time interval allowable between each character for both sending and receiving
        /// </summary>
        public TimeSpan DataTimeout { get => dataTimeout; set { if (Set(ref dataTimeout, value)) serial.DataTimeout = value; } }
        [JsonIgnore]
        public RelayCommand DisconnectCmd
        {
            get => disconnectCmd ?? (disconnectCmd = new RelayCommand(async () => await DisconnectAsync(), () => IsConnected, false));
        }
        /// <summary>
        ///     To generally allow connection to computer stuff
        /// </summary>
        public bool DTREnable { get => dtrEnable; set { if (Set(ref dtrEnable, value)) serial.DTREnable = value; } }
        /// <summary>
        /// Whether or not the port has been successfully opened
        /// </summary>
        public bool IsConnected
        {
            get => isConnected;
            private set
            {
                if (Set(ref isConnected, value))
                    IsConnectedChanged?.Invoke(this, value);
            }
        }
        public bool IsSending
        {
            get => isSending;
            private set
            {
                if (Set(ref isSending, value))
                    IsSendingChanged?.Invoke(this, value);
            }
        }
        /// <summary>
        /// Max time interval to wait for first reception of data before returning empty string
        /// </summary>
        public TimeSpan MasterTimeout { get => masterTimeout; set { if (Set(ref masterTimeout, value)) serial.MasterTimeout = value; } }
        [JsonIgnore]
        public Func<string, string> Output 
        { 
            // Output has no field here: get and set go straight to the inner object, with no
            // change notification.
            get => serial.Output;
            set => serial.Output = value;
        }
        public string Port { get => port; set => Set(ref port, value); }
        /// <summary>
        /// Characters to be prepended to beginning of sent data
        /// </summary>
        public string Prepend { get => serial.Prepend; set { if (Set(ref prepend, value)) serial.Prepend = prepend; } }
        /// <summary>
        ///     To generally allow connection to computer stuff
        /// </summary>
        public bool RTSEnable { get => rtsEnable; set { if (Set(ref rtsEnable, value)) serial.RTSEnable = value; } }
        /// <summary>
        /// SleepAfterSend is read and written on the inner object directly, with no change check
        /// and no notification.
        /// </summary>
        public TimeSpan SleepAfterSend { get => serial.SleepAfterSend; set => serial.SleepAfterSend = value; }
        public string Status => serial.Status;
        public string Terminator { get => terminator; set { if (Set(ref terminator, value)) serial.Terminator = value; } }
        /// <summary>
        /// Whether or not to wait for a newline character before accepting that the data is terminated
        /// </summary>
        public bool WaitForNewLine { get => waitForNewLine; set { if (Set(ref waitForNewLine, value)) serial.WaitForNewLine = value; } }
        public event EventHandler<string> DataReceived;
        public event EventHandler<bool> IsConnectedChanged;
        public event EventHandler<bool> IsSendingChanged;
        public event EventHandler<NotifyEventArgs> Notify;

        public Task<bool> ConnectAsync()
        {
            // The address is built from Port and BaudRate, not from Address; Port "COM3" with
            // BaudRate 19200 connects to COM3 at 19200.
            return serial.ConnectAsync(new SerialAddress(Port, BaudRate));
        }
        public Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            // The given address is passed through without being stored in Address.
            return serial.ConnectAsync(address);
        }
        public Task DisconnectAsync()
        {
            return serial.DisconnectAsync();
        }
        /// <summary>
        /// This is the only forwarding method marked virtual, so it is the one a derived type can
        /// override to change how data is sent.
        /// </summary>
        public virtual Task SendAsync(CommunicationData data)
        {
            return serial.SendAsync(data);
        }
        public Task<string> SendSyncAsync(CommunicationData data)
        {
            return serial.SendSyncAsync(data);
        }
        public override string ToString()
        {
            // Reports Port and BaudRate rather than the inner object's address, so the text can
            // differ from the connection actually opened through ConnectAsync(address).
            return $"Serial {Port} @ {BaudRate}";
        }
    }
}
