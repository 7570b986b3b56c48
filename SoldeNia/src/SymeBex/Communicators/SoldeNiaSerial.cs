using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Messaging.Models;

namespace SymeBex.Communicators
{
    /// <summary>
    /// A serial link. Received characters are gathered into messages: with WaitForNewLine a
    /// message ends at each Terminator, otherwise when no character has come for DataTimeout.
    /// </summary>
    public class SoldeNiaSerial : SubCCommunicator
    {
        private readonly StringBuilder received = new();
        private readonly Timer quietTimer;
        private bool dtrEnable;
        private ISerialPort port;
        private bool rtsEnable;

        public SoldeNiaSerial() : this(new DataAppender())
        {
        }

        public SoldeNiaSerial(DataAppender appender)
        {
            Append = appender;
            quietTimer = new Timer(_ => EndMessage());
        }

        /// <summary>
        /// The longest gap between characters within one message.
        /// </summary>
        public TimeSpan DataTimeout { get; set; } = TimeSpan.FromMilliseconds(100);

        public bool DTREnable
        {
            get => dtrEnable;
            set
            {
                dtrEnable = value;
                if (port?.IsOpen == true)
                    port.DtrEnable = value;
            }
        }

        /// <summary>
        /// How long SendSyncAsync waits for the first reply before returning an empty string.
        /// </summary>
        public TimeSpan MasterTimeout { get; set; } = TimeSpan.FromSeconds(1);

        public bool RTSEnable
        {
            get => rtsEnable;
            set
            {
                rtsEnable = value;
                if (port?.IsOpen == true)
                    port.RtsEnable = value;
            }
        }

        /// <summary>
        /// A pause after each message sent, for devices that need time to take it in.
        /// </summary>
        public TimeSpan SleepAfterSend { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// What ends a received message when WaitForNewLine is set; it is not part of the message.
        /// </summary>
        public string Terminator { get; set; } = "\n";

        public bool WaitForNewLine { get; set; }

        protected override TimeSpan ReplyTimeout => MasterTimeout;

        /// <summary>
        /// Opens the port the address names (a SerialAddress's ComPort, or the "ComPort" or "Port"
        /// value) at its baud rate. Returns false, with the reason sent through Notify, when it
        /// cannot be opened.
        /// </summary>
        public override async Task<bool> ConnectAsync()
        {
            string name = null;
            int baudRate = 9600;
            if (Address is SerialAddress serialAddress)
            {
                name = serialAddress.ComPort;
                baudRate = serialAddress.BaudRate;
            }
            else if (Address is not null)
            {
                if (!Address.TryGetValue("ComPort", out name) || string.IsNullOrEmpty(name))
                    Address.TryGetValue("Port", out name);
                if (Address.TryGetValue("BaudRate", out var baud) && int.TryParse(baud, out var b))
                    baudRate = b;
            }

            if (string.IsNullOrEmpty(name))
                return false;

            await DisconnectAsync();

            ISerialPort serialPort = new SoldeNiaSerialPort();
            try
            {
                serialPort.PortName = name;
                serialPort.BaudRate = baudRate;
                serialPort.DtrEnable = DTREnable;
                serialPort.RtsEnable = RTSEnable;
                serialPort.DataReceived += Port_DataReceived;
                serialPort.Open();
                serialPort.DiscardInBuffer();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                serialPort.DataReceived -= Port_DataReceived;
                Status = $"Could not open {name}";
                OnNotify($"Serial {Status}: {ex.Message}", MessageTypes.Error);
                return false;
            }

            lock (received)
                received.Clear();
            port = serialPort;
            Status = $"Connected to {name} @ {baudRate}";
            IsConnected = true;
            OnNotify($"Serial Connected to {name}");
            return true;
        }

        public override Task DisconnectAsync()
        {
            var serialPort = port;
            port = null;
            if (serialPort is not null)
            {
                serialPort.DataReceived -= Port_DataReceived;
                serialPort.Close();
                Status = "Disconnected";
                IsConnected = false;
            }

            return Task.CompletedTask;
        }

        public override string ToString() => $"Serial {Address}";

        protected override async Task WriteAsync(string text)
        {
            port?.Write(text);
            if (SleepAfterSend > TimeSpan.Zero)
                await Task.Delay(SleepAfterSend);
        }

        /// <summary>
        /// Without WaitForNewLine, what has gathered is one message once the line stays quiet.
        /// </summary>
        private void EndMessage()
        {
            string message;
            lock (received)
            {
                if (WaitForNewLine || received.Length == 0)
                    return;
                message = received.ToString();
                received.Clear();
            }

            OnReceived(message);
        }

        private void Port_DataReceived(object sender, EventArgs e)
        {
            var serialPort = (ISerialPort)sender;
            string text;
            try
            {
                text = serialPort.ReadExisting();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                return;
            }

            var messages = new System.Collections.Generic.List<string>();
            lock (received)
            {
                received.Append(text);
                if (WaitForNewLine && !string.IsNullOrEmpty(Terminator))
                {
                    var all = received.ToString();
                    int end;
                    while ((end = all.IndexOf(Terminator, StringComparison.Ordinal)) >= 0)
                    {
                        messages.Add(all.Substring(0, end));
                        all = all.Substring(end + Terminator.Length);
                    }

                    received.Clear().Append(all);
                }
            }

            foreach (var message in messages)
                OnReceived(message);

            // Each arrival pushes the end of the message back by DataTimeout.
            quietTimer.Change(DataTimeout, Timeout.InfiniteTimeSpan);
        }
    }
}
