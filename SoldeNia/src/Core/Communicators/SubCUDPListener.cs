using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SoldeNia.Core.Communicators
{
    /// <summary>
    /// Listens for UDP datagrams, broadcast or sent directly, on one port of every local interface
    /// and raises each with its sender as UTF-8 text. Several listeners may share the port.
    /// </summary>
    public class SubCUDPListener
    {
        private readonly int port;
        private UdpClient udp;

        public SubCUDPListener(int port)
        {
            this.port = port;
        }

        public event EventHandler<(IPEndPoint endpoint, string message)> DataReceived;

        public bool IsStarted => udp is not null;

        /// <summary>
        /// Opens the port at once (a port that cannot be opened throws here) and returns the
        /// listening, which ends when Stop is called. Starting a started listener does nothing.
        /// </summary>
        public Task StartAsync()
        {
            if (udp is not null)
                return Task.CompletedTask;

            var socket = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            try
            {
                socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            }
            catch
            {
                socket.Dispose();
                throw;
            }

            udp = socket;
            return ListenAsync(socket);
        }

        public void Stop()
        {
            var socket = udp;
            udp = null;
            socket?.Dispose();
        }

        private async Task ListenAsync(UdpClient socket)
        {
            while (udp == socket)
            {
                try
                {
                    var result = await socket.ReceiveAsync();
                    DataReceived?.Invoke(this, (result.RemoteEndPoint, Encoding.UTF8.GetString(result.Buffer)));
                }
                catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
                {
                    // Closed by Stop.
                    return;
                }
            }
        }
    }
}
