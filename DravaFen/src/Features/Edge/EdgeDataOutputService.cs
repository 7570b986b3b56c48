/*
 * Forwards strings raised by DataRelayService to the SignalR hub as "BroadcastData". It sends only
 * between Start and Stop, and only while the hub is connected. The hub is fetched through the
 * delegate for every message, so a replaced connection is picked up without re-creating this
 * service.
 */
using Microsoft.AspNetCore.SignalR.Client;
using SymeBex.Services;
using System;

namespace DravaFen.Features.Edge
{
    public class EdgeDataOutputService
    {
        private readonly Func<HubConnection> hub;
        private bool isStarted;

        public EdgeDataOutputService(DataRelayService relayService, Func<HubConnection> hub)
        {
            relayService.DataReceived += RelayService_DataReceived;
            this.hub = hub;
        }

        public void Start()
        {
            isStarted = true;
        }

        public void Stop()
        {
            isStarted = false;
        }

        #region Event Handlers

        /// <summary>
        /// Static, so the duplicate check is shared by every instance rather than kept per channel.
        /// </summary>
        static string lastSent = string.Empty;

        private async void RelayService_DataReceived(object sender, string e)
        {
            if (!isStarted ||
                e == lastSent)
                return;

            var hub = this.hub?.Invoke();
            if (hub is null || hub?.State != HubConnectionState.Connected)
                return;

            try
            {
                // Recorded before the send, so a string whose send threw is still treated as sent
                // and is skipped if it arrives again.
                lastSent = e;
                await hub.SendAsync("BroadcastData", e);
            }
            catch (System.InvalidOperationException)
            { }
        }

        #endregion
    }
}
