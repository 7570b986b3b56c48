/*
 * Registers SignalR handlers that let other members query and control this machine's streaming
 * channels. Each handler receives the caller's connection id and acts through ChannelService.
 * Replies go either through SendAsync on the connection or through HubService.Post under a named
 * topic. GetChannels and GetChannelsRefresh reply with an empty list when SKUService.ShowStreaming
 * is false, while GetStreamChannels always sends the real one. The class holds no state of its
 * own.
 */
using Microsoft.AspNetCore.SignalR.Client;
using SoldeNia.Core.Features.Client;
using SoldeNia.Core.Features.Hub;
using DravaFen.Features.Clients;
using DravaFen.Services;
using SymeBex.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace DravaFen.Features.Channels;

public class ChannelController
{
    public ChannelController(ChannelService channelService, HubConnection connection, HubService hubService, IDispatcher dispatcher, ChannelNameVM[] channelNameVMs)
    {
        connection.On<string>("GetStreamChannels", async c =>
        {
            try
            {
                var channels = channelService.GetChannels();

                // The reply pairs this connection's id with its channels, the KeyValuePair shape
                // that PeerService.GetChannelsAsync reads from its stream.
                await connection.SendAsync("PostStreamAsync", c, new KeyValuePair<string, IEnumerable<Channel>>(connection.ConnectionId, channels));
            }
            catch (Exception e)
            {
                // On failure the error only goes to the console and the requester gets no reply.
                Console.WriteLine(e);
            }
        });

        connection.On<string>("GetChannels", async c =>
        {
            var channels = SKUService.ShowStreaming ? channelService.GetChannels() : Enumerable.Empty<Channel>();

            await hubService.Post(c, "Channels", channels);
        });

        connection.On<string>("GetChannelsRefresh", async c =>
        {
            // This matches GetChannels except that the reply is posted under the "ChannelsRefresh"
            // topic.
            var channels = SKUService.ShowStreaming ? channelService.GetChannels() : Enumerable.Empty<Channel>();

            await hubService.Post(c, "ChannelsRefresh", channels);
        });

        connection.On<Tuple<string, Channel>>("PostApplySettings", async c =>
        {
            // In this handler, connection is the caller's id string and not the hub connection.
            var connection = c.Item1;
            var serverChannel = c.Item2;
            var channelIndex = serverChannel.Index;

            try
            {
                // Errors are swallowed so the "Index" reply is always sent, even when applying the
                // settings failed.
                await channelService.ExecuteChannelAsync(channelIndex, serverChannel);
            }
            catch (Exception)
            {
            }

            await hubService.Post(connection, "Index", channelIndex);
        });

        connection.On<Tuple<string, Channel>>("PostStartChannel", async c =>
        {
            var connection = c.Item1;
            var serverChannel = c.Item2;
            var channelIndex = serverChannel.Index;

            try
            {
                await channelService.ExecuteChannelAsync(channelIndex, serverChannel, true);
            }
            catch (Exception)
            {
            }

            // Don't send status until stream is stable
            await Task.Delay(TimeSpan.FromSeconds(1));
            // The state is read after the delay and sent as an (index, IsStreaming) pair; a null
            // IsStreaming is passed on as null.
            var isStreaming = channelService.GetChannel(channelIndex).Output.IsStreaming;
            await hubService.Post(connection, "IsStreaming", new Tuple<int, bool?>(channelIndex, isStreaming));
        });

        connection.On<Tuple<string, int>>("PostStopChannel", async i =>
        {
            var index = i.Item2;
            // Nothing guards this stop, so an exception here ends the handler without an
            // "IsStreaming" reply.
            await channelService.StopAsync(index);

            var isStreaming = channelService.GetChannel(index).Output.IsStreaming;
            await hubService.Post(i.Item1, "IsStreaming", new Tuple<int, bool?>(index, isStreaming));
        });

        connection.On<string>("GetStopAll", async c =>
        {
            await channelService.StopAllAsync();
            var channels = channelService.GetChannels();
            // After everything stops, the caller receives one "IsStreaming" post per channel.
            foreach (var channel in channels)
            {
                await hubService.Post(
                    c,
                    "IsStreaming",
                    new Tuple<int, bool?>(channel.Index, channel.Output.IsStreaming));
            }
        });

        // Receive input names from other members
        connection.On<Tuple<string, Tuple<int, string>>>("PostUpdateInputName", n =>
        {
            var connection = n.Item1;
            var index = n.Item2.Item1;
            var name = n.Item2.Item2;
           
            // The index is used directly on channelNameVMs, so one outside the array throws; the
            // name is set on the dispatcher's thread because the property is bindable.
            dispatcher.Invoke(() => channelNameVMs[index].ChannelName = name);
        });
    }
}
