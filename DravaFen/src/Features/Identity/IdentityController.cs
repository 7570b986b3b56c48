/*
 * Answers the hub's GetIdentity request by sending this machine's identity back through
 * RegisterIdentity. The dictionary combines a ClientIdentity's fields with the group id from the
 * tuple's second item, the application type, whether streaming is shown, and the UTC time the
 * controller was created.
 */
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Client;
using DravaFen.Services;
using SymeBex.Helpers;
using System;
using System.Collections.Generic;

namespace DravaFen.Features.Identity
{
    /// <summary>
    /// Class that handles the profiling of the Central Kit's to the remote locations
    /// </summary>
    public class IdentityController
    {
        private readonly DateTime startTime;

        public IdentityController(HubConnection hubConnection, (string, string) identityPiece)
        {
            startTime = DateTime.UtcNow;
            hubConnection.On("GetIdentity", async () =>
            {
                Dictionary<string, string> id = new ClientIdentity(hubConnection.ConnectionId, Environment.MachineName, StreamCheck.GetMACAddress, identityPiece.Item1, 1).ToDictionary();
                id.Add("GroupId", identityPiece.Item2);
                id.Add("Type", SKUService.ApplicationTitle.Replace("SoldeNia", string.Empty).Trim());
                id.Add("CanStream", SKUService.ShowStreaming.ToString());
                // The round-trip "o" format keeps full precision and the UTC marker.
                id.Add("StartTime", startTime.ToString("o"));
                if (!id.ContainsKey("ConnectionId")) id.Add("ConnectionId", string.Empty);
                // Overwritten with the connection id that is current when the request arrives.
                id["ConnectionId"] = hubConnection.ConnectionId;
                await hubConnection.InvokeAsync("RegisterIdentity", id);
            });
        }
    }
}
