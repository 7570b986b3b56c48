/*
 * Keeps a SignalR hub connection to an edge server and mirrors the other peers on it, with their
 * channels, into an observable collection. ConnectAsync builds and starts the connection and sets
 * IsConnected from its state. On success it hooks reconnect and close events and runs
 * RefreshAsync. RefreshAsync asks the hub for identities and queries each peer for its channels.
 * It then rewrites channel addresses to the server host before updating EdgeSources on the
 * dispatcher. IsConnectedChanged is raised only when the flag actually changes.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using SoldeNia.Core.Extensions;
using SoldeNia.Core.Models;
using SoldeNia.Standard.Extensions;
using SoldeNia.Standard.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DravaFen.Features.Channels;
using DravaFen.Models;

namespace DravaFen.Features.Edge
{
    public class EdgeSourcesService
    {
        private readonly SymeBex.Interfaces.IDispatcher dispatcher;
        /// <summary>
        /// Each output pairs a service that is stopped on disconnect with a function giving its
        /// address; the address functions go to the channel name controller.
        /// </summary>
        private readonly (EdgeOutputService Service, System.Func<string> getAddress)[] outputs;
        private readonly IEnumerable<EdgeSource> sourceRepo;
        private string edgeServerAddress;
        private HubConnection hubConnection;
        private bool isConnected;
        private PeerService peerService;

        public EdgeSourcesService(IEnumerable<EdgeSource> sourceRepo, (EdgeOutputService Service, System.Func<string> getAddress)[] outputs, SymeBex.Interfaces.IDispatcher dispatcher)
        {
            this.sourceRepo = sourceRepo;
            this.outputs = outputs;
            this.dispatcher = dispatcher;

            // Starts with the repository's sources until the first refresh replaces them.
            EdgeSources = new ObservableCollection<EdgeSource>(sourceRepo);
        }

        public event System.EventHandler<IEnumerable<EdgeSource>> EdgeSourcesChanged;

        public event System.EventHandler<bool> IsConnectedChanged;

        public ObservableCollection<EdgeSource> EdgeSources { get; }

        public bool IsConnected
        {
            get => isConnected;
            // Raising only on change means that repeated Reconnecting and Closed calls fire the
            // event once.
            private set
            {
                if (isConnected == value)
                    return;
                isConnected = value;
                IsConnectedChanged?.Invoke(this, value);
            }
        }

        public async Task ConnectAsync(string address, bool autoReconnect = true)
        {
            edgeServerAddress = address;

            var builder = new HubConnectionBuilder()
                .WithUrl("http://" + address + "/controllerhub");
            if (autoReconnect)
                builder.WithAutomaticReconnect(new ForeverRetryPolicy());
            hubConnection = builder.Build();

            // The controllers and the peer service are built on the new connection before it
            // starts.
            var identityController = new EdgeIdentityController(hubConnection);
            var channelController = new EdgeChannelController(hubConnection, outputs);
            peerService = new(hubConnection);
            var channelNameController = new EdgeChannelNameController(hubConnection, outputs.Select(o => o.getAddress));

            try
            {
                // Start failures are only written to the console; success is read from State
                // below.
                await hubConnection.StartAsync();
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e);
            }

            IsConnected = hubConnection.State == HubConnectionState.Connected;

            if (!IsConnected)
                return;

            // Handlers are attached only after a successful start, on the connection just built by
            // this call.
            hubConnection.Reconnected += HubConnection_Reconnected;
            hubConnection.Reconnecting += HubConnection_Reconnecting;
            hubConnection.Closed += HubConnection_Closed;

            await RefreshAsync();
        }

        /// <summary>
        /// Requires a prior ConnectAsync. Outputs are stopped in parallel after the hub stops.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await hubConnection.StopAsync();
            await outputs.ParallelForEachAsync((o) => o.Service.StopAsync());
        }

        public HubConnection GetHubConnection() => hubConnection;

        public async Task RefreshAsync()
        {
            // Entries lacking either key are dropped, as is this client's own connection, so only
            // other peers become sources.
            var identities = (await hubConnection.InvokeAsync<IEnumerable<Dictionary<string, string>>>("GetIdentities"))
                                                 .Where(i => i.ContainsKey("ConnectionId") && i.ContainsKey("ComputerName")
                                                             && i["ConnectionId"] != hubConnection.ConnectionId)
                                                 .Select(i => new EdgeIdentity(i["ConnectionId"], i["ComputerName"]));

            var sources = new List<EdgeSource>();
            foreach (var identity in identities)
            {
                // Peers are asked one at a time, and a null reply drops that peer from the list.
                var channels = await peerService.GetAsync<IEnumerable<EdgeChannel>>(identity.ConnectionId, "Channels", 5000);
                if (channels != null)
                {
                    List<EdgeChannel> channelList = new();
                    foreach (var channel in channels)
                    {
                        // Channel addresses are rewritten to the edge server's IP or host name, so
                        // clients reach streams through the server.
                        var host = edgeServerAddress.Contains(':') ? edgeServerAddress[..edgeServerAddress.IndexOf(':')] : edgeServerAddress;
                        if (!IPAddress.TryParse(edgeServerAddress, out var ip))
                            IPAddress.TryParse(host, out ip);
                        // The with expression makes a changed copy, leaving the received channel
                        // untouched.
                        var channelWithUpdatedIp = channel with { Address = ip?.ToString() ?? host };
                        channelList.Add(channelWithUpdatedIp);
                    }
                    sources.Add(new EdgeSource { Identity = identity, Channels = channelList });
                }
            }

            // The bound collection is changed only on the dispatcher.
            dispatcher.Invoke(() => EdgeSources.MakeEqualTo(sources));
        }


        /// <summary>
        /// Closed and Reconnecting both clear the flag and Reconnected sets it. Each returns a
        /// completed task, as the hub event delegates require.
        /// </summary>
        private Task HubConnection_Closed(System.Exception arg)
        {
            IsConnected = false;
            return Task.CompletedTask;
        }

        private Task HubConnection_Reconnected(string arg)
        {
            IsConnected = true;
            return Task.CompletedTask;
        }

        private Task HubConnection_Reconnecting(System.Exception arg)
        {
            IsConnected = false;
            return Task.CompletedTask;
        }
    }
}
