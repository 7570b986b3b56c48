using SymeBex.Messaging.Interfaces;
using SymeBex.Messaging.Models;

using GalaSoft.MvvmLight;

using System.Net;
using System.Net.Sockets;
using System;

namespace SoldeNia.Core.Desktop.Communicators
{
    /// <summary>
    /// Single-connection TCP listener that only reports when a peer connects.
    /// </summary>
    public class SubCTCP : ObservableObject, INotifier
    {
        public const string IsConnectedPropertyName = "IsConnected";
        private readonly Socket tcpServer;
        private bool isConnected = false;

        public SubCTCP(int port)
        {
            try
            {
                // Registers with the router before the socket exists, so registration holds even
                // if binding fails.
                MessageRouter.Instance.Add(this);
                tcpServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                    ProtocolType.Tcp);

                IPEndPoint serverEP = new(IPAddress.Any, port);

                tcpServer.Bind(serverEP);
                // A backlog of 1 allows only one pending connection.
                tcpServer.Listen(1);

                // Only one accept is posted, so later connections are never accepted.
                tcpServer.BeginAccept(new AsyncCallback(AcceptConnection), tcpServer);
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Event sent when a notification occurs
        /// </summary>
        public event EventHandler<NotifyEventArgs> Notify;

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is connected; otherwise, <c>false</c>.
        /// </value>
        public bool IsConnected
        {
            get => isConnected;
            set => Set(IsConnectedPropertyName, ref isConnected, value);
        }

        /// <summary>
        /// Accepts the connection.
        /// </summary>
        /// <param name="ar">The ar.</param>
        private void AcceptConnection(IAsyncResult ar)
        {
            Socket listener = (Socket)ar.AsyncState;

            // The accepted socket is not kept, so no data is exchanged through it.
            Socket handler = listener.EndAccept(ar);

            OnNotify($"TCP Connected to {handler.RemoteEndPoint}");

            IsConnected = true;
        }

        /// <summary>
        /// Called when [notify].
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="messageType">Type of the message.</param>
        private void OnNotify(string message, MessageTypes messageType = MessageTypes.Devices)
        {
            Notify?.Invoke(this, new NotifyEventArgs(message, messageType));
        }

        /// <summary>
        /// Sends the data.
        /// </summary>
        /// <param name="iar">The iar.</param>
        private static void SendData(IAsyncResult iar)
        {
        }
    }
}
