/*
 * Answers the hub's GetIdentity call by invoking RegisterIdentity with this connection's id, the
 * current presentation id and fixed group and coordinate values.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;

namespace DravaFen.Features.DataRouting;

public class DataIdentityController
{
    public DataIdentityController(HubConnection hub, Func<string> getPresentationId)
    {
        hub.On("GetIdentity", async () => {
            var id = getPresentationId();
            // While no presentation id is available, the call gets no reply.
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            var reply = new Dictionary<string, string>()
            {
                { "Type", "DataRouting" },
                { "ConnectionId", hub.ConnectionId! },
                { "GroupId", "soldenia" },
                { "Presentation", id },
                { "Latitude", "47.5615" },
                { "Longitude", "-52.7126" }
            };

            await hub.InvokeAsync("RegisterIdentity", reply);
        });
    }
}
