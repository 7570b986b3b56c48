using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SymeBex.Communicators.DataTypes;

namespace SymeBex.Communicators
{
    /// <summary>
    /// A UDP link on the address's port: it listens on that port of every local interface and
    /// raises each datagram as UTF-8 text. It sends to the address's IP and port, or, when the
    /// address names no host (IPAddress.Any), back to whoever sent the last datagram.
    /// </summary>
    public class SubCUDP : SubCCommunicator
    {
        private IPEndPoint lastSender;
        private UdpClient udp;

        public SubCUDP()
        {
        }

        /// <summary>
        /// Listens on the port and answers whoever sends to it.
        /// </summary>
        public SubCUDP(int port)
        {
            Address = new EthernetAddress(IPAddress.Any, port);
        }

        /// <summary>
        /// Returns false, with the reason sent through Notify, when the address is not an IP and
        /// port or the port cannot be opened.
        /// </summary>
        public override async Task<bool> ConnectAsync()
        {
            var endPoint = GetEndPoint(Address);
            if (endPoint is null)
                return false;

            await DisconnectAsync();

            var socket = new UdpClient(AddressFamily.InterNetwork);
            try
            {
                // Other programs may listen on the same port.
                socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Client.Bind(new IPEndPoint(IPAddress.Any, endPoint.Port));
            }
            catch (SocketException ex)
            {
                socket.Dispose();
                Status = $"Could not open port {endPoint.Port}";
                OnNotify($"UDP {Status}: {ex.Message}");
                return false;
            }

            udp = socket;
            lastSender = null;
            Status = $"Connected to {endPoint}";
            IsConnected = true;
            _ = ReceiveAsync(socket);
            return true;
        }

        public override Task DisconnectAsync()
        {
            var socket = udp;
            udp = null;
            if (socket is not null)
            {
                socket.Dispose();
                Status = "Disconnected";
                IsConnected = false;
            }

            return Task.CompletedTask;
        }

        public override string ToString() => $"UDP {GetEndPoint(Address)}";

        /// <summary>
        /// A message with nowhere to go (no host in the address and nothing received yet) is
        /// dropped.
        /// </summary>
        protected override Task WriteAsync(string text)
        {
            var endPoint = GetEndPoint(Address);
            var target = endPoint is null || endPoint.Address.Equals(IPAddress.Any) ? lastSender : endPoint;
            if (udp is null || target is null)
                return Task.CompletedTask;

            var bytes = Encoding.UTF8.GetBytes(text);
            return udp.SendAsync(bytes, bytes.Length, target);
        }

        private async Task ReceiveAsync(UdpClient socket)
        {
            while (udp == socket)
            {
                try
                {
                    var result = await socket.ReceiveAsync();
                    lastSender = result.RemoteEndPoint;
                    OnReceived(Encoding.UTF8.GetString(result.Buffer));
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // Windows reports here that an earlier datagram found no listener; the port
                    // itself is still open.
                }
                catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
                {
                    // Closed by DisconnectAsync.
                    return;
                }
            }
        }
    }
}
