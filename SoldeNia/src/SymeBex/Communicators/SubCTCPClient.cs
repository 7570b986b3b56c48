using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SymeBex.Communicators
{
    /// <summary>
    /// A TCP client: connects to the address's IP and port, raises each block of text the server
    /// sends and writes messages to it as UTF-8.
    /// </summary>
    public class SubCTCPClient : SubCCommunicator
    {
        /// <summary>
        /// A host that does not answer within this time counts as not reachable.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

        private TcpClient client;
        private NetworkStream stream;

        /// <summary>
        /// Returns false, with the reason sent through Notify, when the address is not an IP and
        /// port or the server cannot be reached.
        /// </summary>
        public override async Task<bool> ConnectAsync()
        {
            var endPoint = GetEndPoint(Address);
            if (endPoint is null)
                return false;

            await DisconnectAsync();

            var tcp = new TcpClient();
            try
            {
                using var timeout = new CancellationTokenSource(ConnectTimeout);
                await tcp.ConnectAsync(endPoint, timeout.Token);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                tcp.Dispose();
                Status = $"Could not connect to {endPoint}";
                OnNotify($"TCP {Status}: {ex.Message}");
                return false;
            }

            client = tcp;
            stream = tcp.GetStream();
            Status = $"Connected to {endPoint}";
            IsConnected = true;
            OnNotify($"TCP Connected to {endPoint}");
            _ = ReceiveAsync(tcp, stream);
            return true;
        }

        public override Task DisconnectAsync()
        {
            var tcp = client;
            client = null;
            stream = null;
            if (tcp is not null)
            {
                tcp.Dispose();
                Status = "Disconnected";
                IsConnected = false;
            }

            return Task.CompletedTask;
        }

        public override string ToString() => $"TCP Client {GetEndPoint(Address)}";

        protected override Task WriteAsync(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return stream?.WriteAsync(bytes, 0, bytes.Length) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Runs until the server closes the connection or DisconnectAsync closes it; a server that
        /// closes leaves this client disconnected.
        /// </summary>
        private async Task ReceiveAsync(TcpClient tcp, NetworkStream source)
        {
            var buffer = new byte[4096];
            try
            {
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    OnReceived(Encoding.UTF8.GetString(buffer, 0, read));
            }
            catch (Exception ex) when (ex is System.IO.IOException or ObjectDisposedException or SocketException)
            {
            }

            // Only the connection that is still current is closed here; a newer one stays open.
            if (client == tcp)
            {
                OnNotify($"TCP Disconnected from {GetEndPoint(Address)}");
                await DisconnectAsync();
            }
        }
    }
}
