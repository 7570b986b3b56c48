using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using DravaFen.Features.Channels;
using DravaFen.Features.DataRouting;
using DravaFen.Features.Hub;
using DravaFen.Features.Identity;
using DravaFen.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using SoldeNia.Core.Features.Hub;
using SoldeNia.Core.Features.Identity;
using ClientChannel = SoldeNia.Core.Features.Client.Channel;

namespace DravaFen.Tests.Data
{
    // The client hub's connection and the handlers of its messages, against a stand-in hub on
    // 127.0.0.1 that records what the clients call and sends what a remote hub would send.
    public class HubTests : IAsyncLifetime
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly Recorder recorder = new();
        private WebApplication app;
        private string url;

        public class Recorder
        {
            public readonly ConcurrentQueue<(string Method, object[] Args)> Calls = new();
            public readonly ConcurrentQueue<Dictionary<string, string>> Identities = new();

            public async Task<object[]> WaitFor(string method)
            {
                for (var waited = TimeSpan.Zero; waited < Timeout; waited += TimeSpan.FromMilliseconds(50))
                {
                    var call = Calls.FirstOrDefault(c => c.Method == method);
                    if (call.Args != null) return call.Args;
                    await Task.Delay(50);
                }
                throw new TimeoutException(method);
            }
        }

        public class StandInHub(Recorder recorder) : Hub
        {
            public void RegisterIdentity(Dictionary<string, string> identity)
            {
                recorder.Identities.Enqueue(identity);
                recorder.Calls.Enqueue((nameof(RegisterIdentity), new object[] { identity }));
            }

            public IEnumerable<Dictionary<string, string>> GetIdentities() => recorder.Identities.ToList();

            public void PostAsync(string connectionId, string method, JsonElement payload) =>
                recorder.Calls.Enqueue((nameof(PostAsync), new object[] { connectionId, method, payload }));

            public void GetAsync(IEnumerable<string> connectionIds, string request) =>
                recorder.Calls.Enqueue((nameof(GetAsync), new object[] { connectionIds.ToArray(), request }));

            public ChannelReader<KeyValuePair<string, IEnumerable<ClientChannel>>> GetStreamAsync(IEnumerable<string> connectionIds, string request, int timeout)
            {
                var answers = Channel.CreateUnbounded<KeyValuePair<string, IEnumerable<ClientChannel>>>();
                foreach (var id in connectionIds)
                    answers.Writer.TryWrite(new(id, new[] { new ClientChannel(0) { Name = id + " 0" }, new ClientChannel(1) { Name = id + " 1" } }));
                answers.Writer.Complete();
                return answers.Reader;
            }
        }

        public async Task InitializeAsync()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Services.AddSingleton(recorder);
            builder.Services.AddSignalR();
            app = builder.Build();
            app.MapHub<StandInHub>("/ClientHub");
            await app.StartAsync();
            url = app.Urls.First() + "/ClientHub";
        }

        public async Task DisposeAsync() => await app.DisposeAsync();

        private HubConnection Connection() =>
            new HubConnectionBuilder().WithUrl(url).WithAutomaticReconnect(new ForeverRetryPolicy()).Build();

        private Task Send(HubConnection to, string method, params object[] args) =>
            app.Services.GetRequiredService<IHubContext<StandInHub>>().Clients.Client(to.ConnectionId).SendCoreAsync(method, args);

        [Fact]
        public async Task ConnectionAnswersIdentityRequestsAndTalksToPeers()
        {
            var connection = Connection();
            var service = new ClientHubConnectionService(connection);
            var changes = new List<bool>();
            service.IsConnectedChanged += (_, e) => changes.Add(e);
            Assert.False(service.IsConnected);
            await service.StartAsync();
            await service.StartAsync();
            Assert.True(service.IsConnected);
            Assert.Equal(new[] { true }, changes);

            var before = DateTime.UtcNow;
            _ = new IdentityController(connection, ("1.2.3", "group-7"));
            await Send(connection, "GetIdentity");
            var identity = (Dictionary<string, string>)(await recorder.WaitFor("RegisterIdentity"))[0];
            Assert.Equal(connection.ConnectionId, identity["ConnectionId"]);
            Assert.Equal(Environment.MachineName, identity["ComputerName"]);
            Assert.Equal("1.2.3", identity["Version"]);
            Assert.Equal("group-7", identity["GroupId"]);
            Assert.Equal("DVR+O", identity["Type"]);
            Assert.Equal("True", identity["CanStream"]);
            Assert.InRange(DateTime.Parse(identity["StartTime"]).ToUniversalTime(), before.AddSeconds(-1), DateTime.UtcNow);

            // The data routing link registers only while it has a presentation.
            var data = Connection();
            await data.StartAsync();
            var presentation = string.Empty;
            _ = new DataIdentityController(data, () => presentation);
            await Send(data, "GetIdentity");
            await Task.Delay(500);
            presentation = "42";
            await Send(data, "GetIdentity");
            for (var i = 0; i < 100 && recorder.Identities.Count < 2; i++) await Task.Delay(50);
            Assert.Equal(2, recorder.Identities.Count);
            var routing = recorder.Identities.Last();
            Assert.Equal(("DataRouting", "42", data.ConnectionId), (routing["Type"], routing["Presentation"], routing["ConnectionId"]));

            // Identities are looked up by any entry, or by group.
            var hubService = new HubService(connection);
            Assert.Equal(data.ConnectionId, Assert.Single(await hubService.GetIdentitiesBy("Type", "DataRouting"))["ConnectionId"]);
            Assert.Empty(await hubService.GetIdentitiesBy("Type", "CloudDVR"));
            Assert.Equal(connection.ConnectionId, Assert.Single(await new IdentityService(hubService).GetIdentitiesByGroupId("group-7"))["ConnectionId"]);

            await hubService.Post("peer-1", "Channels", new[] { new ClientChannel(3) { Name = "Bow" } });
            var post = await recorder.WaitFor("PostAsync");
            Assert.Equal(("peer-1", "Channels"), ((string)post[0], (string)post[1]));
            Assert.Equal(3, ((JsonElement)post[2])[0].GetProperty("index").GetInt32());
            await hubService.Get(new[] { "dvr-1" }, "StopRecording");
            Assert.Equal(new object[] { new[] { "dvr-1" }, "StopRecording" }, await recorder.WaitFor("GetAsync"));

            // Peers' channels come back as one list.
            var peers = new PeerService(connection);
            var channels = await peers.GetChannelsAsync(new[] { "a", "b" });
            Assert.Equal(new[] { "a 0", "a 1", "b 0", "b 1" }, channels.Select(c => c.Name));

            var closed = new TaskCompletionSource<bool>();
            service.IsConnectedChanged += (_, e) => closed.TrySetResult(e);
            await connection.StopAsync();
            Assert.False(await closed.Task.WaitAsync(Timeout));
            Assert.Empty(await peers.GetChannelsAsync(new[] { "a" }));
            await data.DisposeAsync();
        }

        [Fact]
        public async Task RoutedDataArrivesAfterTheDelayAndReconnectingNeverGivesUp()
        {
            var connection = Connection();
            await connection.StartAsync();
            var receiving = new SignalRReceivingService(connection) { Delay = 300 };
            var received = new TaskCompletionSource<(string, DateTime)>();
            receiving.Received += (_, e) => received.TrySetResult((e, DateTime.UtcNow));
            var dataReceived = new TaskCompletionSource<string>();
            receiving.DataReceived += (_, e) => dataReceived.TrySetResult(e);

            var sent = DateTime.UtcNow;
            await Send(connection, "Receive", "{\"Data\":\"DEPTH 12\"}");
            var (text, at) = await received.Task.WaitAsync(Timeout);
            Assert.Equal("{\"Data\":\"DEPTH 12\"}", text);
            Assert.Equal(text, await dataReceived.Task.WaitAsync(Timeout));
            Assert.True(at - sent >= TimeSpan.FromMilliseconds(250));
            Assert.Equal("Data Routing", receiving.ToString());
            await connection.DisposeAsync();

            // However often it has failed, the policy waits five seconds and tries again.
            var policy = new ForeverRetryPolicy();
            Assert.Equal(TimeSpan.FromSeconds(5), policy.NextRetryDelay(new RetryContext { PreviousRetryCount = 0 }));
            Assert.Equal(TimeSpan.FromSeconds(5), policy.NextRetryDelay(new RetryContext { PreviousRetryCount = 10_000, ElapsedTime = TimeSpan.FromDays(1) }));
        }
    }
}
