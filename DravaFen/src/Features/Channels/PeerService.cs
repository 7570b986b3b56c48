/*
 * Asks other members for data through the hub's "GetStreamAsync" stream. GetAsync returns only the
 * first streamed item, while GetChannelsAsync drains the whole stream and merges every member's
 * channel list. Both return an empty result without calling the hub when the connection is not
 * Connected. Both write failures to the Windows event log instead of throwing.
 */
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Client;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace DravaFen.Features.Channels;

public class PeerService(HubConnection hubConnection)
{
    private readonly HubConnection hubConnection = hubConnection;

    public async Task<T> GetAsync<T>(string connectionId, string request, int timeout = 5000)
    {
        return await GetAsync<T>(new[] { connectionId }, request, timeout);
    }

    public async Task<T> GetAsync<T>(IEnumerable<string> connectionIds, string request, int timeout = 5000)
    {
        if (hubConnection.State != HubConnectionState.Connected)
        {
            return default;
        }

        try
        {
            // The timeout in milliseconds goes to the hub; if the stream ends with no item,
            // ReadAsync throws ChannelClosedException, which the catch turns into default.
            var reader = await hubConnection.StreamAsChannelAsync<T>("GetStreamAsync", connectionIds, request, timeout);

            await reader.WaitToReadAsync();

            return await reader.ReadAsync();
        }
        catch (Exception e)
        {
            var message = e.Message + "\n" + e.InnerException;
            EventLog.WriteEntry("PeerService", message);
            return default;
        }
    }

    public async Task<IEnumerable<Channel>> GetChannelsAsync(IEnumerable<string> connections)
    {
        var channels = new List<Channel>();

        if (hubConnection.State != HubConnectionState.Connected)
        {
            return channels;
        }

        try
        {
            // The timeout is fixed at 5000 ms here.
            var reader = await hubConnection.StreamAsChannelAsync<KeyValuePair<string, IEnumerable<Channel>>>("GetStreamAsync", connections, "Channels", 5000);

            // The outer loop ends when the stream completes and the inner loop empties what is
            // buffered; sender ids are dropped, so replies of 3 and 2 channels give 5.
            while (await reader.WaitToReadAsync())
            {
                while (reader.TryRead(out var channel))
                {
                    channels.AddRange(channel.Value);
                }
            }
        }
        catch (Exception e)
        {
            // Channels collected before the failure are still returned.
            var message = e.Message + "\n" + e.InnerException;
            EventLog.WriteEntry("PeerService", message);
        }

        return channels;
    }
}
