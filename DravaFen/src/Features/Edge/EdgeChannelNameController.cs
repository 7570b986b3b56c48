using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;

namespace DravaFen.Features.Edge
{
    /// <summary>
    /// Answers the server's channel-name request with the current name of each output, read at call
    /// time.
    /// </summary>
    class EdgeChannelNameController
    {
        public EdgeChannelNameController(HubConnection hubConnection,
                                 IEnumerable<Func<string>> names)
        {
            // calleeId is the SignalR server-level connection of the user making the webpage call
            hubConnection.On<string>("GetStreamChannelNames", async (calleeId) =>
            {
                // Exceptions here only reach the console, so a failing name or send leaves the
                // caller without a reply.
                try
                {
                    // Build the list of streaming back-channels
                    var channels = new List<string>();
                    foreach (var name in names)
                    {
                        // Names are invoked per request so renamed channels show up without
                        // re-registering the handler.
                        channels.Add(name.Invoke());
                    }
                    // because we are inside a lambda, this will communicate back to the same server-level connection.
                    await hubConnection.SendAsync("PostStreamAsync", calleeId, channels);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            });
        }
    }
}
