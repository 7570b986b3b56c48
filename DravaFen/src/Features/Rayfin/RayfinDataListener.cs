/*
 * Filters text datagrams raised by a shared SubCUDPListener down to those whose sender address
 * equals one configured IP string, and re-raises just the text through DataReceived. The
 * constructor subscribes to the listener and Dispose unsubscribes, so an instance keeps receiving
 * until Dispose is called.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlTypes;
using System.Net;
using System.Threading.Tasks;
using EmbedIO;
using ExifLibrary;
using SoldeNia.Core.Communicators;
using SymeBex.Communicators;
using SymeBex.Communicators.DataTypes;
using SymeBex.Communicators.Interfaces;

namespace DravaFen.Features.Rayfin
{
    /// <summary>
    /// Listens to all network data for the rayfin status
    /// </summary>
    public class RayfinDataListener : ISenderReceiver<CommunicationData>, IDisposable
    {
        private readonly string ipAddress;
        private readonly SubCUDPListener updListener;

        public event EventHandler<string>? DataReceived;

        /// <summary>
        /// Subscribing here means every datagram the shared listener raises reaches this instance,
        /// and the filtering happens in the handler below.
        /// </summary>
        public RayfinDataListener(SubCUDPListener updListener, string ipAddress)
        {
            this.updListener = updListener;
            this.ipAddress = ipAddress;
            updListener.DataReceived += UpdListener_DataReceived;
        }

        [Newtonsoft.Json.JsonConstructor]
        public RayfinDataListener()
        {
        }

        [Newtonsoft.Json.JsonIgnore]
        public string IPAddress => this.ipAddress;

        /// <summary>
        /// Removing the handler is the only cleanup; the shared listener itself is left running for
        /// its other subscribers.
        /// </summary>
        public void Dispose()
        {
            updListener.DataReceived -= UpdListener_DataReceived;
        }

        public Task SendAsync(CommunicationData data)
        {
            return Task.CompletedTask;
        }

        public override string? ToString()
        {
            return $"Rayfin {IPAddress} @ {8886}";
        }

        private void UpdListener_DataReceived(object? sender, (System.Net.IPEndPoint IPEndPoint, string Data) e)
        {
            // The match is an exact string comparison against the address's ToString form, so the
            // configured IP must be written the way IPAddress.ToString writes it. Datagrams from
            // any other sender are dropped without notice.
            if (e.IPEndPoint.Address.ToString() != IPAddress)
            {
                return;
            }

            DataReceived?.Invoke(this, e.Data);
        }
    }
}
