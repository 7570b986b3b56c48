/*
 * Answers the hub's "GetIdentity" request by invoking "RegisterIdentity" with this client's type,
 * current connection id and machine name.
 */
using Microsoft.AspNetCore.SignalR.Client;
using DravaFen.Services;
using System;
using System.Collections.Generic;

namespace DravaFen.Features.Edge
{
    public class EdgeIdentityController
    {
        public EdgeIdentityController(HubConnection hubConnection)
        {
            hubConnection.On("GetIdentity", async () =>
            {
                // Type is the application title with one fixed word stripped out and the remaining
                // whitespace trimmed.
                var identity = new Dictionary<string, string>
                {
                    { "Type", SKUService.ApplicationTitle.Replace("SoldeNia", string.Empty).Trim() },
                    { "ConnectionId", hubConnection.ConnectionId },
                    { "ComputerName", Environment.MachineName },
                };

                await hubConnection.InvokeAsync("RegisterIdentity", identity);
            });
        }
    }
}
