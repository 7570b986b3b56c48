/*
 * Sends text as UDP datagrams to the IPv4 limited-broadcast address on a chosen port, through one
 * UdpClient with broadcasting enabled. It counts as connected, and as sending, whenever the port
 * is non-zero. Connect and disconnect do nothing and report success. Request-reply sends and
 * setting Address are not supported and throw.
 */
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using SymeBex.Communicators;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;
using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;
using SymeBex.Models;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SoldeNia.Core.Desktop.Communicators
{
    public class ObservableUDPBroadcaster : ObservableObject, ICommunicator
    {
        private readonly IPAddress address;
        private readonly UdpClient udpClient;
        private int port;

        public CommunicatorAddress Address { get => new EthernetAddress(address, port); set => throw new NotSupportedException(); }
        public string Append { get; set; }
        /// <summary>
        /// Port 0 means the port is not set; new ObservableUDPBroadcaster() reports itself as
        /// disconnected, and SendAsync throws, until Port is given a non-zero value.
        /// </summary>
        public bool IsConnected => port != 0;
        public bool IsSending { get => IsConnected; }
        public int Port { get => port; set => Set(ref port, value); }
        public string Prepend { get; set; }
        public string Status { get => ToString(); }
        [JsonIgnore]
        public Func<string, string> Output { get; set; } = s => s;

        public event EventHandler<string> DataReceived;
        public event EventHandler<bool> IsConnectedChanged;
        public event EventHandler<bool> IsSendingChanged;
        public event EventHandler<NotifyEventArgs> Notify;

        public ObservableUDPBroadcaster(int port = 0)
        {
            udpClient = new UdpClient() { EnableBroadcast = true };
            address = IPAddress.Parse("255.255.255.255");
            this.port = port;
        }

        public Task<bool> ConnectAsync()
        {
            return Task.FromResult(true);
        }

        public Task<bool> ConnectAsync(CommunicatorAddress address)
        {
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            return Task.CompletedTask;
        }

        public Task SendAsync(CommunicationData data)
        {
            // Null data is dropped before the port check, so a null send completes quietly even
            // when no port is set.
            if (data is null)
                return Task.CompletedTask;
            if (port == 0)
                throw new InvalidOperationException("Port must be set before sending.");
            // Only data.ToString() is sent, as UTF-8 in a single datagram; Prepend, Append and
            // Output take no part in this path.
            byte[] buffer = Encoding.UTF8.GetBytes(data.ToString());
            return udpClient.SendAsync(buffer, buffer.Length, new(address, port));
        }

        public Task<string> SendSyncAsync(CommunicationData data)
        {
            throw new NotSupportedException();
        }
        public override string ToString()
        {
            return $"UDP Broadcast {address} @ {Port}";
        }
    }
}
