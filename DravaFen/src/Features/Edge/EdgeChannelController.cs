using Microsoft.AspNetCore.SignalR.Client;
using System;

namespace DravaFen.Features.Edge;

/// <summary>
/// Answers the server's channel-list request with a snapshot of every output, built fresh on each
/// call.
/// </summary>
public class EdgeChannelController
{
    public EdgeChannelController(HubConnection hubConnection,
                                 (EdgeOutputService, Func<string> name)[] outputs)
    {
        // calleeId is the SignalR server-level connection of the user making the webpage call
        hubConnection.On<string>("GetStreamChannels", async (calleeId) =>
        {
            // Build the list of streaming back-channels
            var channels = new EdgeChannel[outputs.Length];
            // Index i matches the order of outputs, so the server can refer back to a channel by
            // position.
            for (int i = 0; i < outputs.Length; i ++)
            {
                var (output, name) = outputs[i];
                channels[i] = new EdgeChannel(
                    name.Invoke(),
                    i,
                    output.IsStreaming is true,
                    output.Address,
                    output.IP,
                    "WebRTC",
                    output.Port,
                    output.Room,
                    output.Key,
                    output.Resolution);
            }
            // because we are inside a lambda, this will communicate back to the same server-level connection.
            await hubConnection.SendAsync("PostStreamAsync", calleeId, channels);
        });
    }
}
